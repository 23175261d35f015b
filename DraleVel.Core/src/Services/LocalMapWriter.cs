/*
 * Writes edited map data back into the ROM image. Compress re-encodes a grid with the run-length
 * rules Decompress reads. It moves all map data from this map's start to open or close the size
 * difference, shifts each later pointer by that difference, and then writes the new stream.
 * WritePalettes stores the 48-byte palette block in the layout LoadPalette reads.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalMapWriter
{
    public static void WriteTilesetAssignment(byte[] rom, ProjectData data, int mapIndex, int tileset)
        => rom[data.RomValues.GetOffset("MapTilesetAssignment") + mapIndex] = (byte)tileset;

    public static void WritePalettes(byte[] rom, ProjectData data, int mapIndex, byte[] background32, byte[] control8, byte[] sprite8)
    {
        int palOff = data.RomValues.GetOffset("MapPaletteOffset");
        int offs = palOff + (mapIndex * 48);
        for (int i = 0; i < 8; i++)
            rom[offs + 16 + i] = control8[i];
        for (int i = 0; i < 8; i++)
            rom[offs + 24 + i] = sprite8[i];

        rom[offs + 24] = 0x0f;
        rom[offs + 28] = 0x0f;

        for (int i = 0; i < 16; i++)
            rom[offs + i] = background32[i];
        for (int i = 16; i < 32; i++)
            rom[offs + 16 + i] = background32[i];
    }

    public static void Compress(byte[] rom, ProjectData data, int mapIndex, byte[][] map)
    {
        int chrRomOffset = data.RomValues.GetOffset("MapOffset");
        int ptrAdd = data.RomValues.GetOffset("MapPtrAdd");
        int dataEnd = data.RomValues.GetOffset("MapEnd");
        int mapCount = data.RomValues.GetCount("MapCount");

        byte[] flatMap = LocalMapRle.Flatten(map, LocalMapReader.MapWidth, LocalMapReader.MapHeight);

        // byteDifference is new size minus old size: a 40-byte stream re-encoded at 45 bytes gives
        // +5.
        int byteDifference = LocalMapKabCalculator.GetUncompressedByteCount(flatMap);
        int currentCompressedByteCount = LocalMapKabCalculator.GetCompressedByteCount(rom, chrRomOffset, ptrAdd, mapIndex);
        byteDifference -= currentCompressedByteCount;

        int currentMapPtrRomLoc = chrRomOffset + (mapIndex << 1);
        int allPointersMemoryLocation = chrRomOffset + (mapCount << 1);
        int location = (rom[currentMapPtrRomLoc] + (rom[currentMapPtrRomLoc + 1] << 8)) + ptrAdd;

        // Growing copies from the end down and shrinking copies from the start up, so no byte is
        // overwritten before it moves. Growth drops the last byteDifference bytes before MapEnd,
        // so the free space from LocalMapKabCalculator.Calculate must cover it.
        if (byteDifference > 0)
        {
            for (int i = dataEnd - 1; i >= location; i--)
                rom[i] = rom[i - byteDifference];
        }
        else if (byteDifference < 0)
        {
            for (int i = location; i < dataEnd; i++)
                rom[i] = rom[i - byteDifference];
        }

        if (byteDifference != 0)
        {
            // Only entries after this map are adjusted, which relies on later maps being stored
            // after it; each sum is written back as a 16-bit little-endian value.
            for (int i2 = currentMapPtrRomLoc + 2; i2 < allPointersMemoryLocation; i2 += 2)
            {
                int b1 = rom[i2] + (rom[i2 + 1] << 8);
                int sum = b1 + byteDifference;
                rom[i2] = (byte)(sum & 0xff);
                rom[i2 + 1] = (byte)(sum >> 8);
            }
        }

        int writePtr = location;
        LocalMapRle.ForEachRun(flatMap, (thisRun, count) =>
        {
            if (count == 1)
            {
                rom[writePtr] = thisRun;
                writePtr++;
            }
            else if (count == 255)
            {
                rom[writePtr] = thisRun;
                rom[writePtr + 1] = (byte)(thisRun | 0b_1000_0000);
                rom[writePtr + 2] = 0xfe;
                writePtr += 3;
            }
            else
            {
                rom[writePtr] = (byte)(thisRun | 0b_1000_0000);
                // A run of 256 stores length 0, which Decompress reads back as 256.
                rom[writePtr + 1] = count == 256 ? (byte)0 : (byte)count;
                writePtr += 2;
            }
        });

        // This terminator is the extra byte the size counts include.
        rom[writePtr] = 0xff;
    }
}
