/*
 * Unpacks the 16 three-byte sprite slots of a map's 48-byte record; LocalMapSpriteWriter packs the
 * same layout.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalMapSpriteReader
{
    public const int BytesPerSlot = 3;
    public const int BytesPerMap = 48;

    public static LocalMapSpriteRecord Read(byte[] rom, ProjectData data, int mapIndex)
    {
        var rec = new LocalMapSpriteRecord();
        int mapSpriteOffset = data.RomValues.GetOffset("MapSpriteOffset");
        int offs = mapSpriteOffset + (mapIndex * BytesPerMap);

        for (int i = 0; i < 16; i++)
        {
            rec.Value[i] = rom[offs];
            byte byte1 = rom[offs + 1];
            // Byte 1 packs X in bits 0–5 and flags in bits 7 and 6; for example, 0xC5 gives X 5
            // with both InRoom and StandStill set.
            rec.X[i] = byte1 & 0x3f;
            rec.InRoom[i] = (byte1 & 0x80) != 0;
            rec.StandStill[i] = (byte1 & 0x40) != 0;
            rec.Y[i] = rom[offs + 2];
            offs += BytesPerSlot;
        }

        return rec;
    }
}
