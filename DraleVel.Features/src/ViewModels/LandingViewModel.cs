/*
 * Builds the landing view for an open project from the shell's current session. It exposes display
 * text, filtered tool and editor item lists, and commands for navigation, zip export, reordering
 * and module selection. Tool and editor lists come from session.Data, lose excluded entries, and
 * are wrapped in item view models with a resolved module. Discovery results are cached lazily in
 * two fields, and the module prompts re-scan and overwrite that cache. Each prompt callback
 * changes session.Data, saves it with ProjectFileService.SaveData, then raises PropertyChanged for
 * Tools or Editors so bindings rebuild their items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class LandingViewModel : ViewModelBase
{
    /// <summary>
    /// Every property reads through the shell at access time, so values follow whichever session is
    /// current when they are read.
    /// </summary>
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Null until DiscoveredModules is first read or OpenEditorModules re-scans; the tool cache
    /// below follows the same pattern.
    /// </summary>
    private IReadOnlyList<EditorModuleCandidate>? _discoveredModules;
    private IReadOnlyList<ToolModuleCandidate>? _discoveredToolModules;

    // Tools that are part of the app's processing pipeline itself and can't be reordered or hidden.
    private static readonly HashSet<string> FrozenToolNames = new() { "projectsettings", "publish", "run" };

    // Frozen tools can't be excluded from the visible Tools list; the rest can.
    private static bool CanHideTool(string toolName) => !FrozenToolNames.Contains(toolName);

    public bool IsBannerTextVisible => true;

    /// <summary>
    /// The trailing " project: " lets the project name follow the type name, for example a type
    /// name plus the project name from ProjectNameDisplay.
    /// </summary>
    public string ProjectTypeDisplay => _shell.CurrentSession is { } session
        ? session.Serialization.TypeDisplayName + " project: "
        : "(no project)";

    public string LastLaunchKey => _shell.LastLandingLaunch;

    public string ProjectNameDisplay => _shell.CurrentSession?.Project.Name ?? string.Empty;
    public bool IsProjectOpen => _shell.CurrentSession is not null;
    public string ProjectFolderDisplay => _shell.CurrentSession?.Project.ProjectFolder ?? string.Empty;

    /// <summary>
    /// Recomputed on every enumeration, creating new ToolItemViewModel instances each time. A
    /// frozen tool such as "publish" passes the filter even when it is marked excluded, because
    /// !CanHideTool is true for it. The final argument tells Resolve whether ToolRegistry has a
    /// built-in source for the tool.
    /// </summary>
    public IEnumerable<ToolItemViewModel> Tools => _shell.CurrentSession is { } session
        ? session.Data.Tools
            // Frozen tools (projectsettings, publish, run) always appear; the rest can be hidden.
            .Where(tool => !CanHideTool(tool.Name) || !ModuleSelections.IsExcluded(session.Data.ToolModules, tool.Name))
            .Select(tool => new ToolItemViewModel(
                tool, _shell,
                ToolModuleCatalog.Resolve(tool, session.Data.ToolModules, DiscoveredToolModules, ToolRegistry.GetSource(tool.Name) is not null)))
        : [];

    /// <summary>
    /// Editors have no frozen set, so any excluded editor is dropped; all items share the single
    /// EditorSettingsPrompt instance.
    /// </summary>
    public IEnumerable<EditorItemViewModel> Editors => _shell.CurrentSession is { } session
        ? session.Data.Editors
            .Where(editor => !EditorModuleCatalog.IsExcluded(session.Data.EditorModules, editor.Name))
            .Select(editor => new EditorItemViewModel(
                editor, _shell,
                EditorSettingsPrompt,
                EditorModuleCatalog.Resolve(editor, session.Data.EditorModules, DiscoveredModules, EditorRegistry.IsRegistered(editor.Name))))
        : [];

    /// <summary>
    /// The ??= runs Discover only on first read; later reads reuse the cached list until
    /// OpenEditorModules replaces it.
    /// </summary>
    private IReadOnlyList<EditorModuleCandidate> DiscoveredModules =>
        _discoveredModules ??= EditorModuleCatalog.Discover(_shell.CurrentSession?.Project, null);

    private IReadOnlyList<ToolModuleCandidate> DiscoveredToolModules =>
        _discoveredToolModules ??= ToolModuleCatalog.Discover(_shell.CurrentSession?.Project, null);

    public EditorSettingsPromptViewModel EditorSettingsPrompt { get; } = new();
    public InfoPromptViewModel InfoPrompt { get; } = new();
    public ReorderPromptViewModel ReorderPrompt { get; } = new();
    public EditorModulePromptViewModel EditorModulePrompt { get; } = new();
    public ToolModulePromptViewModel ToolModulePrompt { get; } = new();

    public LandingViewModel(ShellViewModel shell)
    {
        _shell = shell;

        // One-time notice deferred from opening the project: surface it now that the landing is the
        // current view (a non-blocking info prompt), then clear it so it only appears a single time.
        if (shell.PendingAsmRecordsNotice is { } notice)
        {
            shell.PendingAsmRecordsNotice = null;
            InfoPrompt.Open("Assembly Data Records", notice, null);
        }
    }

    private void SyncExtensionSettings(ProjectSession session)
    {
        // When TrySync returns false, the code relies on it supplying a notice, which is shown as
        // a toast.
        if (!ExtensionSettingsIdentity.TrySync(session.Project, session.Data, out var noSettingsNotice))
            _shell.ShowToast(noSettingsNotice!);
    }

    /// <summary>
    /// Adds the slot only when the candidate is not an exclusion and no editor with that name
    /// exists yet, so choosing a module for an existing slot never duplicates it.
    /// </summary>
    private static void MaterializeIfIntroduced(ProjectSession session, Editor slot, EditorModuleCandidate candidate)
    {
        if (EditorModuleReference.IsExcluded(candidate.SourcePath)) return;
        if (session.Data.Editors.Any(e => e.Name == slot.Name)) return;
        session.Data.Editors.Add(slot);
    }

    [RelayCommand]
    private void Back() => _shell.NavigateToWelcome();

    [RelayCommand]
    private void OpenAppSettings() => _shell.NavigateTo(new AppSettingsViewModel(_shell));

    [RelayCommand]
    private void OpenAbout() => _shell.About.Open();

    /// <summary>
    /// Packages the currently-open project into a zip at <paramref name="destinationPath"/>
    /// (chosen in a save dialog), via <see cref="ProjectZipExporter"/>, and shows the resulting notice.
    /// </summary>
    public void ExportProjectZip(string destinationPath)
    {
        if (_shell.CurrentSession is not { } session) return;
        // The return value is ignored; the notice is shown whether the export succeeded or failed.
        ProjectZipExporter.TryExport(session.Project, destinationPath, out var notice);
        _shell.ShowToast(notice!);
    }

    /// <summary>
    /// Opens the reorder prompt for this project's tools. Frozen tools are pinned at the
    /// front and can't be dragged; only the remaining tools are shown and reorderable.
    /// </summary>
    [RelayCommand]
    private void OpenToolsReorder()
    {
        if (_shell.CurrentSession is not { } session) return;

        // Frozen tools (projectsettings/publish/run) stay at the front and out of the reorderable pool.
        var frozen = session.Data.Tools.Where(t => FrozenToolNames.Contains(t.Name)).ToList();
        var editable = session.Data.Tools.Where(t => !FrozenToolNames.Contains(t.Name));
        ReorderPrompt.ShowReservedLabel = true;
        ReorderPrompt.Open("Reorder Tools",
            editable.Select(t => (Id: t.Name, Label: t.DisplayName)),
            (IReadOnlyList<string> newOrder) =>
            {
                // ToDictionary throws if two tools share a name, and the lookup below throws for
                // any name in newOrder that is not in the list.
                var byName = session.Data.Tools.ToDictionary(t => t.Name, t => t);
                // For example, Tools [run, a, publish, b] with newOrder [b, a] gives [run,
                // publish, b, a]. Frozen tools stay first, in their previous order.
                var ordered = frozen.Concat(newOrder.Select(name => byName[name])).ToList();
                // Because ordered was materialised with ToList, clearing the source list does not
                // empty it.
                session.Data.Tools.Clear();
                session.Data.Tools.AddRange(ordered);
                ProjectFileService.SaveData(session.Project, session.Data);
                // Raising the change makes bindings re-read Tools, which rebuilds the item view
                // models in the saved order.
                OnPropertyChanged(nameof(Tools));
            });
    }

    [RelayCommand]
    private void OpenEditorsReorder()
    {
        if (_shell.CurrentSession is not { } session) return;
        // Editors have no pinned entries, so the reserved label is hidden.
        ReorderPrompt.ShowReservedLabel = false;
        ReorderPrompt.Open("Reorder Editors",
            session.Data.Editors.Select(e => (Id: e.Name, Label: e.DisplayName)),
            (IReadOnlyList<string> newOrder) =>
            {
                var byName = session.Data.Editors.ToDictionary(e => e.Name, e => e);
                var reordered = newOrder.Select(name => byName[name]).ToList();
                session.Data.Editors.Clear();
                session.Data.Editors.AddRange(reordered);
                ProjectFileService.SaveData(session.Project, session.Data);
                OnPropertyChanged(nameof(Editors));
            });
    }

    [RelayCommand]
    private void OpenEditorModules()
    {
        if (_shell.CurrentSession is not { } session) return;

        // Re-scan so the prompt reflects the current project state.
        _discoveredModules = EditorModuleCatalog.Discover(session.Project, null);

        EditorModulePrompt.Open(
            session.Data.Editors, session.Data.EditorModules, _discoveredModules,
            EditorRegistry.IsRegistered,
            chosen =>
            {
                // For each chosen pair, the selection is recorded first, then the slot is added to
                // Editors if it is new.
                foreach (var (slot, candidate) in chosen)
                {
                    EditorModuleCatalog.SetSelection(session.Data.EditorModules, slot.Name, candidate);
                    MaterializeIfIntroduced(session, slot, candidate);
                }

                // Saves once after all selections, then syncs extension settings against the
                // updated data, and only then refreshes the bound list.
                ProjectFileService.SaveData(session.Project, session.Data);
                SyncExtensionSettings(session);
                OnPropertyChanged(nameof(Editors));
            });
    }

    [RelayCommand]
    private void OpenToolModules()
    {
        if (_shell.CurrentSession is not { } session) return;

        // Re-scan so the prompt reflects the current project state.
        _discoveredToolModules = ToolModuleCatalog.Discover(session.Project, null);

        ToolModulePrompt.Open(
            session.Data.Tools, session.Data.ToolModules, _discoveredToolModules,
            name => ToolRegistry.GetSource(name) is not null,
            CanHideTool,
            chosen =>
            {
                foreach (var (slot, candidate) in chosen)
                {
                    ToolModuleCatalog.SetSelection(session.Data.ToolModules, slot.Name, candidate);
                    MaterializeIfIntroduced(session, slot, candidate);
                }

                ProjectFileService.SaveData(session.Project, session.Data);
                SyncExtensionSettings(session);
                OnPropertyChanged(nameof(Tools));
            });
    }

    /// <summary>
    /// This is the tool counterpart of the editor overload. It uses the same exclusion check on the
    /// candidate's source path and the same name-based duplicate guard.
    /// </summary>
    private static void MaterializeIfIntroduced(ProjectSession session, Tool slot, ToolModuleCandidate candidate)
    {
        if (EditorModuleReference.IsExcluded(candidate.SourcePath)) return;
        if (session.Data.Tools.Any(t => t.Name == slot.Name)) return;
        session.Data.Tools.Add(slot);
    }
}
