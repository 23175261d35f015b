using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.ReferenceData;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Read-only browser of the small-molecule reference index (reference-index.json): pick a data
/// set, search by words, and open a record's sources. Nothing here assigns a reference to a
/// molecule; an index that fails its checks is reported instead of shown.
/// </summary>
public sealed class MolecularReferencesWindow : Window
{
    private readonly bool spanish;
    private readonly SmallMoleculeReferenceIndex? index;
    private readonly ComboBox datasets = new() { MinWidth = 180, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox search = new() { MinWidth = 260 };
    private readonly ListBox results = new() { MinHeight = 240 };
    private readonly StackPanel sources = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public MolecularReferencesWindow(Window owner, bool spanish, string indexPath)
    {
        this.spanish = spanish;
        Owner = owner;
        Title = L("Bases de referencia moleculares", "Molecular reference databases");
        Width = 760; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var body = new DockPanel { Margin = new Thickness(12) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(datasets); bar.Children.Add(search);
        DockPanel.SetDock(bar, Dock.Top); body.Children.Add(bar);
        DockPanel.SetDock(status, Dock.Bottom); body.Children.Add(status);
        DockPanel.SetDock(sources, Dock.Bottom); body.Children.Add(sources);
        body.Children.Add(results);
        Content = body;
        try
        {
            index = SmallMoleculeReferenceIndex.Load(indexPath);
            datasets.Items.Add(new ComboBoxItem { Content = L("Todas", "All"), Tag = null });
            foreach (var dataset in index.Datasets)
                datasets.Items.Add(new ComboBoxItem { Content = $"{dataset.Id} · {dataset.Count}", Tag = dataset.Id });
            datasets.SelectedIndex = 0;
            status.Text = L("Consulta de solo lectura; ninguna referencia se asigna automáticamente.", "Read-only lookup; no reference is assigned automatically.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            status.Text = L("No se pudo abrir el índice de referencias: ", "The reference index could not be opened: ") + error.Message;
            search.IsEnabled = datasets.IsEnabled = false;
        }
        datasets.SelectionChanged += (_, _) => Refresh();
        search.TextChanged += (_, _) => Refresh();
        results.SelectionChanged += (_, _) => ShowSources();
        Refresh();
    }

    private string L(string es, string en) => spanish ? es : en;

    private void Refresh()
    {
        if (index is null) return;
        var dataset = (datasets.SelectedItem as ComboBoxItem)?.Tag as string;
        results.ItemsSource = index.Search(dataset, search.Text)
            .Select(entry => new ListBoxItem
            {
                Tag = entry,
                Content = $"{(spanish ? entry.LabelEs : entry.LabelEn)} · {(spanish ? entry.ConditionsEs : entry.ConditionsEn)} · {entry.Dataset}/{entry.Id}"
            }).ToArray();
    }

    private void ShowSources()
    {
        sources.Children.Clear();
        if (results.SelectedItem is not ListBoxItem { Tag: MolecularReferenceEntry entry }) return;
        foreach (var source in entry.Sources)
        {
            var link = new Button { Content = $"{source.Title} · {source.Locator}", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) };
            link.Click += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true }); }
                catch (Exception error) { status.Text = error.Message; }
            };
            sources.Children.Add(link);
        }
    }
}
