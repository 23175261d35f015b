using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Media;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using System.Linq;

namespace DraleVel.ViewModels;

/// <summary>One card on the editors landing page. The gear opens the editor's settings prompt.</summary>
public partial class EditorItemViewModel
{
    private readonly Editor _editor;
    private readonly ShellViewModel _shell;
    private readonly EditorSettingsPromptViewModel _settingsPrompt;
    private readonly EditorModuleCandidate? _activeModule;

    /// <summary>
    /// The module's name replaces the editor's only for an external module.
    /// </summary>
    public string DisplayName => _activeModule?.IsExternal == true ? _activeModule.DisplayName : _editor.DisplayName;
    public string Tooltip => _editor.Tooltip;

    /// <summary>Stable identifier recorded as the last landing launch.</summary>
    public string LaunchKey => "editor:" + _editor.Name;

    /// <summary>
    /// The module's icon when it has one, otherwise the editor's built-in icon. Null when neither
    /// resolves.
    /// </summary>
    public IImage? Icon => ModuleIcon ?? AppIcons.Load(_editor.IconPath);

    private IImage? ModuleIcon => _activeModule is { IsExternal: true, Extension: { } extension }
        ? ExtensionIcons.Resolve(extension)
        : null;
    public bool HasIcon => Icon != null;
    public bool IsImplemented => ActiveSource != null;

    /// <summary>
    /// Each read builds a new ExternalEditorSource. It relies on SourcePath being set whenever an
    /// external module has an extension.
    /// </summary>
    private IEditorSource? ActiveSource => _activeModule is { IsExternal: true, Extension: { } extension }
        ? new ExternalEditorSource(extension, _activeModule.SourcePath!)
        : EditorRegistry.GetSource(_editor.Name);

    /// <summary>
    /// False when no project session is open.
    /// </summary>
    public bool HasSettings => _shell.CurrentSession?.Data.EditorSettings.HasSettings(_editor.Name) == true;
    public bool ShowSettingsButton => IsImplemented && HasSettings;
    public string SettingsTooltip => DisplayName + " Settings...";
    public string PlaceholderMessage => SelectedModuleIsMissing
        ? $"The module selected for \"{_editor.DisplayName}\" couldn't be found. Restore it, or choose another in Select Editor Modules."
        : "TODO: " + _editor.DisplayName;

    /// <summary>
    /// True when the project has a stored module selection for this editor that can't be found.
    /// </summary>
    private bool SelectedModuleIsMissing => _shell.CurrentSession is { } session
        && _activeModule is { } module
        && ModuleSelections.StoredModuleIsMissing(session.Data.EditorModules, _editor.Name, module);

    public EditorItemViewModel(
        Editor editor,
        ShellViewModel shell,
        EditorSettingsPromptViewModel settingsPrompt,
        EditorModuleCandidate? activeModule = null)
    {
        _editor = editor;
        _shell = shell;
        _settingsPrompt = settingsPrompt;
        _activeModule = activeModule;
    }

    [RelayCommand]
    private void Open()
    {
        // Reports before launching, so the toast appears even if the launch opens the built-in
        // editor. LastLandingLaunch is recorded even when there is no source to launch.
        ReportMissingModule();
        _shell.LastLandingLaunch = LaunchKey;
        ActiveSource?.Launch(_shell);
    }

    /// <summary>
    /// Tells the user why their chosen module isn't running, so the built-in editor doesn't open
    /// without a hint.
    /// </summary>
    private void ReportMissingModule()
    {
        if (SelectedModuleIsMissing)
        {
            _shell.ShowToast($"The module selected for \"{_editor.DisplayName}\" couldn't be found, so the built-in editor was opened instead.");
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        ProjectSession? session = _shell.CurrentSession;
        EditorSettingsEntry? settings = session?.Data.EditorSettings
            .FirstOrDefault(e => e.EditorName == _editor.Name && e.Settings.Count > 0);
        if (session == null || settings == null)
        {
            return;
        }

        _settingsPrompt.Open(
            _editor.DisplayName + " Settings",
            settings,
            () => ProjectFileService.SaveData(session.Project, session.Data));
    }
}
