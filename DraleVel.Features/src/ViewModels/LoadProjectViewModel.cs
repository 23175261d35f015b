using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using Project = DraleVel.Types.Project;

namespace DraleVel.ViewModels;

/// <summary>
/// Page-state bucket behind the "load project" page at
/// <see cref="LoadProjectPage"/> (<c>Views/LoadProjectPage.axaml</c>).
/// This is where every project-opening path converges: double-clicking a
/// <c>.ff1r</c>/<c>.ff1a</c> file hands it here via the shell, a user picks a
/// project from this page's MRU overlay, imports one with From Archive, or
/// clones an existing one.
/// The open flow itself (serializer resolution, relink, the ASM records and
/// MRU updates, and seating the project session) runs here, then hands over
/// to the shell's landing page.
/// </summary>
public partial class LoadProjectViewModel : CommitCancelPageViewModelBase
{
	/// <summary>How many of the MRU's most recent entries the page links itself.</summary>
	private const int RecentMruLinkCount = 2;

	/// <summary>
	/// Whether the MRU has anything at all to show. Refreshed on construction
	/// and on every MRU-changing action on this page.
	/// </summary>
	[ObservableProperty]
	private bool _hasMru;

	/// <summary>Whether the MRU picker overlay is shown over this page.</summary>
	/// <remarks>Opened from <see cref="OpenMruCommand"/>, dismissed from <see cref="CancelMruOverlayCommand"/>.</remarks>
	[ObservableProperty]
	private bool _isMruOverlayVisible;

	/// <summary>
	/// Every MRU entry the overlay lists. Refreshed from the MRU when the
	/// overlay opens; starts empty and <see cref="CloseMruOverlay"/> clears it
	/// on every dismiss.
	/// </summary>
	public ObservableCollection<MruEntryViewModel> MruEntries { get; } = new();

	/// <summary>
	/// The most recent MRU picks shown as inline links on the page's own
	/// Recently Opened column -- the <see cref="RecentMruLinkCount"/> front
	/// entries as one-click "load this project" rows. Refilled by
	/// <see cref="RefreshHasMru"/> on construction and on every MRU-changing action.
	/// </summary>
	public ObservableCollection<MruEntryViewModel> RecentMru { get; } = new();

	/// <summary>Whether the From Archive overlay is shown over this page.</summary>
	/// <remarks>Opened from <see cref="FromArchiveCommand"/>, dismissed from <see cref="CancelFromArchiveOverlayCommand"/>.</remarks>
	[ObservableProperty]
	private bool _isFromArchiveOverlayVisible;

	/// <summary>The archive to import. Reset to blank each time the overlay opens.</summary>
	[ObservableProperty]
	private string? _fromArchivePath;

	/// <summary>The extracted project's name and its folder's name. Blank until the user types one.</summary>
	[ObservableProperty]
	private string? _fromArchiveNewProjectName;

	/// <summary>The folder the extracted project goes into (the new folder is created directly inside it). Blank until the user picks one.</summary>
	[ObservableProperty]
	private string? _fromArchiveParentFolder;

	/// <summary>Whether the Clone an Existing Project overlay is shown over this page.</summary>
	/// <remarks>Opened from <see cref="CloneExistingCommand"/>, dismissed from <see cref="CancelCloneExistingOverlayCommand"/>.</remarks>
	[ObservableProperty]
	private bool _isCloneExistingOverlayVisible;

	/// <summary>The existing project file to clone. Reset to blank each time the overlay opens.</summary>
	[ObservableProperty]
	private string? _cloneSourcePath;

	/// <summary>The clone's project name and its folder's name. Blank until the user types one.</summary>
	[ObservableProperty]
	private string? _cloneNewProjectName;

	/// <summary>The folder the clone goes into (the new folder is created directly inside it). Blank until the user picks one.</summary>
	[ObservableProperty]
	private string? _cloneParentFolder;

