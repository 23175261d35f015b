using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// Base page with a Save/Cancel commit workflow. Derived pages may override
    /// OnCommit and OnCancel.
    /// </summary>
    public abstract partial class CommitCancelPageViewModelBase : ViewModelBase
    {
        protected readonly ShellViewModel Shell;

        /// <summary>Banner renders above Save/Cancel on every editable page.</summary>
        public bool IsBannerTextVisible => true;

        /// <summary>
        /// Optional per-page background color. Pages that override needs to emit
        /// OnPropertyChanged(BackgroundColorHex) when their tab state changes.
        /// </summary>
        public virtual string? BackgroundColorHex => null;

        protected CommitCancelPageViewModelBase(ShellViewModel shell)
        {
            Shell = shell;
        }

        /// <summary>
        /// Routed through Guard, so a failure in OnCommit is reported instead of escaping the
        /// command.
        /// </summary>
        [RelayCommand]
        private void Commit() => Guard(OnCommit, CommitOperationDescription);

        /// <summary>Short, lower-cased verb phrase for the Save error message (e.g. "save your changes", "save the map list").</summary>
        protected virtual string CommitOperationDescription => "save your changes";

        /// <summary>Short, lower-cased verb phrase for the Cancel error message (e.g. "discard your changes", "reset the map list").</summary>
        protected virtual string CancelOperationDescription => "discard your changes";

        [RelayCommand]
        private void Cancel() => Guard(OnCancel, CancelOperationDescription);

        /// <summary>
        /// Runs an operation; any exception becomes a reportable error naming the operation.
        /// </summary>
        protected void Guard(Action action, string operation)
        {
            // Any exception ends the action at that point and is reported with the operation
            // phrase. Whatever the action already changed before the failure is left as it is.
            try { action(); }
            catch (Exception ex) { Shell.ReportError("Something Went Wrong", ex, operation); }
        }

        /// <summary>
        /// A new settings page is created on every call.
        /// </summary>
        [RelayCommand]
        private void OpenAppSettings() => Shell.NavigateTo(new AppSettingsViewModel(Shell));

        [RelayCommand]
        private void OpenAbout() => Shell.About.Open();

        /// <summary>Returns to the landing page.</summary>
        protected virtual void OnCommit() => Shell.NavigateToLanding();

        /// <summary>Goes back to the previous page.</summary>
        protected virtual void OnCancel() => Shell.GoBack();
    }
}
