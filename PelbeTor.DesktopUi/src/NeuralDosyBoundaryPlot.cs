/*
 * Draws one column of a neural DOSY fit as a WPF plot, with b values on the x axis and signed
 * normalized intensity on the y axis. Set stores a copy of the b values and the column, then asks
 * for a redraw. OnRender picks one y range that covers every series plus zero, draws gridlines and
 * axis labels, then draws the full prediction and the dashed lower and upper boundary curves, and
 * finally the observed points. The local mapping P places every point, and the array order sorts
 * indexes by b so that each curve runs from left to right.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Original locations plus predicted contribution and its lower and upper boundaries.</summary>
public sealed class NeuralDosyBoundaryPlot : FrameworkElement
{
    private double[] b = Array.Empty<double>();
    private NeuralDosyBoundaryColumn? column;

    public void Set(double[] originalBSi, NeuralDosyBoundaryColumn value)
    {
        // The array is copied, so later changes to the caller's array leave the plot alone until
        // Set is called again.
        b = originalBSi.ToArray();
        column = value;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth, height = ActualHeight;
        // Below 180 by 130 pixels nothing is drawn, not even the white background.
        if (width < 180 || height < 130) return;
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
        NeuralDosyBoundaryColumn? value = column;
        if (value is null) return;
        var font = new Typeface("Segoe UI");
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Text($"δ {value.Ppm.ToString("F4", UiText.Culture)} ppm · {b.Length} {(UiText.Language == "es" ? "adquisiciones originales" : "original acquisitions")}", 12, 7, 13, width - 24);
        var rect = new Rect(68, 35, Math.Max(20, width - 91), Math.Max(20, height - 96));
        double[] observed = value.Shape.NormalizedSignedObserved;
        // Zero is added so the dashed baseline always falls inside the y range. Missing boundaries
        // add no values.
        double[] allValues = observed
            .Concat(value.FullStoredPrediction)
            .Concat(value.Lower?.PredictedContribution ?? Array.Empty<double>())
            .Concat(value.Upper?.PredictedContribution ?? Array.Empty<double>())
            .Append(0).ToArray();
        double ymin = allValues.Min(), ymax = allValues.Max();
        // The floor of 1e-9 keeps the range nonzero when all values are equal. For example, values
        // from -0.2 to 1.0 give a margin of 1.2, so the range becomes -0.308 to 1.144.
        double margin = Math.Max(1e-9, ymax - ymin);
        ymin -= 0.09 * margin; ymax += 0.12 * margin;
        // With no b values there is nothing to place on the b axis, and with all b values equal
        // span is zero, so P centres the points instead of dividing by zero.
        if (b.Length == 0) return;
        double minB = b.Min(), maxB = b.Max(), span = maxB - minB;
        int[] order = Enumerable.Range(0, b.Length).OrderBy(i => b[i]).ToArray();

        for (int tick = 0; tick <= 4; tick++) {
            double y = rect.Top + rect.Height * tick / 4.0;
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(229, 237, 244)), 0.8), new Point(rect.Left, y), new Point(rect.Right, y));
            Text((ymax - (ymax - ymin) * tick / 4.0).ToString("G3", UiText.Culture), 4, y - 7, 11);
            double x = rect.Left + rect.Width * tick / 4.0;
            // The tick value is multiplied by 1e-6 before it is formatted. The x position is
            // clamped so the label stays between the plot's left edge and 35 px short of its right
            // edge.
            Text(((minB + span * tick / 4.0) * 1e-6).ToString("G4", UiText.Culture), Math.Clamp(x - 17, rect.Left, rect.Right - 35), rect.Bottom + 7, 11);
        }
        double zero = P(0, 0).Y;
        dc.DrawLine(new Pen(Brushes.SlateGray, 1) { DashStyle = DashStyles.Dash }, new Point(rect.Left, zero), new Point(rect.Right, zero));

        // The clip reaches 5 px past each side, so markers of radius 3.4 that sit at the first or
        // last b are not cut off.
        dc.PushClip(new RectangleGeometry(new Rect(rect.Left - 5, rect.Top, rect.Width + 10, rect.Height)));
        Curve(value.FullStoredPrediction, Brushes.Teal, false);
        Curve(value.Lower?.PredictedContribution ?? Array.Empty<double>(), Brushes.DarkOrange, true);
        Curve(value.Upper?.PredictedContribution ?? Array.Empty<double>(), Brushes.MediumVioletRed, true);
        foreach (int i in order)
            dc.DrawEllipse(Brushes.White, new Pen(Brushes.RoyalBlue, 1.4), P(i, observed[i]), 3.4, 3.4);
        dc.Pop();
        dc.DrawRectangle(null, new Pen(Brushes.SlateGray, 0.8), rect);
        Text("I / I(bmin) · " + (UiText.Language == "es" ? "escala firmada" : "signed scale"), 12, height - 26, 11, Math.Max(1, width * 0.6));
        Text("b / s·mm⁻²", Math.Max(rect.Left, width - 130), height - 26, 11);

        void Text(string text, double x, double y, double size = 11, double? maxWidth = null)
        {
            var ft = new FormattedText(text, UiText.Culture, FlowDirection.LeftToRight, font, size, Brushes.DarkSlateGray, dpi);
            if (maxWidth is double width) { ft.MaxTextWidth = Math.Max(1, width); ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis; }
            dc.DrawText(ft, new Point(x, y));
        }

        Point P(int row, double value) => new(
            rect.Left + (span > 0 ? rect.Width * (b[row] - minB) / span : rect.Width / 2),
            rect.Bottom - rect.Height * (value - ymin) / (ymax - ymin));

        void Curve(double[] y, Brush brush, bool dashed)
        {
            // A series whose length differs from the b array is skipped. This includes the empty
            // arrays used for missing boundaries, and it also keeps order[0] valid below.
            if (y.Length != b.Length) return;
            var pen = new Pen(brush, 1.7);
            if (dashed) pen.DashStyle = DashStyles.Dash;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open()) {
                // The figure is neither filled nor closed, so it draws as an open polyline.
                context.BeginFigure(P(order[0], y[order[0]]), false, false);
                for (int m = 1; m < order.Length; m++)
                    context.LineTo(P(order[m], y[order[m]]), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }
    }
}
