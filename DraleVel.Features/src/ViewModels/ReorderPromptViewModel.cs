using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of the reorder list. Kept as its own view model (rather than a bare
/// string) so the drag UI can track whether this particular row is the one
/// currently being dragged.
/// </summary>
public sealed partial class ReorderItemViewModel : ObservableObject
{
    public ReorderItemViewModel(string name, string displayName)
    {
        Name = name;
        DisplayName = displayName;
    }

    /// <summary>The underlying value - what's passed back on save.</summary>
    public string Name { get; }

    /// <summary>What's actually shown in the list.</summary>
    public string DisplayName { get; }

    [ObservableProperty] private bool _isDragging;
}

/// <summary>
/// Backs the reusable "reorder a list by dragging" dialog.
/// </summary>
public partial class ReorderPromptViewModel : ObservableObject
{
    private Action<IReadOnlyList<string>>? _onCommit;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "Reorder";
    [ObservableProperty] private bool _showReservedLabel;

    public ObservableCollection<ReorderItemViewModel> Items { get; } = [];

    /// <summary>
    /// Opens the dialog over the given items, in display order. The dialog shows each
    /// item's <see cref="ReorderItemViewModel.DisplayName"/> and passes back each item's
    /// <see cref="ReorderItemViewModel.Name"/> when the Save button is pressed.
    /// </summary>
    public void Open(string title, IEnumerable<(string Name, string DisplayName)> items,
        Action<IReadOnlyList<string>> onCommit)
    {
        Title = title;
        // Rows from an earlier Open are dropped so the two lists never mix.
        Items.Clear();
        foreach (var (name, displayName) in items)
            Items.Add(new ReorderItemViewModel(name, displayName));
        _onCommit = onCommit;
        IsVisible = true;
    }

    /// <summary>Called by the view's drag handler once the selected row is dropped.</summary>
    public void MoveItem(int fromIndex, int toIndex)
    {
        // Same-index or out-of-range drops are ignored rather than passed to Move, which would
        // throw on a bad index.
        if (fromIndex == toIndex || fromIndex < 0 || toIndex < 0 ||
            fromIndex >= Items.Count || toIndex >= Items.Count)
            return;
        Items.Move(fromIndex, toIndex);
    }

    [RelayCommand]
    private void Save()
    {
        // The names are copied into a new list before Close clears Items. Reversing these two
        // steps would hand the callback an empty list.
        _onCommit?.Invoke([.. Items.Select(i => i.Name)]);
        Close();
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        Items.Clear();
        // The callback is dropped so that a later Save with no Open commits nothing.
        _onCommit = null;
    }
}
