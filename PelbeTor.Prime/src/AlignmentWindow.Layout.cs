/*
 * Builds the alignment review window in code. The constructor seeds the parameter controls from
 * the audit's options, then configures the charts and the region grid. It attaches the change and
 * click handlers and assembles the layout: a scrollable left column, the charts on the right, and
 * the review and accept area docked at the bottom. It ends by calling UpdateAudit, so the first
 * view reflects the seeded values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeTor.Prime.App;

// The window's layout and wiring: parameters, intervals, the per-experiment preview, and the
// explicit review needed before a proposed alignment copy can be accepted.
internal sealed partial class AlignmentWindow
{
    public AlignmentWindow(Window owner, PrimeStudy study, AlignmentAudit audit)
    {
        Owner = owner; this.study = study; Audit = audit;
        Title = UiText.T("Prime · revisión de alineamiento");
        Width = 1180; Height = 860; MinWidth = 900; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Invariant culture keeps the decimal separator as "." whatever the UI locale, so 0.02 is
        // shown as "0.02" and not "0,02".
        maximum.Text = audit.Options.MaximumShiftPpm.ToString(CultureInfo.InvariantCulture);
        minimum.Text = audit.Options.MinimumShiftPpm.ToString(CultureInfo.InvariantCulture);
        reference.ItemsSource = study.Rows.Select(r => r.Experiment).ToArray();
        // SelectedItem is set only after ItemsSource is filled. If the reference experiment is not
        // among the study rows, WPF leaves the selection empty.
        reference.SelectedItem = audit.Options.ReferenceExperiment;
        // Each interval becomes one "min max" line, matching the hint label shown above the box.
        // For example, an interval of 1.2–1.5 ppm is written as "1.2 1.5".
        manual.Text = string.Join("\n", audit.Options.Intervals.Select(i => string.Create(CultureInfo.InvariantCulture, $"{i.MinimumPpm} {i.MaximumPpm}")));
        manual.AcceptsReturn = true; manual.MinHeight = 44;
        note.AcceptsReturn = true; note.MinHeight = 44; note.TextWrapping = TextWrapping.Wrap;
        summary.TextWrapping = detail.TextWrapping = notice.TextWrapping = TextWrapping.Wrap;
        progress.IsIndeterminate = true; progress.Height = 6; progress.Visibility = Visibility.Collapsed;
        recalculate.Content = UiText.T("Revisar con estos parámetros");
        apply.Content = UiText.T("Crear copia alineada");
        apply.SetResourceReference(StyleProperty, "Primary");
        reviewed.Content = UiText.T("He revisado los intervalos y los desplazamientos");
        // Clearing the local Foreground lets the style or the inherited colour apply to the
        // checkbox text.
        reviewed.ClearValue(ForegroundProperty);
        overlay.Height = trend.Height = attenuation.Height = 200;
        overlay.Title = UiText.T("Intervalo · antes y copia propuesta"); overlay.XLabel = "δ / ppm"; overlay.ReverseX = true;
        trend.Title = UiText.T("Desplazamiento por experimento"); trend.XLabel = UiText.T("Experimento");
        attenuation.Title = UiText.T("Área del intervalo");

        // Only the four declared columns are shown, and no blank row is offered for adding
        // regions.
        regions.AutoGenerateColumns = false; regions.CanUserAddRows = false; regions.MaxHeight = 220;
        // PropertyChanged makes ticking the box write Include at once, instead of waiting for the
        // cell to lose focus.
        regions.Columns.Add(new DataGridCheckBoxColumn { Header = UiText.T("Usar"), Binding = new Binding("Include") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        foreach (var (header, path) in new[] { ("Intervalo", "Interval"), ("Candidatos", "Candidates"), ("Sin resolver", "Unresolved") })
            regions.Columns.Add(new DataGridTextColumn { Header = UiText.T(header), Binding = new Binding(path), IsReadOnly = true });

        // Handlers are attached only after the initial texts and selection are set, so seeding the
        // controls does not fire ParameterTextChanged or ParameterSelectionChanged.
        maximum.TextChanged += ParameterTextChanged; minimum.TextChanged += ParameterTextChanged; manual.TextChanged += ParameterTextChanged;
        reference.SelectionChanged += ParameterSelectionChanged;
        regions.SelectionChanged += RegionSelectionChanged;
        experiment.SelectionChanged += ExperimentSelectionChanged;
        recalculate.Click += RecalculateClick;
        apply.Click += ApplyClick;
        Closing += WindowClosing;

        var parameters = new WrapPanel();
        // Each label is stacked above its control, and the WrapPanel moves the groups to a new
        // line when the window is narrow.
        foreach (var (label, control) in new (string, FrameworkElement)[] { ("Desplazamiento máximo (ppm)", maximum), ("Desplazamiento mínimo (ppm)", minimum), ("Experimento de referencia", reference) })
        {
            control.MinWidth = 120;
            parameters.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 14, 6), Children = { StudioUi.Text(label, 12), control } });
        }
        var left = new StackPanel
        {
            Children =
            {
                summary, parameters,
                StudioUi.Text("Intervalos manuales (\"mín máx\" por línea; vacío = automáticos)", 12), manual,
                new WrapPanel { Children = { recalculate, StudioUi.Action("Valores por defecto", ResetDefaults) } },
                progress, regions,
                StudioUi.Text("Experimento", 12), experiment, detail,
            }
        };
        var right = new StackPanel { Children = { overlay, trend, attenuation } };
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The right column gets 1.3 of 2.3 star parts, about 57% of the width, leaving the rest to
        // the left column.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        // Only the left column scrolls, because its stacked controls can exceed the window height.
        columns.Children.Add(new ScrollViewer { Content = left, Margin = new Thickness(0, 0, 14, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        columns.Children.Add(right);
        var review = new StackPanel
        {
            Children =
            {
                notice, reviewed,
                StudioUi.Text("Qué ha comprobado (mínimo 15 caracteres)", 12), note,
                new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { apply, StudioUi.Action("Cancelar / cerrar", CancelOrClose) } },
            }
        };
        DockPanel.SetDock(review, Dock.Bottom);
        // DockPanel fills its last child with the remaining space, so review must come before
        // columns to stay pinned at the bottom.
        Content = new DockPanel { Margin = new Thickness(18), Children = { review, columns } };
        // UpdateAudit runs last, when every control exists and every handler is attached.
        UpdateAudit();
    }
}
