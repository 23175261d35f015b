using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// Checked-list modal shown before a paste writes its records: one row per target map, each
/// either checked, unchecked or blocked. Confirm is only possible while at least one row is checked.
/// </summary>
public sealed partial class PasteTargetsPromptViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "Paste targets";

    /// <summary>Action noun shown on the Confirm button — "Paste" by default.</summary>
    [ObservableProperty] private string _actionLabel = "Paste";

    public ObservableCollection<PasteTargetViewModel> Targets { get; } = new();

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // The prompt is hidden before Done is raised, so a handler that shows it again is not
        // overridden.
        IsVisible = false;
        Done?.Invoke(false);
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
        Done?.Invoke(true);
    }

    /// <summary>
    /// An empty Targets list gives false, which keeps Confirm disabled.
    /// </summary>
    private bool CanConfirm()
    {
        foreach (var t in Targets)
            if (t.IsChecked) return true;
        return false;
    }

    /// <summary>
    /// Select/deselect every non-blocked row at once; blocked rows are left as they are.
    /// </summary>
    public bool AllChecked
    {
        get
        {
            // Blocked rows are skipped. With no rows, or only blocked rows, this returns true.
            foreach (var t in Targets)
                if (!t.IsBlocked && !t.IsChecked) return false;
            return true;
        }
        set
        {
            foreach (var t in Targets)
                if (!t.IsBlocked) t.IsChecked = value;
            // Checking rows changes what CanConfirm returns, so Confirm's state must be
            // re-queried. AllChecked has no backing field, so its change is raised by hand.
            ConfirmCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(AllChecked));
        }
    }

    /// <summary>Raised with <c>true</c> when the prompt is cancelled, <c>false</c> when confirmed.</summary>
    public event Action<bool>? Done;
}

public sealed partial class PasteTargetViewModel(
    string caption, string? note, bool isChecked, bool isBlocked, string? blockedReason) : ObservableObject
{
    public string Caption { get; } = caption;

    /// <summary>
    /// Why pasting to this map is refused, or <c>null</c> when it is allowed.
    /// <see cref="IsBlocked"/> derives from this.
    /// </summary>
    public string? BlockedReason { get; } = blockedReason;

    /// <summary>
    /// Non-null when this target carries a warning that does not prevent the paste.
    /// </summary>
    public string? Note { get; } = note;

    public bool HasNote => Note is not null;
    public bool IsBlocked => BlockedReason is not null;

    /// <summary>A blocked target starts unchecked.</summary>
    [ObservableProperty] private bool _isChecked = isChecked && !isBlocked;

    /// <summary>
    /// This is the inverse of IsBlocked. A row with a BlockedReason is never enabled.
    /// </summary>
    public bool IsEnabled => !IsBlocked;
}
