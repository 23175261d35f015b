/*
 * Launches a plugin tool against a cloned copy of the current project data, so the open session
 * stays untouched until the tool's result is accepted. Launch picks a path from the tool's HasUi
 * flag. The UI path hosts the plugin's content in a page and finishes later, when the tool calls
 * Complete. The headless path runs the tool synchronously. Both paths first ask the tool through
 * Refuse whether it can run, and both end in Flush to persist the tool's settings and Adopt to
 * make the clone the session's data and save it.
 */
using System;

using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>Wraps a third-party <see cref="IToolExtension"/> loaded from a plugin assembly and launches it against a copy of the open project, either hosted in a <c>HostedModuleViewModel</c> page or headless.</summary>
public sealed class ExternalToolSource : IToolSource
{
    private readonly IToolExtension _extension;
    private readonly string _sourcePath;

    public ExternalToolSource(IToolExtension extension, string sourcePath)
    {
        _extension = extension;
        _sourcePath = sourcePath;
    }

    public string Source => _sourcePath;

    public void Launch(ShellViewModel shell)
    {
        var session = shell.CurrentSession;
        // Without an open project there is nothing to hand the tool, so the launch is silently
        // dropped.
        if (session is null) return;

        // The tool edits this clone; the session keeps the original data until Adopt swaps the
        // clone in.
        var data = ProjectFileService.CloneData(session.Data);
        var settings = new ExtensionSettings(session.Project, SlotRef.Tool(ExtensionSafety.SlotName(_extension)), SafeExtensionId);
        if (_extension.HasUi) LaunchUi(shell, session, data, settings);
        else LaunchHeadless(shell, session, data, settings);
    }

    /// <summary>Hosted in a page of its own: we own the page, the page owns the plugin's content.</summary>
    private void LaunchUi(ShellViewModel shell, ProjectSession session, ProjectData data, ExtensionSettings settings)
    {
        var page = new HostedModuleViewModel(shell, DisplayName);
        // Set by the completion callback; if the tool has already completed by the time its
        // content is attached, the page is never navigated to.
        var completed = false;
        var context = new ToolLaunchContext(session, data, settings, shell.ShowToast, result =>
        {
            completed = true;
            page.DetachContent();
            // Finish is posted at background priority rather than run inline, so page teardown and
            // the session swap happen after the tool's own call into Complete has returned.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Finish(shell, session, data, result, page, settings),
                Avalonia.Threading.DispatcherPriority.Background);
        });

        if (Refuse(shell, context)) return;

        page.AttachContent(() => _extension.CreateContent(context));
        if (!completed) shell.NavigateTo(page);
    }

    /// <summary>A tool without UI runs to the end right here; its settings are flushed and its data adopted straight after.</summary>
    private void LaunchHeadless(ShellViewModel shell, ProjectSession session, ProjectData data, ExtensionSettings settings)
    {
        var context = new ToolLaunchContext(session, data, settings, shell.ShowToast, null);
        if (Refuse(shell, context)) return;

        // A tool that throws is reported, and neither its settings nor its data are kept.
        try { _extension.Run(context); }
        catch (Exception ex) { shell.ReportError("Something Went Wrong", ex, $"run \"{DisplayName}\""); return; }
        // Reached only after Run returns normally; settings are flushed and the clone adopted with
        // no accept-or-cancel outcome to check.
        Flush(shell, settings);
        Adopt(shell, session, data);
    }

    private static void Finish(ShellViewModel shell, ProjectSession session, ProjectData data, ToolResult result, HostedModuleViewModel page, ExtensionSettings settings)
    {
        if (result.Completed) Flush(shell, settings);     // settings the tool already wrote would otherwise be lost
        // Data is adopted only for a Saved outcome; any other outcome drops the clone, though
        // settings may already have been flushed.
        if (result.Outcome == AcceptedResult.Saved) Adopt(shell, session, data);

        shell.DiscardCurrentPage();
        page.ReturnToLanding();
    }

    private static void Flush(ShellViewModel shell, ExtensionSettings settings)
    {
        // A failed flush only shows a toast; adoption and page teardown still go ahead.
        if (!settings.TryFlush(out var message)) shell.ShowToast(message);
    }

    /// <summary>Makes the tool's copy of the data the current session's and saves it to the project.</summary>
    private static void Adopt(ShellViewModel shell, ProjectSession session, ProjectData data)
    {
        // The replacement session carries over the project and last-save timestamp, so only the
        // data changes.
        shell.CurrentSession = new ProjectSession
        {
            Project = session.Project,
            Data = data,
            LastSaveTimestamp = session.LastSaveTimestamp,
        };
        ProjectFileService.SaveData(session.Project, data);
    }

    private bool Refuse(ShellViewModel shell, IToolLaunchContext context)
    {
        string reason;
        // An exception from the plugin counts as a refusal, with a generic message in place of the
        // tool's own reason.
        try { reason = _extension.WhyCannotRun(context); }
        catch (Exception) { reason = $"\"{DisplayName}\" couldn't tell us whether it can run, so it wasn't started."; }

        // A null, empty or whitespace reason means the tool may run; any other text is shown as a
        // toast and the launch stops.
        if (string.IsNullOrWhiteSpace(reason)) return false;
        shell.ShowToast(reason);
        return true;
    }

    private string DisplayName => ExtensionSafety.DisplayName(_extension, "this tool");

    private Guid SafeExtensionId
    {
        get
        {
            // Reading the ID calls into plugin code; if it throws, an empty Guid is passed to the
            // settings instead.
            try { return _extension.ExtensionId; }
            catch (Exception) { return Guid.Empty; }
        }
    }

    /// <summary>What this app offers a launching tool. One per launch.</summary>
    private sealed class ToolLaunchContext : IToolLaunchContext
    {
        private readonly ProjectSession _session;
        private readonly Action<string> _showToast;
        private readonly Action<ToolResult>? _onComplete;
        /// <summary>
        /// Lets the completion callback run at most once per launch, however often the tool calls
        /// Complete.
        /// </summary>
        private bool _completed;

        public ToolLaunchContext(ProjectSession session, ProjectData data, ExtensionSettings settings, Action<string> showToast, Action<ToolResult>? onComplete)
        {
            _session = session;
            _showToast = showToast;
            _onComplete = onComplete;

            Project = _session.Project;
            Data = data;
            Settings = settings;
        }

        public Project Project { get; }
        public ProjectData Data { get; }
        public IExtensionSettings Settings { get; }

        public void ShowToast(string message) => _showToast(message);

        public bool TryBuildWorkingRom(out string message)
        {
            // Builds from the session's project and last-save timestamp, not from the cloned Data;
            // an exception becomes a false result carrying its message.
            try { return _session.Serialization.PrepareForRun(_session.Project, _session.LastSaveTimestamp, out message); }
            catch (Exception ex) { message = $"Couldn't get \"{_session.Project.Name}\" built: {ex.Message}"; return false; }
        }

        public void Complete(ToolResult result)
        {
            if (_completed) return;
            _completed = true;
            // Headless launches pass no callback, so there Complete only sets the flag.
            _onComplete?.Invoke(result);
        }
    }
}