	/// <summary>File filter for the archive picker -- an HFF1 project archive, <c>.hff1zip</c>.</summary>
	public IReadOnlyList<FilePickerFileType> ArchiveFileTypeFilter { get; } = new[]
	{
		new FilePickerFileType("HFF1 archive (*.hff1zip)") { Patterns = new[] { "*.hff1zip" } },
	};

	/// <summary>File filter for project pickers -- an open project file (<c>.ff1r</c> or <c>.ff1a</c>), defaulting to a combined filter. Only opening has a native picker now; the From Archive and Clone overlays take a name plus a folder instead.</summary>
	public IReadOnlyList<FilePickerFileType> ProjectFileTypeFilter { get; } = new[]
	{
		new FilePickerFileType("ROM projects (*.ff1r,*.ff1a)") { Patterns = new[] { "*.ff1r", "*.ff1a" } },
		new FilePickerFileType("ROM projects (*.ff1r)") { Patterns = new[] { "*.ff1r" } },
		new FilePickerFileType("ASM projects (*.ff1a)") { Patterns = new[] { "*.ff1a" } },
		new FilePickerFileType("All files (*.*)") { Patterns = new[] { "*.*" } },
	};

	/// <summary>The page's single-button message popup, used here to report a serializer that can't be found before offering a replacement.</summary>
	public InfoPromptViewModel InfoPrompt { get; } = new();

	/// <summary>
	/// The page's serializer picker overlay (<see cref="Views.SerializerPickerOverlay"/>) -- same
	/// overlay <see cref="NewProjectViewModel"/> hosts, here for picking a *replacement* when
	/// the saved project's serializer can't be found or resolved (via
	/// <see cref="PromptForReplacementSerializer"/>). The picker owns its own full-page backdrop
	/// buttons, so this page needs no host card of its own.
	/// </summary>
	public SerializerPickerViewModel SerializerPicker { get; } = new();

	/// <summary>
	/// Builds the page's view model and refreshes <see cref="HasMru"/> and
	/// <see cref="RecentMru"/> with the app's actual MRU contents.
	/// </summary>
	/// <param name="shell">The view model that owns navigation.</param>
	public LoadProjectViewModel(ShellViewModel shell) : base(shell)
	{
		RefreshHasMru();
	}

	// Reads the settings file on every call. Also refills RecentMru with
	// whatever the MRU's front entries are *now* -- every MRU-changing
	// action on this page calls this, so the inline links follow the MRU
	// automatically.
	private void RefreshHasMru()
	{
		// Settings are reloaded from disk, so changes made elsewhere since the last refresh show
		// up here.
		var mru = AppSettingsService.Load().Mru;
		HasMru = mru.Count > 0;
		RecentMru.Clear();
		// Take yields fewer than RecentMruLinkCount links when the MRU is shorter, and none when
		// it is empty.
		foreach (var fullPath in mru.Take(RecentMruLinkCount))
		{
			RecentMru.Add(new MruEntryViewModel(fullPath, OnMruEntrySelected, OnMruEntryRemoved));
		}
	}

	/// <summary>
	/// Refreshes <see cref="MruEntries"/> from the MRU and shows the picker
	/// overlay (<see cref="IsMruOverlayVisible"/>) over this page. A backdrop
	/// click or <see cref="CancelMruOverlayCommand"/> dismisses it again via
	/// <see cref="CloseMruOverlay"/>.
	/// </summary>
	[RelayCommand]
	private void OpenMru()
	{
		var settings = AppSettingsService.Load();
		MruEntries.Clear();

		for (var i = 0; i < settings.Mru.Count; i++)
		{
			MruEntries.Add(new MruEntryViewModel(settings.Mru[i], OnMruEntrySelected, OnMruEntryRemoved));
		}
		HasMru = MruEntries.Count > 0;
		// An empty MRU leaves the overlay shut; only HasMru is updated. RecentMru is not refilled
		// here.
		IsMruOverlayVisible = HasMru;
	}

	/// <summary>
	/// Clears the persisted MRU, then refreshes <see cref="HasMru"/> and
	/// <see cref="RecentMru"/>.
	/// </summary>
	[RelayCommand]
	private void ClearMru()
	{
		AppSettingsService.ClearMru();
		RefreshHasMru();
	}

