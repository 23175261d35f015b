/*
 * A WPF element that draws named x/y curves as line plots, with dashed vertical markers,
 * gridlines, axis labels and captions. Set stores copies of the curves, the markers and the
 * captions, then invalidates the visual so that OnRender repaints from that state. Snapshot
 * returns another copy of the same state. OnRender drops malformed curves, scales both axes to the
 * combined range of the remaining ones, then draws the grid, the markers, the clipped curves and a
 * legend row.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

internal sealed record GradientDesignCurve(string Name, double[] X, double[] Y);
internal sealed record GradientDesignMarker(string Name, double X);
internal sealed class GradientDesignPlot : FrameworkElement
{
    private static readonly Color[] Colors = [(Color)ColorConverter.ConvertFromString("#4D82E5"), (Color)ColorConverter.ConvertFromString("#D48637"), (Color)ColorConverter.ConvertFromString("#9B74DA"), (Color)ColorConverter.ConvertFromString("#29A19B")];
    private GradientDesignCurve[] curves = [];
    private GradientDesignMarker[] markers = [];
    private string xCaption = "";
    private string yCaption = "";
    private string caption = "";
    public void Set(GradientDesignCurve[] values, string x = "", string y = "", string title = "", GradientDesignMarker[]? events = null)
    {
        // Each curve's arrays are copied, so later edits by the caller to the passed arrays do not
        // change what is drawn.
        curves = [.. values.Select(c => c with { X = [.. c.X], Y = [.. c.Y] })];
        markers = events is null ? [] : [.. events];
        xCaption = x; yCaption = y; caption = title;
        InvalidateVisual();
    }
    internal object Snapshot() => new { curves = curves.Select(c => c with { X = [.. c.X], Y = [.. c.Y] }).ToArray(), markers = markers.ToArray(), xCaption, yCaption, caption };

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        Brush ink = TryFindResource("InkBrush") as Brush ?? Brushes.Navy, panel = TryFindResource("PanelBrush") as Brush ?? Brushes.White, line = TryFindResource("LineBrush") as Brush ?? Brushes.Gray, muted = TryFindResource("MutedBrush") as Brush ?? ink;
        double width = ActualWidth, height = ActualHeight;
        // Below 150 by 120 pixels nothing is drawn at all, not even the panel background.
        if (width < 150 || height < 120) return;
        drawing.DrawRoundedRectangle(panel, new Pen(line, 1), new Rect(0, 0, width, height), 6, 6);
        void Text(string value, double x, double y, double size = 11, Brush? brush = null) => drawing.DrawText(new FormattedText(value, UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush ?? ink, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        // A curve is plotted only if it has at least two points, equal X and Y lengths and only
        // finite values; other curves are skipped.
        Text(caption, 14, 9, 12); GradientDesignCurve[] valid = [.. curves.Where(c => c.X.Length > 1 && c.X.Length == c.Y.Length && c.X.All(double.IsFinite) && c.Y.All(double.IsFinite))];
        if (valid.Length == 0) { Text(UiText.Language == "es" ? "Sin datos calculados" : "No computed data", 20, 65, 12, muted); return; }
        double xmin = valid.SelectMany(c => c.X).Min(), xmax = valid.SelectMany(c => c.X).Max(), ymin = valid.SelectMany(c => c.Y).Min(), ymax = valid.SelectMany(c => c.Y).Max();
        // Equal minimum and maximum values are widened so that the scaling functions never divide
        // by zero. The y range is then padded by 7% on each side: y from 0 to 10 becomes -0.7 to
        // 10.7.
        if (xmax == xmin) xmax = xmin + 1; if (ymax == ymin) { ymin -= .5; ymax += .5; } double pad = (ymax - ymin) * .07; ymin -= pad; ymax += pad;
        // The margins leave room for the y labels on the left and for the caption and legend row
        // on top; the plot area never shrinks below 50 by 45 pixels.
        Rect bounds = new(62, 42, Math.Max(50, width - 82), Math.Max(45, height - 88));
        double X(double x) => bounds.Left + (x - xmin) / (xmax - xmin) * bounds.Width;
        // The y value is subtracted from the bottom edge because screen y grows downward.
        double Y(double y) => bounds.Bottom - (y - ymin) / (ymax - ymin) * bounds.Height;
        // Four lines sit at thirds of the plot area. The y labels fall from ymax and the x labels
        // rise from xmin, each shown with three significant digits.
        for (int i = 0; i <= 3; i++) { double y = bounds.Top + bounds.Height * i / 3; drawing.DrawLine(new Pen(line, .5), new Point(bounds.Left, y), new Point(bounds.Right, y)); Text((ymax - (ymax - ymin) * i / 3).ToString("G3", UiText.Culture), 6, y - 6, 10, muted); double x = bounds.Left + bounds.Width * i / 3; Text((xmin + (xmax - xmin) * i / 3).ToString("G3", UiText.Culture), x - 12, bounds.Bottom + 4, 10, muted); }
        drawing.DrawRectangle(null, new Pen(line, 1), bounds);
        // Markers that are outside the x range or not finite are skipped. Each label is clamped to
        // lie between the left edge and 60 pixels short of the right edge.
        foreach (var marker in markers.Where(m => double.IsFinite(m.X) && m.X >= xmin && m.X <= xmax)) { double mx = X(marker.X); var markerPen = new Pen(muted, 1) { DashStyle = System.Windows.Media.DashStyles.Dash }; drawing.DrawLine(markerPen, new Point(mx, bounds.Top), new Point(mx, bounds.Bottom)); Text(marker.Name, Math.Min(bounds.Right - 60, Math.Max(bounds.Left, mx + 3)), bounds.Top + 3, 9, muted); }
        double lx = 65;
        for (int i = 0; i < valid.Length; i++)
        {
            // Colours are assigned by position among the valid curves and cycle, so the fifth
            // valid curve reuses the first colour.
            Brush stroke = new SolidColorBrush(Colors[i % Colors.Length]) { }; ((SolidColorBrush)stroke).Freeze();
            StreamGeometry g = new(); using (StreamGeometryContext c = g.Open()) { c.BeginFigure(new Point(X(valid[i].X[0]), Y(valid[i].Y[0])), false, false); for (int j = 1; j < valid[i].X.Length; j++) c.LineTo(new Point(X(valid[i].X[j]), Y(valid[i].Y[j])), true, false); }
            drawing.PushClip(new RectangleGeometry(bounds));
            drawing.DrawGeometry(null, new Pen(stroke, 1.6), g);
            drawing.Pop();
            // Each legend entry moves the next one right by 6 pixels per character plus 20, capped
            // at 300; a 10-character name moves it by 80.
            Text(valid[i].Name, lx, 27, 10, stroke); lx += Math.Min(300, valid[i].Name.Length * 6 + 20);
        }
        Text(xCaption, Math.Max(65, bounds.Left + bounds.Width / 2 - 90), height - 19, 11, muted); Text(yCaption, 7, 27, 10, muted);
    }
}
