/*
 * Draws a line chart of a signal against positive axis values on a log scale, with intensity shown
 * as a percentage of the largest value. OnRender pairs the two sequences, keeps only finite
 * entries with positive axis values, sorts them by axis value, and then draws gridlines, ticks,
 * the curve, point dots and boxed endpoints. Local helpers map data to pixels and keep text within
 * the element's width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    internal sealed partial class OriginalProfile : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            CultureInfo cf = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
            // PixelsPerDip is passed to FormattedText so that text is rendered for the monitor's
            // DPI.
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Brush ink = Res("InkBrush", Brushes.DarkSlateGray);
            Brush line = Res("LineBrush", Brushes.LightGray);
            Brush accent = Res("AccentBrush", Brushes.Teal);
            Brush panel = Res("PanelBrush", Brushes.White);
            // The panel is filled before the size check, so even a tiny element shows its
            // background.
            dc.DrawRectangle(panel, null, new Rect(RenderSize));
            if (ActualWidth < 225 || ActualHeight < 125) return;
            // Zip stops at the shorter sequence. Axis values must be positive because X takes
            // their log10.
            var points = axis.Zip(signal, (q, v) => (q, v)).Where(x => double.IsFinite(x.q) && x.q > 0 && double.IsFinite(x.v))
                .OrderBy(x => x.q).ToArray();
            // DefaultIfEmpty turns an empty set into 0 instead of an exception, and the check
            // below then rejects it.
            double peak = points.Select(x => x.v).DefaultIfEmpty().Max();
            double lo, hi;
            // Equal first and last axis values would make hi - lo zero, so X would divide by zero.
            if (points.Length < 2 || peak <= 0 || points[^1].q <= points[0].q)
            {
                Text(es ? "Sin señal original disponible" : "No original signal available", 8, 8, 13, false);
                return;
            }
            lo = Math.Log10(points[0].q); hi = Math.Log10(points[^1].q);
            // For example, a last value of 2500 gives hi ≈ 3.4, so the labels are divided by 1000
            // and one reads 2.5.
            bool kda = mass && hi >= 3;
            Rect rect = new(51, 30, Math.Max(40, ActualWidth - 89), Math.Max(34, ActualHeight - 94));
            var pen = new Pen(line, 1);
            var curvePen = new Pen(accent, 2.3) { LineJoin = PenLineJoin.Round };
            Text(es ? "Intensidad original (% del máximo)" : "Original intensity (% of peak)", 5, 1, 13, false);
            for (int i = 0; i <= 4; i++)
            {
                // Five gridlines sit at 0, 25, 50, 75 and 100 % of the peak.
                double y = Y(peak * i / 4); dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
                int label = i * 25;
                Text(label.ToString(cf), 5, y - 9, 13, false);
            }
            int count = ActualWidth >= 680 ? 6 : 4;
            for (int i = 0; i < count; i++)
            {
                // Ticks are evenly spaced in log space: with lo = 1, hi = 3 and count = 4, they
                // fall at 10, 46.4, 215 and 1000.
                double delay = Math.Pow(10, lo + (hi - lo) * i / (count - 1));
                double x = X(delay);
                dc.DrawLine(pen, new Point(x, rect.Top), new Point(x, rect.Bottom));
                double label = delay / (kda ? 1_000 : 1);
                Text(label.ToString("G3", cf), x, rect.Bottom + 5, 12, true);
            }
            var geom = new StreamGeometry();
            using (var g = geom.Open())
            {
                g.BeginFigure(new Point(X(points[0].q), Y(points[0].v)), false, false);
                foreach (var p in points.Skip(1)) g.LineTo(new Point(X(p.q), Y(p.v)), true, false);
            }
            geom.Freeze();
            dc.DrawGeometry(null, curvePen, geom);
            foreach (var p in points)
            {
                // Dense series get smaller dots so the curve stays readable.
                double r = points.Length > 150 ? 1.45 : 2.2;
                dc.DrawEllipse(accent, null, new Point(X(p.q), Y(p.v)), r, r);
            }
            var borderPen = new Pen(ink, 1.4);
            foreach (var p in new[] { points[0], points[^1] }) dc.DrawRectangle(panel, borderPen,
                new Rect(X(p.q) - 3.5, Y(p.v) - 3.5, 7, 7));
            Text((mass ? es ? "Masa aparente" : "Apparent mass" : "D (10⁻⁹ m²/s, log)") + (kda ? " (kDa, log)" : mass ? " (Da, log)" : ""),
                rect.Left + rect.Width / 2, rect.Bottom + 24, 14, true);
            Text(es ? "□ Primer y último punto calculados" : "□ First and last calculated points",
                rect.Left + rect.Width / 2, rect.Bottom + 44, 12, true);

            Brush Res(string k, Brush d) => TryFindResource(k) as Brush ?? d;
            void Text(string s, double x, double y, double size = 13, bool center = false)
            {
                var t = new FormattedText(s, cf, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, ink, dip);
                // The clamp keeps each label between 0 and the element width minus the text width.
                dc.DrawText(t, new Point(Math.Clamp(center ? x - t.Width / 2 : x, 0, Math.Max(0, ActualWidth - t.Width)), y));
            }
            // The first point maps to rect.Left and the last to rect.Right, because
            // log10(last/first) equals hi - lo.
            double X(double q) => rect.Left + Math.Log10(q / points[0].q) / (hi - lo) * rect.Width;
            // A value equal to peak maps to rect.Top and 0 maps to rect.Bottom. Negative values
            // fall below the plot.
            double Y(double v) => rect.Bottom - v / peak * rect.Height;
        }
    }
}
