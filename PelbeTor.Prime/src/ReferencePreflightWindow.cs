/*
 * Shows a modal WPF dialog that summarizes a reference preflight report before any calculation and
 * records which action the user picks. The constructor builds the layout and fills a read-only
 * grid with one Row per report item. It wires selection, checkbox and reason-text events so that
 * UpdateButtons enables each action button only while that action's preconditions hold. Each
 * action button calls Finish, which rechecks those preconditions, stores ActionChoice and sets
 * DialogResult to true; Cancel only closes. Callers read ActionChoice, SelectedIds, Reason and
 * Acknowledged once the dialog returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>Low-friction, auditable pre-calculation gate for references, work memory and signals.
/// Nothing is calculated until the user has seen this summary and explicitly chosen how to continue.</summary>
internal sealed class ReferencePreflightWindow : Window
{
    /// <summary>
    /// Display projection of one report item: the string members are bound to grid columns by
    /// property name, and the item itself is kept so that selected rows can be mapped back to item
    /// Ids.
    /// </summary>
    private sealed record Row(
        PrimeReferencePreflightItem Item,
        string Ramp,
        string State,
        string Ttms,
        string Sources,
        string Temperature);

    private readonly PrimeReferencePreflightReport report;
    private readonly DataGrid rows;
    private readonly TextBlock details;
    private readonly CheckBox acknowledged;
    private readonly TextBox reason;
    private readonly Button proceed;
    private readonly Button manual;
    private readonly Button without;

    public PrimeReferencePreflightAction ActionChoice { get; private set; }

    /// <summary>
    /// Cast&lt;Row&gt; holds because ItemsSource contains only Row instances; with nothing selected
    /// this is an empty array.
    /// </summary>
    public string[] SelectedIds =>
        rows.SelectedItems.Cast<Row>().Select(r => r.Item.Id).ToArray();

    /// <summary>
    /// Trimmed, so surrounding whitespace does not count toward the 15-character minimum; for
    /// example "  too short  " counts as 9.
    /// </summary>
    public string Reason => reason.Text.Trim();

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats the indeterminate null state as
    /// not acknowledged.
    /// </summary>
    public bool Acknowledged => acknowledged.IsChecked == true;

    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other language gets
    /// the English text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    public ReferencePreflightWindow(Window owner, PrimeReferencePreflightReport review)
    {
        // Extended full-row selection lets several ramps be chosen at once, which the
        // reference-free action uses; the manual review action accepts only a single ramp.
        rows = new()
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            MinRowHeight = 34
        };
        details = Text("", 12); acknowledged = new CheckBox
        {
            Content = new TextBlock
            {
                Text = UiText.Language == "es"
                    ? "He revisado el alcance, los límites y el modo elegido; ningún factor se acepta automáticamente."
                    : "I reviewed the scope, limits and chosen mode; no factor is automatically accepted.",
                TextWrapping = TextWrapping.Wrap
            }
        };
        reason = new TextBox { MinHeight = 42, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        Owner = owner; report = review; DesktopUiLocalization.SetSkip(this, true);
        Title = L("Prime · revisión preventiva de patrones y D medida",
            "Prime · preventive reference and measured-D review");
        // Size is capped both absolutely and relative to the work area; for example, a
        // 1280-pixel-wide work area gives min(1380, 1203.2) = 1203.2.
        Width = Math.Min(1380, SystemParameters.WorkArea.Width * .94);
        Height = Math.Min(940, SystemParameters.WorkArea.Height * .92);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Minimum sizes are clamped to the computed size, so on a small screen the minimum never
        // exceeds the starting window size.
        MinWidth = Math.Min(850, Width); MinHeight = Math.Min(600, Height);
        var layout = new DockPanel { Margin = new Thickness(20) };
        Content = layout;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        top.Children.Add(Text(L("Antes de calcular · referencias, transferencias y señales propias",
            "Before calculation · references, transfers and own sample signals"), 22, true));
        top.Children.Add(Text(review.Summary(UiText.Language), 14, true));
        top.Children.Add(Text(L(
            "Un ajuste propuesto admisible no es una identidad/Rh confirmada ni una fuente archivada. La transferencia exige un origen local confirmado compatible y una decisión por destino; fT se calcula con la temperatura de cada rampa. Puede revisar puntos manualmente o elegir sin patrón, sin inventar un factor.",
            "An admissible proposed fit is not confirmed identity/Rh or an archived source. Transfer requires a compatible confirmed local source and a separate target decision; fT uses each ramp's own temperature. Review points manually or explicitly work without a standard; no factor is invented."), 12));
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(bottom);
        bottom.Children.Add(Text(L(
            "Motivo para una nueva revisión sin patrón (mínimo 15 caracteres)",
            "Reason for a new reference-free revision (at least 15 characters)"), 12));
        bottom.Children.Add(reason);
        bottom.Children.Add(acknowledged);
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(buttons);
        manual = Button(L("Revisar/ajustar puntos manualmente…", "Review/adjust points manually…"),
            () => Finish(PrimeReferencePreflightAction.ReviewPoints));
        buttons.Children.Add(manual);
        var transfer = Button(L("Reutilizar fuente compatible sugerida…", "Reuse suggested compatible source…"),
            () => Finish(PrimeReferencePreflightAction.TransferSuggested));
        // Enabled only when the report carries at least one suggestion; UpdateButtons never
        // changes this button, and Finish applies no check to this action or to TransferArchive.
        transfer.IsEnabled = review.Suggestions.Length > 0;
        transfer.ToolTip = L("Ninguna fuente o destino se preselecciona. Si sólo hay propuesta, confirme y archive primero su TTMS local.",
            "No source or target is preselected. If only a proposal exists, first confirm and archive its local TTMS.");
        buttons.Children.Add(transfer);
        buttons.Children.Add(Button(L("Elegir otra fuente archivada…", "Choose another archived source…"),
            () => Finish(PrimeReferencePreflightAction.TransferArchive)));
        without = Button(L("Nueva configuración sin patrón", "New reference-free settings"),
            () => Finish(PrimeReferencePreflightAction.WithoutReference));
        buttons.Children.Add(without);
        proceed = Button(L("Continuar con la configuración revisada", "Continue with reviewed settings"),
            () => Finish(PrimeReferencePreflightAction.Continue));
        buttons.Children.Add(proceed);
        // Close is passed as the action, so DialogResult is never set to true and ActionChoice
        // keeps its default value.
        buttons.Children.Add(Button(L("Cancelar · conservar todo", "Cancel · retain everything"), Close));
        // The body is added after the top and bottom panels, so as the DockPanel's last child it
        // fills the remaining space between them. Its first row has a fixed height of 170 for the
        // grid and its second row takes the rest for details.
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(170) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(body);
        // Each tuple gives a column header, a Row property name used both for the binding and for
        // the sort path, and a star weight (2, 2, 2, 1, 1).
        foreach (var (heading, path, width) in new[]
                 {(L("Muestra / rampa","Sample / ramp"),nameof(Row.Ramp),2d),
                  (L("Configuración","Settings"),nameof(Row.State),2d),("TTMS",nameof(Row.Ttms),2d),
                  (L("Fuentes archivadas compatibles","Compatible archived sources"),nameof(Row.Sources),1d),
                  ("T / K",nameof(Row.Temperature),1d)})
            rows.Columns.Add(new DataGridTextColumn
            {
                Header = heading, Binding = new System.Windows.Data.Binding(path), SortMemberPath = path,
                Width = new DataGridLength(width, DataGridLengthUnitType.Star)
            });
        // State gets an archived prefix when the item is an archived result. Ttms combines the
        // window description with the selected and used row counts, for example "N=12/15" for 12
        // selected of 15 used, followed by the fit verdict. Sources counts the suggestions whose
        // TargetId equals this item's Id.
        rows.ItemsSource = review.Items.Select(item => new Row(
            item, item.Display,
            (item.ArchivedResult ? L("Archivado · sólo lectura · ", "Archived · read only · ") : "") +
            item.Status(UiText.Language),
            item.TtmsAssessment is { } assessed
                ? WindowDescription(item) + $" · N={assessed.SelectedRows}/{assessed.Used.Length} · " +
                  (assessed.Accepted ? L("ajuste admisible; NO identifica TTMS", "admissible fit; does NOT identify TTMS")
                      : L("requiere revisión", "requires review"))
                : L("No evaluado / sin señal verificable", "Not assessed / no verifiable signal"),
            review.Suggestions.Count(s => s.TargetId == item.Id).ToString(),
            item.Study.TemperatureK.ToString("G8", UiText.Culture))).ToArray();
        body.Children.Add(rows);
        var detailPane = new ScrollViewer
        {
            Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(detailPane, 1); body.Children.Add(detailPane);
        // Any selection change refreshes the detail text and the button states; the checkbox's
        // Checked and Unchecked events and reason edits also re-evaluate the buttons.
        rows.SelectionChanged += (_, _) => { ShowDetails(); UpdateButtons(); };
        acknowledged.Checked += (_, _) => UpdateButtons(); acknowledged.Unchecked += (_, _) => UpdateButtons();
        reason.TextChanged += (_, _) => UpdateButtons();
        // Until a ramp is selected, the pane shows the report notices, one per line, followed by
        // the selection hint.
        details.Text = string.Join("\n", review.Notices) + "\n" +
            L("Seleccione una rampa para examinar los puntos, pendientes, D medida y límites. El diagnóstico multiseñal es sólo lectura y no establece soporte para todo el mapa.",
                "Select a ramp to inspect points, slopes, measured D and limits. Multi-signal diagnostics are read-only and do not establish whole-map support.");
        // Sets the initial button states before any event fires; with no selection and no
        // acknowledgement, only proceed can depend on CanCalculate, and even it stays disabled.
        UpdateButtons();
    }

    private void ShowDetails()
    {
        // SelectedItem is only the first selected row, so a multi-selection shows one ramp.
        // Clearing the selection leaves the previous text in place.
        if (rows.SelectedItem is not Row selected)
            return;
        var item = selected.Item;
        // Sections are built from the item's issues, the window and TTMS fit description, the
        // multi-signal D proposal, and each suggestion that targets this item with its factor,
        // artifact path, SHA256 and differences. A fallback sentence replaces any missing fit or D
        // proposal.
        details.Text = item.Display + "\n" + item.Status(UiText.Language) + "\n" +
            string.Join("\n", item.Issues) + "\n\n" +
            L("Región de referencia · diagnóstico sin confirmar identidad/Rh ni aplicar factor\n",
                "Reference region · diagnostic without confirming identity/Rh or applying a factor\n") +
            WindowDescription(item) + "\n" + (item.TtmsAssessment?.Describe(UiText.Language) ??
                L("No hay un ajuste verificable disponible. Revise la región de esta rampa.",
                    "No verifiable fit available. Review this ramp's region.")) + "\n\n" +
            item.DiagnosticScope + "\n" + (item.DiffusionProposal?.Describe(UiText.Language) ??
                L("Diagnóstico D multiseñal no disponible.", "Multi-signal D diagnostic unavailable.")) + "\n\n" +
            string.Join("\n", report.Suggestions.Where(s => s.TargetId == item.Id).Select(s =>
            L("Fuente archivada sugerida, NO aplicada: ", "Suggested archived source, NOT applied: ") +
            s.Source.Context.ExperimentExpression + $" · fTTMS={s.Source.ReferenceFactor:G10} · {s.Source.SourceArtifact.Path}\nSHA256 {s.Source.SourceArtifact.Sha256}\n" +
            string.Join("; ", s.Differences)));
    }

    /// <summary>
    /// Without TtmsData, the region is reported as unavailable. Otherwise, the label depends on
    /// whether any calibration reference has catalogue id "ttms-lab" or a name containing "TTMS" in
    /// any letter case. The center and half-width in ppm are appended in G8 format.
    /// </summary>
    private static string WindowDescription(PrimeReferencePreflightItem item) =>
        item.TtmsData is not { } data
            ? L("Región original no disponible", "Original region unavailable")
            : (item.Options.Calibration.References.Any(r => r.CatalogueId == "ttms-lab" ||
                r.Name.Contains("TTMS", StringComparison.OrdinalIgnoreCase))
                ? L("Ventana configurada (identidad separada)", "Configured window (identity separate)")
                : L("Candidata geométrica NO identificada", "UNIDENTIFIED geometrical candidate")) +
               $" · δ={data.Spec.CenterPpm.ToString("G8", UiText.Culture)} ± {data.Spec.HalfWidthPpm.ToString("G8", UiText.Culture)} ppm";

    private void UpdateButtons()
    {
        // Manual point review needs exactly one selected ramp.
        manual.IsEnabled = SelectedIds.Length == 1;
        // The reference-free revision needs at least one selected ramp, the acknowledgement and a
        // trimmed reason of 15 or more characters.
        without.IsEnabled = SelectedIds.Length > 0 && Acknowledged && Reason.Length >= 15;
        // Continuing does not depend on the selection, only on the report allowing calculation and
        // on the acknowledgement.
        proceed.IsEnabled = report.CanCalculate && Acknowledged;
    }

    private void Finish(PrimeReferencePreflightAction action)
    {
        // Repeats the UpdateButtons rules so that an action is not recorded when its conditions
        // fail; && binds tighter than ||, so each action's test is evaluated as its own group.
        if (action == PrimeReferencePreflightAction.Continue && (!report.CanCalculate || !Acknowledged) ||
            action == PrimeReferencePreflightAction.ReviewPoints && SelectedIds.Length != 1 ||
            action == PrimeReferencePreflightAction.WithoutReference &&
            (SelectedIds.Length == 0 || !Acknowledged || Reason.Length < 15)) return;
        // Setting DialogResult on a window shown with ShowDialog also closes it.
        ActionChoice = action; DialogResult = true;
    }

    private static TextBlock Text(string text, double size = 13, bool bold = false)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 8)
        };
        // A dynamic resource reference, so the text colour follows later changes to the "InkBrush"
        // resource.
        t.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        return t;
    }

    private static Button Button(string title, Action action)
    {
        var b = new Button { Content = title, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(10, 8, 10, 8) };
        // Each click runs the given action; the action buttons route through Finish, and the
        // Cancel button runs Close.
        b.Click += (_, _) => action(); return b;
    }
}
