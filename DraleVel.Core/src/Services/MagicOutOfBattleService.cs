/*
 * Tracks which magic fills each fixed out-of-battle slot. Each slot's ROM byte holds a magic id
 * offset by the MgStart count. FindAssignedSlot searches these bytes, and Assign writes one while
 * clearing other slots with the same magic, so both agree on a magic's slot.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class MagicOutOfBattleService
{
    /// <summary>
    /// OffsetName and the range names are keys into the project's ROM values; slots with no range
    /// bounds leave those names null.
    /// </summary>
    public sealed record OobSlot(
        string OffsetName,
        string Label,
        string? RangeMinName,
        string? RangeMaxName);

    public static readonly OobSlot[] Slots =
    [
        new("MgCure", "Cure", "MgRangeMinCure", "MgRangeMaxCure"),
        new("MgCur2", "Cure 2", "MgRangeMinCur2", "MgRangeMaxCur2"),
        new("MgCur3", "Cure 3", "MgRangeMinCur3", "MgRangeMaxCur3"),
        new("MgCur4", "Cure 4", null, null),
        new("MgHeal", "Heal", "MgRangeMinHeal", "MgRangeMaxHeal"),
        new("MgHel3", "Heal 3", "MgRangeMinHel3", "MgRangeMaxHel3"),
        new("MgHel2", "Heal 2", "MgRangeMinHel2", "MgRangeMaxHel2"),
        new("MgPure", "Pure", null, null),
        new("MgLife", "Life", null, null),
        new("MgLif2", "Life 2", null, null),
        new("MgWarp", "Warp", null, null),
        new("MgSoft", "Soft", null, null),
        new("MgExit", "Exit", null, null),
    ];

    /// <summary>
    /// Base choices are 0 and powers of two up to 128; range choices are one less than powers of
    /// two, from 0 to 255.
    /// </summary>
    public static readonly string[] BasePresets =
        ["0", "1", "2", "4", "8", "16", "32", "64", "128"];

    public static readonly string[] RangePresets =
        ["0", "1", "3", "7", "15", "31", "63", "127", "255"];

    public static int FindAssignedSlot(byte[] rom, ProjectData data, int magicId)
    {
        // Example: with an MgStart count of 20, magic 3 is stored as 23; the sum wraps at 256.
        byte typeByte = (byte)(magicId + data.RomValues.GetCount("MgStart"));
        for (int i = 0; i < Slots.Length; i++)
        {
            if (rom[data.RomValues.GetOffset(Slots[i].OffsetName)] == typeByte)
                return i;
        }

        // The first matching slot wins, and -1 means no slot holds this magic.
        return -1;
    }

    public static void Assign(byte[] rom, ProjectData data, int magicId, int slotIndex)
    {
        byte typeByte = (byte)(magicId + data.RomValues.GetCount("MgStart"));
        for (int i = 0; i < Slots.Length; i++)
        {
            int ptr = data.RomValues.GetOffset(Slots[i].OffsetName);
            // Other slots holding this magic are set to 255, leaving it only in the chosen slot; a
            // slotIndex outside Slots just clears them.
            if (i == slotIndex)
                rom[ptr] = typeByte;
            else if (rom[ptr] == typeByte)
                rom[ptr] = 255;
        }
    }
}
