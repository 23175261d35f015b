/*
 * Packs a LocalMapSpriteRecord back into the map's 48-byte sprite block, the inverse of
 * LocalMapSpriteReader.Read.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalMapSpriteWriter
{
    public static void Write(byte[] rom, ProjectData data, int mapIndex, LocalMapSpriteRecord record)
    {
        int mapSpriteOffset = data.RomValues.GetOffset("MapSpriteOffset");
        int offs = mapSpriteOffset + (mapIndex * LocalMapSpriteReader.BytesPerMap);

        for (int i = 0; i < 16; i++)
        {
            rom[offs] = (byte)record.Value[i];
            // X is masked to 6 bits, so an X of 70 is stored as 6; Value and Y are truncated to a
            // byte.
            int word1 = record.X[i] & 0x3f;
            if (record.InRoom[i])
                word1 |= 0b1000_0000;
            if (record.StandStill[i])
                word1 |= 0b0100_0000;
            rom[offs + 1] = (byte)word1;
            rom[offs + 2] = (byte)record.Y[i];
            offs += LocalMapSpriteReader.BytesPerSlot;
        }
    }
}
