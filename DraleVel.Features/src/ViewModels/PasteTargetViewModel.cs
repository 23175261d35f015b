using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

public partial class PasteTargetViewModel(string caption, string? note = null, string? blockedReason = null) : ObservableObject
{
    public string Caption { get; } = caption;
    public string? Note { get; } = note;

    /// <summary>
    /// When set, this target can't receive the paste at all (and the reason is shown instead of a note).
    /// Blocked targets are forced unchecked and excluded from the parent "All" tri-state.
    /// </summary>
    public string? BlockedReason { get; } = blockedReason;

    public bool IsBlocked => BlockedReason is not null;
    public bool IsEnabled => !IsBlocked;
    public bool HasNote => Note is not null;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// A blocked target undoes a check by resetting itself. Listeners see a change to true followed
    /// by one back to false.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (value && IsBlocked)
        {
            IsChecked = false;
        }
    }
}
