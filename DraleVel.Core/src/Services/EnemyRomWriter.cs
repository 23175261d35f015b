/*
 * Writes edited enemy records back into a ROM image in place. WriteAll reads the enemy table's
 * start offset and its record size from the project's ROM values. Write then lays each record's
 * fields out over 20 bytes at that record's slot.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class EnemyRomWriter
{
    public static void WriteAll(byte[] rom, IReadOnlyList<EnemyRecord> enemies, ProjectData data)
    {
        var offset = data.RomValues.GetOffset("EnemyOffset");
        var size = data.RomValues.GetCount("EnemyBytes");
        foreach (var enemy in enemies)
        {
            // Records are placed by EnemyId, not by their position in the list, so the list can be
            // partial or unordered. For example, with a record size of 20, enemy 3 starts 60 bytes
            // past the table start.
            Write(rom, offset + enemy.EnemyId * size, enemy);
        }
    }

    private static void Write(byte[] rom, int offset, EnemyRecord enemy)
    {
        // The first three fields are 16-bit little-endian words at offsets 0, 2 and 4. Every later
        // field is one byte, and each byte cast keeps only the low 8 bits.
        RomBinary.SetLittleEndianWord(rom, offset, enemy.Exp);
        RomBinary.SetLittleEndianWord(rom, offset + 2, enemy.Gold);
        RomBinary.SetLittleEndianWord(rom, offset + 4, enemy.Hp);
        rom[offset + 6] = (byte)enemy.Morale;
        // A negative AiIndex is stored as 0xFF. Any other value is written as its low byte.
        rom[offset + 7] = enemy.AiIndex < 0 ? (byte)0xFF : (byte)enemy.AiIndex;
        rom[offset + 8] = (byte)enemy.Agility;
        rom[offset + 9] = (byte)enemy.Defense;
        rom[offset + 10] = (byte)enemy.Hits;
        rom[offset + 11] = (byte)enemy.HitPercent;
        rom[offset + 12] = (byte)enemy.Strength;
        rom[offset + 13] = (byte)enemy.Critical;
        rom[offset + 14] = enemy.Byte15;
        // Each flag set is packed into a single byte by RomBinary.SetByteFlags.
        rom[offset + 15] = RomBinary.SetByteFlags(enemy.EffectivenessFlags);
        rom[offset + 16] = RomBinary.SetByteFlags(enemy.CategoryFlags);
        rom[offset + 17] = (byte)enemy.MagicDefense;
        rom[offset + 18] = RomBinary.SetByteFlags(enemy.WeaknessFlags);
        rom[offset + 19] = RomBinary.SetByteFlags(enemy.ResistFlags);
    }
}
