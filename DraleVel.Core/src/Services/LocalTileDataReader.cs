/*
 * Decodes a tile's flag byte and value byte into a LocalTileDataRecord; LocalTileDataWriter.Write
 * encodes the same fields. Every index field is filled from the value byte, but only the ones
 * whose flag is set carry meaning.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalTileDataReader
{
    public static LocalTileDataRecord Read(byte[] rom, ProjectData data, int tileset, int tileId)
    {
        // Two bytes per tile and 128 tiles give 256 bytes per tileset.
        int td = data.RomValues.GetOffset("TilesetTileData") + (tileset << 8) + (tileId << 1);
        byte byte0 = rom[td];
        int value = rom[td + 1];
        int nnTeleportCount = data.RomValues.GetCount("NnTeleportCount");

        // Fight stores index + 128 mod 129, so value 0 reads as 1 and value 128 reads as 0; shops
        // store index + 1.
        var rec = new LocalTileDataRecord
        {
            TextIndex = value,
            TeleportIndex = value,
            FightIndex = (value + 1) % 129,
            ShopIndex = value - 1,
            TcIndex = value,
        };

        if ((byte0 & 0x01) == 0)
            rec.Move = true;

        int specialIndex = byte0 & 0xc0;
        switch (specialIndex)
        {
            case 0x40:
                rec.Warp = true;
                break;
            case 0x80:
                rec.Teleport = true;
                break;
            // Flag bits 0xc0 mark a teleport past the first NnTeleportCount entries: with a count
            // of 32, a value of 5 means index 37.
            case 0xc0:
                rec.Teleport = true;
                rec.TeleportIndex = value + nnTeleportCount;
                break;
        }

        if (byte0 == 0x0a)
            rec.Fight = true;

        // A shop also needs a nonzero value, so 0x02 with value 0 falls through to special 0
        // below.
        if (((byte0 & 0b_0011_1110) == 0x02) && value != 0x00)
            rec.Shop = true;

        if ((byte0 & 0b_0011_1110) == 0x08)
            rec.Tc = true;

        if (!rec.Shop)
        {
            specialIndex = (byte0 & 0x3f) switch
            {
                0x02 or 0x03 => 0,
                0x06 => 1,
                0x05 => 2,
                0x0e => 3,
                0x10 => 4,
                0x13 => 5,
                0x18 => 6,
                0x1a => 7,
                0x1c => 8,
                0x1e => 9,
                0x0c => 10,
                0x14 => 11,
                0x16 => 12,
                _ => -1,
            };
            if (specialIndex >= 0)
            {
                rec.Special = true;
                rec.SpecialIndex = specialIndex;
            }
        }

        // Any of these types forces Move, so flag byte 0x03 reads as movable even though bit 0 is
        // set.
        if (rec.Fight || rec.Shop || rec.Special || rec.Warp || rec.Teleport)
            rec.Move = true;

        return rec;
    }
}
