/*
 * Draws a framed line chart of one or more series over a shared axis. The axis is linear and
 * reversed in "ppm" mode and base-10 logarithmic in every other mode. Set stores the data and
 * requests a redraw, and OnRender rebuilds the whole picture on each pass. It keeps only the
 * usable axis points, sorts them, scales the values into a plot rectangle, and draws the grid with
 * tick labels, the series paths, a zero line and a legend. A series whose length differs from the
 * axis is left out of the plot but still gets a legend entry.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

internal sealed class ProjectionComponentCurve : FrameworkElement
{
    internal sealed record Series(string Label, double[] Values, Color Color, bool Dashed = false);

    private double[] axis = [];
    private Series[] series = [];
    private string mode = "DOSY";
    private string heading = "";
    private string? subtitle;
    private bool signed;

    /// <summary>
    /// The arrays are stored by reference, so later changes the caller makes to them appear on the
    /// next render.
    /// </summary>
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

    /// <summary>
    /// Mode, heading and subtitle are kept, so the empty panel still shows the last heading above
    /// the no-profile message.
    /// </summary>
    internal void Clear()
    {
        axis = [];
        series = [];
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below this size nothing is drawn, not even the panel.
        if (ActualWidth < 100 || ActualHeight < 90) return;
        Brush ink = TryFindResource("InkBrush") as Brush ?? Brushes.DarkSlateGray;
        Brush muted = TryFindResource("MutedBrush") as Brush ?? Brushes.SlateGray;
        Brush panel = TryFindResource("PanelBrush") as Brush ?? Brushes.White;
        Brush line = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
        dc.DrawRoundedRectangle(panel, new Pen(line, 1), new Rect(0, 0, ActualWidth, ActualHeight), 7, 7);
        Text(heading, 10, 7, 13, ink, ActualWidth - 20);
        Text(subtitle ?? (UiText.Language == "es" ? "Escala vertical propia · amplitudes sin normalizar" : "Own vertical scale · unnormalised amplitudes"), 10, 25, 10, muted, ActualWidth - 20);
        // good holds axis indices ordered by axis value, keeping only finite values that are also
        // positive outside ppm mode, because those modes take a log.
        int[] good = Enumerable.Range(0, axis.Length).Where(i => double.IsFinite(axis[i])
            && (mode == "ppm" || axis[i] > 0)).OrderBy(i => axis[i]).ToArray();
        if (good.Length < 2 || series.Length == 0)
        {
            Text(UiText.Language == "es" ? "Sin perfil observado disponible" : "No observed profile available", 12, 45, 12, muted, ActualWidth - 24);
            return;
        }
        // Margins leave 58 px on the left for value labels and space below for tick labels, the
        // axis label and the legend.
        Rect area = new(58, 48, Math.Max(20, ActualWidth - 77), Math.Max(30, ActualHeight - 122));
        double Pos(int i) => mode == "ppm" ? axis[i] : Math.Log10(axis[i]);
        double lo = good.Min(Pos), hi = good.Max(Pos);
        // If every usable point sits at the same position the range is zero, and only the panel
        // and titles are drawn.
        if (!(hi > lo)) return;
        double[] values = series.Where(s => s.Values.Length == axis.Length)
                                .SelectMany(s => good.Select(i => s.Values[i])).Where(double.IsFinite).ToArray();
        // Unsigned charts are anchored at zero and get 4% padding only at the top. Example: values
        // 2 to 10 give a range of 0 to 10.4.
        double max = values.DefaultIfEmpty(0).Max(), min = signed ? Math.Min(0, values.DefaultIfEmpty(0).Min()) : 0;
        // With no finite values, or all values zero, the range falls back to 0 to 1.
        if (!(max > min)) { max = Math.Max(1, max); min = Math.Min(0, min); }
        double pad = (max - min) * .04; max += pad; if (signed) min -= pad;
        // Outside DOSY and ppm, when the top of the range reaches 1000 the tick labels are divided
        // by 1000 and the unit reads kDa.
        bool mda = mode is not "DOSY" and not "ppm" && Math.Pow(10, hi) >= 1000;
        for (int n = 0; n < 4; n++)
        {
            double fr = n / 3.0, x = area.Left + fr * area.Width, y = area.Bottom - fr * area.Height;
            dc.DrawLine(new Pen(line, .6), new Point(area.Left, y), new Point(area.Right, y));
            dc.DrawLine(new Pen(line, .6), new Point(x, area.Top), new Point(x, area.Bottom));
            double axisValue = min + fr * (max - min);
            Text(axisValue.ToString("G3", UiText.Culture), 2, y - 7, 10, muted, 52);
            // Log ticks are spaced evenly in the exponent. Example: lo=2 and hi=5 give 100, 1000,
            // 10000 and 100000.
            double raw = mode == "ppm" ? hi - fr * (hi - lo) : Math.Pow(10, lo + fr * (hi - lo));
            Text((mda ? raw / 1000 : raw).ToString("G3", UiText.Culture), Math.Clamp(x - 20, area.Left - 9, Math.Max(area.Left - 9, ActualWidth - 52)), area.Bottom + 4, 10, muted, 55);
        }
        dc.PushClip(new RectangleGeometry(area));
        double Y(double v) => area.Bottom - (v - min) / (max - min) * area.Height;
        // In ppm mode larger shifts are placed further left.
        double X(int i) => area.Left + (mode == "ppm" ? hi - Pos(i) : Pos(i) - lo) / (hi - lo) * area.Width;
        foreach (var s in series.Where(s2 => s2.Values.Length == axis.Length))
        {
            StreamGeometry geometry = new();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                bool f = true; int prev = -1;
                foreach (int i in good)
                {
                    if (!double.IsFinite(s.Values[i]))
                    {
                        f = true; prev = -1; continue;
                    }
                    // Indices are not neighbours in the original array, so a new figure starts
                    // instead of drawing a line across a filtered or out-of-order point.
                    if (prev >= 0 && Math.Abs(i - prev) != 1) f = true;
                    var point = new Point(X(i), Y(s.Values[i]));
                    if (f) { ctx.BeginFigure(point, false, false); f = false; }
                    else ctx.LineTo(point, true, false);
                    prev = i;
                }
            }
            SolidColorBrush brush = new(s.Color);
            dc.DrawGeometry(null, new Pen(brush, 1.5) { DashStyle = s.Dashed ? DashStyles.Dash : DashStyles.Solid }, geometry);
        }
        // The zero baseline is drawn only when the value range crosses zero.
        if (min < 0 && max > 0) dc.DrawLine(new Pen(muted, .7), new Point(area.Left, Y(0)), new Point(area.Right, Y(0)));
        dc.Pop();
        string label = mode == "ppm" ? "δ / ppm"
                     : mode == "DOSY" ? "D / 10⁻⁹ m² s⁻¹ (log)"
                     : (UiText.Language == "es" ? "M aparente / " : "Apparent M / ") + (mda ? "kDa" : "Da") + " (log)";
        Text(label, area.Left + area.Width * .25, area.Bottom + 22, 11, muted, area.Width * .75);
        double lx = 12;
        foreach (var s in series)
        {
            // Each legend entry gets an equal share of the width, at least 30 px, so many series
            // can run past the right edge.
            double cw = Math.Max(30, (ActualWidth - 24) / series.Length);
            dc.DrawLine(new Pen(new SolidColorBrush(s.Color), 2), new Point(lx, ActualHeight - 21), new Point(lx + 14, ActualHeight - 21));
            Text(s.Label, lx + 18, ActualHeight - 30, 10, ink, cw - 22);
            lx += cw;
        }
        // The height limit stops text from running below the bottom of the control, and the colour
        // defaults to ink.
        void Text(string value, double x, double y, double size = 11, Brush? color = null, double? width = null)
        {
            FormattedText text = new(value, UiText.Culture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, color ?? ink,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            if (width is { } w) text.MaxTextWidth = Math.Max(1, w);
            text.MaxTextHeight = Math.Max(1, ActualHeight - y - 2);
            dc.DrawText(text, new Point(x, y));
        }
    }
}
