/*
 * Draws a chart of component profiles over an axis and works out the rectangles for a selection
 * overlay. Set stores the axis, the series and the mode, then asks for a redraw. OnRender then
 * keeps the usable axis indices and maps them onto a ppm or log10 horizontal scale. It derives a
 * shared vertical range from every matching series and draws the grid, one clipped polyline per
 * series, the unit label and the legend. ProjectionSelectionGeometry is separate and stateless:
 * Intersect clips a dragged rectangle to a viewport, and FadeRegions returns the bands of that
 * viewport outside the clipped selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// A compact overlay of observed component profiles on a diffusion, apparent-mass or chemical-shift axis.
/// The vertical axis uses the case's own, unnormalised scale; series may be drawn dashed.
/// </summary>
internal sealed class ProjectionComponentCurve : FrameworkElement
{
    private double[] axis = Array.Empty<double>();
    private Series[] series = Array.Empty<Series>();
    private string mode = "DOSY";
    private string heading = "";
    private string? subtitle;
    private bool signed;

    internal sealed record Series(string Label, double[] Values, Color Color, bool Dashed = false);
    internal void Set(double[] axis, Series[] series, string mode, string heading, bool signed, string? subtitle = null)
    {
        this.axis = axis;
        this.series = series;
        this.mode = mode;
        this.heading = heading;
        this.signed = signed;
        this.subtitle = subtitle;
        InvalidateVisual();
    }
    internal void Clear() { axis = Array.Empty<double>(); series = Array.Empty<Series>(); InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below 100×90 the fixed margins would leave no usable plot, so nothing is drawn.
        if (ActualWidth < 100 || ActualHeight < 90) return;
        var ink = TryFindResource("InkBrush") as Brush ?? Brushes.DarkSlateGray;
        var muted = TryFindResource("MutedBrush") as Brush ?? Brushes.SlateGray;
        var panel = TryFindResource("PanelBrush") as Brush ?? Brushes.White;
        var line = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
        dc.DrawRoundedRectangle(panel, new Pen(line, 1), new Rect(0, 0, ActualWidth, ActualHeight), 7, 7);
        T(heading, 10, 7, 13, ink, ActualWidth - 20);
        T(subtitle ?? (UiText.Language == "es" ? "Escala vertical propia · amplitudes sin normalizar" : "Own vertical scale · unnormalised amplitudes"), 10, 25, 10, muted, ActualWidth - 20);
        // Only the ppm mode may use zero or negative axis values; the other modes take log10, so
        // they keep strictly positive values only.
        var good = Enumerable.Range(0, axis.Length).Where(i => double.IsFinite(axis[i]) && (mode == "ppm" || axis[i] > 0)).OrderBy(i => axis[i]).ToArray();
        if (good.Length < 2 || series.Length == 0) { T(UiText.Language == "es" ? "Sin perfil observado disponible" : "No observed profile available", 12, 45, 12, muted, ActualWidth - 24); return; }
        // The 58-pixel left margin holds the value labels, and the top 48 pixels hold the heading
        // and subtitle. The bottom 122 pixels go to the tick labels, the unit text and the legend.
        var area = new Rect(58, 48, Math.Max(20, ActualWidth - 77), Math.Max(30, ActualHeight - 122));
        // ppm is equally spaced on its physical scale; diffusion and molecular size are equally spaced in log10.
        // This prevents a misleading linear stretch of the low-diffusion/high-mass end.
        double Along(int i) => mode == "ppm" ? axis[i] : Math.Log10(axis[i]);
        // If every usable axis value maps to the same position, the range is zero and nothing is
        // plotted, which avoids dividing by zero.
        double lo = good.Min(Along), hi = good.Max(Along); if (hi <= lo) return;
        // The ppm axis runs from high on the left to low on the right. For example, with lo=0 and
        // hi=10, a value of 10 lands on area.Left and 0 lands on area.Right.
        double X(int i) => area.Left + ((mode == "ppm" ? hi - Along(i) : Along(i) - lo) / (hi - lo)) * area.Width;
        // Series whose Values length differs from the axis length are left out of the scale here
        // and also out of the drawing loop below.
        var values = series.Where(s => s.Values.Length == axis.Length).SelectMany(s => good.Select(i => s.Values[i])).Where(double.IsFinite).ToArray();
        // Unsigned charts always start at zero, while signed charts extend down to the most
        // negative value but still include zero.
        double max = values.DefaultIfEmpty(0).Max(), min = signed ? Math.Min(0, values.DefaultIfEmpty(0).Min()) : 0;
        // All-zero or empty data would give an empty range, so it falls back to 0..1.
        if (max <= min) { max = Math.Max(1, max); min = Math.Min(0, min); }
        // A 4% headroom is added. For example, 0..50 becomes 0..52, and the bottom moves only for
        // signed data so an unsigned baseline stays at zero.
        double pad = (max - min) * .04; max += pad; if (signed) min -= pad;
        double Y(double v) => area.Bottom - ((v - min) / (max - min)) * area.Height;
        // Because hi is a log10 value, the switch to kDa happens when the largest apparent mass is
        // at least 1000 Da. For example, with hi=4 the right-hand label reads 10 instead of 10000.
        bool kda = mode != "DOSY" && mode != "ppm" && Math.Pow(10, hi) >= 1000;
        for (int k = 0; k < 4; k++)
        {
            double f = k / 3.0; // four gridlines at thirds of each axis
            double gx = area.Left + f * area.Width, gy = area.Bottom - f * area.Height;
            dc.DrawLine(new Pen(line, .6), new Point(area.Left, gy), new Point(area.Right, gy));
            dc.DrawLine(new Pen(line, .6), new Point(gx, area.Top), new Point(gx, area.Bottom));
            T((min + f * (max - min)).ToString("G3", UiText.Culture), 2, gy - 7, 10, muted, 52);
            // Outside ppm the tick value is transformed back from log10. For example, with lo=0
            // and hi=3, the tick at f=1/3 shows 10.
            double value = mode == "ppm" ? hi - f * (hi - lo) : Math.Pow(10, lo + f * (hi - lo));
            // The label's x position is clamped so it stays inside the control. The inner Math.Max
            // keeps the clamp bounds ordered when the control is narrow.
            T(((kda ? value / 1000 : value)).ToString("G3", UiText.Culture), Math.Clamp(gx - 20, area.Left - 9, Math.Max(area.Left - 9, ActualWidth - 52)), area.Bottom + 4, 10, muted, 55);
        }
        dc.PushClip(new RectangleGeometry(area));
        foreach (var s in series.Where(s => s.Values.Length == axis.Length))
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                bool open = true;
                int previous = -1;
                foreach (int i in good)
                {
                    // Non-finite values and gaps in the index sequence start a new figure instead of being
                    // interpolated. The indices are already filtered to usable axis values and ordered by axis value.
                    if (!double.IsFinite(s.Values[i])) { open = true; previous = -1; continue; }
                    // The indices are ordered by axis value, so a jump in raw index means skipped
                    // or reordered samples, and the line is broken there. Math.Abs accepts axes
                    // stored in descending order.
                    if (previous >= 0 && Math.Abs(i - previous) != 1) open = true;
                    var point = new Point(X(i), Y(s.Values[i]));
                    if (open) { ctx.BeginFigure(point, false, false); open = false; }
                    else ctx.LineTo(point, true, false);
                    previous = i;
                }
            }
            var brush = new SolidColorBrush(s.Color);
            dc.DrawGeometry(null, new Pen(brush, 1.5) { DashStyle = s.Dashed ? DashStyles.Dash : DashStyles.Solid }, geometry);
        }
        // A zero baseline is drawn only when the vertical range actually crosses zero.
        if (min < 0 && max > 0) dc.DrawLine(new Pen(muted, .7), new Point(area.Left, Y(0)), new Point(area.Right, Y(0)));
        dc.Pop();
        var unitText = mode == "ppm" ? "δ / ppm" : (mode == "DOSY" ? "D / 10⁻⁹ m² s⁻¹ (log)" : (UiText.Language == "es" ? "M aparente / " : "Apparent M / ") + (kda ? "kDa" : "Da") + " (log)");
        T(unitText, area.Left + area.Width * .25, area.Bottom + 22, 11, muted, area.Width * .75);
        double lx = 12;
        foreach (var s in series)
        {
            // The legend splits the width evenly among the series, with at least 30 pixels per
            // entry.
            double w = Math.Max(30, (ActualWidth - 24) / series.Length);
            dc.DrawLine(new Pen(new SolidColorBrush(s.Color), 2), new Point(lx, ActualHeight - 21), new Point(lx + 14, ActualHeight - 21));
            T(s.Label, lx + 18, ActualHeight - 30, 10, ink, w - 22);
            lx += w;
        }

        // T is a local text helper; when no colour is passed it uses the resolved ink brush.
        void T(string value, double x, double y, double size = 11, Brush? color = null, double? width = null)
        {
            var f = new FormattedText(value, UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, color ?? ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // A given width caps line length, so long labels wrap inside that width.
            if (width is { } w) f.MaxTextWidth = Math.Max(1, w);
            // The axis labels are single self-contained strings; never permit an oversized glyph run to paint into
            // neighbouring unit labels or controls when the system font/DPI is unusually large.
            f.MaxTextHeight = Math.Max(1, ActualHeight - y - 2);
            dc.DrawText(f, new Point(x, y));
        }
    }
}
/// <summary>Geometry for a selection overlay: the clipped selection and the regions faded around it.</summary>
public static class ProjectionSelectionGeometry
{
    /// <summary>
    /// Returns Rect.Empty instead of a degenerate rectangle, so callers only need one emptiness
    /// check.
    /// </summary>
    private static Rect Rectangle(double left, double top, double right, double bottom)
    {
        double width = Math.Max(0, right - left), height = Math.Max(0, bottom - top);
        return double.IsFinite(width) && double.IsFinite(height) && width > 0 && height > 0
            ? new Rect(left, top, width, height) : Rect.Empty;
    }
    private static bool IsFiniteArea(Rect rect) => !rect.IsEmpty && rect.Width > 0 && rect.Height > 0
            && double.IsFinite(rect.Left) && double.IsFinite(rect.Top) && double.IsFinite(rect.Right) && double.IsFinite(rect.Bottom);
    /// <summary>
    /// Corners may arrive in either order, for example from a drag that goes up or left. The result
    /// is clipped to the viewport and grown to at least minimumHeight, centred on the selection.
    /// </summary>
    public static Rect Intersect(Rect viewport, double left, double top, double right, double bottom, double minimumHeight = 1)
    {
        if (!IsFiniteArea(viewport) || !double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(right)
            || !double.IsFinite(bottom) || !double.IsFinite(minimumHeight) || minimumHeight < 0) return Rect.Empty;
        var l = Math.Min(left, right); var r = Math.Max(left, right);
        var t = Math.Min(top, bottom); var b = Math.Max(top, bottom);
        // Touching the viewport horizontally counts as outside. Touching it vertically counts as
        // inside, so a flat selection on the top or bottom edge still grows to the minimum height.
        if (r <= viewport.Left || l >= viewport.Right || b < viewport.Top || t > viewport.Bottom) return Rect.Empty;
        l = Math.Max(l, viewport.Left); r = Math.Min(r, viewport.Right); t = Math.Max(t, viewport.Top); b = Math.Min(b, viewport.Bottom);
        // For example, with a viewport from 0 to 100 and a flat selection at 50, t becomes 49.5
        // and b becomes 50.5 when the minimum height is 1.
        var required = Math.Min(minimumHeight, viewport.Height);
        if (b - t < required)
        {
            t = Math.Clamp((t + (b - t) / 2) - (required / 2), viewport.Top, viewport.Bottom - required);
            b = Math.Min(viewport.Bottom, t + required);
        }
        return Rectangle(l, t, r, b);
    }
    /// <summary>
    /// Returns the bands above and below the clipped selection, plus the left and right bands
    /// beside it when requested; empty bands are dropped.
    /// </summary>
    public static Rect[] FadeRegions(Rect viewport, Rect selection, bool includeSides = false)
    {
        if (!IsFiniteArea(viewport) || !IsFiniteArea(selection)) return Array.Empty<Rect>();
        // A minimum height of 0 means the fade follows the selection exactly, with no expansion.
        var interest = Intersect(viewport, selection.Left, selection.Top, selection.Right, selection.Bottom, 0);
        if (interest.IsEmpty) return Array.Empty<Rect>();
        var regions = new List<Rect>(includeSides ? 4 : 2);
        void Add(double left, double top, double right, double bottom) { var region = Rectangle(left, top, right, bottom); if (!region.IsEmpty) regions.Add(region); }
        Add(viewport.Left, viewport.Top, viewport.Right, interest.Top);
        Add(viewport.Left, interest.Bottom, viewport.Right, viewport.Bottom);
        if (includeSides) { Add(viewport.Left, interest.Top, interest.Left, interest.Bottom); Add(interest.Right, interest.Top, viewport.Right, interest.Bottom); }
        return regions.ToArray();
    }
}
