/*
 * Decodes each overworld tile type from two packed bytes in the OverworldTileData table, plus the
 * low nibble of its battle backdrop byte. ReadAll reads tile IDs 0-127 in order, so list index
 * equals TileId.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the single shared overworld tile-type property table (128 entries).
/// OverworldTilePropertyWriter writes the same ROM offsets back in the same layout.
/// </summary>
public static class OverworldTilePropertyReader
{
    public const int TileTypeCount = 128;

    public static List<OverworldTileRecord> ReadAll(byte[] rom, ProjectData data)
    {
        var result = new List<OverworldTileRecord>(TileTypeCount);
        for (var tileId = 0; tileId < TileTypeCount; tileId++)
            result.Add(Read(rom, tileId, data));
        return result;
    }

    public static OverworldTileRecord Read(byte[] rom, int tileId, ProjectData data)
    {
        // Two bytes per tile: the first holds special action, dock, forest and blocked-direction
        // bits; the second holds either a teleport or a fight type.
        var offset = data.RomValues.GetOffset(nameof(RomOffset.OverworldTileData)) + tileId * 2;
        var block1 = rom[offset];
        var block2 = rom[offset + 1];

        // Top two bits: 0x80 maps to 1, 0x40 to 2, 0xC0 to 3.
        var specialActionBits = block1 & 0b1100_0000;
        // When bit 7 is set, the fight bits are ignored and the destination is block2 minus 128,
        // so 0x85 gives 5.
        var teleportBitSet = (block2 & 0b1000_0000) != 0;
        // Fight type uses bits 6, 1 and 0: 0x40 gives 1, 0x42 gives 2, 0x41 or 0x43 give 3, and
        // bit 6 clear gives 0.
        var fightTypeBits = block2 & 0b0100_0011;

        var record = new OverworldTileRecord
        {
            TileId = tileId,
            SpecialAction = specialActionBits switch
            {
                0b1000_0000 => 1,
                0b0100_0000 => 2,
                0b1100_0000 => 3,
                _ => 0
            },
            Dock = (block1 & 0b0010_0000) != 0,
            Forest = (block1 & 0b0001_0000) != 0,

            // Bit SET = BLOCKED here - Movement[n] means "passable", so each flag stored
            // here is !(bitSet).
            Movement =
            [
                (block1 & 0b0000_0001) == 0,
                (block1 & 0b0000_0010) == 0,
                (block1 & 0b0000_0100) == 0,
                (block1 & 0b0000_1000) == 0
            ],

            Teleport = teleportBitSet,
            TeleportDestination = teleportBitSet ? block2 - TileTypeCount : 0,

            FightType = teleportBitSet
                ? 0
                : fightTypeBits switch
                {
                    0b0100_0000 => 1,
                    0b0100_0010 => 2,
                    0b0100_0001 or 0b0100_0011 => 3,
                    _ => 0
                },

            BackdropIndex = rom[data.RomValues.GetOffset(nameof(RomOffset.BattleBackdropAssignmentOffset)) + tileId] & 0x0F
        };

        return record;
    }
}
