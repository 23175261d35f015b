using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of the reorder prompt. <see cref="IsDragging"/> drives the visual of the row being dragged.
/// </summary>
public sealed partial class ReorderItemViewModel(string displayName) : ObservableObject
{
    public string DisplayName { get; } = displayName;

    [ObservableProperty] private bool _isDragging;
}

/// <summary>
/// Modal for reordering a list of items by drag; Save or Cancel closes it and raises <see cref="Done"/>.
/// </summary>
public sealed partial class ReorderPromptViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "Reorder";
    [ObservableProperty] private bool _showReservedLabel;

    /// <summary>
    /// Neither command changes Items. After Cancel the collection keeps whatever order it was left
    /// in.
    /// </summary>
    public ObservableCollection<ReorderItemViewModel> Items { get; } = new();

    [RelayCommand]
    private void Save()
    {
        IsVisible = false;
        Done?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
        // This raises the same argument-less Done as Save.
        Done?.Invoke();
    }

    /// <summary>Raised once on Save or on Cancel.</summary>
    public event Action? Done;
}
