namespace DraleVel.Services;

// A CHR layout the app reads and writes by bytes: every tile's high bitplane is shared
// with a tile of the back set, so only the low planes are the tiles' own.
public static class SharedHighPlaneChr
{
    public const int BytesPerTile = 8;
    private const int PixelsPerTile = 64;

    // Each tile's low bitplane comes from its own tile, but its high bitplane from tile
    // (tile % backTiles): the two planes can't be chosen independently.
    public static byte[] Decode(ReadOnlySpan<byte> chr, int tileCount, int backTiles)
    {
        // One byte per pixel, each 0-3, 64 per tile. backTiles must be above zero, or the modulo
        // throws DivideByZeroException.
        var bitmap = new byte[tileCount * PixelsPerTile];

        for (int tile = 0; tile < tileCount; tile++)
        {
            for (int pixel = 0; pixel < PixelsPerTile; pixel++)
            {
                int low = Bit(chr, tile, pixel);
                // e.g. with 16 back tiles, tile 37 takes its high plane from tile 5.
                int high = Bit(chr, tile % backTiles, pixel);
                bitmap[tile * PixelsPerTile + pixel] = (byte)(low | (high << 1));
            }
        }

        return bitmap;
    }

    // Only the low plane is written. The span is cleared first: the drawing only ORs
    // bits in, so a pixel switched back to background would keep its old bit.
    public static void Encode(ReadOnlySpan<byte> bitmap, Span<byte> chr)
    {
        int tileCount = bitmap.Length / PixelsPerTile;
        // Only tileCount * 8 bytes are cleared and written, so chr must be at least that long. Any
        // bytes past that are left alone.
        chr[..(tileCount * BytesPerTile)].Clear();

        for (int tile = 0; tile < tileCount; tile++)
            for (int pixel = 0; pixel < PixelsPerTile; pixel++)
                if ((bitmap[tile * PixelsPerTile + pixel] & 1) != 0)
                    chr[tile * BytesPerTile + pixel / 8] |= (byte)(0x80 >> (pixel % 8));
    }

    public static byte[] Encode(ReadOnlySpan<byte> bitmap)
    {
        var chr = new byte[bitmap.Length / PixelsPerTile * BytesPerTile];
        Encode(bitmap, chr);
        return chr;
    }

    // Make the mirror an invariant by editing: a back tile's pixel is 0 or 3, and a
    // front tile's pixel keeps its high bit in step with its counterpart in the back
    // tiles. A pixel that disagrees is snapped to 0 or 3.
    public static (int Pixels, int Tiles) Enforce(Span<byte> bitmap, int backTiles)
    {
        int pixels = 0;
        int tiles = 0;

        int tileCount = bitmap.Length / PixelsPerTile;

        for (int tile = 0; tile < tileCount; tile++)
        {
            int changed = 0;

            for (int pixel = 0; pixel < PixelsPerTile; pixel++)
            {
                ref byte value = ref bitmap[tile * PixelsPerTile + pixel];

                // Back tiles come first in the loop. A front tile therefore reads a counterpart
                // that has already been snapped.
                bool high = tile < backTiles
                    ? value != 0
                    : bitmap[tile % backTiles * PixelsPerTile + pixel] != 0;

                // A back tile must be exactly 0 or 3. A front tile only needs its high bit to
                // match: 2 or 3 when high, 0 or 1 when not.
                bool agrees = high
                    ? value >= 2 && (tile >= backTiles || value == 3)
                    : value <= 1 && (tile >= backTiles || value == 0);

                if (!agrees)
                {
                    // A front pixel that disagrees also loses its low bit, because it is snapped
                    // to 0 or 3.
                    value = (byte)(high ? 3 : 0);
                    changed++;
                }
            }

            pixels += changed;
            // Tiles counts tiles with at least one changed pixel, not the number of changes.
            tiles += changed > 0 ? 1 : 0;
        }

        return (pixels, tiles);
    }

    private static int Bit(ReadOnlySpan<byte> chr, int tile, int pixel)
    {
        return (chr[tile * BytesPerTile + pixel / 8] >> (7 - pixel % 8)) & 1;
    }
}
