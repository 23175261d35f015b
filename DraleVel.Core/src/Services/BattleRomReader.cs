/*
 * Decodes the battle table from the ROM into BattleRecord objects. ReadAll takes the table start,
 * record stride and record count from the ROM-value catalog and passes each record's start to
 * Read, which unpacks the record's first 16 bytes field by field.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class BattleRomReader
{
    public static List<BattleRecord> ReadAll(byte[] rom, ProjectData data)
    {
        int offset = RomValueListExtensions.GetOffset(data.RomValues, "BattleOffset");
        int recordBytes = RomValueListExtensions.GetCount(data.RomValues, "BattleBytes");
        int count = RomValueListExtensions.GetCount(data.RomValues, "BattleCount");
        var battles = new List<BattleRecord>(count);
        for (int i = 0; i < count; i++)
        {
            battles.Add(Read(rom, offset + i * recordBytes));
        }

        return battles;
    }

    private static BattleRecord Read(byte[] rom, int offset)
    {
        var b = new BattleRecord();

        byte at0 = rom[offset];
        b.BattleType = at0 >> 4;
        b.PatternTableIndex = at0 & 0b00001111;

        int picAssign = 0;
        int mask = 1;
        int rev = 0b10000000;
        // Reverses the bit order of byte 1, so ROM bit 7 lands in bit 0 of picAssign and ROM bit 0
        // lands in bit 7.
        while (mask <= 0b10000000)
        {
            if ((rom[offset + 1] & rev) != 0)
            {
                picAssign |= mask;
            }

            mask <<= 1;
            rev >>= 1;
        }

        // Splits the reversed byte into four 2-bit values, with slot 3 taken from the lowest bits.
        // For example, ROM byte 0x01 reverses to 0x80, which gives slot 0 the value 2 and slots 1
        // to 3 the value 0.
        for (int i = 3; i >= 0; i--)
        {
            b.PicAssignment[i] = picAssign & 0b0011;
            picAssign >>= 2;
        }

        b.EnemyIndex[0] = rom[offset + 2];
        b.EnemyIndex[1] = rom[offset + 3];
        b.EnemyIndex[2] = rom[offset + 4];
        b.EnemyIndex[3] = rom[offset + 5];

        // Bytes 6 to 9 each hold one slot's quantity range, with the minimum in the high nibble
        // and the maximum in the low nibble.
        byte at6 = rom[offset + 6];
        b.Form1QtyMin[0] = at6 >> 4;
        b.Form1QtyMax[0] = at6 & 0b00001111;

        byte at7 = rom[offset + 7];
        b.Form1QtyMin[1] = at7 >> 4;
        b.Form1QtyMax[1] = at7 & 0b00001111;

        byte at8 = rom[offset + 8];
        b.Form1QtyMin[2] = at8 >> 4;
        b.Form1QtyMax[2] = at8 & 0b00001111;

        byte at9 = rom[offset + 9];
        b.Form1QtyMin[3] = at9 >> 4;
        b.Form1QtyMax[3] = at9 & 0b00001111;

        b.Palette1 = rom[offset + 10];
        b.Palette2 = rom[offset + 11];

        b.SurpriseRate = rom[offset + 12];

        byte at13 = rom[offset + 13];
        // Bits 7 to 4 map to slots 0 to 3, and bit 0 maps to NoRun. Bits 3 to 1 are not read.
        b.PaletteAssignment[0] = (at13 & 0b10000000) != 0;
        b.PaletteAssignment[1] = (at13 & 0b01000000) != 0;
        b.PaletteAssignment[2] = (at13 & 0b00100000) != 0;
        b.PaletteAssignment[3] = (at13 & 0b00010000) != 0;
        b.NoRun = (at13 & 0b00000001) != 0;

        // Bytes 14 and 15 use the same nibble layout as bytes 6 to 9, but cover only slots 0 and
        // 1.
        byte at14 = rom[offset + 14];
        b.Form2QtyMin[0] = at14 >> 4;
        b.Form2QtyMax[0] = at14 & 0b00001111;

        byte at15 = rom[offset + 15];
        b.Form2QtyMin[1] = at15 >> 4;
        b.Form2QtyMax[1] = at15 & 0b00001111;

        return b;
    }
}
