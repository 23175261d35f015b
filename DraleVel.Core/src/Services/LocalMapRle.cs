/*
 * Holds the run-length helpers shared by map encoding and size counting, which must agree. Flatten
 * lays the grid out row by row, ForEachRun splits it into runs, and ByteCountForRun gives each
 * run's encoded size.
 */
namespace DraleVel.Services;

internal static class LocalMapRle
{
    public static byte[] Flatten(byte[][] map, int width, int height)
    {
        var flat = new byte[width * height];
        for (int y = 0; y < height; y++)
            Array.Copy(map[y], 0, flat, y * width, width);
        return flat;
    }

    public static void ForEachRun(byte[] flat, Action<byte, int> onRun)
    {
        int i = 0;
        while (i < flat.Length)
        {
            byte val = flat[i];
            int len = 0;
            // Tile 127 is always emitted cell by cell because a run of it would encode as 0xff,
            // the terminator; other runs stop at 256, the most one length byte (0 meaning 256)
            // holds.
            if (val != 127)
            {
                for (; i < flat.Length && flat[i] == val && len < 256; i++, len++)
                {
                }
            }
            else
            {
                i++;
                len = 1;
            }

            onRun(val, len);
        }
    }

    /// <summary>
    /// 255 costs 3 because Compress splits it into a single cell plus a run of 254.
    /// </summary>
    public static int ByteCountForRun(int runLength) => runLength switch
    {
        1 => 1,
        255 => 3,
        _ => 2,
    };
}
