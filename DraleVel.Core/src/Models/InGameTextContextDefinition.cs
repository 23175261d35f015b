/*
 * Builds, from the project's named RomValues, where each in-game text context lives in the ROM.
 * The six name contexts all point into one shared pointer table and text block. Most other
 * contexts own a whole pointer table, and Intro is a single blob with no table. BuildAll looks up
 * every value by name through two local helpers and returns the definitions as one list.
 */
using System.Collections.Generic;
using DraleVel.Types;

namespace DraleVel.Models;

/// <summary>
/// Where one in-game text context lives in the ROM, read from the project's RomValues.
/// PtrOffset is this context's first pointer; PtrTableStart/PtrTableCount span the whole pointer
/// table whose targets share the text block TextStart..TextEnd (the item, weapon, armor, gold,
/// magic and class names share one table and block), so growing or shrinking an entry repairs
/// every pointer into the block. Contexts without a pointer table are a single text blob.
/// </summary>
public sealed record InGameTextContextDefinition
{
    public required InGameTextContext Context { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Defaults to true. Only the Intro entry built below sets it to false, and that entry leaves
    /// PtrAdd, PtrTableStart and PtrTableCount at zero.
    /// </summary>
    public bool HasPointerTable { get; init; } = true;
    /// <summary>
    /// Only Credits sets this, through a with-expression on its Table result.
    /// </summary>
    public bool HasRunStructure { get; init; }
    /// <summary>
    /// True only for Dialogue, Intro, Shop, Status Menu and Story.
    /// </summary>
    public bool IsMultilineEdit { get; init; }
    /// <summary>
    /// For basic contexts this is a pointer within the shared table that starts at PtrTableStart.
    /// For table contexts it equals PtrTableStart.
    /// </summary>
    public int PtrOffset { get; init; }
    public int PtrAdd { get; init; }
    /// <summary>
    /// For table contexts this equals PtrTableCount. For basic contexts it is read from the
    /// context's own count value, separate from the shared BasicTextCount.
    /// </summary>
    public int Count { get; init; }
    public int PtrTableStart { get; init; }
    public int PtrTableCount { get; init; }
    public int TextStart { get; init; }
    public int TextEnd { get; init; }

    /// <summary>Every context, in InGameTextContext order.</summary>
    public static IReadOnlyList<InGameTextContextDefinition> BuildAll(ProjectData data)
    {
        var v = data.RomValues;
        // The shared table, PtrAdd, entry count and text block are read once and captured by every
        // Basic call, so all six name contexts get the same values for them.
        int basicTable = v.GetOffset("BasicTextOffset"), basicAdd = v.GetOffset("BasicTextPtrAdd"), basicCount = v.GetCount("BasicTextCount");
        int basicStart = v.GetOffset("BasicTextStart"), basicEnd = v.GetOffset("BasicTextEnd");

        // Basic contexts differ only in their pointer offset and entry count.
        InGameTextContextDefinition Basic(InGameTextContext context, string name, string offset, string count) => new()
        {
            Context = context,
            DisplayName = name,
            PtrOffset = v.GetOffset(offset),
            PtrAdd = basicAdd,
            Count = v.GetCount(count),
            PtrTableStart = basicTable,
            PtrTableCount = basicCount,
            TextStart = basicStart,
            TextEnd = basicEnd,
        };

        // Builds a context that owns its whole pointer table. The table offset serves as both
        // PtrOffset and PtrTableStart, and the count serves as both Count and PtrTableCount.
        InGameTextContextDefinition Table(InGameTextContext context, string name, string offset, string ptrAdd, string count, string start, string end, bool multiline = false)
        {
            int table = v.GetOffset(offset), entries = v.GetCount(count);
            return new()
            {
                Context = context,
                DisplayName = name,
                PtrOffset = table,
                PtrAdd = v.GetOffset(ptrAdd),
                Count = entries,
                PtrTableStart = table,
                PtrTableCount = entries,
                TextStart = v.GetOffset(start),
                TextEnd = v.GetOffset(end),
                IsMultilineEdit = multiline,
            };
        }

        // Entries follow InGameTextContext order, as the summary promises, so a new context
        // belongs at its enum position. Intro is built inline because it has no pointer table.
        return
        [
            Basic(InGameTextContext.Items, "Items", "ItemTextOffset", "ItemCount"),
            Basic(InGameTextContext.Weapons, "Weapons", "WeaponTextOffset", "WeaponCount"),
            Basic(InGameTextContext.Armor, "Armor", "ArmorTextOffset", "ArmorCount"),
            Basic(InGameTextContext.Gold, "Gold", "GoldItemTextOffset", "GoldItemCount"),
            Basic(InGameTextContext.Magic, "Magic", "MagicTextOffset", "MagicCount"),
            Basic(InGameTextContext.Classes, "Classes", "ClassTextOffset", "ClassCount"),
            Table(InGameTextContext.SpecialAttacks, "Special Attacks", "AttackTextOffset", "AttackTextPtrAdd", "AttackCount", "AttackTextStart", "AttackTextEnd"),
            Table(InGameTextContext.Enemies, "Enemies", "EnemyTextOffset", "EnemyTextPtrAdd", "EnemyCount", "EnemyTextStart", "EnemyTextEnd"),
            Table(InGameTextContext.Dialogue, "Dialogue", "DialogueOffset", "DialoguePtrAdd", "DialogueCount", "DialogueStart", "DialogueEnd", multiline: true),
            Table(InGameTextContext.BattleMessages, "Battle Messages", "BattleMessageTextOffset", "BattleMessageTextPtrAdd", "BattleMessageCount", "BattleMessageTextStart", "BattleMessageTextEnd"),
            new()
            {
                Context = InGameTextContext.Intro,
                DisplayName = "Intro",
                HasPointerTable = false,
                IsMultilineEdit = true,
                PtrOffset = v.GetOffset("IntroTextOffset"),
                Count = 1,
                TextStart = v.GetOffset("IntroTextStart"),
                TextEnd = v.GetOffset("IntroTextEnd"),
            },
            Table(InGameTextContext.Shop, "Shop", "ShopTextOffset", "ShopTextPtrAdd", "ShopTextCount", "ShopTextStart", "ShopTextEnd", multiline: true),
            Table(InGameTextContext.StatusMenu, "Status Menu", "StatusMenuTextOffset", "StatusMenuTextPtrAdd", "StatusMenuTextCount", "StatusMenuTextStart", "StatusMenuTextEnd", multiline: true),
            Table(InGameTextContext.Story, "Story", "StoryTextOffset", "StoryTextPtrAdd", "StoryTextCount", "StoryTextStart", "StoryTextEnd", multiline: true),
            Table(InGameTextContext.Credits, "Credits", "CreditTextPtrOffset", "CreditTextPtrAdd", "CreditTextCount", "CreditTextStart", "CreditTextEnd") with { HasRunStructure = true },
        ];
    }
}
