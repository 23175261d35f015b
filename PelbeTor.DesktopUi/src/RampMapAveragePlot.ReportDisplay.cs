/*
 * Editorial counterpart of DrawInteractiveProjection for the report canvas. It makes the same data
 * choices and uses the same common maximum and curve order, but with larger fonts and strokes,
 * unadjusted series colours, ticks from ReportProjectionTicks and a fixed 25 px band-label height.
 */
using System.Globalization;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    private void DrawReportProjection(DrawingContext dc, Prepared p, Rect area, SideProjectionVisual side,
        Func<double, double> y, string language, CultureInfo culture, Brush ink, Brush muted, Brush line) {
        var es = language == "es";
        var signed = p.Representation == "residual";
        var model = p.ProjectionModel;
        // The observed curve comes from the model when there is one, otherwise from the active
        // marginal.
        var values = model?.Observed ?? p.ActiveMarginal;
        var curveAxis = model is null ? p.Axis : SupportedCurveAxis(p, model);
        // A single maximum scales the observed curve, the model sum and the bands.
        var maximum = SideProjectionVisual.Maximum(values, model, curveAxis);
        (side with { Bounds = ProfileDataBounds }).DrawGrid(dc, line, muted);
        DrawPresentationText(dc, "report-projection-units", "Σ I / Δlog₁₀ Q", side.Bounds.Left,
            area.Top - 29, 18, muted, culture, side.Bounds.Width, maxLines: 1);
        dc.PushClip(new RectangleGeometry(ProfileDataBounds));
        void Curve(IEnumerable<(double Q, double Value)> points, Brush brush, bool fill = false, DashStyle? dash = null)
            => side.DrawCurve(dc, points.Where(v => double.IsFinite(v.Q) && v.Q > 0)
                    .Select(v => side.Point(v.Value, maximum, y(v.Q))), new Pen(brush, fill ? 2 : 1.6) { DashStyle = dash ?? DashStyles.Solid },
                fill ? new SolidColorBrush(Color.FromArgb(25, 65, 105, 225)) : null);
        // The filled observed curve is indexed by axis position, so values needs one entry per
        // axis cell.
        Curve(p.Axis.Select((q, i) => (q, values[i])), Brushes.RoyalBlue, fill: true);
        var modelColors = new[] { Brushes.DarkOrange, Brushes.MediumPurple, Brushes.DeepPink,
            Brushes.ForestGreen, Brushes.Sienna, Brushes.SteelBlue };
        if (model is not null) {
            Curve(curveAxis.Select(q => (q, Enumerable.Range(0, model.Bands.Length).Sum(k => SideProjectionVisual.BandDensity(model, k, q)))), Brushes.SlateGray, false, DashStyles.Dash);
            for (var b = 0; b < model.Bands.Length; b++)
                Curve(curveAxis.Select(q => (q, SideProjectionVisual.BandDensity(model, b, q))), modelColors[b % modelColors.Length], dash: EvidenceDash(p, model.Bands[b].Id));
            // The unassigned remainder is drawn only when it has one value per axis cell.
            if (model.Unassigned.Length == p.Axis.Length) Curve(p.Axis.Select((q, i) => (q, model.Unassigned[i])), muted, dash: DashStyles.Dot);
        }
        // Original maxima are drawn with the plain ink brush at a larger radius.
        DrawOriginalMaxima(dc, p, side, maximum, y, ink, 3.4);
        dc.Pop();
        DrawBoundaryPoints(dc, p, side, values, maximum, y, editorial: true);
        // Signed views get −100/0/100 ticks and the others 0/50/100; the 100 tick is pulled 25 px
        // left.
        var ticks = ReportProjectionTicks(signed);
        foreach (var tick in ticks)
            DrawPresentationText(dc, "report-projection-tick", (100 * tick).ToString("0", culture),
                side.Origin + tick * side.CurveWidth - (tick == 1 ? 25 : 4), area.Bottom + 10, 18, ink,
                culture, 48, maxLines: 1);
        // The signed caption names the common absolute maximum used for residuals.
        DrawPresentationText(dc, "report-projection-scale", signed ? (es ? "% del máximo absoluto común" : "% of common absolute maximum") : (es ? "% del máximo común" : "% of common maximum"),
            side.Bounds.Left, area.Bottom + 40, 15, muted, culture, side.Bounds.Width, maxLines: 2);
        if (model is null) return;
        // Labels are 17 px, so a fixed 25 px row is reserved for each one.
        const double editorialLabelHeight = 25;
        var labels = side.PlaceLabels(model.Bands.Select((b, k) => (k, b.Id,
                side.Point(SideProjectionVisual.BandDensity(model, k, b.Center), maximum, y(b.Center)))
            ).Where(v => ProfileDataBounds.Contains(v.Item3)), selectedBand: -1, labelHeight: editorialLabelHeight);
        foreach (var label in labels) {
            var color = modelColors[label.Band % modelColors.Length];
            DrawGutterLeader(dc, color, label, 0.85);
            DrawPresentationText(dc, "report-band-label", MarkedBandId(p, label.Id),
                label.Bounds.Left, label.Bounds.Top, 17, color, culture, label.Bounds.Width, maxLines: 1);
        }
    }
}
