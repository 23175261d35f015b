/*
 * Edits the stored app settings on a page with commit and cancel. The public constructor loads the
 * settings through AppSettingsService, and the private one copies them into observable fields for
 * the view to bind. Nothing is written while the user edits. OnCommit overlays the field values on
 * freshly loaded settings, saves them, applies them to the shell and navigates back. The two MRU
 * commands act on the store directly, each through the shared ConfirmPrompt, and report the
 * outcome with a toast.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Media;
using DraleVel.Models;
using DraleVel.Services;
using Avalonia.Media;

namespace DraleVel.ViewModels
{
    public partial class AppSettingsViewModel : CommitCancelPageViewModelBase
    {
        public string DisplayName => "App Settings";
        /// <summary>
        /// Teal at alpha 64 of 255, turned into a hex string by the ToHex extension, tints the page
        /// background.
        /// </summary>
        public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Teal).ToHex();

        [ObservableProperty] private string _runExePath;
        [ObservableProperty] private string _runParamString;
        [ObservableProperty] private bool _escapeExitsApp;
        [ObservableProperty] private bool _escapeExitPrompts;
        [ObservableProperty] private bool _escapeCancelsEditors;
        [ObservableProperty] private bool _escapeCancelPrompts;

        public ConfirmPromptViewModel ConfirmPrompt { get; } = new();
        public PreferredFoldersPromptViewModel PreferredFoldersPrompt { get; }

        private const string SystemFocusRingOption = "System (OS accent color)";
        private const string CustomFocusRingOption = "Custom";
        public IReadOnlyList<string> FocusRingOptions { get; } =
        [
            SystemFocusRingOption,
            CustomFocusRingOption
        ];
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFocusRingCustom))]
        private string _selectedFocusRingOption;
        [ObservableProperty] private Color _focusRingCustomColor;
        /// <summary>
        /// Drives whether the custom color picker is relevant; NotifyPropertyChangedFor on the
        /// selected option keeps bindings to this property refreshed.
        /// </summary>
        public bool IsFocusRingCustom => SelectedFocusRingOption == CustomFocusRingOption;

        public AppSettingsViewModel(ShellViewModel shell) : this(shell, AppSettingsService.Load())
        {
        }

        private AppSettingsViewModel(ShellViewModel shell, AppSettings current) : base(shell)
        {
            _runExePath = current.RunExePath;
            _runParamString = current.RunParamString;
            _escapeExitsApp = current.EscapeExitsApp;
            _escapeExitPrompts = current.EscapeExitPrompts;
            _escapeCancelsEditors = current.EscapeCancelsEditors;
            _escapeCancelPrompts = current.EscapeCancelPrompts;
            // Collapses the stored focus ring setting into one of the two FocusRingOptions
            // strings, so the bound selector starts on a listed entry.
            _selectedFocusRingOption = FocusRing.IsCustom(current) ? CustomFocusRingOption : SystemFocusRingOption;
            _focusRingCustomColor = FocusRing.CustomColorOf(current);
            PreferredFoldersPrompt = new PreferredFoldersPromptViewModel(current);
        }

        [RelayCommand]
        private void ClearMru()
        {
            // The clearing work is passed to ConfirmPrompt as a callback instead of running here.
            ConfirmPrompt.Open("Clear MRU", "Remove every recently-used project entry? This cannot be undone.",
                () =>
                {
                    AppSettingsService.ClearMru();
                    Shell.ShowToast("MRU cleared.");
                });
        }

        [RelayCommand]
        private void RemoveInvalidMruEntries()
        {
            ConfirmPrompt.Open("Remove Invalid MRU Entries",
                "Remove every recently-used project entry whose file no longer exists? This cannot be undone.",
                () =>
                {
                    int before = AppSettingsService.Load().Mru.Count;
                    // The removed count is the MRU size before minus the size in the settings that
                    // RemoveInvalidMruEntries returns; 5 entries with 2 missing files gives 2 and
                    // "Removed 2 invalid MRU entries.", while 1 picks the singular "entry".
                    int removed = before - AppSettingsService.RemoveInvalidMruEntries().Mru.Count;
                    Shell.ShowToast($"Removed {removed} invalid MRU entr{(removed == 1 ? "y" : "ies")}.");
                });
        }

        protected override void OnCommit()
        {
            // Starts from freshly loaded settings rather than the copy read at construction, so
            // values this page does not edit keep their stored state, such as an MRU list changed
            // by the commands above.
            var settings = AppSettingsService.Load();
            settings.RunExePath = RunExePath;
            settings.RunParamString = RunParamString;
            settings.EscapeExitsApp = EscapeExitsApp;
            settings.EscapeExitPrompts = EscapeExitPrompts;
            settings.EscapeCancelsEditors = EscapeCancelsEditors;
            settings.EscapeCancelPrompts = EscapeCancelPrompts;
            settings.FocusRingColor = IsFocusRingCustom ? CustomFocusRingOption : "System";
            // Stored as #RRGGBB with alpha dropped; R=255, G=128, B=0 becomes "#FF8000".
            settings.FocusRingCustomColor = $"#{FocusRingCustomColor.R:X2}{FocusRingCustomColor.G:X2}{FocusRingCustomColor.B:X2}";
            PreferredFoldersPrompt.ApplyTo(settings);
            AppSettingsService.Save(settings);
            // Settings are saved before they are applied to the shell, and navigation back happens
            // last.
            Shell.ApplyAppSettings(settings);
            Shell.GoBack();
        }
    }
}
