using System;
using System.Collections.Generic;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes the level-up tables back: each level's SAIVL byte (the two bits above the
/// six SAIVL flags are written as zero) and its spell byte, plus the EXP table.
/// </summary>
public static class ClassLevelUpWriter
{
    public static void WriteGroups(byte[] rom, IReadOnlyList<ClassLevelUpGroup> groups, ProjectData data)
    {
        var offset = data.RomValues.GetOffset("LevelUpOffset");
        var layout = ClassLevelUpReader.GetLayout(data);

        foreach (var group in groups)
        {
            // Every group must hold at least LevelCount levels, or the index throws.
            for (var level = 0; level < layout.LevelCount; level++)
            {
                var entry = group.Levels[level];
                // The position comes from GroupId, not list order, so a partial or reordered list
                // still lands on the right groups.
                var recordOffset = offset + group.GroupId * layout.GroupStride + level * layout.RecordWidth;

                var saivlFlags = new bool[8]; // Six SAIVL flags padded to a full byte.
                // SaivlFlags needs at least six entries. The last two padded flags stay false.
                Array.Copy(entry.SaivlFlags, saivlFlags, 6);

                rom[recordOffset] = RomBinary.SetByteFlags(saivlFlags);
                rom[recordOffset + 1] = RomBinary.SetByteFlags(entry.SpellFlags);
            }
        }
    }

    /// <summary>
    /// Clamps each value to the 24-bit window the reader parses, rather than letting an
    /// unrepresentable value silently wrap on reload - that keeps the modeled value in
    /// step with what's on the ROM.
    /// </summary>
    public static void WriteExpTable(byte[] rom, IReadOnlyList<int> expTable, ProjectData data)
    {
        var offset = data.RomValues.GetOffset("ExpOffset");
        // This writes expTable.Count entries, not the layout's level count.
        for (var i = 0; i < expTable.Count; i++)
        {
            // For example, 20,000,000 is stored as 16,777,215 and -5 as 0.
            var value = Math.Clamp(expTable[i], 0, 0xFFFFFF);
            var pos = offset + i * 3;
            rom[pos] = (byte)(value & 0xFF);
            rom[pos + 1] = (byte)((value >> 8) & 0xFF);
            rom[pos + 2] = (byte)((value >> 16) & 0xFF);
        }
    }
}
