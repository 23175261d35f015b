using System.Diagnostics.CodeAnalysis;
using DraleVel.Extensions;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// Built-in tool that replaces the shell's content area with a UI-hosted editor when launched.
    /// </summary>
    public sealed class InternalUiToolSource : IToolSource
    {
        /// <summary>Creates an instance around a factory that builds the destination editor for the given shell.</summary>
        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Preserving signature for versioning")]
        public InternalUiToolSource(Func<ShellViewModel, ViewModelBase> factory)
        {
            _factory = factory;
        }
        private Func<ShellViewModel, ViewModelBase> _factory;

        /// <summary>
        /// Both built-in sources return this same marker, so Source alone does not tell them apart.
        /// </summary>
        public string Source => "*BUILTIN*";

        /// <inheritdoc/>
        public void Launch(ShellViewModel shell)
        {
            // The factory runs on every launch, so each launch builds a fresh editor rather than
            // reusing an earlier one.
            shell.NavigateTo(_factory(shell));
        }
    }

    /// <summary>
    /// Built-in tool that runs a <see cref="ShellViewModel"/> action without changing the displayed editor.
    /// </summary>
    public sealed class InternalHeadlessToolSource : IToolSource
    {
        /// <summary>Creates an instance around an action that performs the tool's work given the shell.</summary>
        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Preserving signature for versioning")]
        public InternalHeadlessToolSource(Action<ShellViewModel> action)
        {
            _action = action;
        }
        private Action<ShellViewModel> _action;

        public string Source => "*BUILTIN*";

        /// <inheritdoc/>
        public void Launch(ShellViewModel shell)
        {
            // The action gets the shell directly, and nothing here navigates, so the displayed
            // editor stays as it is unless the action changes it.
            _action(shell);
        }
    }
}
