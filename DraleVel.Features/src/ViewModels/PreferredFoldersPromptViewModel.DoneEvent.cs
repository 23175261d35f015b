using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of the preferred-folders prompt: a label, whether the folder is enabled, and its path.
/// </summary>
public sealed partial class PreferredFolderRowViewModel(string label, bool isEnabled, string path) : ObservableObject
{
    public string Label { get; } = label;

    [ObservableProperty] private bool _isEnabled = isEnabled;
    [ObservableProperty] private string _path = path;
}

/// <summary>
/// Modal for choosing which preferred folders are used for the open project, one row per folder.
/// </summary>
public sealed partial class PreferredFoldersPromptViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;

    /// <summary>
    /// Both values are fixed when the prompt is created. An unset Rows is empty, not null.
    /// </summary>
    public bool CanEditPaths { get; init; }

    public IReadOnlyList<PreferredFolderRowViewModel> Rows { get; init; } = [];

    /// <summary>Raised once on Save or on Cancel.</summary>
    public event Action? Done;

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
        // Save and Cancel both raise Done with no argument. The event alone does not tell the two
        // apart.
        Done?.Invoke();
    }
}
