using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using Avalonia.Platform.Storage;

namespace DraleVel.ViewModels
{
    public partial class NewProjectViewModel : CommitCancelPageViewModelBase
    {
        private readonly List<SerializerCandidate> _candidates;
        private SerializerOption _customOption;
        private SerializerOption _lastRealOption;
        private bool _isRearrangingOptions;

        // The option the user picked from a just-dropped bundle, when that bundle left
        // serializers behind (see ApplyCustomSerializer) - only this one defaults to
        // "Copy into project". Everything else keeps its reference-by-default behaviour.
        private SerializerOption _bundleOption;
        private string _pendingBundleFolder;

        // True while the picker's source is a bundle the user just dropped - used to
        // lock in "Copy into project", whether the selection came fresh off that same
        // batch of options or was rearranged onto the same real option later. Always
        // false for a pre-existing custom serializer.
        private bool SelectionCameFromBundle => _bundleOption != null && SelectedSerializerOption == _bundleOption;

        // CustomSerializerBrowseRequested is separate from SelectedSerializerOption's
        // generated partial-method on purpose - that method fires on every selection
        // change, including the ones this VM makes internally, while this one must only
        // fire when the user actually picks the placeholder row from the dropdown.
        public event System.Action CustomSerializerBrowseRequested;

        [ObservableProperty]
        private string _parentFolder;

        [ObservableProperty]
        private string _projectName;