	/// <summary>
	/// Dismisses the MRU picker overlay with no pick, via <see cref="CloseMruOverlay"/>.
	/// Also wired to the overlay's backdrop.
	/// </summary>
	[RelayCommand]
	private void CancelMruOverlay()
	{
		CloseMruOverlay();
	}

	private void CloseMruOverlay()
	{
		IsMruOverlayVisible = false;
		MruEntries.Clear();
	}

	// Both handlers receive the entry itself. The row × is distinct from a
	// pick: it removes without loading (and without closing the overlay
	// unless its list empties).
	private void OnMruEntryRemoved(MruEntryViewModel entry)
	{
		RemoveMruEntry(entry);
	}

	private void OnMruEntrySelected(MruEntryViewModel entry)
	{
		// Stale entry (moved/deleted outside the app): removed rather than left
		// dangling in the list.
		if (!File.Exists(entry.FullPath))
		{
			// The toast uses the entry's name, since the removal below drops it from the list.
			Shell.ShowToast($"Couldn't find \"{entry.DisplayName}\" - removing it from Recent Projects.");
			RemoveMruEntry(entry);
			return;
		}

		// The overlay is closed before the open starts, so it is gone even when the open then
		// fails or prompts.
		CloseMruOverlay();
		OpenProjectFile(entry.FullPath);
	}

	// Removes one MRU entry (a row × or a stale on-open entry) and folds the
	// consequences into one place: RefreshHasMru rebuilds HasMru + RecentMru,
	// and the overlay self-closes once its list empties.
	private void RemoveMruEntry(MruEntryViewModel entry)
	{
		AppSettingsService.RemoveFromMru(entry.FullPath);
		// An entry picked from the inline RecentMru links is not in MruEntries, so this removes
		// nothing. With the overlay closed, its list is already empty, and CloseMruOverlay below
		// only re-clears it.
		MruEntries.Remove(entry);
		RefreshHasMru();
		if (MruEntries.Count == 0)
		{
			CloseMruOverlay();
		}
	}

	/// <summary>
	/// Pops the From Archive overlay open to collect every input the import
	/// flow needs at once (a <c>.hff1zip</c> to import, a new project name, and
	/// a parent folder); confirmed via <see cref="ConfirmFromArchiveCommand"/>.
	/// </summary>
	[RelayCommand]
	private void FromArchive()
	{
		// Inputs are cleared on every open, so an earlier cancelled attempt leaves nothing behind.
		FromArchivePath = null;
		FromArchiveNewProjectName = null;
		FromArchiveParentFolder = null;
		IsFromArchiveOverlayVisible = true;
	}

	/// <summary>Dismisses the From Archive overlay with no change, via <see cref="CloseFromArchiveOverlay"/>. Also wired to the overlay's backdrop.</summary>
	[RelayCommand]
	private void CancelFromArchiveOverlay()
	{
		CloseFromArchiveOverlay();
	}

	private void CloseFromArchiveOverlay()
	{
		IsFromArchiveOverlayVisible = false;
	}

	// Confirms the From Archive flow: runs the import, then closes the
	// overlay and hands the extracted project file straight to OpenProjectFile
	// (the same convergence point every other open path takes).
	[RelayCommand]
	private void ConfirmFromArchive()
	{
		// Null inputs are passed as empty strings. Rejecting them and wording the error is left to
		// TryImport.
		if (!ProjectArchiveImporter.TryImport(
				FromArchivePath ?? "",
				FromArchiveNewProjectName ?? "",
				FromArchiveParentFolder ?? "",
				out var extractedProjectPath,
				out var importError))
		{
			Shell.ShowToast(importError);
			return;
		}

		// Reached only on success. On failure the overlay stays open with its inputs, so they can
		// be corrected.
		CloseFromArchiveOverlay();
		OpenProjectFile(extractedProjectPath);
	}

