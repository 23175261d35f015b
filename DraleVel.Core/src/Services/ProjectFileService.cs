/*
 * Reads and writes a project's JSON metadata file, its side data file and its working ROM under
 * the project folder, all through one shared set of serializer options. Save, SaveData and SaveRom
 * each create the folder before writing. LoadMetadata rebuilds a Project from the file's own
 * location, and Load then passes it to ReloadRom, which hands ROM loading to a serialization
 * extension. LoadData reads the data file and brings older or partial data up to date: it removes
 * duplicates, backfills built-in editors and their presentation, fills empty lists with defaults,
 * renames old setting keys and merges in new default settings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraleVel.Models;
using DraleVel.Types;
using ProjectType = DraleVel.Types.ProjectType;

namespace DraleVel.Services;

public static class ProjectFileService
{
    /// <summary>
    /// Every read and write here uses these options, so saved files round-trip: enums are stored as
    /// names, RomValue and RamValue use their own converters, and the relaxed encoder leaves
    /// characters such as non-ASCII text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(), new RomValueJsonConverter(), new RamValueJsonConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Any value other than Rom or Asm throws, and GetProjectFilePath and Save then throw with it.
    /// </summary>
    public static string GetExtension(ProjectType type) => type switch
    {
        ProjectType.Rom => ".ff1r",
        ProjectType.Asm => ".ff1a",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// For example, folder "Proj", name "Hero" and type Asm give "Proj/Hero.ff1a".
    /// </summary>
    public static string GetProjectFilePath(Project project) =>
        Path.Combine(project.ProjectFolder, project.Name + GetExtension(project.Type));

    public static void Save(Project project)
    {
        Directory.CreateDirectory(project.ProjectFolder);
        string json = JsonSerializer.Serialize(project, SerializerOptions);
        File.WriteAllText(GetProjectFilePath(project), json);
    }

    public static void SaveRom(Project project)
    {
        // Only ROM-type projects with a loaded ROM are written; in every other case the method
        // returns without doing anything.
        if (project.Type != ProjectType.Rom || project.Rom is null) return;
        Directory.CreateDirectory(project.ProjectFolder);
        File.WriteAllBytes(project.WorkingRomPath, project.Rom);
    }

    /// <summary>
    /// The data file takes the project name but always uses ".ff1d", whatever the project type.
    /// </summary>
    public static string GetProjectDataFilePath(Project project) =>
        Path.Combine(project.ProjectFolder, project.Name + ".ff1d");

    public static void SaveData(Project project, ProjectData data)
    {
        Directory.CreateDirectory(project.ProjectFolder);
        string json = JsonSerializer.Serialize(data, SerializerOptions);
        File.WriteAllText(GetProjectDataFilePath(project), json);
    }

    public static ProjectData CloneData(ProjectData data)
    {
        // A JSON round-trip gives a deep copy built from new objects, so later edits to the clone
        // do not reach the original.
        string json = JsonSerializer.Serialize(data, SerializerOptions);
        // A serialized null deserializes to null, and an empty ProjectData is used in that case.
        var clone = JsonSerializer.Deserialize<ProjectData>(json, SerializerOptions) ?? new ProjectData();
        // Presentation is reapplied with the original data as fallback, so tools and editors
        // missing from the built-in defaults take their display name, icon and tooltip from the
        // source.
        ProviderPresentation.Apply(clone, data);
        return clone;
    }

    public static ProjectData LoadData(Project project)
    {
        string path = GetProjectDataFilePath(project);
        // A missing file returns a bare ProjectData and skips all of the default backfilling
        // below.
        if (!File.Exists(path)) return new ProjectData();

        string json = File.ReadAllText(path);
        var data = JsonSerializer.Deserialize<ProjectData>(json, SerializerOptions) ?? new ProjectData();

        // The first entry for each name is kept and later duplicates are dropped; this runs before
        // the editor backfill so that its name lookups see one entry per name.
        DeduplicateInPlace(data.Tools, tool => tool.Name);
        DeduplicateInPlace(data.Editors, editor => editor.Name);
        // The new editors get only a Name, and the Apply call that follows fills in their display
        // name, icon and tooltip.
        BackfillBuiltInEditors(data.Editors);
        ProviderPresentation.Apply(data);

        // Default ROM values are added only under names not yet present and are appended at the
        // end, so stored values that share a default's name are left as they are.
        HashSet<string> romValueNames = new(data.RomValues.Select(v => v.Name));
        foreach (RomValue value in DefaultRomValues.CreateDefaults())
        {
            if (romValueNames.Add(value.Name)) data.RomValues.Add(value);
        }

        // Each of these lists is filled only when it is completely empty; a list with even one
        // entry gets no defaults merged into it.
        if (data.SmartTools.Count == 0) data.SmartTools.AddRange(DefaultSmartTools.CreateDefaults());
        if (data.TintTiles.Count == 0) data.TintTiles.AddRange(DefaultTintTiles.CreateDefaults());
        if (data.TilesetTintVariants.Count == 0) data.TilesetTintVariants.AddRange(DefaultTilesetTintVariants.CreateDefaults(data.TintVariant));
        if (data.Labels.SpecialTile.Count == 0) data.Labels.SpecialTile.AddRange(DefaultSpecialTileLabels.CreateDefaults());
        if (data.RamValues.Count == 0) data.RamValues.AddRange(DefaultRamValues.CreateDefaults());
        if (data.EditorSettings.Count == 0) data.EditorSettings.AddRange(DefaultEditorSettings.CreateDefaults());

        // The renames must run before the default merge: RenameSettingKey skips an entry once the
        // new key exists, so merging first would leave both the old key and a fresh default.
        EditorSettingsEntry? textSettings = data.EditorSettings.FirstOrDefault(e => e.EditorName == "text");
        if (textSettings is not null)
        {
            RenameSettingKey(textSettings, "ShowActualText", "ShowInGameDialogue");
            RenameSettingKey(textSettings, "ShowActualTextLength", "ShowInGameDialogueLength");
        }

        foreach (EditorSettingsEntry defaultEntry in DefaultEditorSettings.CreateDefaults())
        {
            EditorSettingsEntry? existingEntry = data.EditorSettings.FirstOrDefault(e => e.EditorName == defaultEntry.EditorName);
            if (existingEntry is null)
            {
                // An editor with no settings entry at all receives the whole default entry,
                // appended at the end.
                data.EditorSettings.Add(defaultEntry);
                continue;
            }

            // insertAfter points just past the last default key that was found, so missing keys go
            // in next to their neighbours in default order. For example, existing [A, C] with
            // defaults [A, B, C, D]: A at 0 sets 1, B is inserted at 1, C is now at 2 and sets 3,
            // and D is inserted at 3, giving [A, B, C, D].
            int insertAfter = 0;
            foreach (EditorSetting defaultSetting in defaultEntry.Settings)
            {
                int existingIndex = existingEntry.Settings.FindIndex(s => s.Key == defaultSetting.Key);
                if (existingIndex >= 0)
                {
                    insertAfter = existingIndex + 1;
                }
                else
                {
                    existingEntry.Settings.Insert(insertAfter++, defaultSetting);
                }
            }
        }

        // Each label list follows the same rule: defaults are added only when the list is empty.
        Labels labels = data.Labels;
        if (labels.DialogueText.Count == 0) labels.DialogueText.AddRange(DefaultDialogueTextLabels.CreateDefaults());
        if (labels.WepMag.Count == 0) labels.WepMag.AddRange(DefaultWepMagLabels.CreateDefaults());
        if (labels.AI.Count == 0) labels.AI.AddRange(DefaultAiLabels.CreateDefaults());
        if (labels.Shop.Count == 0) labels.Shop.AddRange(DefaultShopLabels.CreateDefaults());
        if (labels.Battle.Count == 0) labels.Battle.AddRange(DefaultBattleLabels.CreateDefaults());
        if (labels.BattlePatternTable.Count == 0) labels.BattlePatternTable.AddRange(DefaultBattlePatternTableLabels.CreateDefaults());
        if (labels.Backdrop.Count == 0) labels.Backdrop.AddRange(DefaultBackdropLabels.CreateDefaults());
        if (labels.ONTeleport.Count == 0) labels.ONTeleport.AddRange(DefaultOnTeleportLabels.CreateDefaults());
        if (labels.NNTeleport.Count == 0) labels.NNTeleport.AddRange(DefaultNnTeleportLabels.CreateDefaults());
        if (labels.NOTeleport.Count == 0) labels.NOTeleport.AddRange(DefaultNoTeleportLabels.CreateDefaults());
        if (labels.TreasureChest.Count == 0) labels.TreasureChest.AddRange(DefaultTreasureChestLabels.CreateDefaults());
        if (labels.Map.Count == 0) labels.Map.AddRange(DefaultMapLabels.CreateDefaults());
        if (labels.Tileset.Count == 0) labels.Tileset.AddRange(DefaultTilesetLabels.CreateDefaults());
        if (labels.Sprite.Count == 0) labels.Sprite.AddRange(DefaultSpriteLabels.CreateDefaults());
        if (labels.SpriteGraphic.Count == 0) labels.SpriteGraphic.AddRange(DefaultSpriteGraphicLabels.CreateDefaults());
        if (labels.Ailments.Count == 0) labels.Ailments.AddRange(DefaultAilmentLabels.CreateDefaults());

        // TryAdd adds a title only for a name that has none, so titles already in the file are
        // kept.
        foreach ((string name, string title) in DefaultLabelTitles.CreateDefaults())
            data.LabelTitles.TryAdd(name, title);

        return data;
    }

    /// <summary>
    /// Names are compared with the HashSet's default comparer, which is ordinal and case-sensitive,
    /// so "Map" and "map" both stay.
    /// </summary>
    private static void DeduplicateInPlace<T>(List<T> items, Func<T, string> getName)
    {
        HashSet<string> seenNames = new();
        items.RemoveAll(item => !seenNames.Add(getName(item)));
    }

    /// <summary>
    /// The user's order and custom editors are kept. For example, with defaults [X, Y, Z] and
    /// editors [Z, custom], X goes before Z to give [X, Z, custom], then Y goes before Z to give
    /// [X, Y, Z, custom].
    /// </summary>
    private static void BackfillBuiltInEditors(List<Editor> editors)
    {
        List<Editor> defaults = DefaultEditors.CreateDefaults();
        for (int defaultIndex = 0; defaultIndex < defaults.Count; defaultIndex++)
        {
            string name = defaults[defaultIndex].Name;
            if (editors.Exists(e => e.Name == name)) continue;

            // insert before the nearest existing default that comes later; fall back to the end
            int insertAt = editors.Count;
            for (int next = defaultIndex + 1; next < defaults.Count; next++)
            {
                int later = editors.FindIndex(e => e.Name == defaults[next].Name);
                if (later >= 0) { insertAt = later; break; }
            }
            editors.Insert(insertAt, new Editor { Name = name });
        }
    }

    /// <summary>
    /// The setting is replaced at the same index with the same Kind and Value. Nothing changes if
    /// the old key is absent or the new key already exists, and in the second case the old entry
    /// stays.
    /// </summary>
    private static void RenameSettingKey(EditorSettingsEntry entry, string oldKey, string newKey)
    {
        int oldIndex = entry.Settings.FindIndex(s => s.Key == oldKey);
        if (oldIndex < 0 || entry.Settings.Exists(s => s.Key == newKey)) return;

        EditorSetting old = entry.Settings[oldIndex];
        entry.Settings[oldIndex] = new EditorSetting { Key = newKey, Kind = old.Kind, Value = old.Value };
    }

    /// <summary>
    /// The project comes back with its ROM loaded through ReloadRom, with no ProjectData passed in.
    /// </summary>
    public static Project Load(string path) => ReloadRom(LoadMetadata(path));

    /// <summary>
    /// Opens the project's metadata (.ff1r/.ff1a) without touching the ROM.
    /// </summary>
    public static Project LoadMetadata(string path)
    {
        string json = File.ReadAllText(path);
        var project = JsonSerializer.Deserialize<Project>(json, SerializerOptions)
            ?? throw new InvalidDataException("Could not parse project file: " + path);

        // Both folders come from where the file actually sits, not from stored values, so a moved
        // project still resolves. A path with no directory part gives empty strings.
        string projectFolder = Path.GetDirectoryName(path) ?? string.Empty;
        string parentFolder = Path.GetDirectoryName(projectFolder) ?? string.Empty;
        // Only the listed fields are copied into a fresh Project; anything else that was
        // deserialized is dropped.
        var loaded = new Project
        {
            Name = project.Name,
            ParentFolder = parentFolder,
            ProjectFolder = projectFolder,
            Type = project.Type,
            SerializerId = project.SerializerId,
            SerializerName = project.SerializerName,
            SerializerPath = project.SerializerPath,
            SerializerDisplayName = project.SerializerDisplayName,
            RomSize = project.RomSize,
            Description = project.Description,
            Author = project.Author,
            CreatedDate = project.CreatedDate,
            LastEditedDate = project.LastEditedDate,
            Link = project.Link,
        };

        // Opening the metadata also calls EnsureFileExists on the dialogue path, so this call
        // touches the file system beyond the read.
        DialogueFileService.EnsureFileExists(loaded.DialoguePath);
        return loaded;
    }

    /// <summary>
    /// Discards the in-memory ROM and reloads it through the project's serialization extension.
    /// </summary>
    public static Project ReloadRom(Project project, ProjectData? data = null)
    {
        // The extension's Discard builds the Project that is returned, and the optional data is
        // passed through to it unchanged.
        return SerializationExtensionFactory.Create(project).Discard(project, data);
    }

    /// <summary>
    /// Only the Name stored inside the file changes; the file is rewritten at the same path and is
    /// not moved or renamed.
    /// </summary>
    public static void RenameProjectFile(string path, string newName)
    {
        string json = File.ReadAllText(path);
        Project project = JsonSerializer.Deserialize<Project>(json, SerializerOptions)
            ?? throw new InvalidDataException("Could not parse project file: " + path);
        // Folder fields are not copied, so the rewritten file carries none of the folder values
        // that LoadMetadata derives from the path.
        var renamed = new Project
        {
            Name = newName,
            Type = project.Type,
            SerializerId = project.SerializerId,
            SerializerName = project.SerializerName,
            SerializerPath = project.SerializerPath,
            SerializerDisplayName = project.SerializerDisplayName,
            RomSize = project.RomSize,
            Description = project.Description,
            Author = project.Author,
            CreatedDate = project.CreatedDate,
            LastEditedDate = project.LastEditedDate,
            Link = project.Link,
        };
        File.WriteAllText(path, JsonSerializer.Serialize(renamed, SerializerOptions));
    }
}
