/*
 * Records describing how a map is computed and shown: the plan carries the analysis grid, ppm
 * range, column count, mass calibration and optional preprocessing and support sections, while the
 * view options carry display settings and a viewport. The viewport is a window over the unit
 * square. Zoom and pan return new viewports kept inside the square with a span of at least 1/64,
 * and Validate rejects stored viewports that break those bounds.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Continuum.Contracts;

public sealed record MapMassCalibration
{
    public string Model { get; init; } = "ps-high-dilution";
    public double ViscosityPaS { get; init; } = 0.000584794653074285;
    public bool Reviewed { get; init; }
    public string Provenance { get; init; } = "";
}
public sealed record MapPlan
{
    public AnalysisPlan Analysis { get; init; } = new() { GridSize = 64 };
    public double MinimumPpm { get; init; } = -0.1;
    public double MaximumPpm { get; init; } = 8.4;
    public int Columns { get; init; } = 192;
    public MapMassCalibration Mass { get; init; } = new();
    /// <summary>
    /// Null preprocessing and support sections are left out of the written JSON instead of being
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MapInputProcessingPlan? Preprocessing { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MapSupportProposal? AutomaticSupport { get; init; }
}
public sealed record MapViewOptions
{
    public string Axis { get; init; } = "dosy";
    public double ThresholdPercent { get; init; } = 0.2;
    public string SpectrumScale { get; init; } = "auto";
    public double? SpectrumLow { get; init; }
    public double? SpectrumHigh { get; init; }
    public MapViewport? Viewport { get; init; }
    public string ProjectionExport { get; init; } = "global";
    public string TargetId { get; init; } = "";
}
public sealed record MapViewport(double Left = 0, double Top = 0, double Right = 1, double Bottom = 1)
{
    /// <summary>
    /// One sixty-fourth of the full range, which is the 64× maximum zoom named in Validate's
    /// message.
    /// </summary>
    public const double MinimumSpan = 1 / 64.0;
    public static MapViewport Full { get; } = new(0, 0, 1, 1);
    public void Validate()
    {
        // The 1e-13 slack lets a span that floating-point subtraction leaves just under the
        // minimum still pass.
        if (!double.IsFinite(Left) || !double.IsFinite(Top) || !double.IsFinite(Right) || !double.IsFinite(Bottom)
            || Left < 0 || Top < 0 || Right > 1 || Bottom > 1 || Right - Left < MinimumSpan - 1e-13 || Bottom - Top < MinimumSpan - 1e-13)
            throw new InvalidDataException("Zoom fuera de soporte / Zoom outside saved support (1–64×).");
    }
    /// <summary>
    /// x and y are fractions of the current window, not absolute positions; a factor below 1 zooms
    /// in and a factor above 1 zooms out.
    /// </summary>
    public MapViewport At(double x, double y, double factor, bool xAxis = true, bool yAxis = true)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(factor) || factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor));
        static (double Lo, double Hi) Zoom(double lo, double hi, double point, bool use, double factor)
        {
            if (!use) return (lo, hi);
            point = Math.Clamp(point, 0, 1);
            // Keep the point under the cursor fixed while respecting the minimum span.
            double span = Math.Clamp((hi - lo) * factor, MinimumSpan, 1);
            // Example: lo=0, hi=1, point=0.5, factor=0.5 gives span 0.5 and next 0.25, so the
            // result (0.25, 0.75) keeps the centre fixed; near an edge, the clamp moves the window
            // instead.
            double next = Math.Clamp(lo + point * (hi - lo) - point * span, 0, 1 - span);
            return (next, next + span);
        }
        var (left, right) = Zoom(Left, Right, x, xAxis, factor);
        var (top, bottom) = Zoom(Top, Bottom, y, yAxis, factor);
        return new MapViewport(left, top, right, bottom);
    }
    public MapViewport Pan(double dx, double dy)
    {
        double width = Right - Left, height = Bottom - Top;
        // dx and dy are fractions of the current width and height; the size is kept and the window
        // is clamped so it stays inside the unit square.
        double left = Math.Clamp(Left + dx * width, 0, 1 - width), top = Math.Clamp(Top + dy * height, 0, 1 - height);
        return new MapViewport(left, top, left + width, top + height);
    }
}
