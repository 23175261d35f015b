/*
 * Maps each dialogue marker name to a value width, a boolean flag and a choice source, and builds
 * the labeled values an editor can offer for that marker. GetOptions looks up the marker and picks
 * a builder by source. Indexed numbers names from zero. RamSubset picks named RAM values,
 * ItemsAsAddresses offsets item names from the "items" RAM base, and Combine joins two such lists.
 * Dialogue text labels can carry a shortened preview of the ROM text, which
 * DialogueTextPreview.Format caps at 256 characters.
 */
using System.Runtime.InteropServices;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class DialogueMarkerRegistry
{
    /// <summary>
    /// Keys use the default ordinal string comparer, so lookups are case-sensitive. Several markers
    /// share a source: spr, obj and event all list sprite labels. Word width goes with the
    /// address-valued sources and the fanfare.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DialogueMarkerDefinition> Markers =
        new Dictionary<string, DialogueMarkerDefinition>
        {
            ["text"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.DialogueText),
            ["hctext"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.DialogueText),
            ["spr"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Sprite),
            ["hcspr"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Sprite),
            ["obj"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Sprite),
            ["hcobj"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Sprite),
            ["event"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Sprite),
            ["hcevent"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Sprite),
            ["battle"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Battle),
            ["hcbattle"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Battle),
            ["item"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.ItemIndex),
            ["hcitem"] = new(DialogueValueWidth.Word, true, DialogueOptionSource.ItemAddress),
            ["weapon"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Weapon),
            ["hcweapon"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Weapon),
            ["armor"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Armor),
            ["hcarmor"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Armor),
            ["gold"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.Gold),
            ["hcgold"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.Gold),
            ["hcmap"] = new(DialogueValueWidth.Word, true, DialogueOptionSource.MapAddress),
            ["hcitemormap"] = new(DialogueValueWidth.Word, true, DialogueOptionSource.ItemOrMapAddress),
            ["hcitemorcanoe"] = new(DialogueValueWidth.Word, true, DialogueOptionSource.ItemOrCanoeAddress),
            ["nntele"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.NNTeleport),
            ["hcnntele"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.NNTeleport),
            ["notele"] = new(DialogueValueWidth.Byte, false, DialogueOptionSource.NOTeleport),
            ["hcnotele"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.NOTeleport),
            ["hcfanfare"] = new(DialogueValueWidth.Word, true, DialogueOptionSource.Fanfare),
            ["hcuint8"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.RawDecimal),
            ["hcbyte"] = new(DialogueValueWidth.Byte, true, DialogueOptionSource.RawHex),
        };

    /// <summary>
    /// has_canoe is in this list too, so hcitemormap offers it alongside the vehicle and bridge
    /// flags.
    /// </summary>
    private static readonly string[] MapAddressNames =
        ["ship_vis", "airship_vis", "bridge_vis", "canal_vis", "has_canoe"];
    private static readonly string[] CanoeAddressNames = ["has_canoe"];
    /// <summary>
    /// The order here sets the order of the options. Names with no matching RAM value are dropped
    /// rather than shown.
    /// </summary>
    private static readonly string[] ItemAddressNames =
    [
        "item_lute", "item_crown", "item_crystal", "item_herb", "item_mystickey",
        "item_tnt", "item_adamant", "item_slab", "item_ruby", "item_rod",
        "item_floater", "item_chime", "item_tail", "item_cube", "item_bottle",
        "item_oxyale", "item_canoe", "orb_fire", "orb_water", "orb_air", "orb_earth",
        "item_tent", "item_cabin", "item_house", "item_heal", "item_pure", "item_soft",
    ];

    /// <summary>
    /// An unknown marker returns an empty list, as do the raw decimal and hex sources. For indexed
    /// sources the value is the name's position. For address sources it is the RAM value. The
    /// fanfare choices take their values from ROM value counts.
    /// </summary>
    public static List<(string Label, int Value)> GetOptions(string marker, byte[] rom, ProjectData data) =>
        !Markers.TryGetValue(marker, out DialogueMarkerDefinition? definition)
            ? []
            : definition.Source switch
            {
                DialogueOptionSource.DialogueText => Indexed(DialogueTextNames(rom, data)),
                DialogueOptionSource.Sprite => Indexed(data.Labels.Sprite),
                DialogueOptionSource.Battle => Indexed(data.Labels.Battle),
                DialogueOptionSource.Weapon => Indexed(RomText.GetWeaponNames(rom, data)),
                DialogueOptionSource.Armor => Indexed(RomText.GetArmorNames(rom, data)),
                DialogueOptionSource.Gold => Indexed(RomText.GetGoldNames(rom, data)),
                DialogueOptionSource.NNTeleport => Indexed(data.Labels.NNTeleport),
                DialogueOptionSource.NOTeleport => Indexed(data.Labels.NOTeleport),
                DialogueOptionSource.ItemIndex => Indexed(RomText.GetItemNames(rom, data)),
                DialogueOptionSource.ItemAddress => RamSubset(data, ItemAddressNames),
                DialogueOptionSource.MapAddress => RamSubset(data, MapAddressNames),
                DialogueOptionSource.ItemOrMapAddress =>
                    Combine(RamSubset(data, MapAddressNames), ItemsAsAddresses(rom, data)),
                DialogueOptionSource.ItemOrCanoeAddress =>
                    Combine(RamSubset(data, CanoeAddressNames), ItemsAsAddresses(rom, data)),
                DialogueOptionSource.Fanfare =>
                [
                    ("Play Fanfare", data.RomValues.GetCount("TalkFanfareValue")),
                    ("Don't Play", data.RomValues.GetCount("NoTalkSndValue")),
                ],
                DialogueOptionSource.RawDecimal or DialogueOptionSource.RawHex => [],
                _ => [],
            };

    /// <summary>
    /// Returns the labels unchanged when previews are off, otherwise a new list pairing each label
    /// with its ROM text.
    /// </summary>
    private static IReadOnlyList<string> DialogueTextNames(byte[] rom, ProjectData data)
    {
        List<string> labels = data.Labels.DialogueText;
        bool show = data.EditorSettings.GetBool("spritedialogue", "ShowActualText", true);
        int length = data.EditorSettings.GetInt("spritedialogue", "ShortTextLength", 50);
        // Returns the settings' own label list, not a copy, when previews are disabled or the
        // length is zero or negative.
        if (!show || length <= 0) return labels;

        // First throws if no context is marked as Dialogue.
        InGameTextContextDefinition context = InGameTextContextDefinition.BuildAll(data)
            .First(static candidate => candidate.Context == InGameTextContext.Dialogue);
        return labels.Select((label, i) =>
        {
            // Labels past the number of pointers the context holds keep their plain name, since
            // there is no text to read for them.
            if (i >= context.Count) return label;
            int offset = InGameTextEngine.ReadPointerOffset(rom, context.PtrOffset, context.PtrAdd, i);
            // Whether dual-tile encoding is applied comes from a per-context text setting, with
            // the context's own default.
            string text = InGameTextEngine.ReadRawText(rom, offset, data.TextTables, data.EditorSettings.GetBool("text", context.Context.DteSettingKey(), context.Context.DefaultViewDte()));
            return DialogueTextPreview.Format(label, text, show, length);
        }).ToList();
    }

    /// <summary>
    /// Example: ["Potion", "Heal"] gives [("Potion", 0), ("Heal", 1)].
    /// </summary>
    private static List<(string Label, int Value)> Indexed(IReadOnlyList<string> names)
    {
        var results = new List<(string Label, int Value)>(names.Count);
        for (int i = 0; i < names.Count; i++) results.Add((names[i], i));
        return results;
    }

    /// <summary>
    /// Walks the wanted names in order and takes the first RAM value with that exact name, so
    /// duplicates after the first are ignored. The label is the display name unless it is null or
    /// blank, in which case the raw name is used.
    /// </summary>
    private static List<(string Label, int Value)> RamSubset(
        ProjectData data,
        IEnumerable<string> names) =>
        names.Select(name => data.RamValues.FirstOrDefault(value => value.Name == name))
            .Where(static value => value is not null)
            .Select(static value => (
                string.IsNullOrWhiteSpace(value!.DisplayName) ? value.Name : value.DisplayName!,
                value.Value))
            .ToList();

    private static List<(string Label, int Value)> ItemsAsAddresses(byte[] rom, ProjectData data)
    {
        // Without an "items" RAM value the base is 0, so the values equal plain item indexes.
        // Example: base 0x6020, the item at index 2 gets 0x6022.
        int itemBase = data.RamValues.FirstOrDefault(value => value.Name == "items")?.Value ?? 0;
        List<string> names = RomText.GetItemNames(rom, data);
        var results = new List<(string Label, int Value)>(names.Count);
        for (int i = 0; i < names.Count; i++) results.Add((names[i], itemBase + i));
        return results;
    }

    /// <summary>
    /// Appends b to a in place and returns a. Every caller passes freshly built lists, so no stored
    /// list is changed.
    /// </summary>
    private static List<(string Label, int Value)> Combine(
        List<(string Label, int Value)> a,
        List<(string Label, int Value)> b)
    {
        a.AddRange(b);
        return a;
    }
}

public static class DialogueTextPreview
{
    /// <summary>
    /// The cap on preview length, applied whatever the editor setting says.
    /// </summary>
    public const int MaxLength = 256;

    public static string Format(string label, string text, bool show, int maxLength)
    {
        // Clamping keeps the slice below in range. A setting of 300 becomes 256, and a negative
        // one becomes 0, which shows the label alone.
        maxLength = Math.Clamp(maxLength, 0, MaxLength);
        // Example: label "Intro", text "Hello there", limit 5 gives "Intro - Hello…". Text no
        // longer than the limit is appended whole, with no ellipsis.
        return !show || maxLength == 0 ? label :
            label + " - " + (text.Length > maxLength ? text[..maxLength] + "…" : text);
    }
}
