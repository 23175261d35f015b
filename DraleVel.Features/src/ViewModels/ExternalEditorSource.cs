/*
 * Runs an extension's editor on a hosted page against a cloned ProjectData and a copy of the ROM
 * bytes. The extension reports its result once through the launch context. That result is then
 * applied: settings are flushed, ROM bytes are copied back, the session is replaced with the
 * clone, and everything is saved before navigation continues. Reads of the extension's properties
 * are wrapped in try/catch with fallback values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>An editor supplied by an extension, hosted on its own page.</summary>
public sealed class ExternalEditorSource : IEditorSource
{
    private readonly IEditorExtension _extension;
    private readonly string _sourcePath;

    public ExternalEditorSource(IEditorExtension extension, string sourcePath)
    {
        _extension = extension;
        _sourcePath = sourcePath;
    }

    public string Source => _sourcePath;

    public IReadOnlyList<string> SupportedEntryActions => SafeSupportedEntryActions(_extension);

    /// <summary>
    /// With no open session nothing is built or shown.
    /// </summary>
    public void Launch(ShellViewModel shell, EditorExitRequest entry = null)
    {
        ProjectSession session = shell.CurrentSession;
        if (session == null)
            return;

        var page = new HostedModuleViewModel(shell, ExtensionSafety.DisplayName(_extension, "this editor"));
        // Set if the extension finishes while CreateContent is still running. In that case the
        // page is never navigated to.
        bool completed = false;

        // The editor works on a clone, so the live session data stays untouched unless Apply swaps
        // the clone in.
        ProjectData data = ProjectFileService.CloneData(session.Data);
        var settings = new ExtensionSettings(session.Project, SlotRef.Editor(ExtensionSafety.SlotName(_extension)), SafeExtensionId);
        var context = new EditorLaunchContext(session, data, settings,
            result =>
            {
                completed = true;
                page.DetachContent();
                // Finish is queued at Background priority instead of being called here, so it runs
                // only after the extension's Complete call has returned.
                Dispatcher.UIThread.Post(() => Finish(shell, session, data, result, page, settings),
                    DispatcherPriority.Background);
            });

        page.AttachContent(() => _extension.CreateContent(context));
        if (!completed)
            shell.NavigateTo(page);
    }

    private static void Finish(ShellViewModel shell, ProjectSession session, ProjectData data,
        EditorResult result, HostedModuleViewModel page, ExtensionSettings settings)
    {
        // A settings flush failure is only reported as a toast; the result is still applied.
        if (result.Completed && !settings.TryFlush(out string settingsError))
            shell.ShowToast(settingsError);

        Apply(shell, session, data, result);
        shell.DiscardCurrentPage();

        // An exit action replaces the usual return to the landing view.
        if (result.Completed && result.ExitAction != null)
        {
            EditorNavigator.Dispatch(shell, result.ExitAction);
            return;
        }
        page.ReturnToLanding();
    }

    /// <summary>The extension's id, or an empty id if the extension throws.</summary>
    private Guid SafeExtensionId
    {
        get
        {
            try { return _extension.ExtensionId; }
            catch (Exception) { return Guid.Empty; }
        }
    }

    private static IReadOnlyList<string> SafeSupportedEntryActions(IEditorExtension extension)
    {
        try { return extension.SupportedEntryActions ?? Array.Empty<string>(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private static void Apply(ShellViewModel shell, ProjectSession session, ProjectData data, EditorResult result)
    {
        // On cancel nothing is written and the cloned data is dropped.
        if (result.Outcome == AcceptedResult.Cancelled)
            return;

        byte[] rom = session.Project.Rom;

        byte[] packed = result.Rom;
        if (packed != null && rom != null)
        {
            // Copies into the existing ROM array in place, up to the shorter length. A longer
            // result is cut to the ROM's size, and a shorter one leaves the ROM's tail unchanged.
            int n = Math.Min(packed.Length, rom.Length);
            Array.Copy(packed, rom, n);
        }

        // The new session carries over the old save timestamp and points at the edited clone.
        shell.CurrentSession = new ProjectSession { Project = session.Project, Data = data, LastSaveTimestamp = session.LastSaveTimestamp };
        session.Serialization.Save(session.Project, data, rom, result.SavedTargetNames);
        ProjectFileService.SaveData(session.Project, data);

        // Shown only for Asm projects when no record names came back.
        if (result.SavedTargetNames.Count == 0 && session.Project.Type == ProjectType.Asm)
            shell.ShowToast("This editor reported no records to save, so nothing was written to the assembly source.");
    }

    private sealed class EditorLaunchContext : IEditorLaunchContext
    {
        private readonly Action<EditorResult> _onComplete;
        /// <summary>
        /// Only the first Complete is forwarded; later calls are ignored.
        /// </summary>
        private bool _completed;

        public EditorLaunchContext(ProjectSession session, ProjectData data, ExtensionSettings settings, Action<EditorResult> onComplete)
        {
            _onComplete = onComplete;
            Project = session.Project;
            Data = data;
            Settings = settings;
            // The extension gets its own copy of the ROM, or an empty array when the project has
            // none, so its writes reach the project only through Apply.
            Rom = (session.Project.Rom ?? Array.Empty<byte>()).ToArray();
        }

        public Project Project { get; }
        public ProjectData Data { get; }
        public IExtensionSettings Settings { get; }
        public byte[] Rom { get; }

        public void Complete(EditorResult result)
        {
            if (_completed)
                return;
            _completed = true;
            _onComplete(result);
        }
    }
}
