using System;
using System.Collections.Generic;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Something the tool-host landing page can launch as a feature.
/// </summary>
public interface IEditorSource
{
    /// <summary>
    /// The entry actions this source can apply when launched with an
    /// <see cref="EditorExitRequest"/>. Empty by default.
    /// </summary>
    IReadOnlyList<string> SupportedEntryActions => [];

    /// <summary>Identifies where this editor comes from.</summary>
    string Source { get; }

    /// <summary>
    /// Navigates <paramref name="shell"/> into this feature.
    /// </summary>
    void Launch(ShellViewModel shell, EditorExitRequest? entry = null);
}

/// <summary>
/// A built-in editor whose page is created by a factory from the
/// <see cref="ShellViewModel"/>.
/// </summary>
/// <param name="supportedEntryActions">
/// The entry actions this editor declares. When <see cref="Launch"/> is given
/// an <see cref="EditorExitRequest"/> the editor can't apply, it still opens,
/// unpositioned, and the shell shows why.
/// </param>
public sealed class InternalEditorSource(
    Func<ShellViewModel, ViewModelBase> factory,
    IReadOnlyList<string>? supportedEntryActions = null) : IEditorSource
{
    public string Source => "*BUILTIN*";
    /// <summary>
    /// Null becomes an empty list, so no entry action is declared.
    /// </summary>
    public IReadOnlyList<string> SupportedEntryActions { get; } = supportedEntryActions ?? [];

    public void Launch(ShellViewModel shell, EditorExitRequest? entry = null)
    {
        var vm = factory(shell);
        // An entry request never blocks the launch. Failures only produce a toast, and the page
        // opens either way.
        if (entry is not null)
        {
            if (vm is not IEditorEntryTarget target)
                shell.ShowToast($"This editor declares \"{entry.Action}\" but can't accept it, so it opened unpositioned.");
            else if (!target.TryApplyEntryAction(entry.Action, entry.Params, out var dropReason))
                shell.ShowToast($"Opened unpositioned - {dropReason}");
        }
        // Navigation comes after the entry action, so the page opens already positioned.
        shell.NavigateTo(vm);
    }
}
