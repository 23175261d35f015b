/*
 * Reads a map sprite graphic, 256 bytes of 16 CHR tiles, for editing or preview. ReadPixelBitmap
 * decodes the tiles into 16 consecutive 64-byte blocks of palette indices, reordered through
 * PicFormation. LocalSpriteGraphicWriter uses the same table to write them back.
 * BuildMarkerThumbnail renders only the first four tiles as a 16×16 RGBA image.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalSpriteGraphicReader
{
    public const int TileCount = 16;
    public const int BytesPerGraphic = 256;
    public const int PixelBitmapSize = 1024;
    private const int ChrBlockPixelEditorViewModelBlockSize = 64;

    /// <summary>
    /// Maps each display position to the ROM tile it shows: positions 0–7 take tiles 0, 1, 4, 5, 8,
    /// 9, 12 and 13, and positions 8–15 take the rest, the half IsBottomHalfDisplayPosition
    /// reports.
    /// </summary>
    public static readonly byte[] PicFormation =
    [
        0x00, 0x01, 0x04, 0x05, 0x08, 0x09, 0x0C, 0x0D,
        0x02, 0x03, 0x06, 0x07, 0x0A, 0x0B, 0x0E, 0x0F,
    ];

    public static bool IsBottomHalfDisplayPosition(int displayPosition)
        => displayPosition >= 8;

    public static byte[] ReadPixelBitmap(byte[] rom, ProjectData data, int graphicIndex)
    {
        int offset = data.RomValues.GetOffset("MapSpritePatternTableOffset") + (graphicIndex << 8);
        var pixels = new byte[PixelBitmapSize];

        for (int id = 0; id < TileCount; id++)
        {
            byte romBlock = PicFormation[id];
            // TileCount (16) doubles as the bytes per CHR tile here, so display position 2 reads
            // ROM tile 4 at offset + 64.
            var block = ChrTileDecoder.DecodeTile(rom, offset + romBlock * TileCount);
            Array.Copy(block, 0, pixels, id * ChrBlockPixelEditorViewModelBlockSize, ChrBlockPixelEditorViewModelBlockSize);
        }

        return pixels;
    }

    public static byte[] BuildMarkerThumbnail(byte[] rom, ProjectData data, int graphicIndex, byte[] spritePalette8)
    {
        int offset = data.RomValues.GetOffset("MapSpritePatternTableOffset") + (graphicIndex << 8);
        var bmp = new byte[PixelBitmapSize];
        // The top two tiles use sprite palette entries 0–3, and the bottom two use entries 4–7.
        DrawSubTile(bmp, 0, 0, rom, offset, spritePalette8, half: 0);
        DrawSubTile(bmp, 8, 0, rom, offset + 16, spritePalette8, half: 0);
        DrawSubTile(bmp, 0, 8, rom, offset + 32, spritePalette8, half: 1);
        DrawSubTile(bmp, 8, 8, rom, offset + 48, spritePalette8, half: 1);
        return bmp;
    }

    private static void DrawSubTile(byte[] pixels, int subX, int subY, byte[] rom, int tileOffset, byte[] spritePalette8, int half)
    {
        byte[] tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
        var palOff = half * 4;

        for (int py = 0; py < 8; py++)
        {
            for (int px = 0; px < 8; px++)
            {
                byte ci = tile[py * 8 + px];
                int x = subX + px;
                int y = subY + py;
                // Rows are 16 pixels wide, so the byte index is (y × 16 + x) × 4.
                int pi = ((y * TileCount) + x) * 4;
                // Value 0 is transparent: only alpha is cleared, and the colour bytes stay as they
                // were.
                if (ci == 0)
                {
                    pixels[pi + 3] = 0x00;
                    continue;
                }

                byte p = spritePalette8[palOff + ci];
                uint c = NesPalette.Colors[p];
                pixels[pi] = (byte)(c & 0xff);
                pixels[pi + 1] = (byte)((c >> 8) & 0xff);
                pixels[pi + 2] = (byte)((c >> 16) & 0xff);
                pixels[pi + 3] = 0xff;
            }
        }
    }
}