	/// <summary>
	/// Pops the Clone an Existing Project overlay open to collect every input the
	/// clone flow needs at once (an existing project file to clone, a new project
	/// name, and a parent folder); confirmed via
	/// <see cref="ConfirmCloneExistingCommand"/>. Same overlay shape as
	/// <see cref="FromArchive"/>.
	/// </summary>
	[RelayCommand]
	private void CloneExisting()
	{
		// Inputs are cleared on every open, as with From Archive.
		CloneSourcePath = null;
		CloneNewProjectName = null;
		CloneParentFolder = null;
		IsCloneExistingOverlayVisible = true;
	}

	/// <summary>Dismisses the Clone an Existing Project overlay with no change, via <see cref="CloseCloneExistingOverlay"/>. Also wired to the overlay's backdrop.</summary>
	[RelayCommand]
	private void CancelCloneExistingOverlay()
	{
		CloseCloneExistingOverlay();
	}

	private void CloseCloneExistingOverlay()
	{
		IsCloneExistingOverlayVisible = false;
	}

	// Confirms the Clone an Existing Project flow: runs the clone, then closes the
	// overlay and hands the clone project's file straight to OpenProjectFile (the
	// same convergence point the From Archive flow takes) -- the clone becomes the
	// active project and the new Recently Opened entry.
	[RelayCommand]
	private void ConfirmCloneExisting()
	{
		// Same shape as the archive import: null inputs are passed as empty strings, and the
		// overlay stays open on failure.
		if (!ProjectCloneImporter.TryClone(
				CloneSourcePath ?? "",
				CloneNewProjectName ?? "",
				CloneParentFolder ?? "",
				out var cloneProjectPath,
				out var cloneError))
		{
			Shell.ShowToast(cloneError);
			return;
		}

		CloseCloneExistingOverlay();
		OpenProjectFile(cloneProjectPath);
	}

	/// <summary>
	/// Public entry point for opening an already-picked project file -- the
	/// same open flow as selecting a file from <see cref="OpenMruCommand"/>'s
	/// MRU overlay, for the shell's double-click/drag-drop hand-offs while
	/// this page is the active one.
	/// </summary>
	/// <param name="path">The project file's full path.</param>
	public void LoadFromFile(string path)
	{
		OpenProjectFile(path);
	}

	/// <inheritdoc cref="CommitCancelPageViewModelBase.CommitOperationDescription"/>
	protected override string CommitOperationDescription => "open the project";

	// The project-open intake for ALL open paths (this page's MRU, archive and
	// clone flows, the shell's double-click/drag-drop): only project files are
	// accepted, then the project is claimed first, so an already-open file is
	// declined before any load or serializer prompt. Failed loads release the
	// claim again.
	private void OpenProjectFile(string path)
	{
		// Load metadata stage: parse the project file first -- serializer
		// resolution needs the serializer it records.
		Project metadataProject;
		var projectExtension = Path.GetExtension(path);
		var projectIsRom = string.Equals(projectExtension, ".ff1r", StringComparison.OrdinalIgnoreCase);
		var projectIsAsm = string.Equals(projectExtension, ".ff1a", StringComparison.OrdinalIgnoreCase);
		// Anything other than .ff1r/.ff1a (compared case-insensitively) returns silently, with no
		// claim taken and no message.
		if (!projectIsRom && !projectIsAsm)
		{
			return;
		}

		// The claim is taken before any parsing or serializer prompt, so a file that is already
		// open is declined without being loaded. From here on, every failure path that returns has
		// to call ReleaseProject, or the path stays claimed.
		if (!Shell.TryClaimProject(path))
		{
			Shell.DeclineProjectAlreadyOpen(path);
			return;
		}

		try
		{
			metadataProject = ProjectFileService.LoadMetadata(path);
		}
		catch (Exception ex)
		{
			// Any parse failure releases the claim before reporting, so the file can be reopened
			// later.
			Shell.ReleaseProject();
			Shell.ReportError("Couldn't Open Project", ex, $"open \"{Path.GetFileName(path)}\"");
			return;
		}

		// Serializer resolution stage: a serializer that resolves goes straight
		// to the open (stamping its id onto a legacy project on the way).
		if (SerializationExtensionFactory.TryCreate(metadataProject, out var serializer, out var resolveError))
		{
			CompleteOpen(MigrateSerializerId(metadataProject, serializer), path);
			return;
		}

		// Unresolved: a matching-id serializer elsewhere in the catalog
		// (renamed/regrouped folder) is followed to its discovered location,
		// with a toast; no match means genuinely missing.
		if (TryRelinkById(metadataProject, out var relinkedProject, out var relinkedFoundAt))
		{
			// The relinked project is saved before the data load, so the project file points at
			// the new location even if CompleteOpen then fails.
			ProjectFileService.Save(relinkedProject);
			Shell.ShowToast($"Found \"{relinkedProject.SerializerName}\" at {relinkedFoundAt} - the project now points there.");
			CompleteOpen(relinkedProject, path);
			return;
		}

		// Unresolved and no matching id: relaunch picker for a replacement.
		InfoPrompt.Open("Serializer Not Found", resolveError,
			() => PromptForReplacementSerializer(metadataProject, path));
	}

