/*
 * Decodes one 24x24 frame of a class's battle sprite from ROM into a 4-byte-per-pixel buffer. The
 * two public entry points choose the frame and whether to gray the palette. Decode then finds the
 * class's tile block and palette through named ROM offsets and builds four colors. It fills the
 * buffer with opaque black and draws each non-transparent cell of the frame's 3x3 tile grid over
 * it.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Decodes class battle-sprite frames directly from CHR ROM.
/// </summary>
public static class ClassSpriteReader
{
    private const int TileSize = 8;
    private const int GridTiles = 3;
    /// <summary>
    /// Equals GridTiles * TileSize, so three 8-pixel tiles span one 24-pixel edge.
    /// </summary>
    public const int FrameSize = 24;

    /// Tile-index grid per animation frame; 255 = transparent.
    private static readonly int[][] BattleSpriteFormation =
    [
        [0, 1, 255, 2, 3, 255, 4, 5, 255],
        [0, 1, 255, 2, 3, 255, 6, 7, 255],
        [8, 9, 255, 10, 11, 255, 12, 13, 255],
        [14, 15, 255, 16, 17, 255, 18, 19, 255],
        [20, 21, 255, 22, 23, 255, 24, 25, 255],
        [255, 255, 255, 26, 27, 28, 29, 30, 31],
    ];

    /// Frame 1 ("Standing") — the ready pose — as 24x24 RGBA pixels.
    public static byte[] DecodeStanding(byte[] rom, ProjectData data, int classId)
        => Decode(rom, data, classId, frameIndex: 0, grayscale: false);

    /// Frame 6 ("Dead") recolored grayscale — the defeated pose — as 24x24 RGBA.
    public static byte[] DecodeDeadGrayscale(byte[] rom, ProjectData data, int classId)
        => Decode(rom, data, classId, frameIndex: 5, grayscale: true);

    private static byte[] Decode(byte[] rom, ProjectData data, int classId, int frameIndex, bool grayscale)
    {
        // Each class owns 512 bytes of tiles, which is 32 tiles of 16 bytes, so class 2 starts at
        // BattleChrOffset + 1024.
        int chrOffset = data.RomValues.GetOffset("BattleChrOffset") + classId * 512;
        // Only the low two bits of the assignment byte are kept, giving palette 0-3. Each palette
        // is four bytes, so palette 2 starts 8 bytes past BattlePaletteOffset.
        int paletteIndex = rom[data.RomValues.GetOffset("BattlePaletteAssignment") + classId] & 0x03;
        int paletteOffset = data.RomValues.GetOffset("BattlePaletteOffset") + paletteIndex * 4;

        uint[] colors = new uint[4];
        for (int i = 0; i < 4; i++)
        {
            byte nesColor = rom[paletteOffset + i];
            // Palette bytes are indexes into NesPalette.Colors, which packs red in bits 16-23,
            // green in bits 8-15 and blue in bits 0-7.
            uint rgb = NesPalette.Colors[nesColor];
            colors[i] = grayscale ? ToGrayscale(rgb) : rgb;
        }

        byte[] pixels = new byte[FrameSize * FrameSize * 4];
        FillBlack(pixels);

        // Only frames 0 and 5 are ever requested, and each grid is read in row-major order, so
        // cell (row 1, col 2) reads entry 5.
        int[] frame = BattleSpriteFormation[frameIndex];
        for (int ty = 0; ty < GridTiles; ty++)
        {
            for (int tx = 0; tx < GridTiles; tx++)
            {
                int tileIndex = frame[ty * GridTiles + tx];
                if (tileIndex >= 254)
                    continue; // 254 and 255 leave the cell transparent (black)

                // Tile n sits n*16 bytes into the class block, so tile 26 of the dead frame starts
                // 416 bytes in.
                int tileOffset = chrOffset + tileIndex * 16;
                byte[] tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
                for (int row = 0; row < TileSize; row++)
                {
                    for (int col = 0; col < TileSize; col++)
                    {
                        byte idx = tile[row * TileSize + col];
                        // Color index 0 is skipped so the black background shows through.
                        if (idx == 0)
                            continue;
                        uint rgb = colors[idx];
                        int x = tx * TileSize + col;
                        int y = ty * TileSize + row;
                        // For tile column 1, tile row 2, pixel row 3 and column 5: x=13, y=19,
                        // p=(19*24+13)*4=1876.
                        int p = (y * FrameSize + x) * 4;
                        // The low byte of the packed color goes first, then bits 8-15, then bits
                        // 16-23, and alpha 255 makes the pixel opaque.
                        pixels[p] = (byte)(rgb & 0xFF);
                        pixels[p + 1] = (byte)((rgb >> 8) & 0xFF);
                        pixels[p + 2] = (byte)((rgb >> 16) & 0xFF);
                        pixels[p + 3] = 255;
                    }
                }
            }
        }

        return pixels;
    }

    /// <summary>
    /// A new byte array is all zero, so only alpha needs setting to get opaque black.
    /// </summary>
    private static void FillBlack(byte[] pixels)
    {
        for (int i = 0; i < pixels.Length; i += 4)
            pixels[i + 3] = 255; // r=g=b=0, alpha=255 is opaque black
    }

    /// ITU-R BT.601 luma, the standard grayscale weighting from RGB to
    /// monochrome.
    private static uint ToGrayscale(uint rgb)
    {
        uint r = (rgb >> 16) & 0xFF;
        uint g = (rgb >> 8) & 0xFF;
        uint b = rgb & 0xFF;
        // The weights sum to 1.0, so y stays within 0-255. Pure red 255 gives 76, because the cast
        // truncates 76.245.
        uint y = (uint)(0.299 * r + 0.587 * g + 0.114 * b);
        // The same luma goes into all three channels, giving a neutral gray.
        return (y << 16) | (y << 8) | y;
    }
}
