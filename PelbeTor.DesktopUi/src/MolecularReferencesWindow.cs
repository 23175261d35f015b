using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PelbeTor.ReferenceData;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Read-only browser of the small-molecule reference catalogues (reference-index.json): pick a
/// dataset, search by words, and read each entry's conditions and sources. Nothing here assigns a
/// reference automatically; the index itself must declare that it never does.
/// </summary>
public sealed class MolecularReferencesWindow : Window
{
    private readonly bool spanish;
    private readonly ComboBox datasets = new() { Name = "ReferenceDataset", MinWidth = 220, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBox search = new() { Name = "ReferenceSearch", MinWidth = 260 };
    private readonly ListBox entries = new() { Name = "ReferenceEntries", MinHeight = 220 };
    private readonly TextBlock details = new() { Name = "ReferenceDetails", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    /// <summary>
    /// This stays null when loading failed. Filter then does nothing.
    /// </summary>
    private readonly SmallMoleculeReferenceIndex? index;

    public MolecularReferencesWindow(Window owner, bool spanish, string indexPath)
    {
        Owner = owner; this.spanish = spanish;
        Title = T("Catálogos de referencia molecular", "Molecular reference catalogues");
        Width = 900; Height = 700; MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T("Consulta de sólo lectura. Las entradas no se asignan automáticamente a ninguna muestra.",
                "Read-only lookup. Entries are never assigned to a sample automatically.")
        });
        var filters = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        filters.Children.Add(datasets);
        filters.Children.Add(new Label { Content = T("Buscar", "Search"), Target = search, Padding = new Thickness(0, 4, 6, 0) });
        filters.Children.Add(search);
        top.Children.Add(filters);
        top.Children.Add(status);
        var bottom = new ScrollViewer { Content = details, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(entries);
        try
        {
            index = SmallMoleculeReferenceIndex.Load(indexPath);
            // This item's null Tag reaches Search as the dataset, which is the choice the label
            // calls all catalogues.
            datasets.Items.Add(new ComboBoxItem { Content = T("Todos los catálogos", "All catalogues"), Tag = null });
            foreach (var dataset in index.Datasets)
                datasets.Items.Add(new ComboBoxItem { Content = $"{dataset.Id} ({dataset.Count})", Tag = dataset.Id });
            // The handlers are attached after this line, so this selection does not run Filter.
            // The call at the end fills the list once.
            datasets.SelectedIndex = 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            status.Text = T("No se pudo abrir el índice de referencias. ", "Could not open the reference index. ") + error.Message;
            datasets.IsEnabled = search.IsEnabled = false;
        }
        datasets.SelectionChanged += (_, _) => Filter();
        search.TextChanged += (_, _) => Filter();
        entries.SelectionChanged += (_, _) => ShowSelected();
        // When the index is null, Filter returns before writing status, so the load error stays
        // visible.
        Filter();
    }

    private string T(string es, string en) => spanish ? es : en;

    private void Filter()
    {
        if (index is null) return;
        var dataset = (datasets.SelectedItem as ComboBoxItem)?.Tag as string;
        var found = index.Search(dataset, search.Text).ToArray();
        entries.Items.Clear();
        foreach (var entry in found)
            entries.Items.Add(new ListBoxItem { Content = $"{(spanish ? entry.LabelEs : entry.LabelEn)}  ·  {entry.Dataset} {entry.Id}", Tag = entry });
        status.Text = T($"{found.Length} entradas.", $"{found.Length} entries.");
        // Rebuilding the list drops the selection, so details are cleared to avoid showing an
        // entry that is no longer listed.
        details.Inlines.Clear();
    }

    private void ShowSelected()
    {
        details.Inlines.Clear();
        // With no selection, for example right after a rebuild, details stay empty.
        if ((entries.SelectedItem as ListBoxItem)?.Tag is not MolecularReferenceEntry entry) return;
        details.Inlines.Add(new Bold(new Run(spanish ? entry.LabelEs : entry.LabelEn)));
        details.Inlines.Add(new LineBreak());
        details.Inlines.Add(new Run(T("Condiciones", "Conditions") + ": " + (spanish ? entry.ConditionsEs : entry.ConditionsEn)));
        foreach (var source in entry.Sources)
        {
            details.Inlines.Add(new LineBreak());
            details.Inlines.Add(new Run($"{source.Id} · {source.Title} · {source.Locator} · "));
            // Only absolute https addresses become links opened through the shell.
            if (Uri.TryCreate(source.Url, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
            {
                var link = new Hyperlink(new Run(url.AbsoluteUri)) { NavigateUri = url };
                link.Click += (_, _) =>
                {
                    try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
                    catch (Exception error) { status.Text = T("No se pudo abrir la fuente. ", "Could not open the source. ") + error.Message; }
                };
                details.Inlines.Add(link);
            }
            else details.Inlines.Add(new Run(source.Url));
        }
    }
}
