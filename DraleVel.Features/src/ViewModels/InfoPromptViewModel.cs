using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// A minimal, reusable acknowledgement-only prompt with a title and a
/// message. OK closes it and runs the optional callback.
/// </summary>
public partial class InfoPromptViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    private Action? _onAcknowledged;

    /// <summary>Opens this prompt with the given copy, running <paramref name="onAcknowledged"/> once OK is clicked (then closing).</summary>
    public void Open(string title, string message, Action? onAcknowledged = null)
    {
        Title = title;
        Message = message;
        // Reopening replaces any pending callback without running it.
        _onAcknowledged = onAcknowledged;
        IsVisible = true;
    }

    [RelayCommand]
    private void Ok()
    {
        // The callback is captured and cleared before it runs, so it fires once. If it calls Open,
        // the new callback and visibility stay in place.
        var onAcknowledged = _onAcknowledged;
        IsVisible = false;
        _onAcknowledged = null;
        onAcknowledged?.Invoke();
    }

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _message = "";
}
