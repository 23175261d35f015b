/*
 * Packs an OverworldTileRecord into the same two property bytes and backdrop byte the reader
 * decodes, overwriting all three on each call.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes overworld tile-type property records back into their ROM byte arrays, using the
/// same layout OverworldTilePropertyReader reads.
/// </summary>
public static class OverworldTilePropertyWriter
{
    public static void WriteAll(byte[] rom, List<OverworldTileRecord> records, ProjectData data)
    {
        foreach (var record in records)
            Write(rom, record, data);
    }

    public static void Write(byte[] rom, OverworldTileRecord record, ProjectData data)
    {
        var offset = data.RomValues.GetOffset(nameof(RomOffset.OverworldTileData)) + record.TileId * 2;

        // SpecialAction values other than 1-3 are written as 0.
        var block1 = record.SpecialAction switch
        {
            1 => 0b1000_0000,
            2 => 0b0100_0000,
            3 => 0b1100_0000,
            _ => 0
        };

        if (record.Dock) block1 |= 0b0010_0000;
        if (record.Forest) block1 |= 0b0001_0000;
        // Movement[n] true means passable, so the blocked bit is set only when it is false.
        if (!record.Movement[0]) block1 |= 0b0000_0001;
        if (!record.Movement[1]) block1 |= 0b0000_0010;
        if (!record.Movement[2]) block1 |= 0b0000_0100;
        if (!record.Movement[3]) block1 |= 0b0000_1000;

        int block2;
        if (record.Teleport)
        {
            // Bit 7 plus the destination, so destination 5 becomes 0x85; no fight type is stored
            // for teleport tiles.
            block2 = 0b1000_0000 + record.TeleportDestination;
        }
        else
        {
            // Type 3 is always written as 0x41, so a byte read as 0x43 is saved back as 0x41.
            block2 = record.FightType switch
            {
                1 => 0b0100_0000,
                2 => 0b0100_0010,
                3 => 0b0100_0001,
                _ => 0
            };
        }

        rom[offset] = (byte)block1;
        rom[offset + 1] = (byte)block2;
        // Only the low nibble is kept, and the byte's upper four bits are written as zero.
        rom[data.RomValues.GetOffset(nameof(RomOffset.BattleBackdropAssignmentOffset)) + record.TileId] =
            (byte)(record.BackdropIndex & 0x0F);
    }
}
