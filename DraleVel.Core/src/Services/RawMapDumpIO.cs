namespace DraleVel.Services;

// Raw map dumps: the caller owns surfacing the returned error text and redrawing.
public static class RawMapDumpIO
{
    /// <summary>
    /// One byte per cell. Example: 64 x 60 gives 3840 bytes.
    /// </summary>
    public static int ByteCount(int width, int height) => width * height;

    // row-lengths come from [height][width]; read the top-left width x height,
    // which matches the flat width*height order; write back row by row either way
    public static bool Export(string path, byte[][] map, int width, int height, Action<string> onError)
    {
        try
        {
            // The map needs at least height rows of at least width bytes each. A shorter one
            // throws and is reported as the generic error.
            var bytes = new byte[ByteCount(width, height)];
            for (int y = 0; y < height; y++) Array.Copy(map[y], 0, bytes, y * width, width);
            File.WriteAllBytes(path, bytes);
            return true;
        }
        catch (Exception)
        {
            onError("Error saving map.");
            return false;
        }
    }

    public static bool Import(string path, byte[][] map, int width, int height, Action<string> onError)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            int expected = ByteCount(width, height);
            // The size must match exactly, and a mismatch changes nothing in the map.
            if (bytes.Length != expected)
            {
                onError($"That file isn't a valid map (expected {expected} bytes, got {bytes.Length}).");
                return false;
            }

            // Map rows are overwritten in place, and the caller's arrays are not replaced.
            for (int y = 0; y < height; y++) Array.Copy(bytes, y * width, map[y], 0, width);
            return true;
        }
        catch (Exception)
        {
            onError("Error loading map.");
            return false;
        }
    }
}
