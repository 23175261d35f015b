using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds the five small vehicle/position marker bitmaps drawn on top of the overworld map -
/// mapman, ship, airship, bridge, canal. Always read-only: the underlying sprite data in the
/// ROM is never changed from here.
/// </summary>
public static class OverworldMiscCoordinateMarkerReader
{
    /// <summary>
    /// Index order must match PaletteRowAssignment and the mapman special case (index 0) in
    /// BuildAll.
    /// </summary>
    private static readonly string[] GraphicOffsetNames =
    [
        nameof(RomOffset.MapmanGraphicOffset),
        nameof(RomOffset.ShipGraphicOffset),
        nameof(RomOffset.AirshipGraphicOffset),
        nameof(RomOffset.BridgeGraphicOffset),
        nameof(RomOffset.CanalGraphicOffset)
    ];

    /// <summary>
    /// Which of the four palette rows each of the five markers uses - row index into
    /// BuildPaletteRows()'s return (not a raw OverworldPaletteOffset byte index).
    /// </summary>
    private static readonly int[] PaletteRowAssignment = [0, 2, 2, 3, 3];

    /// <summary>
    /// Decodes all five markers in graphic-offset order (mapman, ship, airship, bridge, canal),
    /// each as 16x16 RGBA. Mapman alone uses palette row 1 for its bottom two subtiles; every
    /// other marker uses its own assigned row for all four.
    /// </summary>
    public static byte[][] BuildAll(byte[] rom, ProjectData data, byte[] paletteIndices)
    {
        var paletteRows = BuildPaletteRows(rom, data, paletteIndices);
        var markers = new byte[5][];

        for (var i = 0; i < 5; i++)
        {
            var graphicOffset = data.RomValues.GetOffset(GraphicOffsetNames[i]);
            var spritePalette = paletteRows[PaletteRowAssignment[i]];
            // Only mapman (index 0) switches to palette row 1 for its lower half.
            var bottomPalette = i == 0 ? paletteRows[1] : spritePalette;

            // Zero-initialised, so any pixel left untouched stays fully transparent.
            var pixels = new byte[16 * 16 * 4];
            // Each 8x8 CHR tile takes 0x10 ROM bytes. The four sit back to back as top-left,
            // top-right, bottom-left, bottom-right.
            DrawSubTile(pixels, 0, 0, rom, graphicOffset, spritePalette);
            DrawSubTile(pixels, 8, 0, rom, graphicOffset + 0x10, spritePalette);
            DrawSubTile(pixels, 0, 8, rom, graphicOffset + 0x20, bottomPalette);
            DrawSubTile(pixels, 8, 8, rom, graphicOffset + 0x30, bottomPalette);
            markers[i] = pixels;
        }

        return markers;
    }

    /// <summary>
    /// Four rows of four NES palette bytes each, taken from palette indices 16-31. Slot 0 of
    /// every row is forced to 64 (transparent, handled by the caller). Slot 2 of rows 0 and 1
    /// is read raw from MapmanPaletteOffset.
    /// </summary>
    private static byte[][] BuildPaletteRows(byte[] rom, ProjectData data, byte[] paletteIndices)
    {
        var rows = new byte[4][];
        for (var r = 0; r < 4; r++)
        {
            rows[r] =
            [
                paletteIndices[16 + r * 4],
                paletteIndices[17 + r * 4],
                paletteIndices[18 + r * 4],
                paletteIndices[19 + r * 4]
            ];
            // Slot 0 is never looked up, because DrawSubTile treats colour value 0 as transparent
            // before indexing the palette.
            rows[r][0] = 64;
        }

        var mapmanPalette = data.RomValues.GetOffset(nameof(RomOffset.MapmanPaletteOffset));
        // Rows 0 and 1 take slot 2 from two consecutive bytes at MapmanPaletteOffset, replacing
        // the value from paletteIndices.
        rows[0][2] = rom[mapmanPalette];
        rows[1][2] = rom[mapmanPalette + 1];

        return rows;
    }

    private static void DrawSubTile(byte[] pixels, int subX, int subY, byte[] rom, int tileOffset, byte[] palette4)
    {
        var tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
        for (var py = 0; py < 8; py++)
        {
            for (var px = 0; px < 8; px++)
            {
                var value = tile[py * 8 + px];
                var dx = subX + px;
                // Byte index into the 16-pixel-wide RGBA buffer. For example, subX 8, subY 8, px
                // 1, py 2 gives ((10 * 16) + 9) * 4 = 676.
                var idx = ((subY + py) * 16 + dx) * 4;
                // Only alpha is cleared. RGB stays 0 from the fresh buffer.
                if (value == 0)
                {
                    pixels[idx + 3] = 0;
                    continue;
                }

                var nesIndex = palette4[value];
                var rgba = NesPalette.Colors[nesIndex];
                // NesPalette.Colors entries are unpacked with red in the low byte, then green,
                // then blue.
                pixels[idx] = (byte)(rgba & 0xFF);
                pixels[idx + 1] = (byte)((rgba >> 8) & 0xFF);
                pixels[idx + 2] = (byte)((rgba >> 16) & 0xFF);
                pixels[idx + 3] = 255;
            }
        }
    }
}
