/*
 * Encodes a LocalTileDataRecord into a tile's flag and value bytes, the inverse of
 * LocalTileDataReader.Read. Flags are combined in order, and each later type overwrites the value,
 * so Teleport decides the value when several are set.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalTileDataWriter
{
    public static void Write(byte[] rom, ProjectData data, int tileset, int tileId, LocalTileDataRecord record)
    {
        int td = data.RomValues.GetOffset("TilesetTileData") + (tileset << 8) + (tileId << 1);
        int nn = data.RomValues.GetCount("NnTeleportCount");

        int byte0 = 0x00;
        int value = record.TextIndex;

        // Bit 0 set marks the tile as blocking movement.
        if (!record.Move)
            byte0 = 0x01;
        if (record.Fight)
        {
            byte0 |= 0x0a;
            // This is the inverse of the reader's (value + 1) % 129: index 0 is stored as 128, and
            // index 1 as 0.
            value = (record.FightIndex + 128) % 129;
        }

        if (record.Shop)
        {
            byte0 |= 0x02;
            value = record.ShopIndex + 1;
        }

        if (record.Tc)
        {
            byte0 |= 0x08;
            value = record.TcIndex;
        }

        if (record.Special)
        {
            // Special replaces the whole flag byte, dropping the move bit and the flags above; an
            // unknown index keeps them.
            byte0 = record.SpecialIndex switch
            {
                0 => 0x03,
                1 => 0x06,
                2 => 0x05,
                3 => 0x0e,
                4 => 0x10,
                5 => 0x13,
                6 => 0x18,
                7 => 0x1a,
                8 => 0x1c,
                9 => 0x1e,
                10 => 0x0c,
                11 => 0x14,
                12 => 0x16,
                _ => byte0,
            };
            // Value 0 keeps the reader from taking code 0x03 as a shop.
            if (record.SpecialIndex == 0)
                value = 0x00;
        }

        if (record.Warp)
            byte0 |= 0x40;
        if (record.Teleport)
        {
            byte0 |= 0x80;
            value = record.TeleportIndex;
            // Indexes at or past NnTeleportCount use flag 0xc0 and are stored relative to it: 37
            // with a count of 32 gives value 5.
            if (value >= nn)
            {
                byte0 |= 0x40;
                value -= nn;
            }
        }

        rom[td] = (byte)byte0;
        rom[td + 1] = (byte)value;
    }
}
