using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>
/// Maps a project's tool names to their factory. A tool registered here is opened
/// as a document; one that isn't falls through to the generic placeholder.
/// </summary>
public static class ToolRegistry
{
    // Manifest tool names of the headless built-ins.
    public const string RunToolName = "run";
    public const string PublishToolName = "publish";

    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Labels" would not match "labels".
    /// </summary>
    private static readonly Dictionary<string, Func<ShellViewModel, ViewModelBase>> Factories = new()
    {
        ["projectsettings"] = static shell => new ProjectSettingsViewModel(shell),
        ["labels"] = static shell => new LabelsEditorViewModel(shell),
        ["romvalues"] = static shell => new RomValuesEditorViewModel(shell),
        ["ramvalues"] = static shell => new RamValuesEditorViewModel(shell),
    };

    /// <summary>
    /// Covers only the factory tools. It is false for Run and Publish, even though GetSource
    /// returns a source for them.
    /// </summary>
    public static bool IsRegistered(string toolName) => Factories.ContainsKey(toolName);

    public static bool TryCreate(string toolName, ShellViewModel shell, out ViewModelBase? viewModel)
    {
        if (Factories.TryGetValue(toolName, out var factory))
        {
            viewModel = factory(shell);
            return true;
        }
        viewModel = null;
        return false;
    }

    /// <summary>
    /// Returns the built-in launch source for a tool, or null if the tool has no
    /// implementation. Run and Publish are headless and report their result as a
    /// toast; the other registered tools open their document.
    /// </summary>
    public static IToolSource? GetSource(string toolName)
    {
        // Run and Publish have no factory. Without these checks they would fall through and return
        // null.
        if (toolName == RunToolName)
        {
            return new InternalHeadlessToolSource(shell =>
            {
                // The success flag is ignored; the message is toasted whether the run succeeded or
                // failed.
                RunToolService.TryLaunch(shell.CurrentSession, out var message);
                shell.ShowToast(message);
            });
        }
        if (toolName == PublishToolName)
        {
            return new InternalHeadlessToolSource(shell =>
            {
                PublishToolService.TryPublish(shell.CurrentSession, out var message);
                shell.ShowToast(message);
            });
        }
        if (Factories.TryGetValue(toolName, out var factory))
            return new InternalUiToolSource(factory);
        return null;
    }
}
