/*
 * Shows a read-only window for one DOSY boundary review. It has a table of columns with amplitudes
 * at the Dmin and Dmax grid nodes and counts of negative points, plus a plot and detail text for
 * the selected column. The constructor builds every control in code, wires the events and then
 * calls Refresh. Refresh fills the table and selects a starting row, and each selection change
 * triggers RefreshColumn. Save and Open run the review service on a background task and share the
 * cancellation field, which is non-null only while one of them runs. Both closing handlers check
 * that field to refuse closing and request cancellation instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Explicit read-only review of one completed DOSY model's boundary solutions.</summary>
public sealed class NeuralDosyBoundaryWindow : Window
{
    /// <summary>
    /// Flattened grid row. The amounts are nullable so that a missing Lower or Upper result shows
    /// as "—" through TargetNullValue. NegativeCount is the length of the column's
    /// NegativeOriginalRows.
    /// </summary>
    public sealed record BoundaryRow(int Index, double Ppm, double? LowerAmount, double? UpperAmount, int NegativeCount);

    private readonly NeuralDosyRevision parent;
    /// <summary>
    /// Not readonly because Open replaces it with a loaded supplement, and Refresh then rebuilds
    /// the table from it.
    /// </summary>
    private NeuralDosyBoundaryReview review;
    private readonly DataGrid table;
    private readonly NeuralDosyBoundaryPlot plot;
    private readonly TextBlock summary;
    private readonly TextBlock columnDetails;
    private readonly TextBlock status;
    private readonly Button save;
    private readonly Button open;
    private readonly Button cancel;
    private readonly Button close;
    /// <summary>
    /// Acts as the busy flag for Save, Open and both Closing handlers. It is created after a file
    /// dialog succeeds, and it is disposed and set back to null in the finally blocks.
    /// </summary>
    private CancellationTokenSource? cancellation;

    /// <summary>
    /// Returns Spanish only when UiText.Language is exactly "es"; any other value gives English.
    /// </summary>
    private static string L(string es, string en)
        => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Shared text factory with wrapping, margin 4, a dark blue-grey colour and a line height of
    /// 19. Callers override the font size or weight when needed.
    /// </summary>
    private static TextBlock Text(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(4),
        Foreground = new SolidColorBrush(Color.FromRgb(25, 49, 68)),
        LineHeight = 19
    };

    public NeuralDosyBoundaryWindow(
        Window owner, string product,
        NeuralDosyRevision parent,
        NeuralDosyBoundaryReview review)
    {
        this.parent = parent;
        this.review = review;
        Owner = owner;
        Title = product + " · " + L(
            "Soporte y bordes · revisión separada",
            "Support and boundaries · separate review");
        // Every size is capped to the work area. For example, a 1024×728 work area gives Width
        // 1024, Height 728, MinWidth 760 and MinHeight 540.
        var display = SystemParameters.WorkArea;
        Width = Math.Min(1250, display.Width);
        Height = Math.Min(850, display.Height);
        MinWidth = Math.Min(760, display.Width);
        MinHeight = Math.Min(540, display.Height);
        MaxWidth = display.Width;
        MaxHeight = display.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(245, 248, 251));

        // Columns are defined by AddColumn rather than generated. Single full-row selection
        // matches RefreshColumn, which reads one SelectedItem.
        table = new()
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 31,
            ColumnHeaderHeight = 48,
            Margin = new(0, 5, 10, 0),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        plot = new();
        summary = Text("");
        columnDetails = Text("");
        status = Text("");
        save = new();
        open = new();
        cancel = new();
        close = new();

        // The header is docked top and the footer bottom, and the body is added last so that the
        // DockPanel's last child fills the remaining space. Adding the body earlier would change
        // the layout.
        var root = new DockPanel { Margin = new(16) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = L(
                "¿Qué parte del ajuste está en el borde?",
                "Which part of the fit is at a boundary?"),
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new(4)
        });
        header.Children.Add(Text(parent.Input.SourceLabel + " · " + parent.Input.Method +
            " · " + review.ResultKind));
        // The starting MaxHeight of 100 is replaced by the SizeChanged handler once the window has
        // a size.
        ScrollViewer summaryScroll = new()
        {
            Content = summary,
            MaxHeight = 100,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        header.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 247, 230)),
            BorderBrush = Brushes.DarkGoldenrod,
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(7),
            Margin = new(0, 5, 0, 10),
            Child = summaryScroll
        });
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var actions = new WrapPanel { Margin = new(0, 8, 0, 0) };
        footer.Children.Add(actions);
        // Adds each button to the wrap panel in call order, so they appear as Save, Open, Cancel,
        // Close, each with a fixed automation id.
        void ConfigureButton(Button button, string label, string id)
        {
            button.Content = label;
            button.Margin = new(4);
            button.Padding = new(12, 7, 12, 7);
            AutomationProperties.SetAutomationId(button, id);
            actions.Children.Add(button);
        }
        ConfigureButton(save, L("Guardar suplemento nuevo…", "Save new supplement…"),
            "BoundarySaveSupplement");
        ConfigureButton(open, L("Abrir suplemento de esta revisión…",
            "Open supplement for this review…"), "BoundaryOpenSupplement");
        ConfigureButton(cancel, L("Cancelar comprobación", "Cancel verification"),
            "BoundaryCancel");
        ConfigureButton(close, L("Cerrar · mapa intacto", "Close · map unchanged"),
            "BoundaryClose");
        // Cancel starts disabled; only Busy(true) enables it.
        cancel.IsEnabled = false;
        // The null-conditional makes a click with no running operation do nothing.
        cancel.Click += (_, _) => cancellation?.Cancel();
        close.Click += (_, _) => Close();
        // Both handlers await methods that catch their own exceptions and report them in the
        // status text.
        save.Click += async (_, _) => await Save();
        open.Click += async (_, _) => await Open();
        footer.Children.Add(new ScrollViewer
        {
            Content = status,
            MaxHeight = 48,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        // Left column starts at a fixed 360 for the table; the right column takes the rest for the
        // legend, plot and details.
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(360) });
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        root.Children.Add(body);
        var left = new DockPanel();
        body.Children.Add(left);
        var tableTitle = Text(L("Columnas originales · seleccione una",
            "Original columns · select one"));
        tableTitle.FontWeight = FontWeights.SemiBold;
        DockPanel.SetDock(tableTitle, Dock.Top);
        left.Children.Add(tableTitle);
        var caveat = Text(L(
            "A: coeficiente en I(bmín), no fracción molecular. Dmín/Dmáx son nodos de la malla, no estimaciones identificadas. «—»: no hay ajuste físico.",
            "A: coefficient in I(bmin), not molecular fraction. Dmin/Dmax are grid nodes, not identified estimates. “—”: no physical fit."));
        caveat.FontSize = 11;
        DockPanel.SetDock(caveat, Dock.Bottom);
        left.Children.Add(caveat);
        // Builds one sortable text column. SortMemberPath sorts on the raw property values rather
        // than the formatted strings, null values display as "—", and numbers are formatted with
        // UiText.Culture.
        void AddColumn(string headerText, string path, double width, string? format = null)
        {
            var binding = new Binding(path)
            {
                StringFormat = format,
                TargetNullValue = "—",
                ConverterCulture = UiText.Culture
            };
            table.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = headerText, TextWrapping = TextWrapping.Wrap },
                Binding = binding,
                SortMemberPath = path,
                Width = new(width),
                CanUserSort = true
            });
        }
        // F4 gives four decimals, so 3.14159 shows as 3.1416. G4 keeps four significant digits, so
        // 0.0123456 shows as 0.01235. The count column has no format.
        AddColumn("δ / ppm", nameof(BoundaryRow.Ppm), 72, "F4");
        AddColumn(L("A en Dmín", "A at Dmin"), nameof(BoundaryRow.LowerAmount), 93, "G4");
        AddColumn(L("A en Dmáx", "A at Dmax"), nameof(BoundaryRow.UpperAmount), 93, "G4");
        AddColumn(L("Puntos < 0", "Points < 0"), nameof(BoundaryRow.NegativeCount), 72);
        AutomationProperties.SetAutomationId(table, "BoundaryColumns");
        left.Children.Add(table);

        // Horizontal scrolling is disabled so the detail text wraps to the column width instead of
        // widening it.
        var right = new StackPanel { Margin = new(4, 0, 0, 0) };
        ScrollViewer rightScroll = new()
        {
            Content = right,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(rightScroll, 1);
        body.Children.Add(rightScroll);
        WrapPanel legend = new();
        right.Children.Add(legend);
        // Legend entries are plain coloured labels; they are not linked to the plot control.
        void LegendLine(string label, Brush color)
        {
            TextBlock line = Text(label);
            line.Foreground = color;
            line.FontSize = 12;
            line.FontWeight = FontWeights.SemiBold;
            legend.Children.Add(line);
        }
        LegendLine(L("● Observado con signo", "● Signed observations"),
            Brushes.RoyalBlue);
        LegendLine(L("— Predicción guardada", "— Stored prediction"),
            Brushes.Teal);
        LegendLine(L("⋯ Borde Dmín", "⋯ Dmin boundary"), Brushes.DarkOrange);
        LegendLine(L("⋯ Borde Dmáx", "⋯ Dmax boundary"), Brushes.MediumVioletRed);
        plot.Height = 300;
        AutomationProperties.SetAutomationId(plot, "BoundaryAttenuationPlot");
        right.Children.Add(plot);
        var detailScroll = new ScrollViewer
        {
            Content = columnDetails,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 225,
            MinHeight = 80
        };
        right.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(205, 220, 232)),
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(8),
            Margin = new(0, 8, 0, 0),
            Child = detailScroll
        });

        // Also fires when Refresh assigns SelectedItem, which is how the plot and details get
        // their first content.
        table.SelectionChanged += (_, _) => RefreshColumn();
        // Resizes parts proportionally within fixed bounds. At 1250×850: left column
        // clamp(375,300,360)=360, plot 306, details 170, summary 85. At 900×600: left 300 (270
        // raised), plot 220 (216 raised), details 120, summary 60.
        SizeChanged += (_, _) =>
        {
            body.ColumnDefinitions[0].Width =
                new(Math.Clamp(ActualWidth * 0.30, 300, 360));
            plot.Height = Math.Clamp(ActualHeight * 0.36, 220, 315);
            detailScroll.MaxHeight = Math.Clamp(ActualHeight * 0.20, 110, 170);
            summaryScroll.MaxHeight = Math.Clamp(ActualHeight * 0.10, 50, 85);
        };
        // The Close button is disabled while busy, but the title-bar close still reaches this
        // handler. It refuses to close, requests cancellation, and asks the user to close again
        // after the finally block clears the field.
        Closing += (_, e) =>
        {
            if (cancellation is null) return;
            e.Cancel = true;
            cancellation.Cancel();
            status.Text = L(
                "Cancelando la comprobación. Cierre de nuevo cuando termine.",
                "Cancelling verification. Close again when finished.");
        };
        // Same guard for the owner window, so the owner cannot close while a save or load is still
        // running.
        void CancelBeforeOwnerCloses(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (cancellation is null) return;
            e.Cancel = true;
            cancellation.Cancel();
            status.Text = L(
                "Cancelando la comprobación antes de cerrar. Vuelva a cerrar cuando termine; la revisión original se conserva.",
                "Cancelling verification before closing. Close again when finished; the original review is retained.");
        }
        owner.Closing += CancelBeforeOwnerCloses;
        // Unsubscribes once this window closes, so the owner's Closing no longer calls into it.
        Closed += (_, _) => owner.Closing -= CancelBeforeOwnerCloses;
        Refresh();
    }

    /// <summary>
    /// Rebuilds everything from the current review field and is called from the constructor and
    /// after a successful Open.
    /// </summary>
    private void Refresh()
    {
        summary.Text = NeuralDosyBoundaryReviewService.Describe(review, UiText.Language);
        var rows = review.Columns.Select(c => new BoundaryRow(
            c.Index,
            c.Ppm,
            c.Lower?.ConditionalNodeAmplitude,
            c.Upper?.ConditionalNodeAmplitude,
            c.Shape.NegativeOriginalRows.Length)).ToArray();
        table.ItemsSource = rows;
        // Picks the column with the largest sum of upper and lower amplitudes, with a missing side
        // counted as 0. Column A (upper 0.2, no lower) scores 0.2 and column B (0.1 + 0.15) scores
        // 0.25, so B is chosen. Ties keep the first in order because OrderByDescending is stable.
        // First throws when Columns is empty.
        int initial = review.Columns
            .OrderByDescending(c => (c.Upper?.ConditionalNodeAmplitude ?? 0) +
                (c.Lower?.ConditionalNodeAmplitude ?? 0))
            .First().Index;
        // Single throws unless exactly one row carries that index. The assignment raises
        // SelectionChanged and so runs RefreshColumn.
        table.SelectedItem = rows.Cast<BoundaryRow>().Single(row => row.Index == initial);
        table.ScrollIntoView(table.SelectedItem);
        // Open overwrites this text after calling Refresh; otherwise this message would hide the
        // load result.
        status.Text = L(
            "Sólo lectura · sin IA, ajuste ni inversión. El suplemento se guarda aparte y exige la misma revisión original.",
            "Read only · no AI, fitting or inversion. The supplement is saved separately and requires the same original review.");
    }

    private void RefreshColumn()
    {
        // Returns with no row selected, such as while the items source is being replaced.
        if (table.SelectedItem is not BoundaryRow selected) return;
        var column = review.Columns.Single(c => c.Index == selected.Index);
        // The plot receives the parent input's BSi values together with the matching review
        // column, looked up by Index rather than by row position.
        plot.Set(parent.Input.BSi, column);
        columnDetails.Text = NeuralDosyBoundaryReviewService.DescribeColumn(
            review, column.Index, UiText.Language);
    }

    /// <summary>
    /// The table is disabled too, so the selection and plot cannot change while a file operation
    /// runs.
    /// </summary>
    private void Busy(bool active)
    {
        save.IsEnabled = open.IsEnabled = close.IsEnabled = table.IsEnabled = !active;
        cancel.IsEnabled = active;
    }

    private async Task Save()
    {
        // Re-entry guard: a second save or open is ignored while one is running.
        if (cancellation is not null) return;
        SaveFileDialog dialog = new()
        {
            Filter = "DOSY boundary supplement (*.json)|*.json",
            FileName = "DOSY_support_" + DateTime.Now.ToString(
                "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json",
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool; only true continues, so a cancelled dialog leaves no
        // busy state behind.
        if (dialog.ShowDialog(this) != true) return;
        cancellation = new();
        Busy(true);
        status.Text = L("Verificando y guardando un archivo nuevo…",
            "Verifying and saving a new file…");
        try
        {
            // The token goes both to Task.Run and to the service. Cancellation before the task
            // starts, or inside SaveNewAsync, ends in the OperationCanceledException branch. The
            // review field is not modified by saving.
            await Task.Run(() => NeuralDosyBoundaryReviewService.SaveNewAsync(
                dialog.FileName, review, parent, cancellation.Token), cancellation.Token);
            status.Text = L("Suplemento y hash guardados; revisión original intacta: ",
                "Supplement and hash saved; original review unchanged: ") + dialog.FileName;
        }
        catch (OperationCanceledException)
        {
            status.Text = L("Guardado cancelado. No se reemplazó la revisión original.",
                "Save cancelled. The original review was not replaced.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            // Runs on every outcome. Clearing the field lets both closing handlers allow closing
            // again, and Busy(false) re-enables the buttons and table.
            cancellation?.Dispose();
            cancellation = null;
            Busy(false);
        }
    }

    private async Task Open()
    {
        // Same guard and dialog pattern as Save, but only an existing file can be chosen.
        if (cancellation is not null) return;
        OpenFileDialog dialog = new()
        {
            Filter = "DOSY boundary supplement (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        cancellation = new();
        Busy(true);
        status.Text = L("Verificando el suplemento contra su revisión, sin reajustar…",
            "Verifying supplement against its parent, without refitting…");
        try
        {
            // The field is assigned only after LoadAsync completes. On cancellation or failure the
            // previously shown review stays and Refresh is not called. The await resumes on the
            // WPF dispatcher thread, so Refresh can update the controls directly.
            review = await Task.Run(() => NeuralDosyBoundaryReviewService.LoadAsync(
                dialog.FileName, parent, cancellation.Token), cancellation.Token);
            // Resets the table, reselects the highest-amplitude column and writes the read-only
            // status message before the next line replaces it.
            Refresh();
            status.Text = L(
                "Suplemento verificado y abierto sin cambiar el mapa: ",
                "Verified supplement opened without changing the map: ") + dialog.FileName;
        }
        catch (OperationCanceledException)
        {
            status.Text = L("Apertura cancelada. El suplemento anterior permanece visible.",
                "Open cancelled. The previous supplement remains visible.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            cancellation?.Dispose();
            cancellation = null;
            Busy(false);
        }
    }
}