        public ObservableCollection<SerializerOption> SerializerOptions { get; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PrototypeFileTypeFilter))]
        [NotifyPropertyChangedFor(nameof(SelectedSerializerDisplayName))]
        [NotifyPropertyChangedFor(nameof(CanCopySerializerToProject))]
        private SerializerOption _selectedSerializerOption;

        [ObservableProperty]
        private bool _copySerializerToProject;

        [ObservableProperty]
        private string _prototypePath;

        [ObservableProperty]
        private bool _importConfigFile;

        [ObservableProperty]
        private string _configFilePath;

        /// <summary>
        /// Falls back to the first discovered candidate while the placeholder is selected or
        /// nothing matches, so the display name and file filter always have a serializer to read.
        /// This needs at least one discovered candidate.
        /// </summary>
        private SerializerCandidate SelectedCandidate =>
            _candidates.FirstOrDefault(c => SelectedSerializerOption is { IsCustomPlaceholder: false } option && c.Matches(option.SourcePath, option.Id))
            ?? _candidates[0];

        private ISerializationExtension SelectedSerializer => SelectedCandidate.Instance;

        public string SelectedSerializerDisplayName => SelectedCandidate.DisplayName;

        // A serializer picked from a dropped bundle is always copied into the project,
        // so the choice is only offered for other non-builtin serializers.
        public bool CanCopySerializerToProject =>
            SelectedSerializerOption is { IsCustomPlaceholder: false, IsBuiltin: false } && !SelectionCameFromBundle;

        private bool ShouldCopySerializerIntoProject =>
            SelectedSerializerOption is { IsCustomPlaceholder: false, IsBuiltin: false }
            && (SelectionCameFromBundle || CopySerializerToProject);

        public IReadOnlyList<FilePickerFileType> PrototypeFileTypeFilter =>
            SelectedSerializer.PrototypeFileTypeFilter.Select(f => f.FromDto()).ToList();

        public SerializerPickerViewModel SerializerPicker { get; } = new();

        public IReadOnlyList<FilePickerFileType> ExtensionDllFileTypeFilter { get; } =
        [
            new FilePickerFileType("DraleVel extension bundle (*.hff1ext)") { Patterns = ["*.hff1ext"] },
            new FilePickerFileType("DraleVel extension (*.hff1.dll)") { Patterns = ["*.hff1.dll"] },
            new FilePickerFileType("Extension DLL (*.dll)") { Patterns = ["*.dll"] }
        ];

        public IReadOnlyList<FilePickerFileType> ConfigFileTypeFilter { get; } =
        [
            new FilePickerFileType("FFHackster DAT file (*.dat)") { Patterns = ["*.dat"] }
        ];

        public NewProjectViewModel(ShellViewModel shell, string extensionsFolder = null) : base(shell)
        {
            _candidates = SerializerCatalog.Discover(extensionsFolder).ToList();

            var misplacedNote = SerializerCatalog.DescribeMisplacedExtensions(extensionsFolder);
            if (misplacedNote is not null)
                shell.ShowToast(misplacedNote);

            var dependencyNote = SerializerCatalog.DescribeDependencyProblems(extensionsFolder);
            if (dependencyNote is not null)
                shell.ShowToast(dependencyNote);

            SerializerOptions = new ObservableCollection<SerializerOption>(
                _candidates.Select(c => new SerializerOption(c.Id, c.Name, c.DisplayName, c.SourcePath, false)))
            {
                // The placeholder is always kept as the last row. Custom options are inserted just
                // before it.
                SerializerOption.CustomPlaceholder
            };

            // Runs OnSelectedSerializerOptionChanged, which seeds _lastRealOption so later reverts
            // have a real option to return to.
            SelectedSerializerOption = SerializerOptions[0];
        }

        partial void OnSelectedSerializerOptionChanged(SerializerOption value)
        {
            // OnSelectedSerializerOptionChanged fires for every selection change, including
            // ApplyCustomSerializer's own internal ones - this guard keeps those from
            // re-entering the logic below.
            if (_isRearrangingOptions || value is null)
                return;

            // "Custom serializer..." is a sentinel, not a real selection - clicking it just
            // asks the view to open the file-picker/directory flow, and the dropdown drops
            // straight back to whatever real option was selected before.
            if (value.IsCustomPlaceholder)
            {
                // The selection is left on the placeholder here. The view then calls either
                // OnCustomSerializerDllChosen or OnCustomSerializerBrowseCancelled, and both end
                // by applying or reverting.
                CustomSerializerBrowseRequested?.Invoke();
                return;
            }

            // Only real options are remembered. The placeholder never becomes a revert target.
            _lastRealOption = value;

            // A serializer from a dropped bundle, or a foreign DLL outside the app root,
            // defaults to being copied into the project; builtin and app-root ones are
            // referenced.
            CopySerializerToProject = SelectionCameFromBundle
                                      || (!value.IsBuiltin && !SerializerReference.IsAppRoot(value.SourcePath));
        }

        // OnCustomSerializerBrowseCancelled covers pressing Cancel (or closing) on the
        // directory picker opened via the "Custom serializer..." sentinel.
        public void OnCustomSerializerBrowseCancelled() => RevertSerializerSelection();

        public void OnCustomSerializerDllChosen(string chosenPath)
        {
            // Cleared first so a bundle from an earlier pick can't mark this pick as a bundle.
            _pendingBundleFolder = null;

            // A .hff1ext bundle carries the extension plus its dependencies; everything
            // downstream works against the installed DLL path it contains.
            var pickedPath = chosenPath;
            if (SerializerBundle.IsBundlePath(chosenPath))
            {
                // A fresh temp subdirectory per bundle keeps two dropped bundles from extracting
                // over each other.
                var bundleFolder = Directory.CreateTempSubdirectory("DraleVelBundle_")
                                            .FullName;
                if (!SerializerBundle.TryInstall(chosenPath, bundleFolder, out var extracted, out var bundleMessage))
                {
                    Shell.ShowToast(bundleMessage);
                    RevertSerializerSelection();
                    return;
                }
                else
                {
                    // Set only after a successful install. On failure the field stays null from
                    // the reset above.
                    _pendingBundleFolder = bundleFolder;
                }
                // The first extracted path is taken as the extension to load.
                pickedPath = extracted[0];
            }

            if (!ExtensionLoader.TryLoadSerializers(pickedPath, out var loaded, out var loadMessage))
            {
                Shell.ShowToast(loadMessage);
                RevertSerializerSelection();
                return;
            }

            // Loading can succeed and still yield nothing. loadMessage, when set, explains why the
            // serializers it found were unusable.
            if (loaded.Count == 0)
            {
                Shell.ShowToast(string.IsNullOrEmpty(loadMessage)
                    ? $"\"{Path.GetFileName(pickedPath)}\" doesn't contain any serializers."
                    : $"\"{Path.GetFileName(pickedPath)}\" has no usable serializers. {loadMessage}");
                RevertSerializerSelection();
                return;
            }

            // Every serializer from one DLL shares this source path, so the id is what tells them
            // apart in Matches and in the duplicate check.
            var sourcePath = SerializerReference.Format(pickedPath, null);

            var newlyDiscovered = loaded
                .Select(s => new SerializerCandidate(sourcePath, s))
                .ToList();

            // For a bundle pick, the picker just lists what was installed - no guidance
            // about naming/placement, since bundles are self-contained.
            var bundleNamingNote = _pendingBundleFolder is null
                ? ExtensionNaming.DescribeNonConformingName(pickedPath)
                : null;
            // Drops null or empty notes. With neither present the picker gets an empty string.
            var note = string.Join(" ", new[] { bundleNamingNote, loadMessage }
                .Where(s => !string.IsNullOrEmpty(s)));

            // The picker calls back with the chosen candidate, or reverts the dropdown if it is
            // dismissed.
            SerializerPicker.Open(
                note,
                newlyDiscovered,
                ApplyCustomSerializer,
                RevertSerializerSelection);
        }

        private void ApplyCustomSerializer(SerializerCandidate candidate)
        {
            // Already installed from an earlier pick - reuse its option rather than adding
            // a duplicate row for the same serializer.
            var existingOption = SerializerOptions.FirstOrDefault(o =>
                !o.IsCustomPlaceholder && o != _customOption && o.SourcePath == candidate.SourcePath && o.Id == candidate.Id);

            // Rearranging the options list can change the selection on its own; the guard
            // keeps OnSelectedSerializerOptionChanged from treating that as a user pick.
            _isRearrangingOptions = true;

            // Only one custom option exists at a time. The previous one leaves both the dropdown
            // and _candidates before the new one is added.
            RemoveCustomOption();

            if (existingOption is null)
            {
                _customOption = new SerializerOption(candidate.Id, candidate.Name, candidate.DisplayName, candidate.SourcePath, false);
                _candidates.Add(candidate);
                // Count - 1 puts the new row just above the placeholder. For example, 3 builtins
                // plus the placeholder is 4 rows, so the new row goes at index 3.
                SerializerOptions.Insert(SerializerOptions.Count - 1, _customOption);
            }

            // Only a bundle that actually left serializers behind defaults to "Copy into
            // project" - otherwise this stays null and the reference-by-default
            // behaviour applies.
            _bundleOption = _pendingBundleFolder is not null
                ? (existingOption ?? _customOption)
                : null;

            // The guard is lifted before the assignment below so it runs the full selection logic.
            // _bundleOption is already set at this point, because that logic reads
            // SelectionCameFromBundle.
            _isRearrangingOptions = false;

            SelectedSerializerOption = existingOption ?? _customOption;
        }

        private void RemoveCustomOption()
        {
            if (_customOption is null)
                return;

            // Also drops the candidate, so SelectedCandidate can no longer resolve to a serializer
            // that has left the dropdown.
            _candidates.RemoveAll(c => c.Matches(_customOption.SourcePath, _customOption.Id));
            SerializerOptions.Remove(_customOption);
            // A bundle mark must not outlive its row, or a later option reusing that reference
            // check would inherit the forced copy.
            if (_bundleOption == _customOption)
                _bundleOption = null;
            _customOption = null;
        }

        /// <summary>
        /// Falls back to the first option if no real option has been recorded.
        /// </summary>
        private void RevertSerializerSelection() =>
            SelectedSerializerOption = _lastRealOption ?? SerializerOptions[0];

        protected override string CommitOperationDescription => "create the project";

        private bool IsPrototypeReachable()
        {
            // A blank path passes. Only a path that is given but missing blocks the commit.
            if (string.IsNullOrWhiteSpace(PrototypePath) || File.Exists(PrototypePath))
                return true;

            Shell.ShowToast($"Couldn't find \"{Path.GetFileName(PrototypePath)}\" - check the ROM path before creating the project.");
            return false;
        }

        private bool TryImportConfigFile(out DatFileData datFile)
        {
            datFile = null;

            // With the import off or the path blank, this succeeds with a null datFile and every
            // list later takes its defaults.
            if (!ImportConfigFile || string.IsNullOrWhiteSpace(ConfigFilePath))
                return true;

            if (!File.Exists(ConfigFilePath))
            {
                Shell.ShowToast($"Couldn't find \"{Path.GetFileName(ConfigFilePath)}\" - check the config file path, or clear the import option.");
                return false;
            }

            try
            {
                datFile = DatFileImporter.Import(ConfigFilePath);
                return true;
            }
            catch (Exception ex)
            {
                // Import failures are reported and stop the commit instead of propagating out of
                // OnCommit.
                Shell.ReportError("Couldn't Create Project", ex, $"import \"{Path.GetFileName(ConfigFilePath)}\"");
                return false;
            }
        }

        protected override void OnCommit()
        {
            // Null name or folder become empty strings because Path.Combine throws on null
            // arguments.
            var projectName = ProjectName ?? string.Empty;
            var parentFolder = ParentFolder ?? string.Empty;

            var chosen = SelectedCandidate;
            var serializer = chosen.Instance;
            var type = serializer.Type;
            var projectFolder = Path.Combine(parentFolder, projectName);
            var serializerPath = chosen.SourcePath;
            // For example, parent "C:\Mods" and name "Test" give folder "C:\Mods\Test" and file
            // "C:\Mods\Test\Test" plus the type's project extension.
            var projectFilePath = Path.Combine(projectFolder, projectName + ProjectFileService.GetExtension(type));

            // Checked before anything is read or written, so a project file that is already open
            // is refused untouched.
            if (!Shell.TryClaimProject(projectFilePath))
            {
                Shell.DeclineProjectAlreadyOpen(projectFilePath);
                return;
            }

            // Short-circuits, so the config file is never imported when the ROM path points
            // nowhere.
            if (!IsPrototypeReachable() || !TryImportConfigFile(out var datFile))
                return;

            // On success serializerPath is replaced with the project-relative copy. That path is
            // what the saved project refers to.
            if (ShouldCopySerializerIntoProject)
            {
                if (!TryCopySerializerIntoProject(chosen, projectFolder, out serializerPath, out var copyMessage))
                {
                    Shell.ShowToast(copyMessage);
                    return;
                }

                // A successful copy can still carry a note, such as the shared-folder case, which
                // is shown without stopping the commit.
                if (!string.IsNullOrEmpty(copyMessage))
                    Shell.ShowToast(copyMessage);
            }

            // What a .dat import carried wins, otherwise the hardcoded defaults - applied
            // per list, so an empty list in the import still falls back to its defaults.
            var serializerLabels = datFile?.Labels;
            var labels = new Labels();
            labels.DialogueText.AddRange(NonEmptyOrDefault(serializerLabels?.DialogueText, DefaultDialogueTextLabels.CreateDefaults()));
            labels.WepMag.AddRange(NonEmptyOrDefault(serializerLabels?.WepMag, DefaultWepMagLabels.CreateDefaults()));
            labels.AI.AddRange(NonEmptyOrDefault(serializerLabels?.AI, DefaultAiLabels.CreateDefaults()));
            labels.Shop.AddRange(NonEmptyOrDefault(serializerLabels?.Shop, DefaultShopLabels.CreateDefaults()));
            labels.Battle.AddRange(NonEmptyOrDefault(serializerLabels?.Battle, DefaultBattleLabels.CreateDefaults()));
            labels.BattlePatternTable.AddRange(NonEmptyOrDefault(serializerLabels?.BattlePatternTable, DefaultBattlePatternTableLabels.CreateDefaults()));
            labels.Backdrop.AddRange(NonEmptyOrDefault(serializerLabels?.Backdrop, DefaultBackdropLabels.CreateDefaults()));
            labels.ONTeleport.AddRange(NonEmptyOrDefault(serializerLabels?.ONTeleport, DefaultOnTeleportLabels.CreateDefaults()));
            labels.NNTeleport.AddRange(NonEmptyOrDefault(serializerLabels?.NNTeleport, DefaultNnTeleportLabels.CreateDefaults()));
            labels.NOTeleport.AddRange(NonEmptyOrDefault(serializerLabels?.NOTeleport, DefaultNoTeleportLabels.CreateDefaults()));
            labels.TreasureChest.AddRange(NonEmptyOrDefault(serializerLabels?.TreasureChest, DefaultTreasureChestLabels.CreateDefaults()));
            labels.Map.AddRange(NonEmptyOrDefault(serializerLabels?.Map, DefaultMapLabels.CreateDefaults()));
            labels.Tileset.AddRange(NonEmptyOrDefault(serializerLabels?.Tileset, DefaultTilesetLabels.CreateDefaults()));
            labels.Sprite.AddRange(NonEmptyOrDefault(serializerLabels?.Sprite, DefaultSpriteLabels.CreateDefaults()));
            labels.SpriteGraphic.AddRange(NonEmptyOrDefault(serializerLabels?.SpriteGraphic, DefaultSpriteGraphicLabels.CreateDefaults()));
            // These four lists always come from the defaults. The import isn't consulted for them.
            labels.ArmorTypes.AddRange(DefaultArmorTypes.CreateDefaults());
            labels.EnemyCategories.AddRange(DefaultEnemyCategories.CreateDefaults());
            labels.SpecialTile.AddRange(DefaultSpecialTileLabels.CreateDefaults());
            labels.Ailments.AddRange(DefaultAilmentLabels.CreateDefaults());

            // The same tint variant value seeds both TintVariant and TilesetTintVariants, so the
            // two agree whether it came from the import or the default.
            var projectData = new ProjectData()
            {
                Labels = labels,
                LabelTitles = DefaultLabelTitles.CreateDefaults(),
                TextTables = DefaultTextTables.CreateDefaults(),
                RomValues = DefaultRomValues.CreateDefaults(),
                RamValues = DefaultRamValues.CreateDefaults(),
                Tools = DefaultTools.CreateDefaults(),
                Editors = DefaultEditors.CreateDefaults(),
                EditorSettings = DefaultEditorSettings.CreateDefaults(),
                SmartTools = datFile?.SmartTools is { Count: > 0 } ? datFile.SmartTools : DefaultSmartTools.CreateDefaults(),
                TintTiles = datFile?.TintTiles is { Count: > 0 } ? datFile.TintTiles : DefaultTintTiles.CreateDefaults(),
                TintVariant = datFile?.TintVariant ?? 0x20,
                TilesetTintVariants = DefaultTilesetTintVariants.CreateDefaults(datFile?.TintVariant ?? 0x20)
            };

            // CreatedDate uses the "o" round-trip format in UTC.
            var projectDto = new ProjectDto()
            {
                Name = projectName,
                ParentFolder = parentFolder,
                ProjectFolder = projectFolder,
                Type = type,
                SerializerId = serializer.ExtensionId,
                SerializerName = serializer.Name,
                SerializerPath = serializerPath,
                SerializerDisplayName = serializer.DisplayName,
                CreatedDate = DateTime.UtcNow.ToString("o")
            };

            // The dialogue file exists before ImportNew receives the dto that names it.
            DialogueFileService.EnsureFileExists(projectDto.DialoguePath);

            // The serializer reads the ROM and RAM values from projectData, so these must be built
            // first.
            var result = serializer.ImportNew(PrototypePath, projectDto, projectData.RomValues, projectData.RamValues);
            var project = result.ToProject();
            // The project is saved before its data, and the MRU entry is added only after both
            // saves succeed.
            ProjectFileService.Save(project);
            ProjectFileService.SaveData(project, projectData);
            AppSettingsService.AddToMru(ProjectFileService.GetProjectFilePath(project));

            // The session is set before navigating so the landing page opens on this project.
            Shell.CurrentSession = new ProjectSession()
            {
                Project = project,
                Data = projectData
            };

            Shell.NavigateToLanding();
        }

        // Copies the serializer into the project's extensions folder, in a subfolder named
        // after the DLL without its extension suffix. Whatever ships alongside the DLL comes
        // along too - unless the DLL sits alongside other extensions, in which case only it
        // (and its deps.json) is copied.
        private static bool TryCopySerializerIntoProject(SerializerCandidate candidate, string projectFolder, out string serializerPath, out string message)
        {
            // Defaults keep both outputs assigned on every return path. The caller only uses
            // serializerPath when this returns true.
            serializerPath = candidate.SourcePath;
            message = string.Empty;

            if (!SerializerReference.TryResolve(candidate.SourcePath, null, out var resolvedFilePath, out var resolveMessage))
            {
                message = resolveMessage;
                return false;
            }

            try
            {
                var dllFileName = Path.GetFileName(resolvedFilePath);
                var sourceDirectory = Path.GetDirectoryName(resolvedFilePath);

                // For example, "Foo.hff1.dll" gives the subfolder "Foo", and "Bar.dll" gives
                // "Bar".
                var bundleIdentity = StripExtensionSuffix(dllFileName);

                var destinationDirectory = Path.Combine(projectFolder, "extensions", bundleIdentity);
                Directory.CreateDirectory(destinationDirectory);

                // A folder shared by several extension DLLs would otherwise smear unrelated
                // sibling data across this project - only when the DLL is the folder's sole
                // primary extension does the whole folder travel.
                var siblingPrimaryDlls = Directory.GetFiles(sourceDirectory, "*.hff1.dll");
                // The count includes the DLL itself when it is a .hff1.dll, so more than one means
                // at least one other primary extension shares the folder.
                if (siblingPrimaryDlls.Length > 1)
                {
                    CopyFileIfPresent(resolvedFilePath, destinationDirectory);
                    // ChangeExtension replaces only ".dll", so "Foo.hff1.dll" maps to
                    // "Foo.hff1.deps.json".
                    CopyFileIfPresent(Path.ChangeExtension(resolvedFilePath, ".deps.json"), destinationDirectory);
                    message = $"\"{dllFileName}\" sits alongside other extensions, so only it was copied - any dependencies of its own were left behind.";
                }
                else
                {
                    CopyFolderContents(sourceDirectory, destinationDirectory);
                }

                // The stored path refers to the copy inside the project, not the original
                // location.
                serializerPath = SerializerReference.FormatProjectCopy(bundleIdentity, dllFileName);
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O failure during the copy becomes a message for the caller's toast instead
                // of an exception.
                message = $"Couldn't copy the serializer into the project: {ex.Message}";
                return false;
            }
        }

        private static string StripExtensionSuffix(string fileName)
        {
            // The suffix is matched case-insensitively. The slice removes exactly its 9
            // characters.
            return fileName.EndsWith(".hff1.dll", StringComparison.OrdinalIgnoreCase)
                ? fileName[..^".hff1.dll".Length]
                : Path.GetFileNameWithoutExtension(fileName);
        }

        private static void CopyFileIfPresent(string sourcePath, string destinationFolder)
        {
            if (File.Exists(sourcePath))
                File.Copy(sourcePath, Path.Combine(destinationFolder, Path.GetFileName(sourcePath)), overwrite: true);
        }

        private static void CopyFolderContents(string source, string destination)
        {
            Directory.CreateDirectory(destination);

            foreach (var file in Directory.EnumerateFiles(source))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);

            // Recurses so the subfolder layout beside the DLL is reproduced under the destination.
            foreach (var subFolder in Directory.EnumerateDirectories(source))
                CopyFolderContents(subFolder, Path.Combine(destination, Path.GetFileName(subFolder)));
        }

        /// <summary>
        /// Null or empty imported lists fall back to the defaults. A non-empty imported list is
        /// used as given.
        /// </summary>
        private static List<string> NonEmptyOrDefault(List<string> datValue, List<string> defaults) =>
            datValue is { Count: > 0 } ? datValue : defaults;
    }
}
