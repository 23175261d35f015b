/*
 * Run-length encodes each overworld map row into the ROM space from OverworldMapStart up to
 * OverworldMapEnd and stores one two-byte little-endian pointer per row in the table at
 * OverworldMapOffset. It then copies the palette index bytes one for one. Rows are handled in
 * order and share a single advancing write offset, and each encoded row ends with a 255 byte.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Compresses and writes overworld map/palette data back into a ROM byte array - the inverse
/// of OverworldMapReader/OverworldMapDecompressor. Callers are expected to have verified that
/// the result fits (OverworldKabCalculator) - the throw inside is defense in depth only.
/// </summary>
public static class OverworldMapWriter
{
    public static void Compress(byte[] rom, byte[][] map, byte[] paletteIndices, ProjectData data)
    {
        var mapPointer = data.RomValues.GetOffset(nameof(RomOffset.OverworldMapOffset));
        var mapPointerAdd = data.RomValues.GetOffset(nameof(RomOffset.OverworldMapPtrAdd));
        var mapEnd = data.RomValues.GetOffset(nameof(RomOffset.OverworldMapEnd));
        var writeOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldMapStart));

        for (var i = 0; i < map.Length; i++)
        {
            // A match is always an earlier row, whose pointer bytes were written on a previous
            // pass, so copying those two bytes is enough and nothing is appended.
            var recycled = FindRecycleRow(map, i);
            if (recycled.HasValue)
            {
                // Exact duplicate of an earlier row - reuse its saved offset instead of
                // recompressing it.
                rom[mapPointer + i * 2] = rom[mapPointer + recycled.Value * 2];
                rom[mapPointer + i * 2 + 1] = rom[mapPointer + recycled.Value * 2 + 1];
                continue;
            }

            // Pointers are stored relative to OverworldMapPtrAdd, low byte first; for example,
            // writeOffset 0x4010 with an add of 0x4000 stores 0x10 then 0x00.
            var pointer = writeOffset - mapPointerAdd;
            rom[mapPointer + i * 2] = (byte)(pointer & 0xFF);
            rom[mapPointer + i * 2 + 1] = (byte)((pointer >> 8) & 0xFF);

            var c = 0;
            while (c < map[i].Length)
            {
                var b = map[i][c];
                int count;
                // A 127 tile is never folded into a run, because its run marker would be 127 + 128
                // = 255, the row terminator; each 127 is written as its own byte.
                if (b == 127)
                {
                    count = 1;
                    c++;
                }
                else
                {
                    count = 0;
                    while (c < map[i].Length && map[i][c] == b)
                    {
                        count++;
                        c++;
                    }
                }

                // A lone tile is its own byte; a run is the tile plus 128, followed by a length
                // byte.
                if (count == 1)
                {
                    CheckSpace(writeOffset, 1, mapEnd);
                    rom[writeOffset] = b;
                    writeOffset++;
                }
                else if (count == 255)
                {
                    CheckSpace(writeOffset, 3, mapEnd);
                    rom[writeOffset] = (byte)(b + 128);
                    rom[writeOffset + 1] = 254;
                    rom[writeOffset + 2] = b;
                    writeOffset += 3;
                }
                else
                {
                    CheckSpace(writeOffset, 2, mapEnd);
                    // A run of 256 is stored with length 0.
                    var runLength = count == 256 ? 0 : count;
                    rom[writeOffset] = (byte)(b + 128);
                    rom[writeOffset + 1] = (byte)runLength;
                    writeOffset += 2;
                }
            }

            CheckSpace(writeOffset, 1, mapEnd);
            rom[writeOffset] = 255;
            writeOffset++;
        }

        // Plain 1:1 palette index bytes starting at OverworldPaletteOffset.
        var paletteOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPaletteOffset));
        for (var i = 0; i < paletteIndices.Length; i++)
        {
            rom[paletteOffset + i] = paletteIndices[i];
        }
    }

    /// <summary>
    /// Returns the first earlier row whose bytes match column by column, or null; row 0 always gets
    /// null.
    /// </summary>
    private static int? FindRecycleRow(byte[][] map, int row)
    {
        for (var maybe = 0; maybe < row; maybe++)
        {
            var same = true;
            for (var col = 0; col < map[row].Length && same; col++)
                same = map[maybe][col] == map[row][col];
            if (same) return maybe;
        }

        return null;
    }

    /// <summary>
    /// mapEnd is exclusive: the bytes must finish at or before it.
    /// </summary>
    private static void CheckSpace(int writeOffset, int bytesNeeded, int mapEnd)
    {
        if (writeOffset + bytesNeeded > mapEnd)
            throw new InvalidOperationException(
                "Compressed map data does not fit in the reserved ROM space - this should have been caught by an OverworldKabCalculator check before calling Compress.");
    }
}