	// Legacy-project id migration: a project with no recorded serializer id
	// whose resolved serializer has a concrete ExtensionId is pre-migration --
	// stamp the id once, in place and silently.
	private static Project MigrateSerializerId(Project project, ISerializationExtension resolved)
	{
		// Leaves the project unchanged, and does not save it, when it already records an id or the
		// resolved serializer has no id to give.
		if (project.SerializerId != Guid.Empty || resolved.ExtensionId == Guid.Empty)
		{
			return project;
		}

		var migrated = WithSerializer(project,
			resolved.ExtensionId, resolved.Name, resolved.DisplayName, project.SerializerPath);
		ProjectFileService.Save(migrated);
		return migrated;
	}

	// Id-keyed relink: follow a unique id match in the catalog to its new
	// location. Ambiguity falls through to the relaunch picker rather than
	// guessing.
	private static bool TryRelinkById(Project project, out Project relinked, out string foundAt)
	{
		relinked = project;
		foundAt = "";
		// Without a recorded id there is nothing to match on, so a legacy project always goes to
		// the picker.
		if (project.SerializerId == Guid.Empty)
		{
			return false;
		}

		var matches = SerializerCatalog.DiscoverForProject(project)
			.Where(c => c.Id == project.SerializerId)
			.ToList();
		// The list pattern matches exactly one element. Zero matches, or two or more with the same
		// id, fall through to the replacement picker.
		if (matches is not [var match])
		{
			return false;
		}

		foundAt = SerializerReference.Describe(match.SourcePath);
		// SourcePath is the discovered location, replacing the stale recorded path.
		relinked = WithSerializer(project, match.Id, match.Name, match.DisplayName, match.SourcePath);
		return true;
	}

	/// <summary>
	/// Copies every Project field by hand. A property not listed here falls back to the Project's
	/// default whenever a project is migrated, relinked or given a replacement serializer, so a new
	/// Project property has to be added here too.
	/// </summary>
	private static Project WithSerializer(Project project, Guid id, string name, string displayName, string sourcePath) =>
		new()
		{
			Name = project.Name,
			ParentFolder = project.ParentFolder,
			ProjectFolder = project.ProjectFolder,
			Type = project.Type,
			SerializerId = id,
			SerializerName = name,
			SerializerPath = sourcePath,
			SerializerDisplayName = displayName,
			RomSize = project.RomSize,
			Description = project.Description,
			Author = project.Author,
			CreatedDate = project.CreatedDate,
			LastEditedDate = project.LastEditedDate,
			Link = project.Link,
		};

