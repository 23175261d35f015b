using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class OverworldKabCalculator
{
    /// Free bytes left in the overworld map space after compression: one byte for a single tile,
    /// three for a 255-tile run, two for any other run, plus one per row end. Rows equal to an
    /// earlier row cost nothing.
    public static int Calculate(byte[][] map, ProjectData data)
    {
        int totalBytes = 0;
        for (int row = 0; row < map.Length; row++)
        {
            bool duplicate = false;
            // Each row is compared with every earlier row, not just the one before it.
            for (int prior = 0; prior < row && !duplicate; prior++)
            {
                duplicate = true;
                for (int index = 0; index < map[row].Length && duplicate; index++)
                {
                    duplicate = map[row][index] == map[prior][index];
                }
            }
            if (duplicate)
            {
                continue;
            }

            int col = 0;
            while (col < map[row].Length)
            {
                byte tile = map[row][col];
                int runLength = 0;
                // Tile 0x7F never forms a run; each occurrence costs one byte on its own.
                if (tile != 0x7F)
                {
                    while (col < map[row].Length && map[row][col] == tile)
                    {
                        runLength++;
                        col++;
                    }
                }
                else
                {
                    runLength = 1;
                    col++;
                }

                // A run of 1 costs 1 byte, a run of 255 costs 3, and a run of 5 or of 256 costs 2.
                totalBytes += runLength switch
                {
                    1 => 1,
                    0xFF => 3,
                    _ => 2,
                };
            }

            // The end-of-row byte.
            totalBytes++;
        }

        int mapSpace = data.RomValues.GetOffset("OverworldMapEnd")
            - data.RomValues.GetOffset("OverworldMapStart");
        // A negative result means the compressed map does not fit in its space.
        return mapSpace - totalBytes;
    }
}
