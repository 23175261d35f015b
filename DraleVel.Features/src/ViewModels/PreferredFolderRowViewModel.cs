/*
 * Holds one editable folder preference; IsActive is computed from IsEnabled and Path without its
 * own change notification, so the owning prompt refreshes its totals itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class PreferredFolderRowViewModel : ObservableObject
{
    public PreferredFolderRowViewModel(PreferredFolderKind kind, string label)
    {
        Kind = kind;
        Label = label;
    }

    public PreferredFolderKind Kind { get; }
    public string Label { get; }
    /// <summary>
    /// A row with whitespace-only Path counts as inactive even when enabled.
    /// </summary>
    public bool IsActive => IsEnabled && !string.IsNullOrWhiteSpace(Path);

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string? _path;
}
