/*
 * Holds the presentation settings used to capture an averaged map and checks them against the
 * average they belong to. Validate rejects the whole view with an InvalidDataException when any
 * setting is out of range. The capture record then pairs the average and its view with two PNG
 * byte arrays.
 */
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public sealed record ReportMapAverageView
{
    public string Representation { get; init; } = "original";
    public double Threshold { get; init; } = 0.002d;
    public DosyViewport? Viewport { get; init; }
    public bool FitViewToSignal { get; init; }
    public string TopPanelMode { get; init; } = "acquired";
    public string SpectrumSelectionKey { get; init; } = "all-lowest";
    public double SpectrumGain { get; init; } = 1d;
    public double LogicalWidth { get; init; } = 1200d;
    public double LogicalHeight { get; init; } = 900d;
    public bool DarkTheme { get; init; }
    public string CaptureLanguage { get; init; } = "es";
    public Dictionary<string, string> Colors { get; init; } = [];

    public void Validate(Average2D average)
    {
        // Because && binds tighter than ||, a non-"original" representation fails only when
        // average.Field is null. Threshold and logical sizes are inclusive ranges, so 0.2 and
        // 32768 pass.
        if (Representation is not (
                "original" or
                "model" or
                "residual") ||
            Representation != "original" && average.Field is null ||
            !double.IsFinite(Threshold) ||
            Threshold < 0.0001d ||
            Threshold > 0.2d ||
            SpectrumGain is not (1 or 2 or 5 or 10 or 20) ||
            !double.IsFinite(LogicalWidth) ||
            !double.IsFinite(LogicalHeight) ||
            LogicalWidth is < 100d or > 32768d ||
            LogicalHeight is < 100d or > 32768d ||
            CaptureLanguage is not ("es" or "en") ||
            TopPanelMode is not ("acquired" or "projection") ||
            string.IsNullOrWhiteSpace(SpectrumSelectionKey) ||
            SpectrumSelectionKey.Length > 512 ||
            Colors is null ||
            Colors.Count > 5 ||
            Colors.Any(p => p.Key is not ("PanelBrush" or "InkBrush" or "MutedBrush" or
                    "LineBrush" or "AccentBrush") ||
                !Regex.IsMatch(p.Value ?? "", @"\A#[0-9A-Fa-f]{8}\z")))
        {
            throw new InvalidDataException("Invalid captured average presentation.");
        }

        // A missing viewport is accepted. Otherwise both ranges must be finite and strictly
        // increasing, so MinimumPpm 10 with MaximumPpm 10 throws.
        if (Viewport is { } view && (
                !double.IsFinite(view.MinimumPpm) ||
                !double.IsFinite(view.MaximumPpm) ||
                !double.IsFinite(view.MinimumLogQ) ||
                !double.IsFinite(view.MaximumLogQ) ||
                view.MinimumPpm >= view.MaximumPpm ||
                view.MinimumLogQ >= view.MaximumLogQ))
        {
            throw new InvalidDataException("Invalid captured average viewport.");
        }
    }
}

public sealed record ReportMapAverageCapture(
    Average2D Average,
    ReportMapAverageView View,
    byte[] PngEs,
    byte[] PngEn);
