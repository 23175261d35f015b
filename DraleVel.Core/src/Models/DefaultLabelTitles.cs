/*
 * Supplies the default title shown for each label group, keyed by the group's name.
 */
using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// Default display titles, keyed by label group name.
/// </summary>
public static class DefaultLabelTitles
{
    /// <summary>
    /// Builds a new dictionary on each call. Keys use the default string comparer, so lookups are
    /// case-sensitive and need the exact group name; any other name finds no entry.
    /// </summary>
    public static Dictionary<string, string> CreateDefaults() => new()
    {
        ["DialogueText"] = "Dialogue Text",
        ["WepMag"] = "Weapon/Magic Graphics",
        ["AI"] = "AI",
        ["Shop"] = "Shop",
        ["Battle"] = "Battle",
        ["BattlePatternTable"] = "Battle Pattern Table",
        ["Backdrop"] = "Backdrop",
        ["ONTeleport"] = "Overworld Teleport",
        ["NNTeleport"] = "Local Teleport (NN)",
        ["NOTeleport"] = "Local Teleport (NO)",
        ["TreasureChest"] = "Treasure Chest",
        ["Map"] = "Map",
        ["Tileset"] = "Tileset",
        ["Sprite"] = "Sprite",
        ["SpriteGraphic"] = "Sprite Graphic",
        ["ArmorTypes"] = "Armor Types",
        ["EnemyCategories"] = "Enemy Categories",
        ["SpecialTile"] = "Special Tile",
        ["Ailments"] = "Ailments"
    };
}
