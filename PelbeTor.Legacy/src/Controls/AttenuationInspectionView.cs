using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeTor.Desktop.Controls;

/// <summary>
/// Curvature and component inspection of the attenuation: the ln(I/I₀) plot with the inspected
/// curves, the summary texts, the components of the selected resonance and one row per resonance.
/// Selecting a resonance row selects that resonance in the workspace.
/// </summary>
public sealed class AttenuationInspectionView : UserControl
{
    private readonly WorkspaceViewModel workspace;
    private readonly ScientificPlot plot = new() { Height = 340, XLabel = "b / 10⁹ · (g/100)²", YLabel = "ln(I/I₀)" };

    public AttenuationInspectionView(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        DataContext = workspace;
        var body = new StackPanel { Margin = new Thickness(12) };
        var actions = new WrapPanel();
        actions.Children.Add(CommandButton("Revisar resonancia / Review resonance", nameof(WorkspaceViewModel.ReviewAttenuationCommand)));
        actions.Children.Add(CommandButton("Revisar todas / Review all", nameof(WorkspaceViewModel.ReviewAllAttenuationsCommand)));
        actions.Children.Add(CommandButton("Exportar / Export", nameof(WorkspaceViewModel.ExportAttenuationInspectionCommand)));
        body.Children.Add(actions);
        foreach (var property in new[] { nameof(WorkspaceViewModel.AttenuationInspectionSummary), nameof(WorkspaceViewModel.AttenuationInspectionAxisContext),
                     nameof(WorkspaceViewModel.AttenuationCurvatureSummary), nameof(WorkspaceViewModel.AttenuationFractionContext),
                     nameof(WorkspaceViewModel.AttenuationInspectionEvidence) })
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            text.SetBinding(TextBlock.TextProperty, new Binding(property) { Mode = BindingMode.OneWay });
            body.Children.Add(text);
        }
        body.Children.Add(plot);
        var components = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Margin = new Thickness(0, 8, 0, 8) };
        components.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(WorkspaceViewModel.AttenuationComponentRows)) { Mode = BindingMode.OneWay });
        body.Children.Add(components);
        var resonances = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, SelectionMode = DataGridSelectionMode.Single };
        resonances.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(WorkspaceViewModel.AttenuationResonanceRows)) { Mode = BindingMode.OneWay });
        resonances.SelectionChanged += (_, _) =>
        {
            // A cleared selection gives null and is ignored.
            if (resonances.SelectedItem is AttenuationResonanceRow row) workspace.SelectAttenuationResonance(row.TraceId);
        };
        body.Children.Add(resonances);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The first series is assigned here. Later replacements arrive through OnWorkspaceChanged.
        plot.Series = workspace.AttenuationInspectionSeries;
        workspace.PropertyChanged += OnWorkspaceChanged;
        // Unsubscribing lets the view model stop holding a reference to this view once it is
        // unloaded.
        Unloaded += (_, _) => workspace.PropertyChanged -= OnWorkspaceChanged;
        Loaded += (_, _) => workspace.InspectAttenuationWhenShown();
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceViewModel.AttenuationInspectionSeries))
        {
            plot.Series = workspace.AttenuationInspectionSeries;
            // The axes are refitted every time the view model replaces the series.
            plot.FitToData();
        }
    }

    private static Button CommandButton(string label, string command)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
        // The binding path resolves against the inherited DataContext, which is the workspace.
        button.SetBinding(Button.CommandProperty, new Binding(command));
        return button;
    }
}
