/*
 * Geometry shared by both canvases: reserving edge strips in the map frame, sizing the side
 * projection column, drawing hatched outside-support strips, boundary markers and label leaders.
 * SetMeasuredFrame publishes MapBounds, and MakeSide derives ProfileDataBounds from it, so they
 * must be called in that order. DrawSupportGutters, DrawBoundaryPoints and the gesture layout then
 * read those bounds.
 */
using System.Globalization;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    internal Rect MapFrameBounds { get; private set; }
    internal Rect ProfileDataBounds { get; private set; }
    internal Rect ProfileLabelBounds { get; private set; }
    /// <summary>
    /// Boundary points drawn in the latest pass.
    /// </summary>
    internal IReadOnlyList<System.Windows.Point> DisplayedBoundaryPoints => boundaryPoints;

    /// <summary>
    /// Reserves one unit at an edge only when that edge holds at least 1 percent of the peak
    /// marginal and the displayed range ends exactly at the measured limit.
    /// </summary>
    private Rect SetMeasuredFrame(Prepared p, Rect frame, bool editorial) {
        MapFrameBounds = frame;
        // When zoomed, RasterDomain holds the unzoomed extent, so this test follows the full map
        // rather than the zoom window.
        var lower = p.LowEdgeFraction >= VisibleBoundaryFraction
            && Math.Abs((p.RasterDomain?.MinimumLogQ ?? p.MinimumLog) - p.MeasuredLowerLog) < 1e-9;
        var upper = p.HighEdgeFraction >= VisibleBoundaryFraction
            && Math.Abs((p.RasterDomain?.MaximumLogQ ?? p.MaximumLog) - p.MeasuredUpperLog) < 1e-9;
        // Example: a 300 px interactive frame gives clamp(26.1, 13, 18) = 18 px; report frames use
        // 22 px.
        var unit = editorial ? 22 : Math.Clamp(frame.Height * .087, 13, 18);
        // DOSY puts the upper log limit at the top, and mass views put the lower one there.
        var top = (p.Mass ? lower : upper) ? unit : 0;
        var bottom = (p.Mass ? upper : lower) ? unit : 0;
        MapBounds = new Rect(frame.Left, frame.Top + top, frame.Width, frame.Height - top - bottom);
        return MapBounds;
    }

    /// <summary>
    /// Example: an 800 px canvas gives 196 px, and a 2000 px canvas is capped at 336 px.
    /// </summary>
    private static double AverageSideWidth(double width) => Math.Clamp(width * .245, 150, 336);

    /// <summary>
    /// Places the projection column right of the map after a gap. Signed views centre their origin
    /// in the usable width.
    /// </summary>
    private SideProjectionVisual MakeSide(Rect frame, double canvasWidth, bool signed, bool editorial) {
        var gap = editorial ? 21 : 14;
        var right = editorial ? 18 : 10;
        // The label column grows with canvas width: 1000 px gives 69 px, kept between 48 and 82.
        var labels = editorial ? 87 : Math.Clamp(canvasWidth * .069, 48, 82);
        var area = new Rect(frame.Right + gap, frame.Top,
            Math.Max(60, canvasWidth - right - frame.Right - gap), frame.Height);
        var origin = area.Left + 5;
        // Example: a 1200 px canvas with the frame ending at 906 gives area left 920, origin 925
        // and usable 172 px.
        var usable = Math.Max(24, area.Right - origin - labels - 11);
        var side = new SideProjectionVisual(area, origin + (signed ? usable / 2 : 0),
            signed ? usable / 2 : usable, origin + usable + 10, signed);
        ProfileLabelBounds = new Rect(side.LabelLeft, area.Top, Math.Max(0, area.Right - side.LabelLeft), area.Height);
        // Curves belong to the annotated report gutter, including its padding,
        // not to the ppm/log support domain of the 2D map.
        ProfileDataBounds = new Rect(origin - 5, MapBounds.Top, usable + 10, MapBounds.Height);
        // ProjectionBounds spans the whole column, including labels.
        ProjectionBounds = area;
        return side;
    }

    private void DrawSupportGutters(DrawingContext dc, bool es, bool dark, CultureInfo culture, Brush ink,
        bool editorial) {
        // Uses the frame and MapBounds from SetMeasuredFrame; a strip exists only where the two
        // differ.
        var frame = MapFrameBounds;
        var data = MapBounds;
        var fill = new SolidColorBrush(dark ? Color.FromRgb(45, 56, 66) : Color.FromRgb(239, 242, 245));
        var stroke = new Pen(new SolidColorBrush(dark ? Color.FromRgb(93, 106, 117) : Color.FromRgb(201, 211, 219)), .65);
        var boundary = new Pen(dark ? Brushes.LightSlateGray : Brushes.SlateGray, 1) { DashStyle = DashStyles.Dash };

        // Strip hatches the reserved band under both the map and the projection data column, and
        // draws the dashed measured edge. Strips under 1 px are skipped.
        void Strip(double top, double height, double edge) {
            if (height < 1) return;
            foreach (var bounds in new[] {
                new Rect(data.Left, top, data.Width, height),
                new Rect(ProfileDataBounds.Left, top, ProfileDataBounds.Width, height)
            }) {
            dc.PushClip(new RectangleGeometry(bounds));
            dc.DrawRectangle(fill, null, bounds);
            // Diagonal hatch lines are spaced every 9 px, each rising by the strip height over the
            // same width.
            for (var x = bounds.Left - height; x < bounds.Right; x += 9) dc.DrawLine(stroke, new System.Windows.Point(x, bounds.Bottom), new System.Windows.Point(x + height, bounds.Top));
            dc.Pop();
            dc.DrawLine(boundary, new System.Windows.Point(bounds.Left, edge), new System.Windows.Point(bounds.Right, edge));
            // Only the map strip gets the caption.
            if (bounds.Left == data.Left) {
                var label = es ? "Fuera del soporte guardado" : "Outside saved support";
                var size = editorial ? 13d : 10d;
                var text = new FormattedText(label, culture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The caption is drawn only when it fits with 12 px to spare and is no taller than
                // the strip.
                if (text.Width + 12 < bounds.Width && text.Height <= height) {
                    var x = bounds.Left + (bounds.Width - text.Width) / 2;
                    var y = top + (height - text.Height) / 2;
                    dc.DrawRectangle(fill, null, new Rect(x - 4, y, text.Width + 8, text.Height));
                    dc.DrawText(text, new System.Windows.Point(x, y));
                    displayTextMetrics.Add(new AveragePlotTextMetric("outside-support",
                        new Rect(x, y, text.Width, text.Height), size));
                }
            }
            }
        }

        // Strip placement is decided from the zoomed view, comparing its visible log limits with
        // the measured ones.
        var visiblePrepared = CurrentZoomView();
        var fullLower = visiblePrepared is not null && Math.Abs(visiblePrepared.MinimumLog - visiblePrepared.MeasuredLowerLog) < 1e-9;
        var fullUpper = visiblePrepared is not null && Math.Abs(visiblePrepared.MaximumLog - visiblePrepared.MeasuredUpperLog) < 1e-9;
        // The top strip holds the lower limit for mass views and the upper limit for DOSY.
        if (visiblePrepared?.Mass == true ? fullLower : fullUpper) Strip(frame.Top, data.Top - frame.Top, data.Top);
        if (visiblePrepared?.Mass == true ? fullUpper : fullLower) Strip(data.Bottom, frame.Bottom - data.Bottom, data.Bottom);
    }

    private void DrawBoundaryPoints(DrawingContext dc, Prepared p, SideProjectionVisual side,
        IReadOnlyList<double> values, double maximum, Func<double, double> y, bool editorial) {
        // Residual views get no boundary markers.
        if (p.Representation == "residual") return;
        var finite = Enumerable.Range(0, p.Axis.Length)
            .Where(i => p.Axis[i] > 0 && double.IsFinite(p.Axis[i])).ToArray();
        if (finite.Length == 0) return;
        var radius = editorial ? 3.8 : 3.1;
        // The edges are the smallest and largest finite positive axis cells.
        var lowerIndex = finite.MinBy(i => p.Axis[i]);
        var upperIndex = finite.MaxBy(i => p.Axis[i]);
        // Distinct removes the duplicate when a single cell is both edges.
        foreach (var edge in new[] {
            (ppm: lowerIndex, Fraction: p.LowEdgeFraction),
            (ppm: upperIndex, Fraction: p.HighEdgeFraction)
        }.Distinct()) {
            var index = edge.ppm;
            // Edges under the 1 percent fraction are skipped, and so are indices beyond a shorter
            // values list.
            if (edge.Fraction < VisibleBoundaryFraction || index >= values.Count) continue;
            var point = side.Point(values[index], maximum, y(p.Axis[index]));
            // Points outside the data column or with non-finite coordinates are not drawn.
            if (!ProfileDataBounds.Contains(point) || !double.IsFinite(point.X + point.Y)) continue;
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.SaddleBrown, 1.45),
                new Rect(point.X - radius, point.Y - radius, 2 * radius, 2 * radius));
            boundaryPoints.Add(point);
        }
    }

    /// <summary>
    /// Draws a short tick across the data column's right edge at the anchor height, then a line to
    /// the middle of the label's left side.
    /// </summary>
    private void DrawGutterLeader(DrawingContext dc, Brush color, SideProjectionLabel label, double width) {
        var pen = new Pen(color, width);
        var right = ProfileDataBounds.Right;
        var elbow = new System.Windows.Point(right + 2, label.Anchor.Y);
        dc.DrawLine(pen, new System.Windows.Point(right - 2, elbow.Y), elbow);
        dc.DrawLine(pen, elbow, new System.Windows.Point(label.Bounds.Left - 1, label.Bounds.Top + label.Bounds.Height / 2));
    }
}
