using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class OverworldBackdropReader
{
    public const int PreviewWidth = 128;
    public const int PreviewHeight = 32;

    /// <summary>
    /// Draws one backdrop in its own four-colour palette as a 128x32 RGBA preview: two halves of
    /// 4x4 tiles, each tile drawn a second time at its column's mirror offset.
    /// </summary>
    public static byte[] DecodePreview(byte[] rom, ProjectData data, int backdropIndex)
    {
        int tableOffset = data.RomValues.GetOffset("BattlePatternTableOffset");
        int paletteOffset = data.RomValues.GetOffset("BattleBackdropPaletteOffset");

        // Backdrops are 2048 bytes apart, and reading starts 16 bytes (one tile) in. Backdrop 2
        // starts at table + 16 + 4096. Each palette is 4 bytes.
        int patternTableOffset = tableOffset + 16 + backdropIndex * 2048;
        int attributeOffset = paletteOffset + backdropIndex * 4;

        var colors = new uint[4];
        for (int i = 0; i < 4; i++)
        {
            // Each palette byte indexes NesPalette.Colors directly.
            colors[i] = NesPalette.Colors[rom[attributeOffset + i]];
        }

        byte[] pixels = new byte[PreviewWidth * PreviewHeight * 4];
        for (int half = 0; half < 2; half++)
        {
            // The offset is reset for each half, so both halves draw the same 16 tiles.
            int tileOffset = patternTableOffset;
            int halfOffset = half * (PreviewWidth / 2);

            for (int patternRow = 0; patternRow < 4; patternRow++)
            {
                for (int tileX = 0; tileX < 4; tileX++)
                {
                    int x = halfOffset + tileX * 8;
                    int y = patternRow * 8;
                    DrawTile(pixels, x, y, rom, tileOffset, colors);

                    // Columns 0-1 repeat 48 px to the right and columns 2-3 repeat 16 px to the
                    // right. Column 0 lands at x 0 and 48, and column 2 at 16 and 32, which fills
                    // each 64-pixel half.
                    int mirroredX = x + MirrorOffsetByColumn[tileX];
                    DrawTile(pixels, mirroredX, y, rom, tileOffset, colors);

                    tileOffset += 16;
                }
            }
        }
        return pixels;
    }

    private static void DrawTile(byte[] pixels, int x, int y, byte[] rom, int tileOffset, uint[] colors)
    {
        byte[] tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
        for (int fineY = 0; fineY < 8; fineY++)
        {
            for (int fineX = 0; fineX < 8; fineX++)
            {
                int px = x + fineX;
                int py = y + fineY;
                // Pixels outside the preview are skipped rather than written out of bounds.
                if (px < 0 || px >= PreviewWidth || py < 0 || py >= PreviewHeight)
                {
                    continue;
                }
                uint color = colors[tile[fineY * 8 + fineX]];
                int o = (py * PreviewWidth + px) * 4;
                pixels[o] = (byte)(color & 0xFF);
                pixels[o + 1] = (byte)((color >> 8) & 0xFF);
                pixels[o + 2] = (byte)((color >> 16) & 0xFF);
                pixels[o + 3] = 255;
            }
        }
    }

    private static readonly int[] MirrorOffsetByColumn = [48, 48, 16, 16];
}
