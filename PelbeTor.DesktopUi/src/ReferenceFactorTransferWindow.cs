/*
 * Shows a modal dialog where the user picks one archived source factor and marks the destination
 * ramps that may reuse it, then exposes the result through Draft. The constructor builds the whole
 * layout in code and wires the events. Choosing a source runs ChangeSource, which rebuilds one
 * TargetRow per destination and listens to each row's change notifications. Changing the source,
 * the reason text or a row's mark unchecks the acknowledgement and runs Refresh, which alone
 * decides whether the prepare button is enabled. Prepare runs BuildDraft, which re-checks the same
 * conditions before the dialog closes with a true result; cancel closes it with false and no
 * draft.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Draft is null unless the prepare button produced one, and cancel sets it back to null before
/// closing.
/// </summary>
public sealed class ReferenceFactorTransferWindow : Window
{
    /// <summary>
    /// True only when Core.UiText.Language equals "en"; any other value, null included, makes T
    /// return the Spanish text.
    /// </summary>
    private readonly bool en;
    /// <summary>
    /// DisplayMemberPath shows each source choice by its Label property.
    /// </summary>
    private readonly ComboBox sources = new()
        { Name = "TransferSourcePicker", DisplayMemberPath = "Label", MinWidth = 260 };
    private readonly TextBlock sourceDetails = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The DataGrid binds to this collection, so the Clear and Add calls in ChangeSource update the
    /// table without rebinding.
    /// </summary>
    private readonly ObservableCollection<TargetRow> rows = [];
    /// <summary>
    /// MaxLength caps the reason at 4000 characters; Refresh separately requires at least 15 after
    /// trimming.
    /// </summary>
    private readonly TextBox reason = new()
        { Name = "TransferReason", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65, MaxLength = 4000 };
    /// <summary>
    /// Unchecked again whenever the source, the reason or a row mark changes, so a checked box
    /// always refers to the inputs currently shown.
    /// </summary>
    private readonly CheckBox acknowledgement = new() { Name = "TransferAcknowledgement" };
    private readonly TextBlock state = new() { Name = "TransferState", TextWrapping = TextWrapping.Wrap };
    private readonly TextBox targetDetails = new()
    {
        Name = "TransferSelectedTargetDetails", IsReadOnly = true, AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MinHeight = 100, MaxHeight = 180,
        Padding = new Thickness(8)
    };
    /// <summary>
    /// Starts disabled; only Refresh sets IsEnabled, and BuildDraft relies on that flag as its
    /// gate.
    /// </summary>
    private readonly Button prepare = new() { Name = "PrepareTransferButton", IsEnabled = false };
    public ReferenceFactorTransferDraft? Draft { get; private set; }

    /// <summary>
    /// Chooses between the two literal texts by the language fixed at construction; nothing here
    /// switches language later.
    /// </summary>
    private string T(string es, string english) => en ? english : es;
    public ReferenceFactorTransferWindow(Window owner,
        IReadOnlyList<ReferenceFactorTransferSourceChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        en = Core.UiText.Language == "en";
        Owner = owner;
        Title = T("Reutilizar fTTMS entre rampas · permiso explícito",
            "Reuse fTTMS between ramps · explicit permission");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Size is clamped to the work area less 28 units. Example: a 1366×728 work area gives
        // Width = min(1080, 1338) = 1080, Height = min(860, 700) = 700, MinWidth 720 and MinHeight
        // = min(560, 700) = 560.
        var work = SystemParameters.WorkArea;
        Width = Math.Min(1080, work.Width - 28);
        Height = Math.Min(860, work.Height - 28);
        MinWidth = Math.Min(720, Width);
        MinHeight = Math.Min(560, Height);
        MaxWidth = work.Width;
        MaxHeight = work.Height;
        // The dark or light theme follows the owner window.
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        DesktopUiLocalization.SetSkip(this, true);

        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var intro = new StackPanel();
        intro.Children.Add(Label(T("Un factor transferido no es una referencia ajustada en el destino",
            "A transferred factor is not a reference fitted in the destination"), 20, true));
        intro.Children.Add(Label(T("1 · Elija una fuente archivada aceptada. 2 · Marque expresamente cada destino compatible. 3 · Documente y confirme el permiso para el próximo cálculo.",
            "1 · Choose an accepted archived source. 2 · Explicitly select each compatible destination. 3 · Document and confirm permission for the next calculation.")));
        intro.Children.Add(Label(T("Sólo se reutiliza fRef=fTTMS constante. Cada destino mantiene su propia temperatura y fT. No se copia señal, máscara, referencia ni ajuste local; no se calcula ahora ni se alteran resultados anteriores.",
            "Only the constant fRef=fTTMS is reused. Each destination retains its own temperature and fT. No signal, mask, reference or local fit is copied; nothing is calculated now and earlier results are unchanged.")));
        root.Children.Add(intro);

        var content = new StackPanel();
        content.Children.Add(Label(T("Fuente · ninguna se aplica automáticamente",
            "Source · none is applied automatically"), 14, true));
        // ToArray copies the choices, and SelectedIndex -1 leaves no source chosen, so the first
        // Refresh keeps prepare disabled until the user picks one.
        sources.ItemsSource = choices.ToArray(); sources.SelectedIndex = -1;
        AutomationProperties.SetName(sources, T("Fuente archivada TTMS", "Archived TTMS source"));
        content.Children.Add(sources);
        sourceDetails.Margin = new Thickness(0, 8, 0, 14);
        content.Children.Add(sourceDetails);
        content.Children.Add(Label(T("Destinos · todos comienzan sin marcar",
            "Destinations · all start unselected"), 14, true));

        // RowHeight NaN lets each row grow to fit its wrapped text, never below MinRowHeight 62;
        // sorting and reordering are off, so rows keep the order of the source's targets.
        var table = new DataGrid
        {
            Name = "TransferTargets", ItemsSource = rows, AutoGenerateColumns = false,
            CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = false,
            CanUserSortColumns = false, MinHeight = 140, MaxHeight = 310,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = double.NaN, MinRowHeight = 62,
            SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow
        };
        ScrollViewer.SetVerticalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        var checkTemplate = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay with the PropertyChanged trigger writes Selected as soon as the box is clicked,
        // not when the cell loses focus, so Refresh and the Status column update at once.
        checkTemplate.SetBinding(CheckBox.IsCheckedProperty, new Binding("Selected")
            { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // Ineligible rows get a disabled box, and the tooltip lists their translated blockers;
        // eligible rows have no blockers, so their tooltip text is empty.
        checkTemplate.SetBinding(IsEnabledProperty, new Binding("Eligible"));
        checkTemplate.SetBinding(ToolTipProperty, new Binding("BlockingNotice"));
        checkTemplate.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        table.Columns.Add(new DataGridTemplateColumn
        { Header = T("Usar", "Use"), Width = 55, CellTemplate = new DataTemplate { VisualTree = checkTemplate } });
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        textStyle.Setters.Add(new Setter(MarginProperty, new Thickness(4)));
        table.Columns.Add(new DataGridTextColumn
        {
            Header = T("Rampa", "Ramp"), Binding = new Binding("Label"),
            Width = new DataGridLength(.85, DataGridLengthUnitType.Star), IsReadOnly = true, ElementStyle = textStyle
        });
        table.Columns.Add(new DataGridTextColumn
        {
            Header = T("Estado", "Status"), Binding = new Binding("Status"),
            Width = new DataGridLength(.8, DataGridLengthUnitType.Star), IsReadOnly = true, ElementStyle = textStyle
        });
        table.Columns.Add(new DataGridTextColumn
        {
            Header = T("Temperatura y factores", "Temperature and factors"),
            Binding = new Binding("Summary"),
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star), IsReadOnly = true,
            ElementStyle = textStyle
        });
        // Highlighting a row only fills the details panel; authorization depends solely on the
        // checkbox bound to Selected.
        table.SelectionChanged += (_, _) => targetDetails.Text = table.SelectedItem is TargetRow row
            ? row.Label + "\n" + row.Status + "\n" + row.Summary + "\n\n" + row.Details
            : T("Seleccione una rampa para leer y copiar todos sus controles, diferencias y avisos. Marcar una fila no autoriza su uso.",
                "Select a ramp to read and copy all its controls, differences and findings. Selecting a row does not authorize its use.");
        content.Children.Add(table);
        content.Children.Add(Label(T("Detalles completos de la rampa seleccionada · lectura y copia", "Selected ramp's complete details · read and copy"), 13, true));
        targetDetails.Text = T("Seleccione una rampa para consultar todos sus controles y avisos; se conservan íntegros en este panel desplazable.",
            "Select a ramp to inspect all controls and findings; they are retained in full in this scrollable panel.");
        content.Children.Add(targetDetails);

        content.Children.Add(Label(T("Motivo trazable (mínimo 15 caracteres)", "Traceable reason (at least 15 characters)"), 14, true));
        content.Children.Add(reason);
        acknowledgement.Content = new TextBlock
        {
            Text = T("Autorizo únicamente los destinos marcados y entiendo que su TTMS NO se ha ajustado localmente. La reutilización asume comparabilidad instrumental; no valida la muestra ni demuestra ausencia de convección.",
                "I authorize only the selected destinations and understand that their TTMS was NOT fitted locally. Reuse assumes instrumental comparability; it does not validate the sample or establish absence of convection."),
            TextWrapping = TextWrapping.Wrap
        };
        acknowledgement.Margin = new(0, 12, 0, 8);
        content.Children.Add(acknowledgement);
        content.Children.Add(state);
        var scroll = new ScrollViewer
            { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
              HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new(0,12,0,12) };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button
        { Content = T("Cancelar · sin cambios", "Cancel · no changes"), IsCancel = true, Padding = new(14,8,14,8), Margin = new(0,0,10,0) };
        // Clears Draft before closing, so a cancelled dialog never leaves an earlier draft behind.
        cancel.Click += (_, _) => { Draft = null; DialogResult = false; };
        prepare.Content = T("Preparar sólo destinos marcados", "Prepare selected destinations only");
        prepare.Padding = new(14,8,14,8);
        prepare.Click += (_, _) => PrepareDraft();
        actions.Children.Add(cancel); actions.Children.Add(prepare);
        Grid.SetRow(actions, 2); root.Children.Add(actions);
        Content = root;

        sources.SelectionChanged += (_, _) => ChangeSource();
        // Any edit of the reason unchecks the acknowledgement, so the user must confirm again
        // after changing the text.
        reason.TextChanged += (_, _) => { acknowledgement.IsChecked = false; Refresh(); };
        acknowledgement.Checked += (_, _) => Refresh();
        acknowledgement.Unchecked += (_, _) => Refresh();
        // Initial run sets the state text to zero destinations and keeps prepare disabled.
        Refresh();
    }

    /// <summary>
    /// Resets everything that depended on the previous source, then builds one row per target of
    /// the new choice; with no selection the source details are blanked and the table stays empty.
    /// </summary>
    private void ChangeSource()
    {
        Draft = null; acknowledgement.IsChecked = false; rows.Clear();
        if (sources.SelectedItem is ReferenceFactorTransferSourceChoice choice)
        {
            sourceDetails.Text = choice.Details;
            foreach (var target in choice.Targets)
            {
                // Each row gets the source's reference factor for its Summary and the window's
                // Translate, so row texts use the dialog's language.
                var row = new TargetRow(target, choice.Source.ReferenceFactor, en,
                    text => Translate(text));
                // A Selected change raises two notifications, Selected and Status, so this handler
                // runs twice per click; both runs clear the draft and the acknowledgement.
                row.PropertyChanged += (_, _) => { Draft = null; acknowledgement.IsChecked = false; Refresh(); };
                rows.Add(row);
            }
        }
        else sourceDetails.Text = "";
        Refresh();
    }

    /// <summary>
    /// Counts only rows that are both marked and eligible, then enables prepare when a source is
    /// chosen, that count is above zero, the trimmed reason has 15 or more characters and the
    /// acknowledgement is checked. Example: two marked rows with reason "  same probe  " trim to 10
    /// characters, so prepare stays disabled.
    /// </summary>
    private void Refresh()
    {
        int selected = rows.Count(r => r.Selected && r.Eligible);
        prepare.IsEnabled = sources.SelectedItem is ReferenceFactorTransferSourceChoice
            && selected > 0 && reason.Text.Trim().Length >= 15 && acknowledgement.IsChecked == true;
        state.Text = T($"{selected} destino(s) marcado(s). Al preparar sólo cambia la configuración futura; pulse Calcular después para crear una revisión nueva.",
            $"{selected} destination(s) selected. Preparing changes future settings only; choose Calculate afterwards to create a new revision.");
    }

    private void PrepareDraft()
    {
        Draft = BuildDraft();
        if (Draft is not null) DialogResult = true;
    }

    /// <summary>
    /// Runs Refresh first so the gate reflects the current inputs rather than the last event, and
    /// returns null if any condition fails.
    /// </summary>
    private ReferenceFactorTransferDraft? BuildDraft()
    {
        Refresh();
        if (!prepare.IsEnabled || sources.SelectedItem is not ReferenceFactorTransferSourceChoice choice) return null;
        return new(choice.Source,
            rows.Where(r => r.Selected && r.Eligible).Select(r => r.Choice.Context!).ToArray(),
            reason.Text.Trim(), true);
    }

    /// <summary>
    /// Default is 13-point normal text; headings pass a larger size and bold, which maps to
    /// SemiBold.
    /// </summary>
    private static TextBlock Label(string text, double size = 13, bool bold = false) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 7)
    };

    /// <summary>
    /// Replaces each known code found anywhere in the text with its sentence in the current
    /// language, using ordinal matching; codes missing from the table stay as written, and a text
    /// with several codes has each of them replaced.
    /// </summary>
    private string Translate(string text)
    {
        var phrases = new Dictionary<string, string>
        {
            ["different-sample-identity"] = T("La identidad de muestra no coincide.", "Sample identity differs."),
            ["different-data-root"] = T("Los originales pertenecen a otra muestra/carpeta.", "Raw inputs belong to a different sample/root."),
            ["different-process"] = T("El procesado no coincide.", "Processing numbers differ."),
            ["different-nucleus"] = T("El núcleo observado no coincide.", "Observed nuclei differ."),
            ["different-solvent"] = T("El disolvente no coincide.", "Solvents differ."),
            ["different-probe-calibration"] = T("La sonda o la calibración instrumental no coincide.", "Probe or instrumental calibration differs."),
            ["same-or-overlapping-source-ramp"] = T("Es la misma rampa fuente o comparte experimentos con ella; no es un destino distinto.",
                "This is the source ramp or shares its acquisitions; it is not a separate destination."),
            ["target-has-active-local-references"] = T("Hay referencias locales activas. Desactívelas explícitamente antes de elegir transferencia.",
                "Local references are enabled. Explicitly disable them before choosing transfer."),
            ["acquired-gradient-order/list-differs"] = T("El orden o la lista de gradientes difiere.", "Acquired gradient order/list differs."),
            ["pulse-program/gradient-shape-differs"] = T("La secuencia o forma de gradiente difiere.", "Pulse program or gradient shape differs."),
            ["no-listed-acquisition-differences; transfer validity remains unestablished"] = T("Sin diferencias en los metadatos enumerados; la validez experimental de transferir sigue sin demostrarse.",
                "No differences in the listed metadata; experimental transfer validity remains unestablished.")
        };
        foreach (var (key, value) in phrases)
            text = text.Replace(key, value, StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// One table row for a destination choice; every displayed property except Selected is read
    /// from the choice and the source factor on each access.
    /// </summary>
    private sealed class TargetRow(ReferenceFactorTransferTargetChoice choice,
        double sourceFactor, bool english, Func<string, string> translate)
        : System.ComponentModel.INotifyPropertyChanged
    {
        private bool selected;
        public ReferenceFactorTransferTargetChoice Choice { get; } = choice;
        public string Label => Choice.Label;
        /// <summary>
        /// A row is eligible only with verified metadata (a non-null Context) and an empty blocker
        /// list.
        /// </summary>
        public bool Eligible => Choice.Context is not null && Choice.Blockers.Length == 0;
        public string BlockingNotice =>
            string.Join("\n", Choice.Blockers.Select(translate));
        /// <summary>
        /// Ineligible rows append their translated blockers after the translated controls, so the
        /// details panel shows everything the tooltip shows.
        /// </summary>
        public string Details => translate(Choice.Controls) + (Eligible ? "" : "\n" + BlockingNotice);
        /// <summary>
        /// Checks are ordered: an existing transfer wins, then missing metadata, then the
        /// source-overlap blocker, then any other blocker, and only eligible rows report their
        /// mark. Example: ExistingTransfer with no blockers and a Context reads "Previous transfer
        /// · new revision".
        /// </summary>
        public string Status => Choice.ExistingTransfer
            ? Eligible
                ? english
                    ? "Previous transfer · new revision"
                    : "Transferencia previa · revisión nueva"
                : english
                    ? "Transfer already configured"
                    : "Transferencia ya configurada"
            : Choice.Context is null
                ? english
                    ? "Metadata not verified"
                    : "Metadatos no verificados"
            : Choice.Blockers.Contains("same-or-overlapping-source-ramp")
                ? english
                    ? "Source · not a destination"
                    : "Fuente · no es destino"
            : !Eligible
                ? english
                    ? "Blocked · see full details"
                    : "Bloqueada · consulte los detalles"
            : Selected
                ? english
                    ? "Compatible · selected"
                    : "Compatible · marcada"
            : english
                ? "Compatible · not selected"
                : "Compatible · sin marcar";
        public string Summary
        {
            get
            {
                // Numbers are formatted with British or Spanish culture, so the Spanish view uses
                // a decimal comma.
                var culture = System.Globalization.CultureInfo.GetCultureInfo(english ? "en-GB" : "es-ES");
                string context = Choice.Context is null
                    ? "T —"
                    : $"T={Choice.Context.MeanTemperatureK.ToString("0.000", culture)} K";
                string target = english ? "Own fT unavailable in this view" : "fT propio no disponible en esta vista";
                string total = "";
                // Only a finite positive thermal factor is shown; otherwise the row keeps the
                // unavailable text and shows no total. Example: fTTMS 1.2 and fT 0.95 give
                // total=1.14 in English, or 1,14 in Spanish.
                if (Choice.ThermalFactor is { } thermal && double.IsFinite(thermal) && thermal > 0)
                {
                    target = $"fT={thermal.ToString("G9", culture)}";
                    total = $" · total={(sourceFactor * thermal).ToString("G9", culture)}";
                }
                return context + " · " + target + "\nfTTMS=" + sourceFactor.ToString("G9", culture) + total;
            }
        }
        /// <summary>
        /// Assignments are coerced to false on ineligible rows, and setting the current value
        /// raises no notification, so the window's handler runs only on a real change.
        /// </summary>
        public bool Selected
        {
            get => selected;
            set
            {
                bool assigned = value && Eligible;
                if (selected == assigned) return;
                selected = assigned;
                PropertyChanged?.Invoke(this, new(nameof(Selected)));
                PropertyChanged?.Invoke(this, new(nameof(Status)));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
