/*
 * Routes band-evidence presentation through BandEvidenceVisual using the prepared view's Evidence,
 * so both canvases apply one rule for marking band ids, dashing band curves, writing the evidence
 * legend and drawing original maxima.
 */
using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    private static string MarkedBandId(Prepared p, string id) =>
        BandEvidenceVisual.MarkedId(p.Evidence, id);

    private static DashStyle EvidenceDash(Prepared p, string id) =>
        BandEvidenceVisual.Dash(p.Evidence, id);

    /// <summary>
    /// Returns an empty string for residual views or when no evidence exists; callers test the
    /// length to decide whether to reserve extra legend space.
    /// </summary>
    private static string EvidenceLegend(Prepared p, string language) =>
        p.Representation != "residual" && p.Evidence is not null
            ? BandEvidenceVisual.Key(p.Evidence, language, p.ProjectionModel is not null, p.Mass)
            : "";

    private static void DrawOriginalMaxima(DrawingContext dc, Prepared p, SideProjectionVisual side,
        double maximum, Func<double, double> y, Brush ink, double radius) {
        // Uses the same residual and missing-evidence rule as EvidenceLegend.
        if (p.Representation == "residual" || p.Evidence is null) return;
        BandEvidenceVisual.DrawMaxima(dc, p.Evidence, p.Axis, side, maximum, y, ink, radius);
    }
}
