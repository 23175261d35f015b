/*
 * Flags naming the parts of class data that a paste can target, each its own bit so they combine.
 */
using System;
using DraleVel.Types;

namespace DraleVel.Models
{
    [Flags]
    public enum ClassPasteTargets
    {
        None = 0,
        StartupData = 1 << 0,
        SaivlLevelData = 1 << 1,
        SpellLevelData = 1 << 2,
        /// <summary>Maps to both <see cref="SaivlLevelData"/> and <see cref="SpellLevelData"/>.</summary>
        LevelData = SaivlLevelData | SpellLevelData,
        BattleGraphics = 1 << 3,
        MapmanGraphics = 1 << 4,
        MapmanPalette = 1 << 5,
        WeaponPermissions = 1 << 6,
        ArmorPermissions = 1 << 7,
        MagicPermissions = 1 << 8,
        Names = 1 << 9,
    }
}
