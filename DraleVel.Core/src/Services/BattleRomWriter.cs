/*
 * Encodes BattleRecord objects back into the ROM's battle table, using the layout BattleRomReader
 * decodes. WriteAll places one record per list entry at BattleOffset plus index times BattleBytes.
 * Write fills bytes 0 to 15 of each record and leaves any later bytes as they were.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class BattleRomWriter
{
    public static void WriteAll(byte[] rom, IReadOnlyList<BattleRecord> battles, ProjectData data)
    {
        int offset = RomValueListExtensions.GetOffset(data.RomValues, "BattleOffset");
        int recordBytes = RomValueListExtensions.GetCount(data.RomValues, "BattleBytes");
        for (int i = 0; i < battles.Count; i++)
        {
            Write(rom, offset + i * recordBytes, battles[i]);
        }
    }

    private static void Write(byte[] rom, int offset, BattleRecord b)
    {
        rom[offset] = (byte)((b.BattleType << 4) | (b.PatternTableIndex & 0b00001111));

        int picAssign = 0;
        // Packs the four 2-bit picture assignments with slot 0 in the top two bits. Each pass
        // shifts the earlier slots up before adding the next one.
        for (int i = 0; i < 4; i++)
        {
            picAssign <<= 2;
            picAssign += (b.PicAssignment[i] & 0b0011);
        }

        int reversedPicAssign = 0;
        int mask = 1;
        int rev = 0b10000000;
        // Reverses the 8 bits so slot 0 ends up in the low bits of the ROM byte, which undoes the
        // reader's reversal. For example, if only slot 0 is set to 2, the packed value is 0x80 and
        // the stored byte is 0x01.
        while (mask <= 0b10000000)
        {
            if ((picAssign & rev) != 0)
            {
                reversedPicAssign |= mask;
            }

            mask <<= 1;
            rev >>= 1;
        }

        rom[offset + 1] = (byte)reversedPicAssign;

        rom[offset + 2] = b.EnemyIndex[0];
        rom[offset + 3] = b.EnemyIndex[1];
        rom[offset + 4] = b.EnemyIndex[2];
        rom[offset + 5] = b.EnemyIndex[3];

        rom[offset + 6] = (byte)((b.Form1QtyMin[0] << 4) | (b.Form1QtyMax[0] & 0b00001111));
        rom[offset + 7] = (byte)((b.Form1QtyMin[1] << 4) | (b.Form1QtyMax[1] & 0b00001111));
        rom[offset + 8] = (byte)((b.Form1QtyMin[2] << 4) | (b.Form1QtyMax[2] & 0b00001111));
        rom[offset + 9] = (byte)((b.Form1QtyMin[3] << 4) | (b.Form1QtyMax[3] & 0b00001111));

        rom[offset + 10] = b.Palette1;
        rom[offset + 11] = b.Palette2;
        rom[offset + 12] = b.SurpriseRate;

        // Bits 3 to 1 of byte 13 are always written as zero.
        int at13 = 0;
        if (b.PaletteAssignment[0])
        {
            at13 |= 0b10000000;
        }

        if (b.PaletteAssignment[1])
        {
            at13 |= 0b01000000;
        }

        if (b.PaletteAssignment[2])
        {
            at13 |= 0b00100000;
        }

        if (b.PaletteAssignment[3])
        {
            at13 |= 0b00010000;
        }

        if (b.NoRun)
        {
            at13 |= 0b00000001;
        }

        rom[offset + 13] = (byte)at13;

        rom[offset + 14] = (byte)((b.Form2QtyMin[0] << 4) | (b.Form2QtyMax[0] & 0b00001111));
        rom[offset + 15] = (byte)((b.Form2QtyMin[1] << 4) | (b.Form2QtyMax[1] & 0b00001111));
    }
}
