using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Media;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels
{
    public partial class ShellViewModel : ViewModelBase
    {
        [ObservableProperty] private ViewModelBase? _currentPage;
        [ObservableProperty] private ProjectSession? _currentSession;

        public ConfirmPromptViewModel CancelPrompt { get; } = new();
        public ConfirmPromptViewModel ExitPrompt { get; } = new();
        public AboutViewModel About { get; } = new();
        public InfoPromptViewModel ErrorPrompt { get; } = new();
        private readonly Stack<ViewModelBase> _history = new();
        private readonly List<EditorExitRequest> _exitHistory = new();
        private ProjectInstanceLock? _projectLock;

        /// <summary>
        /// A stale-ASM records-not-applied notice carried from a <c>Landing</c>
        /// launch into the editor's exit screen.
        /// </summary>
        public string? PendingAsmRecordsNotice { get; set; }

        public bool CanGoBack => _history.Count > 0;

        public string? LastLandingLaunch { get; set; }

        public IReadOnlyList<EditorExitRequest> ExitHistory => _exitHistory;

        public void RecordExitRequest(EditorExitRequest request) => _exitHistory.Add(request);

        /// <summary>
        /// Attempts to claim exclusive access to the project at
        /// <paramref name="projectFilePath"/>. A no-op returning
        /// <see langword="true"/> if the shell already holds that project's lock.
        /// Replaces (and releases) whatever lock was held before on a project switch.
        /// </summary>
        public bool TryClaimProject(string projectFilePath)
        {
            // The lock is already held for this project, so it is not reacquired.
            if (_projectLock?.IsFor(projectFilePath) ?? false)
                return true;

            // The new lock is acquired before the old one is released. A failed claim therefore
            // leaves the current project's lock in place.
            if (!ProjectInstanceLock.TryAcquire(projectFilePath, out var newLock))
                return false;

            _projectLock?.Dispose();
            _projectLock = newLock;
            return true;
        }

        /// <summary>
        /// Releases the project this shell claimed (a no-op on a shell that
        /// never claimed one). Called whenever the Welcome page becomes current,
        /// since that is the only page that leaves a project entirely.
        /// </summary>
        public void ReleaseProject()
        {
            _projectLock?.Dispose();
            _projectLock = null;
        }

        /// <summary>
        /// Declines a project-file selection because another app instance
        /// already owns it. Dismissing the prompt leaves Welcome showing.
        /// </summary>
        public void DeclineProjectAlreadyOpen(string projectFilePath)
        {
            // Setting Welcome as the current page triggers OnCurrentPageChanged, which releases
            // any project lock this shell held.
            NavigateToWelcome();
            ErrorPrompt.Open(
                "Project Already Open",
                $"\"{Path.GetFileName(projectFilePath)}\" is already open in another instance of the app. Close it there first, " +
                "or choose a different project.",
                null);
        }

        public void NavigateToWelcome()
        {
            // Welcome starts fresh: no back history, no recorded exit requests and no remembered
            // Landing launch.
            _history.Clear();
            _exitHistory.Clear();
            LastLandingLaunch = null;
            CurrentPage = new WelcomeViewModel(this);
        }

        public void NavigateToLanding()
        {
            // Back cannot return past Landing. Exit history and LastLandingLaunch are kept.
            _history.Clear();
            CurrentPage = new LandingViewModel(this);
        }

        public void NavigateTo(ViewModelBase page)
        {
            // A null page, for example after DiscardCurrentPage, is never pushed. A discarded page
            // is therefore skipped by GoBack.
            if (CurrentPage != null)
                _history.Push(CurrentPage);

            CurrentPage = page;
        }

        public void DiscardCurrentPage()
        {
            CurrentPage = null;
        }

        public void GoBack()
        {
            // With empty history this does nothing and the current page stays.
            if (_history.Count > 0)
                CurrentPage = _history.Pop();
        }

        public event Action<string>? ToastRequested;

        /// <summary>
        /// With no subscriber the message is dropped.
        /// </summary>
        public void ShowToast(string message) => ToastRequested?.Invoke(message);

        // Application-preference flags (set from AppSettingsService.Load() in LoadAppSettings;
        // applied from the Settings window). They gate the keyboard shortcuts in HandleEscape.
        public bool EscapeExitsApp { get; set; }
        public bool EscapeExitPrompts { get; set; }
        public bool EscapeCancelsEditors { get; set; }
        public bool EscapeCancelPrompts { get; set; }

        /// <summary>
        /// Raised by <see cref="HandleEscape"/> when Escape should exit the application.
        /// The window subscribes to close itself.
        /// </summary>
        public event Action? ExitRequested;

        /// <summary>
        /// Reads the app-preference flags from the settings store into the
        /// <c>Escape*</c> properties the Escape-key handler consults.
        /// </summary>
        public void LoadAppSettings()
        {
            try
            {
                // On failure the Escape flags keep their previous values, and the error is shown
                // instead of thrown.
                ApplyAppSettings(AppSettingsService.Load());
            }
            catch (Exception exception)
            {
                ReportError("Couldn't Read App Settings", exception, "read the app settings");
            }
        }

        /// <summary>
        /// Applies an already-in-memory settings snapshot to the Escape flags -- used
        /// by the Settings window after Save so the change takes effect without
        /// re-reading from disk.
        /// </summary>
        public void ApplyAppSettings(AppSettings settings)
        {
            EscapeExitsApp = settings.EscapeExitsApp;
            EscapeExitPrompts = settings.EscapeExitPrompts;
            EscapeCancelsEditors = settings.EscapeCancelsEditors;
            EscapeCancelPrompts = settings.EscapeCancelPrompts;

            // The focus ring applies process-wide as well.
            FocusRing.Apply(settings);
        }

        /// <summary>
        /// Handles the Escape keyboard shortcut.
        /// <para>
        /// On a commit/cancel editor screen, when <see cref="EscapeCancelsEditors"/> is on,
        /// Escape cancels the page -- after asking via <see cref="CancelPrompt"/> when
        /// <see cref="EscapeCancelPrompts"/> is on, directly otherwise.
        /// </para>
        /// <para>
        /// On Welcome or the Main Menu, when <see cref="EscapeExitsApp"/> is on, Escape
        /// exits the app -- after asking via <see cref="ExitPrompt"/> when
        /// <see cref="EscapeExitPrompts"/> is on, directly otherwise.
        /// </para>
        /// </summary>
        /// <returns><see langword="true"/> if Escape triggered an action and should be
        /// marked handled; otherwise <see langword="false"/>.</returns>
        public bool HandleEscape()
        {
            // Checked first, so an editor page's cancel behaviour takes precedence over the exit
            // behaviour.
            if (CurrentPage is CommitCancelPageViewModelBase editor && EscapeCancelsEditors)
            {
                if (EscapeCancelPrompts)
                {
                    CancelPrompt.Open(
                        "Cancel",
                        "Are you sure you want to cancel? Any unsaved changes will be lost.",
                        () => editor.CancelCommand.Execute(null),
                        true);
                }
                else
                {
                    editor.CancelCommand.Execute(null);
                }

                return true;
            }

            // Without an ExitRequested subscriber this returns false, so Escape is left unhandled
            // rather than claimed with no effect.
            if (CurrentPage is WelcomeViewModel or LandingViewModel && EscapeExitsApp && ExitRequested != null)
            {
                if (EscapeExitPrompts)
                {
                    ExitPrompt.Open(
                        "Exit",
                        "Are you sure you want to exit the app?",
                        () => ExitRequested?.Invoke(),
                        true);
                }
                else
                {
                    ExitRequested.Invoke();
                }

                return true;
            }

            return false;
        }

        public void ReportError(string title, Exception exception, string operation)
        {
            // Any exception from building or opening the report is swallowed, so reporting an
            // error never throws from the error path.
            try
            {
                ErrorPrompt.Open(title, FileErrorReport.Describe(exception, operation), null);
            }
            catch
            {
            }
        }

        partial void OnCurrentPageChanged(ViewModelBase? value)
        {
            // Welcome is the only page that leaves a project, so reaching it by any route releases
            // the lock.
            if (value is WelcomeViewModel)
                ReleaseProject();
        }
    }
}
