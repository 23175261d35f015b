using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// Drives the in-app confirm prompt overlay. A caller opens it with the message and
    /// what to do on Yes; Yes invokes the callback then closes, No just closes.
    /// </summary>
    public partial class ConfirmPromptViewModel : ObservableObject
    {
        private Action? _onConfirm;

        [ObservableProperty] private bool _isVisible;
        [ObservableProperty] private string _title = "Confirm";
        [ObservableProperty] private string _message = "";
        /// <summary>When true, focus lands on No instead of Yes (use for destructive prompts where Enter should not commit).</summary>
        [ObservableProperty] private bool _defaultsToNo;

        /// <summary>Opens the prompt with the given title, message and confirm action.</summary>
        public void Open(string title, string message, Action onConfirm, bool defaultToNo = false)
        {
            Title = title;
            Message = message;
            // A second Open replaces the pending callback, and the earlier callback is never
            // invoked.
            _onConfirm = onConfirm;
            DefaultsToNo = defaultToNo;
            IsVisible = true;
        }

        [RelayCommand]
        private void Yes()
        {
            // The callback runs before Close. If it throws, the prompt stays visible and keeps the
            // callback.
            _onConfirm?.Invoke();
            Close();
        }

        [RelayCommand]
        private void No() => Close();

        private void Close()
        {
            IsVisible = false;
            // Clearing the callback means a later Yes without a new Open does nothing.
            _onConfirm = null;
        }
    }
}
