using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// Reusable single-line text prompt. <c>CommitCommand</c> only relays the entered text through
/// <see cref="Committed"/>; the host decides what to do with it.
/// </summary>
public sealed partial class RenamePromptViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "Rename zone folder";
    [ObservableProperty] private string _text = string.Empty;
    /// <summary>
    /// Defaults to 0. This class does not apply it to Text.
    /// </summary>
    [ObservableProperty] private int _maxLength;

    [RelayCommand]
    private void Commit()
    {
        // Nothing here checks the text against MaxLength or for emptiness. Committed may receive
        // an empty string.
        var applied = Text;
        IsVisible = false;
        Committed?.Invoke(applied);
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
        Cancelled?.Invoke();
    }

    public event Action<string>? Committed;
    public event Action? Cancelled;
}