	// Relaunch stage: re-shows the catalog candidates of the project's
	// recorded type -- a chosen candidate rewrites the project file with the
	// new serializer and completes the open; cancel navigates to the
	// welcome page.
	private void PromptForReplacementSerializer(Project project, string path)
	{
		var storedSerializer = string.IsNullOrWhiteSpace(project.SerializerDisplayName)
			? $"\"{project.SerializerName}\""
			: $"\"{project.SerializerName}/{project.SerializerDisplayName}\"";
		// Uses the whole catalog rather than DiscoverForProject, narrowed only by the project's
		// recorded Type.
		var candidates = SerializerCatalog.Discover()
			.Where(c => c.Instance.Type == project.Type);
		// Cancelling the picker goes to the welcome page rather than back to this page.
		SerializerPicker.Open(
			"Choose either locate the missing serializer " + storedSerializer + " or choose a new one.", candidates,
			chosen => ApplyReplacementSerializer(project, path, chosen),
			Shell.NavigateToWelcome);
	}

	// A replacement candidate's extension name becomes this project's
	// SerializerName going forward (its project file is rewritten to match),
	// and its Guid travels with the pick.
	private void ApplyReplacementSerializer(Project project, string path, SerializerCandidate chosen)
	{
		var updatedProject = WithSerializer(project,
			chosen.Id, chosen.Name, chosen.DisplayName, chosen.SourcePath);
		ProjectFileService.Save(updatedProject);
		CompleteOpen(updatedProject, path);
	}

	// The post-serializer tail -- data load -> ASM records -> ROM reload ->
	// MRU -> extension settings sync -> seat as the current session and
	// navigate to the landing page -- shared by the normal open, the relink
	// and the relaunch replacement flow.
	private void CompleteOpen(Project metadataProject, string path)
	{
		ProjectData projectData;
		try
		{
			projectData = ProjectFileService.LoadData(metadataProject);
		}
		catch (Exception ex)
		{
			// Release the claim so the same file can be tried again.
			Shell.ReleaseProject();
			Shell.ReportError("Couldn't Open Project", ex, $"open \"{Path.GetFileName(path)}\"");
			return;
		}

		// Assembly data records: existence check first (the serializer
		// creates a default once if missing), then backfill any new records
		// against the just-loaded project data. Neither failure stops the
		// open; a backfill failure is reported, and either outcome leaves a
		// notice for the landing page.
		var serializer = SerializationExtensionFactory.Create(metadataProject);
		// Called before the backfill, so the backfill always has a records file to work against.
		// Its result decides the landing notice below.
		var newFileCreated = serializer.EnsureAsmRecordsFileExists(metadataProject);

		// A backfill failure is reported but does not stop the open. The report is still consulted
		// below for the landing notice.
		var backfillReport = AsmRecordsBackfill.TryBackfill(serializer, metadataProject, projectData, out var backfillError);
		if (backfillError != null)
		{
			Shell.ReportError("Couldn't Update Assembly Data Records", backfillError, $"add new records to \"{Path.GetFileName(metadataProject.AsmRecordsPath)}\"");
		}

		// ReloadRom returns the project to use from here on; the MRU, the settings sync and the
		// session all take the reassigned value.
		metadataProject = ProjectFileService.ReloadRom(metadataProject, projectData);
		// Only reached once the data has loaded, so a failed open never enters the MRU.
		AppSettingsService.AddToMru(path);
		// A sync failure is only a toast; the open continues.
		if (!ExtensionSettingsIdentity.TrySync(metadataProject, projectData, out var syncError))
		{
			Shell.ShowToast(syncError);
		}

		// Seat as the current session, then navigate to the Landing page.
		Shell.CurrentSession = new ProjectSession { Project = metadataProject, Data = projectData };
		// Only one notice is left: a newly created default records file takes precedence over a
		// backfill report.
		if (newFileCreated)
		{
			Shell.PendingAsmRecordsNotice = "The project source did not have an Assembly Data Record, a default was created.";
		}
		else if (!backfillReport.IsEmpty)
		{
			Shell.PendingAsmRecordsNotice = backfillReport.Describe(Path.GetFileName(metadataProject.AsmRecordsPath));
		}
		Shell.NavigateToLanding();
	}
}
