using System.Windows;
using PelbeTor.Core;
using PelbeTor.Prime.App;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Zoom history, the shared Y scale of the acquired spectra and its unit, as the average window
/// uses them.
/// </summary>
public sealed partial class RampMapAveragePlot
{
    /// <summary>Y limits for the acquired spectra; NaN limits let the plot derive them.</summary>
    internal sealed record YBounds(double Low, double High);

    /// <summary>Steps back one entry of the zoom history; with none it does nothing.</summary>
    public void RestorePreviousView() => Navigation.Undo();

    /// <summary>Drops the zoom and its history, back to the full prepared view.</summary>
    public void RestoreFullView() => ResetZoom();

    internal void SetAverageSpectrumAxis(AcquiredYMode mode, YBounds bounds) =>
        SetSpectrumAxis(mode, new AcquiredYBounds(bounds.Low, bounds.High));

    /// <summary>
    /// The acquired spectra are shown as recorded signed intensities, in arbitrary units.
    /// </summary>
    internal string DisplayedSpectrumUnit => (CapturedLanguage ?? UiText.Language) == "es" ? "u. a." : "a.u.";

    /// <summary>
    /// Finite intensities of the selected acquired traces inside the current ppm window (the same
    /// cells the interactive axis is resolved from).
    /// </summary>
    internal int AcquiredFiniteValueCount()
    {
        if (CurrentZoomView() is not { } view) return 0;
        return SelectedSpectrumTraces.Sum(t => t.Ppm.Where((ppm, i) => double.IsFinite(ppm) && double.IsFinite(t.Intensity[i])
            && ppm >= view.LeftPpm && ppm <= view.RightPpm).Count());
    }

    /// <summary>
    /// The bounds the acquired axis would take in another mode (for example Auto, the detail
    /// outside 0 ppm), resolved from the same envelope as the interactive axis.
    /// </summary>
    internal AcquiredYBounds AcquiredAxisBounds(AcquiredYMode mode)
    {
        var saved = (SpectrumAxisMode, ManualSpectrumBounds);
        if (mode == AcquiredYMode.Manual) return ManualSpectrumBounds;
        SpectrumAxisMode = mode;
        try { return InteractiveAcquiredAxis()?.Bounds ?? ManualSpectrumBounds; }
        finally { SpectrumAxisMode = saved.SpectrumAxisMode; ManualSpectrumBounds = saved.ManualSpectrumBounds; }
    }
}
