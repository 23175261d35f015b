using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Drives the embedded dialog for choosing which module handles each tool.
/// Shows a row per tool, with a dropdown listing the implementations able to
/// handle it.
/// </summary>
public partial class ToolModulePromptViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _notice = "";

    public bool HasNotice => Notice.Length > 0;

    public ObservableCollection<ToolModuleRowViewModel> Rows { get; } = [];

    private Action<IReadOnlyList<(Tool Tool, ToolModuleCandidate Candidate)>>? _onCommit;

    /// <summary>
    /// Opens the dialog over every discovered candidate, with the prior project
    /// selections pre-applied. <paramref name="onCommit"/> receives the chosen
    /// candidate per slot, slots resolving to the built-in included.
    /// </summary>
    public void Open(
        IEnumerable<Tool> tools,
        List<ToolModuleSelection> selections,
        IReadOnlyList<ToolModuleCandidate> discovered,
        Func<string, bool> hasBuiltin,
        Func<string, bool> canHide,
        Action<IReadOnlyList<(Tool Tool, ToolModuleCandidate Candidate)>> onCommit)
    {
        // Rows follow the catalog's slots, which are built from both the tools and the discovered
        // candidates, not from the tools alone.
        var slots = ToolModuleCatalog.GetSlots(tools, discovered);
        // Cleared first, so reopening never appends to rows left from a previous open.
        Rows.Clear();
        foreach (var tool in slots)
            Rows.Add(new ToolModuleRowViewModel(tool, selections, discovered, hasBuiltin(tool.Name), canHide(tool.Name)));

        // HasNotice is true only when this text is non-empty.
        Notice = ModuleSelections.DescribeDuplicateIds(discovered);

        _onCommit = onCommit;
        IsVisible = true;
    }

    [RelayCommand]
    private void Select()
    {
        // Materialized before Close clears Rows. A deferred query would otherwise enumerate an
        // empty collection and commit nothing.
        var chosen = Rows
            .Select(r => (Tool: r.Slot, Candidate: r.SelectedCandidate))
            .ToList();
        // Captured because Close nulls the callback.
        var commit = _onCommit;
        Close();
        commit?.Invoke(chosen);
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        Rows.Clear();
        Notice = "";
        _onCommit = null;
    }
}

/// <summary>
/// One tool row: its name, its candidate choices, and the detail lines that
/// follow the selection.
/// </summary>
public sealed class ToolModuleRowViewModel : ObservableObject
{
    public ToolModuleRowViewModel(
        Tool tool,
        List<ToolModuleSelection> selections,
        IReadOnlyList<ToolModuleCandidate>? discovered = null,
        bool hasBuiltin = true,
        bool canHide = true)
    {
        Slot = tool;
        Name = tool.Name;
        // A tool that cannot be hidden asks for the built-in entry even when hasBuiltin is false.
        var candidates = ToolModuleCatalog.GetCandidates(tool, discovered, hasBuiltin || !canHide);
        // A tool that cannot be hidden never offers an excluded module.
        Candidates = canHide
            ? candidates
            : [.. candidates.Where(c => !EditorModuleReference.IsExcluded(c.SourcePath))];
        var preselected = ToolModuleCatalog.Resolve(tool, selections, discovered, hasBuiltin);
        // The stored choice is kept only if it survived the filter above; otherwise the first
        // candidate is used. Candidates must hold at least one entry, or indexing throws.
        _selectedCandidate = preselected is not null && Candidates.Contains(preselected)
            ? preselected
            : Candidates[0];
    }

    public string Name { get; }
    public IReadOnlyList<ToolModuleCandidate> Candidates { get; }
    /// <summary>
    /// With a single candidate there is nothing to choose, so the view can hide the dropdown.
    /// </summary>
    public bool HasMultipleCandidates => Candidates.Count > 1;

    private ToolModuleCandidate _selectedCandidate;
    public ToolModuleCandidate SelectedCandidate
    {
        get => _selectedCandidate;
        set
        {
            // A null from the binding is ignored, so the selection is never null. SetProperty
            // returns false for an unchanged value, so the dependent notifications fire only on a
            // real change.
            if (value is null || !SetProperty(ref _selectedCandidate, value)) return;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Level));
            OnPropertyChanged(nameof(Source));
        }
    }

    // Forwards the selected candidate's manifest details to the UI.
    // Notifications fire manually, after the selection actually changes.
    public string Status => SelectedCandidate.Status;
    public string DisplayName => SelectedCandidate.DisplayName;
    public string Level => SelectedCandidate.Level;
    public string Source => SelectedCandidate.Source;
    public Tool Slot { get; }
}
