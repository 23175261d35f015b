using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Product-private layout preferences: panel dimensions and navigation docking side only.
/// </summary>
public sealed record WorkspaceLayoutState(
    double ExplorerWidth = 205,
    double InspectorWidth = 320,
    double DetailHeight = 190,
    bool NavigationRight = false)
{
    public void Validate()
    {
        // The finiteness of the sum rejects NaN or infinity in any field before the range checks
        // run.
        if (!double.IsFinite(ExplorerWidth + InspectorWidth + DetailHeight) ||
            ExplorerWidth is < 120 or > 600 || InspectorWidth is < 220 or > 750 || DetailHeight is < 100 or > 650)
            throw new InvalidDataException("Invalid workspace layout dimensions.");
    }
}

/// <summary>Product-isolated durable workspace layout; local files only.</summary>
public sealed class WorkspaceLayoutStore
{
    private readonly string path;
    public WorkspaceLayoutStore(string product, string? directory = null)
    {
        // Only these two products are accepted, and each gets its own file, so layouts never mix
        // between products.
        if (product is not ("prime" or "resinatonce")) throw new ArgumentException("Unknown workspace product.");
        path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Workspaces"), product + ".json");
    }
    public WorkspaceLayoutState Load()
    {
        if (!File.Exists(path)) return new();
        // Files over 4096 bytes are refused before being read.
        if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Workspace preferences are too large.");
        // A JSON null literal deserializes to null and is treated as invalid.
        var state = JsonSerializer.Deserialize<WorkspaceLayoutState>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid workspace preferences.");
        state.Validate(); return state;
    }
    public void Save(WorkspaceLayoutState state)
    {
        // Validation runs before any file is touched, so invalid state never replaces a good file.
        state.Validate(); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unique, create-new temp names make simultaneous saves fail safely instead of
        // overwriting one another through a predictable .tmp path.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Flush(true) writes through to disk before the move, so the target is replaced
                // only by a complete file.
                JsonSerializer.Serialize(stream, state); stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // Removes the temp file when writing or the move fails; after a successful move it no
            // longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// True while the product executable is being driven by an automated test, detected from the
    /// entry assembly name or the --smoke command-line argument.
    /// </summary>
    public static bool IsAutomatedFixture
    {
        get
        {
            var name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
            return (name?.Contains("Tests", StringComparison.Ordinal) ?? false) ||
                   System.Environment.GetCommandLineArgs().Contains("--smoke");
        }
    }
}

/// <summary>
/// Windows-style detachable workspace surfaces. A panel can be undocked into a normal top-level,
/// owner-aware window and restored without changing bindings, commands, ids or document state.
/// </summary>
public sealed class WorkspacePanels : IDisposable
{
    private readonly Window owner;
    /// <summary>
    /// Each detached panel remembers its former parent and index so it can go back to the same
    /// place.
    /// </summary>
    private readonly Dictionary<FrameworkElement, (Panel parent, int index, Window window)> floating = [];
    public WorkspacePanels(Window owner) { this.owner = owner; owner.Closed += (_, _) => Dispose(); }
    public void Toggle(FrameworkElement panel, string title)
    {
        // Toggling a panel that is already floating closes its window, and the Closed handler
        // docks it again.
        if (floating.TryGetValue(panel, out var item)) { item.window.Close(); return; }
        if (panel.Parent is not Panel parent) throw new InvalidOperationException("The workspace panel cannot be detached from this container.");
        int index = parent.Children.IndexOf(panel); object? context = panel.DataContext;
        var window = new Window { Owner = owner, Title = UiText.TranslateDisplay(title),
            Width = Math.Max(680, panel.ActualWidth), Height = Math.Max(520, Math.Min(850, panel.ActualHeight)),
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Merging the owner resources keeps styles and brushes resolving once the panel leaves the
        // owner tree; DataContext is passed on for the same reason.
        window.Resources.MergedDictionaries.Add(owner.Resources); window.DataContext = context;
        floating.Add(panel, (parent, index, window));
        window.Closed += (_, _) =>
        {
            // Remove makes the handler run only once per detach, and not after the failure path
            // below has already removed the entry.
            if (!floating.Remove(panel, out var info)) return;
            // Content has to be cleared before the panel can be inserted, because an element can
            // have only one logical parent.
            window.Content = null;
            // Clamping the index handles a parent that lost children while the panel was away.
            info.parent.Children.Insert(Math.Min(info.index, info.parent.Children.Count), panel);
        };
        try { parent.Children.Remove(panel); window.Content = panel; window.Show(); }
        catch
        {
            floating.Remove(panel); window.Content = null;
            // Reinserts the panel only if it was taken out, so a failure before the Remove call
            // does not add it twice.
            if (panel.Parent is null) parent.Children.Insert(Math.Min(index, parent.Children.Count), panel);
            throw;
        }
    }
    /// <summary>
    /// Copies the values first because each Close removes its entry from the dictionary.
    /// </summary>
    public void Restore() { foreach (var item in floating.Values.ToArray()) item.window.Close(); }
    // The workspace actions of the owner's menu. They act on the owner's named layout parts
    // (ExplorerColumn, InspectorColumn, DetailRow, InspectorPanel, and the panel that holds both
    // Plot and ResultText); a part the owner does not name is left alone.
    public void OpenInspector() { if (owner.FindName("InspectorPanel") is FrameworkElement panel) Toggle(panel, "Inspector"); }
    public void OpenMapAndResults() { if (CommonPanel("Plot", "ResultText") is { } panel) Toggle(panel, "Mapa y resultados"); }
    /// <summary>Narrows the explorer to its minimum width.</summary>
    public void CompactExplorer() => Size(120, null, null);
    /// <summary>Docks every floating panel and returns to the default proportions.</summary>
    public void ResetProportions()
    {
        Restore();
        var defaults = new WorkspaceLayoutState();
        Size(defaults.ExplorerWidth, defaults.InspectorWidth, defaults.DetailHeight);
    }
    /// <summary>Narrows the explorer and inspector to their minimum and gives the rest to the results.</summary>
    public void PrioritizeResults() => Size(120, 220, null);
    private void Size(double? explorer, double? inspector, double? detail)
    {
        // The limits are those WorkspaceLayoutState accepts, so a saved layout stays valid.
        if (explorer is { } e && owner.FindName("ExplorerColumn") is ColumnDefinition explorerColumn) explorerColumn.Width = new GridLength(Math.Clamp(e, 120, 600));
        if (inspector is { } i && owner.FindName("InspectorColumn") is ColumnDefinition inspectorColumn) inspectorColumn.Width = new GridLength(Math.Clamp(i, 220, 750));
        if (detail is { } d && owner.FindName("DetailRow") is RowDefinition detailRow) detailRow.Height = new GridLength(Math.Clamp(d, 100, 650));
    }
    private Panel? CommonPanel(string first, string second)
    {
        if (owner.FindName(first) is not DependencyObject a || owner.FindName(second) is not DependencyObject b) return null;
        var ancestors = new HashSet<DependencyObject>();
        for (var node = LogicalTreeHelper.GetParent(a); node is not null; node = LogicalTreeHelper.GetParent(node)) ancestors.Add(node);
        for (var node = LogicalTreeHelper.GetParent(b); node is not null; node = LogicalTreeHelper.GetParent(node))
            if (ancestors.Contains(node) && node is Panel { Parent: Panel } panel) return panel;
        return null;
    }
    public void Dispose() => Restore();
}
