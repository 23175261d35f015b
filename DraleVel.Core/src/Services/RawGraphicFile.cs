/*
 * Converts between a tile bitmap of 64 bytes per tile and a packed CHR file of 16 bytes per tile
 * through ChrTileDecoder, and pads palette colour lists out to whole 16-byte blocks.
 */
using DraleVel.Models;

namespace DraleVel.Services;

public static class RawGraphicFile
{
    public const int ChrBytesPerTile = 64 / 4;
    public const int PaletteFileBytes = 16;
    public const byte LastNesColor = 63;

    public static byte[] EncodeChr(ReadOnlySpan<byte> bitmap)
    {
        // Trailing bytes that don't make up a full tile are ignored; for example, 130 bytes give 2
        // tiles and a 32-byte file.
        int tileCount = bitmap.Length / 64;
        var file = new byte[tileCount * ChrBytesPerTile];

        var tile = new byte[64];
        for (int i = 0; i < tileCount; i++)
        {
            bitmap.Slice(i * 64, tile.Length).CopyTo(tile);
            ChrTileDecoder.EncodeTile(file, i * ChrBytesPerTile, tile);
        }

        return file;
    }

    public static byte[] DecodeChr(byte[] file, int tileCount)
    {
        var bitmap = new byte[tileCount * 64];
        for (int i = 0; i < tileCount; i++)
            ChrTileDecoder.DecodeTile(file, i * ChrBytesPerTile).CopyTo(bitmap, i * 64);

        return bitmap;
    }

    private const byte PaletteFill = 0x0F;

    public static byte[] EncodePalette(IEnumerable<byte> colors)
    {
        var values = colors.ToList();
        // Rounds up to a multiple of 16 with a minimum of 16, padding with 0x0F and never
        // truncating: 0 colours give 16 bytes and 20 give 32.
        int fileBytes = Math.Max(PaletteFileBytes, (values.Count + PaletteFileBytes - 1) / PaletteFileBytes * PaletteFileBytes);
        while (values.Count < fileBytes) values.Add(PaletteFill);
        return values.ToArray();
    }
}
