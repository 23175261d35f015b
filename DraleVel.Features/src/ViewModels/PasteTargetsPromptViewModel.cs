/*
 * Drives a one-shot dialog that lets the user pick which paste targets to apply to. Open replaces
 * the target list, hooks each target's change notifications and shows the dialog; Confirm reports
 * one flag per target, in list order, to the callback given to Open, and both Confirm and Cancel
 * unhook and clear the targets. Each checkbox change re-raises AllChecked and re-evaluates whether
 * Confirm can run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public partial class PasteTargetsPromptViewModel : ObservableObject
{
    private Action<IReadOnlyList<bool>>? _onConfirm;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _actionLabel = "Paste";

    public ObservableCollection<PasteTargetViewModel> Targets { get; } = [];

    /// <summary>
    /// Tri-state helper for a master "All" CheckBox: true when every clickable target is checked, false
    /// otherwise. Setting it checks/clears only the enabled targets - blocked ones are never toggled.
    /// </summary>
    public bool AllChecked
    {
        // With no enabled targets this returns false, because All over an empty sequence would
        // otherwise report true.
        get => Targets.Where(t => t.IsEnabled).Any() && Targets.Where(t => t.IsEnabled).All(t => t.IsChecked);
        set
        {
            foreach (var target in Targets.Where(t => t.IsEnabled))
            {
                target.IsChecked = value;
            }
        }
    }

    [ObservableProperty]
    private bool _isVisible;

    public void Open(string title, string actionLabel, IEnumerable<PasteTargetViewModel> targets, Action<IReadOnlyList<bool>> onConfirm)
    {
        // Unhooking the previous targets first keeps handlers from piling up on targets from an
        // earlier open.
        DetachTargets();
        Title = title;
        ActionLabel = actionLabel;
        _onConfirm = onConfirm;
        foreach (var target in targets)
        {
            target.PropertyChanged += OnTargetPropertyChanged;
            Targets.Add(target);
        }

        OnPropertyChanged(nameof(AllChecked));
        ConfirmCommand.NotifyCanExecuteChanged();
        IsVisible = true;
    }

    private bool HasAnyChecked() => Targets.Any(t => t.IsChecked);

    [RelayCommand(CanExecute = nameof(HasAnyChecked))]
    private void Confirm()
    {
        // The callback is captured before Close, because Close sets _onConfirm to null.
        var onConfirm = _onConfirm;
        // Blocked targets always report false, so the callback can index the flags against the
        // targets it passed in.
        var checkedFlags = Targets.Select(t => t.IsChecked && t.IsEnabled).ToList();
        Close();
        onConfirm?.Invoke(checkedFlags);
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        _onConfirm = null;
        DetachTargets();
    }

    private void DetachTargets()
    {
        foreach (var target in Targets)
        {
            target.PropertyChanged -= OnTargetPropertyChanged;
        }

        Targets.Clear();
    }

    private void OnTargetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PasteTargetViewModel.IsChecked))
        {
            return;
        }

        OnPropertyChanged(nameof(AllChecked));
        ConfirmCommand.NotifyCanExecuteChanged();
    }
}
