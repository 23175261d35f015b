/*
 * Computes how many bytes remain free in the compressed map region, so an edited map can be
 * checked against the space it has. Calculate subtracts each map's encoded size from the region
 * length. It measures the stored stream for other maps and re-encodes the map being edited, using
 * the same count that LocalMapWriter.Compress relies on.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalMapKabCalculator
{
    public static int Calculate(byte[] rom, ProjectData data, int currentMapIndex, byte[][] currentMap)
    {
        int mapStart = data.RomValues.GetOffset("MapStart");
        int mapEnd = data.RomValues.GetOffset("MapEnd");
        int mapCount = data.RomValues.GetCount("MapCount");
        int mapOffsetTable = data.RomValues.GetOffset("MapOffset");
        int ptrAdd = data.RomValues.GetOffset("MapPtrAdd");

        // Example: a 9000-byte region holding maps of 4000 and 4800 bytes leaves 200; a negative
        // result means the maps together exceed the region.
        int kab = mapEnd - mapStart;

        for (int mapIndex = 0; mapIndex < mapCount; mapIndex++)
        {
            kab -= mapIndex == currentMapIndex
                ? GetUncompressedByteCount(currentMap)
                : GetCompressedByteCount(rom, mapOffsetTable, ptrAdd, mapIndex);
        }

        return kab;
    }

    internal static int GetCompressedByteCount(byte[] rom, int mapOffsetTable, int ptrAdd, int mapIndex)
    {
        int tableEntry = mapOffsetTable + (mapIndex << 1);
        int mapPtr = (rom[tableEntry] + (rom[tableEntry + 1] << 8)) + ptrAdd;

        int count = 0;
        while (rom[mapPtr] != 0xff)
        {
            mapPtr++;
            count++;
        }

        // The extra 1 counts the 0xff terminator, so the bytes 0x85 0x10 0x03 0xff give 3 + 1 = 4.
        return count + 1;
    }

    internal static int GetUncompressedByteCount(byte[][] map)
        => GetUncompressedByteCount(LocalMapRle.Flatten(map, LocalMapReader.MapWidth, LocalMapReader.MapHeight));

    internal static int GetUncompressedByteCount(byte[] flatMap)
    {
        int count = 0;
        LocalMapRle.ForEachRun(flatMap, (_, runLength) =>
        {
            count += LocalMapRle.ByteCountForRun(runLength);
        });
        // Plus one for the 0xff terminator; a map filled with tile 5 gives 16 runs of 256, so 16 ×
        // 2 + 1 = 33.
        return count + 1;
    }
}
