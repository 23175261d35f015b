using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

internal sealed class PointReviewPlot : FrameworkElement
{
    private ReferenceAttenuationReviewData? data;
    private ReferenceManualPointSelectionEvidence? evidence;
    private bool residual;
    private bool en;
    private (Point, int)[] hitPoints = [];
    public event Action<int>? PointClicked;

    public PointReviewPlot()
    {
        // Only the single nearest finite hit point counts, and only within 12 px of the click; a
        // click farther away does nothing.
        MouseLeftButtonDown += (_, args) =>
        {
            var p = args.GetPosition(this);
            var candidates = hitPoints.Where(h => double.IsFinite(h.Item1.X) && double.IsFinite(h.Item1.Y))
                .OrderBy(h => (h.Item1 - p).LengthSquared).Take(1).ToArray();
            if (candidates.Length == 1 && (candidates[0].Item1 - p).Length <= 12)
                PointClicked?.Invoke(candidates[0].Item2);
        };
        ToolTip = UiText.Language == "en"
            ? "Click an observation to select/exclude its whole b group."
            : "Pulsa una observación para seleccionar/excluir todo su grupo b.";
    }

    public void Set(ReferenceAttenuationReviewData observations, ReferenceManualPointSelectionEvidence fit, bool residuals, bool english)
    {
        data = observations;
        evidence = fit;
        residual = residuals;
        en = english;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var ink = TryFindResource("InkBrush") as Brush ?? Brushes.Navy;
        var muted = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;
        var line = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
        var panel = TryFindResource("PanelBrush") as Brush ?? Brushes.White;
        dc.DrawRoundedRectangle(panel, new Pen(line, 1), new Rect(0, 0, ActualWidth, ActualHeight), 7, 7);
        Label(residual ? (en ? "02 · Residuals · all acquired experiments" : "02 · Residuos · todos los experimentos")
            : (en ? "01 · Attenuation · signed original intensity" : "01 · Atenuación · intensidad original firmada"),
            10, 9, 12);
        if (data is null || evidence is null || ActualWidth < 160 || ActualHeight < 120) return;
        var v = data; var f = evidence;
        // BSi values are scaled by 1e-6 for the axis, so b is plotted in s·mm⁻² rather than s·m⁻²;
        // for example 2.5e9 becomes 2500.
        var x = v.BSi.Select(bi => bi * 1e-6).ToArray();
        // Residual mode plots the selected-fit residuals, and a null residual becomes 0 here;
        // those points are skipped later, so the substituted zero is never drawn as a point.
        var y = residual ? f.SelectedResidual.Select(r => r ?? 0).ToArray() : v.NormalizedSignal;
        var full = f.FullFit?.Prediction ?? [];
        var fit = f.SelectedFit?.Prediction ?? [];
        // The y range covers every value that can be drawn, and appending 0 keeps the zero line
        // inside the axis even when all values share one sign.
        var drawn = residual
            ? f.FullResidual.Concat(f.SelectedResidual).Where(v => v is not null).Select(v => v!.Value).Where(double.IsFinite).Append(0).ToArray()
            : y.Concat(full).Concat(fit).Where(double.IsFinite).Append(0).ToArray();
        double xmin = x.Min(), xmax = x.Max(), ymin = drawn.Min(), ymax = drawn.Max();
        // A single b value or a flat series would give a zero span, which makes SX or SY divide by
        // zero; widening the range keeps the scale finite.
        if (xmin == xmax) xmax = xmin + 1;
        if (ymin == ymax) { ymin -= .5; ymax += .5; }
        // The 10% padding keeps points and curves at the extremes away from the frame; a range of
        // 0..1 becomes -0.1..1.1.
        var pad = (ymax - ymin) * .10; ymin -= pad; ymax += pad;
        bool narrow = ActualWidth < 500;
        // Narrow layouts put the legend on a second row, so the plot area starts lower to leave
        // room for it.
        double fitTop = narrow ? 65 : 49;
        var area = new Rect(58, fitTop, Math.Max(30, ActualWidth - 73), Math.Max(30, ActualHeight - fitTop - 38));
        for (int i = 0; i <= 3; i++)
        {
            var xx = area.Left + area.Width * i / 3; var yy = area.Top + area.Height * i / 3;
            dc.DrawLine(new Pen(line, .5), new Point(xx, area.Top), new Point(xx, area.Bottom));
            dc.DrawLine(new Pen(line, .5), new Point(area.Left, yy), new Point(area.Right, yy));
            Label((xmin + (xmax - xmin) * i / 3).ToString("G3", UiText.Culture), xx - 13, area.Bottom + 5, 9, muted);
            Label((ymax - (ymax - ymin) * i / 3).ToString("G3", UiText.Culture), 4, yy - 6, 9, muted);
        }
        dc.DrawRectangle(null, new Pen(line, 1), area);
        if (ymin <= 0 && ymax >= 0) dc.DrawLine(new Pen(muted, .7) { DashStyle = DashStyles.Dot }, new Point(area.Left, SY(0)), new Point(area.Right, SY(0)));
        var selectedBrush = new SolidColorBrush(Color.FromRgb(77, 130, 229));
        var fullBrush = new SolidColorBrush(Color.FromRgb(16, 157, 141));
        var excludedFitBrush = new SolidColorBrush(Color.FromRgb(222, 125, 40));
        Label(residual ? (en ? "● selected-fit residuals" : "● residuos del ajuste seleccionado") : (en ? "● selected   ○ excluded" : "● seleccionados   ○ excluidos"), 12, 29, 10, selectedBrush);
        if (residual) Label(en ? "○ full-fit residuals" : "○ residuos del ajuste completo", narrow ? 12 : Math.Max(190, ActualWidth / 2), narrow ? (fitTop - 21) : 29, 10, excludedFitBrush);
        else { Label(en ? "— selected fit" : "— ajuste seleccionado", narrow ? 12 : ActualWidth * .49, narrow ? (fitTop - 21) : 29, 10, fullBrush); Label(en ? "– full fit" : "– completo", narrow ? 175 : ActualWidth * .78, narrow ? (fitTop - 21) : 29, 10, excludedFitBrush); }
        dc.PushClip(new RectangleGeometry(area));
        if (!residual) { Line(full, excludedFitBrush, true); Line(fit, fullBrush, false); }
        // Hit positions are rebuilt on every render, so clicks always resolve against the current
        // layout and scale.
        var hits = new List<(Point, int)>();
        // Full-fit residual markers go into the hit list before the selected markers. Both carry
        // the same index i, so a click on either one toggles the same b group.
        if (residual)
            for (int i = 0; i < x.Length; i++) if (f.FullResidual[i] is { } ex && double.IsFinite(ex))
                {
                    var p = new Point(SX(x[i]), SY(ex));
                    hits.Add((p, i)); dc.DrawEllipse(panel, new Pen(excludedFitBrush, 1.3), p, 4.1, 4.1);
                }
        for (int i = 0; i < x.Length; i++)
        {
            // This skip depends on SelectedResidual, Used and FullResidual having the same length
            // as x, because all of them are indexed by i.
            if (residual && f.SelectedResidual[i] is null) continue;
            var p = new Point(SX(x[i]), SY(y[i]));
            hits.Add((p, i));
            dc.DrawEllipse(f.Used[i] ? selectedBrush : panel, new Pen(f.Used[i] ? selectedBrush : muted, 1.3), p, 3.4, 3.4);
        }
        // Assigning hitPoints inside OnRender means that before the first valid render, or when
        // data is missing, clicks find nothing, or find the positions from the previous render.
        hitPoints = hits.ToArray();
        dc.Pop();
        Label("b / s·mm⁻²", area.Left + area.Width / 2 - 30, ActualHeight - 16, 10, muted);
        void Line(double[] values, Brush brush, bool dashed)
        {
            // A curve is drawn only when it has one finite value per observation; any other
            // prediction, including an empty one, is skipped rather than drawn partially.
            if (values.Length != x.Length || values.Any(v => !double.IsFinite(v))) return;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                bool first = true;
                // Points are joined in ascending b order so the curve does not zigzag when
                // acquisitions are stored out of order.
                foreach (var i in Enumerable.Range(0, x.Length).OrderBy(i => x[i]))
                {
                    var p = new Point(SX(x[i]), SY(values[i]));
                    if (first) { c.BeginFigure(p, false, false); first = false; } else c.LineTo(p, true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(brush, 1.6) { DashStyle = dashed ? DashStyles.Dash : DashStyles.Solid }, g);
        }
        void Label(string text, double x, double y, double size = 10, Brush? color = null)
        {
            var t = new FormattedText(text, UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, color ?? ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Text wider than the control is trimmed to one line with an ellipsis, and it is never
            // given less than 20 px.
            if (t.Width > ActualWidth - 8)
            {
                t.MaxTextWidth = Math.Max(20, ActualWidth - 8); t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis;
            }
            // The label is clamped horizontally so it always starts at least 4 px inside the left
            // and right edges.
            x = Math.Max(4, Math.Min(x, ActualWidth - t.Width - 4));
            dc.DrawText(t, new Point(x, y));
        }
        double SX(double value) => area.Left + (value - xmin) / (xmax - xmin) * area.Width;
        double SY(double value) => area.Bottom - (value - ymin) / (ymax - ymin) * area.Height;
    }

    private void Evidence_MouseDown(object sender, MouseButtonEventArgs args)
    {
        var p = args.GetPosition(this);
        var candidates = hitPoints.Where(h => double.IsFinite(h.Item1.X) && double.IsFinite(h.Item1.Y))
            .OrderBy(h => (h.Item1 - p).LengthSquared).Take(1).ToArray();
        if (candidates.Length == 1 && (candidates[0].Item1 - p).Length <= 12)
            PointClicked?.Invoke(candidates[0].Item2);
    }
}

/// <summary>
/// Provenance for one spectrum in a report. The nullable fields have no value when the acquisition
/// does not supply them.
/// </summary>
#if REPORT_SPECTRUM_CONTRIBUTION_REPEAT // repeat; ReportAttenuatingSpectra.cs holds the copy in use (nullable AcqusSha256)
public sealed record ReportSpectrumContribution(int SourceIndex, string SourceId, string SourceLabel, int RowIndex, int? ExperimentNumber, double BValueSi, double? GradientPercent, double? DeltaSeconds, string SourceFingerprint, string AcqusSha256, string IdentityEvidence);
#endif
