/*
 * Holds everything a project stores in one object: format version, labels and titles, text tables,
 * ROM and RAM values, tools, editors, editor settings and module selections, and byte lists for
 * smart tools and tints. The collections start empty and are init-only, so code fills them in
 * place rather than replacing them.
 */
namespace DraleVel.Types;

public class ProjectData
{
    public int FormatVersion { get; init; } = 1;
    public Labels Labels { get; init; } = new();
    public Dictionary<string, string> LabelTitles { get; init; } = [];
    public TextTables TextTables { get; init; } = new();
    public List<RomValue> RomValues { get; init; } = [];
    public List<RamValue> RamValues { get; init; } = [];
    public List<Tool> Tools { get; init; } = [];
    public List<Editor> Editors { get; init; } = [];
    // Per-editor view-settings entries.
    public List<EditorSettingsEntry> EditorSettings { get; init; } = [];

    public List<EditorModuleSelection> EditorModules { get; init; } = [];
    public List<ToolModuleSelection> ToolModules { get; init; } = [];

    public List<List<byte>> SmartTools { get; init; } = [];
    public byte TintVariant { get; set; } = 32;
    public List<byte> TilesetTintVariants { get; init; } = [];
    public List<List<byte>> TintTiles { get; init; } = [];
}
