using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Media;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// One tool tile on the Tools landing page. Wraps a manifest Tool entry and routes the
/// open request to the active module or the built-in. Built-ins and external extensions
/// both produce one of these; the landing page reads the same fields for both.
/// </summary>
public partial class ToolItemViewModel
{
    private readonly Tool _tool;
    private readonly ShellViewModel _shell;
    private readonly ToolModuleCandidate? _activeModule;

    public ToolItemViewModel(Tool tool, ShellViewModel shell, ToolModuleCandidate? activeModule = null)
    {
        _tool = tool;
        _shell = shell;
        _activeModule = activeModule;
    }

    /// <summary>
    /// The tool as the user sees it: the active module's name when one has been
    /// selected, so a swap changes what the button says, not just what the page
    /// opens.
    /// </summary>
    public string DisplayName =>
        _activeModule is { IsExternal: true } candidate ? candidate.DisplayName : _tool.DisplayName;

    /// <summary>
    /// The artwork on the button. The chosen external module's own art comes first,
    /// then the tool's own, then a generic wrench.
    /// </summary>
    public IImage? Icon => ModuleIcon ?? AppIcons.Load(_tool.IconPath)
        ?? AppIcons.Load("avares://DraleVel.Features/Assets/Icons/iconmonstr-wrench-7.svg");

    /// <summary>
    /// The external module's library icon, when the button represents one.
    /// </summary>
    private IImage? ModuleIcon => _activeModule is { IsExternal: true, Extension: { } extension }
        ? ExtensionIcons.Resolve(extension)
        : null;

    public bool HasIcon => Icon is not null;

    public string Tooltip => _tool.Tooltip;

    /// <summary>
    /// The launch key this tile guards, recorded as the last landing launch on Open.
    /// </summary>
    public string LaunchKey => "tool:" + _tool.Name;

    /// <summary>
    /// False when there is no usable external module and the registry has no built-in for this
    /// name; the landing page then shows the placeholder message.
    /// </summary>
    public bool IsImplemented => ActiveSource is not null;

    /// <summary>
    /// When an external module is the selected candidate, build a source over it;
    /// otherwise look up the built-in (headless or UI) by manifest name.
    /// </summary>
    private IToolSource? ActiveSource
    {
        get
        {
            // Only an external candidate gets its own source. A built-in candidate, or no
            // candidate, falls through to the registry lookup by manifest name.
            if (_activeModule is { IsExternal: true, Extension: { } extension })
                return new ExternalToolSource(extension, _activeModule.SourcePath);
            return ToolRegistry.GetSource(_tool.Name);
        }
    }

    public string PlaceholderMessage
    {
        get
        {
            // The missing-module message takes priority over the generic placeholder.
            if (SelectedModuleIsMissing)
            {
                return "The module selected for \"" + _tool.DisplayName +
                    "\" couldn't be found. Restore it, or choose another in Select Tool Modules.";
            }
            return "TODO: " + _tool.DisplayName;
        }
    }

    /// <summary>
    /// Whether the project still references a module no longer registered.
    /// </summary>
    private bool SelectedModuleIsMissing =>
        _shell.CurrentSession is { } session && _activeModule is not null
            && ModuleSelections.StoredModuleIsMissing(session.Data.ToolModules, _tool.Name, _activeModule);

    [RelayCommand]
    private void Open()
    {
        // The warning appears before the launch, because the launch falls back to the built-in
        // when the stored module is gone.
        ReportMissingModule();
        // Recorded even when there is no source to launch, so a placeholder tile still counts as
        // the last launch.
        _shell.LastLandingLaunch = LaunchKey;
        // A null source opens nothing.
        ActiveSource?.Launch(_shell);
    }

    private void ReportMissingModule()
    {
        if (SelectedModuleIsMissing)
        {
            _shell.ShowToast("The module selected for \"" + _tool.DisplayName +
                "\" couldn't be found, so the built-in tool was used instead.");
        }
    }
}
