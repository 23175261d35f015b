/*
 * Shows one snapshot's observations as a labelled scatter chart plus a read-only table, in English
 * when Core.UiText.Language is "en" and in Spanish otherwise. SetPending clears the snapshot,
 * chart and table and shows a message, while SetData fills the context text, chart and table from
 * a snapshot. Both must run on the control's UI thread. The plot keeps its own reference to the
 * snapshot and only redraws when WPF renders, scaling X and NormalizedSignal into a fixed-margin
 * frame. The number of markers drawn in that pass is exposed through the panel as
 * RenderedPointCount.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;

namespace PelbeTor.DesktopUi;

/// <summary>Read-only chronological chart and table of the exact protocol observations used for reference.</summary>
public sealed class ReferenceDiagnosticPanel : UserControl
{
    private readonly TextBlock selected, suggested, context, explanation, previous;
    private readonly SignedDiagnosticPlot plot = new() { Height = 205, MinHeight = 170 };
    private readonly DataGrid table = new()
    {
        IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        Height = 180, RowHeight = 28, HeadersVisibility = DataGridHeadersVisibility.Column
    };
    private readonly Expander rows = new() { Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Null after SetPending and set by SetData, so it always matches what the labels, chart and
    /// table currently show.
    /// </summary>
    public ReferenceDiagnosticSnapshot? Snapshot { get; private set; }
    /// <summary>
    /// Updated only inside the plot's OnRender, so right after SetData it can still hold the count
    /// from the previous render until layout runs.
    /// </summary>
    public int RenderedPointCount => plot.RenderedPointCount;

    public ReferenceDiagnosticPanel()
    {
        selected = Text(15, true);
        suggested = Text(12);
        context = Text(12);
        explanation = Text(12);
        previous = Text(12);
        DesktopUiLocalization.SetSkip(this, true);
        var stack = new StackPanel { Margin = new Thickness(10) };
        foreach (var item in new UIElement[] { selected, suggested, context, plot, explanation, previous, rows })
            stack.Children.Add(item);
        var border = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = stack };
        border.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Content = border;
        // The table sits inside the expander, so the rows stay hidden until the user expands them;
        // the header text is what changes between states.
        rows.Content = table;
        AutomationProperties.SetName(this, "Signed internal-reference observations");
        // The control starts in the pending state with empty labels, so the suggestion line reads
        // "none" until real labels arrive.
        SetPending("", "", L("Seleccione una candidata para ver sus observaciones originales.",
            "Select a candidate to see its original observations."));
    }

    /// <summary>
    /// Any language value other than exactly "en" falls back to Spanish.
    /// </summary>
    private static string L(string es, string en) => Core.UiText.Language == "en" ? en : es;

    private static TextBlock Text(double size, bool bold = false)
    {
        var text = new TextBlock { FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
        // A resource reference rather than a fixed brush, so the text follows theme changes to
        // InkBrush.
        text.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        return text;
    }

    private void Labels(string selectedLabel, string suggestedLabel, string? previousHint)
    {
        selected.Text = L("PICO SELECCIONADO · ", "SELECTED PEAK · ") + selectedLabel;
        suggested.Text = L("SUGERENCIA SEPARADA · ", "SEPARATE SUGGESTION · ")
            + (string.IsNullOrWhiteSpace(suggestedLabel) ? L("ninguna", "none") : suggestedLabel)
            + L(" · no cambia la selección ni demuestra identidad.", " · does not change selection or establish identity.");
        // Only null selects the default hint; an empty string is shown as is and leaves the line
        // blank.
        previous.Text = previousHint ?? L("Puede revisar el ajuste de la referencia de la rampa anterior de esta misma muestra, si existe. No se copia ni aplica su factor o máscara.",
            "You may review the previous ramp's reference fit for the same sample, if available. Its factor or mask is not copied or applied.");
    }

    public void SetPending(string selectedLabel, string suggestedLabel, string message, string? previousRampHint = null)
    {
        // Throws when called from a thread other than the control's dispatcher thread.
        Dispatcher.VerifyAccess();
        Snapshot = null;
        Labels(selectedLabel, suggestedLabel, previousRampHint);
        plot.Set(null);
        table.ItemsSource = null;
        rows.Header = L("Observaciones originales · sin datos cargados", "Original observations · no data loaded");
        context.Text = "";
        explanation.Text = message;
    }

    public void SetData(ReferenceDiagnosticSnapshot snapshot, string selectedLabel, string suggestedLabel, string? previousRampHint = null, string? contextNotice = null)
    {
        Dispatcher.VerifyAccess();
        Snapshot = snapshot;
        Labels(selectedLabel, suggestedLabel, previousRampHint);
        context.Text = L("PROTOCOLO MOSTRADO · ", "DISPLAYED PROTOCOL · ") + snapshot.ProtocolLabel
            + "\n" + L("Intensidad firmada / máximo absoluto común; sin logaritmo, ajuste ni valor absoluto de las observaciones.",
                "Signed intensity / common absolute maximum; no logarithm, fit or absolute-value replacement of observations.")
            + (string.IsNullOrWhiteSpace(contextNotice) ? "" : "\n" + contextNotice);
        explanation.Text = snapshot.Describe(Core.UiText.Language);
        plot.Set(snapshot);
        rows.Header = L($"Ver las {snapshot.Total} observaciones originales",
            $"View all {snapshot.Total} original observations");
        // Columns are rebuilt on every call because the X header comes from the snapshot's
        // XAxisTitle.
        table.Columns.Clear();
        foreach (var column in new[] { ("Exp.", "Experiment"), (snapshot.XAxisTitle, "X"), (L("I con signo", "Signed I"), "Signal"),
                     ("I / max|I|", "NormalizedSignal"), (L("Control de señal", "Signal screening"), "Reason") })
            table.Columns.Add(new DataGridTextColumn { Header = column.Item1,
                Binding = new Binding(column.Item2), Width = column.Item2 == "Reason" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(100) });
        // Each row is an anonymous object whose property names match the column bindings, with
        // numbers preformatted as culture-specific strings. ToArray fixes the rows at this moment.
        table.ItemsSource = snapshot.Observations.Select(p =>
            new { p.Experiment, X = p.X.ToString("G6", Core.UiText.Culture),
                Signal = p.Signal.ToString("G7", Core.UiText.Culture), NormalizedSignal = p.NormalizedSignal.ToString("G6", Core.UiText.Culture),
                Reason = ReferenceDiagnosticSnapshot.ExplainReason(p.Reason, Core.UiText.Language) }).ToArray();
    }
}

internal sealed class SignedDiagnosticPlot : FrameworkElement
{
    private ReferenceDiagnosticSnapshot? snapshot;
    public int RenderedPointCount { get; private set; }
    /// <summary>
    /// InvalidateVisual only schedules a new render, so the drawing and RenderedPointCount change
    /// later.
    /// </summary>
    public void Set(ReferenceDiagnosticSnapshot? value) { snapshot = value; InvalidateVisual(); }
    /// <summary>
    /// Falls back to the given brush when no resource with that key is found.
    /// </summary>
    private Brush B(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        RenderedPointCount = 0;
        // Below 130 by 90 nothing is drawn at all, not even the frame, and the count stays zero.
        if (ActualWidth < 130 || ActualHeight < 90) return;
        // Leaves 54 px on the left for Y labels, 20 on the right, 17 at the top and 47 at the
        // bottom (74 and 64 in total). With the size check above, the height is at least 26.
        var area = new Rect(54, 17, System.Math.Max(1, ActualWidth - 74), ActualHeight - 64);
        var ink = B("InkBrush", Brushes.SlateGray);
        var line = B("LineBrush", Brushes.LightSlateGray);
        var points = snapshot?.Observations ?? System.Array.Empty<ReferenceDiagnosticObservation>();
        dc.DrawRectangle(B("FieldBrush", Brushes.White), new Pen(line, 1), area);
        if (points.Length == 0)
        {
            Write(Core.UiText.Language == "en" ? "No observations loaded" : "Sin observaciones cargadas", area.Left + 8, area.Top + 15, ink, 11);
            return;
        }
        double xmin = points.Min(p => p.X), xmax = points.Max(p => p.X);
        // Gives a single-valued X range some width so X() never divides by zero. For example, all
        // X = 200 gives d = 10 and a range of 190 to 210, and all X = 0 gives -1 to 1.
        if (xmin == xmax) { double d = System.Math.Max(1, System.Math.Abs(xmin) * .05); xmin -= d; xmax += d; }
        // Zero is always inside the Y range, so the dashed zero line always falls within the
        // frame.
        double ymin = System.Math.Min(0, points.Min(p => p.NormalizedSignal)), ymax = System.Math.Max(0, points.Max(p => p.NormalizedSignal));
        // A flat, all-zero series must still receive a visual vertical extent.
        if (ymin == ymax) { ymin -= .1; ymax += .1; }
        // Adds 10 % on each side. For example, -0.5 to 1 has a pad of 0.15 and becomes -0.65 to
        // 1.15.
        double pad = (ymax - ymin) * .1; ymin -= pad; ymax += pad;
        double X(double v) => area.Left + (v - xmin) / (xmax - xmin) * area.Width;
        double Y(double v) => area.Bottom - (v - ymin) / (ymax - ymin) * area.Height;
        void Write(string value, double x, double y, Brush brush, double size)
        {
            var txt = new FormattedText(value, Core.UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Clamping keeps each label's left edge on screen and its right edge within the
            // control's width.
            dc.DrawText(txt, new Point(System.Math.Clamp(x, 0, System.Math.Max(0, ActualWidth - txt.Width)), y));
        }
        // Draws four gridlines and labels at 0, 1/3, 2/3 and 1 of the padded ranges. X labels are
        // shifted 14 px left and clamped inside the frame.
        for (int i = 0; i <= 3; i++)
        {
            double value = ymin + (ymax - ymin) * i / 3;
            dc.DrawLine(new Pen(line, .6), new Point(area.Left, Y(value)), new Point(area.Right, Y(value)));
            Write(value.ToString("G3", Core.UiText.Culture), 2, Y(value) - 7, ink, 10);
            double x = xmin + (xmax - xmin) * i / 3;
            Write(x.ToString("G3", Core.UiText.Culture), System.Math.Clamp(X(x) - 14, area.Left, area.Right - 52), area.Bottom + 7, ink, 10);
        }
        dc.DrawLine(new Pen(ink, 1) { DashStyle = DashStyles.Dash }, new Point(area.Left, Y(0)), new Point(area.Right, Y(0)));
        // Points at the X minimum or maximum lie exactly on the frame edge, so the clip cuts off
        // half of their marker.
        dc.PushClip(new RectangleGeometry(area));
        foreach (var point in points)
        {
            // A negative signal is red whatever its Usable flag. Otherwise usable points are blue
            // and the rest orange.
            Brush brush = point.Signal < 0 ? Brushes.IndianRed : point.Usable ? Brushes.RoyalBlue : Brushes.DarkOrange;
            dc.DrawEllipse(brush, new Pen(B("InkBrush", Brushes.Black), .45), new Point(X(point.X), Y(point.NormalizedSignal)), 3.3, 3.3);
            RenderedPointCount++;
        }
        dc.Pop();
        // Points are only non-empty when a snapshot is set, so snapshot is non-null here.
        Write(snapshot!.XAxisTitle, area.Left + area.Width * .4, ActualHeight - 19, ink, 11);
        Write(Core.UiText.Language == "en" ? "All signed observations · zero dashed · red: negative" : "Todas las observaciones con signo · cero discontinuo · rojo: negativas", area.Left, 0, ink, 10);
    }
}
