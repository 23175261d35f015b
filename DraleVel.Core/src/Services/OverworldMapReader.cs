using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The whole world map as the game lays it out: 128 tile pictures forming a 256x256 map.
/// </summary>
public static class OverworldMapReader
{
    public const int MapWidth = 256;
    public const int MapHeight = 256;
    public const int TileSize = 16;   // pixels per map tile
    public const int TileCount = 128; // distinct tile pictures

    /// <summary>
    /// Expands the compressed map into a 256x256 grid of tile indices: bytes 0-127 are single
    /// tiles, 128-254 followed by a count (0 means 256) are a run of that tile minus 128, and 255 -
    /// or a run byte followed by 255 - ends the row, leaving the rest of it at tile 0.
    /// </summary>
    public static byte[][] Decompress(byte[] rom, ProjectData data)
    {
        var map = new byte[MapHeight][];
        for (int row = 0; row < MapHeight; row++)
        {
            map[row] = new byte[MapWidth];
        }

        // The pointer table holds one little-endian word per row. OverworldMapPtrAdd converts each
        // word to a ROM offset.
        int pointerOffset = data.RomValues.GetOffset("OverworldMapOffset");
        int pointerAdd = data.RomValues.GetOffset("OverworldMapPtrAdd");
        int pointer = pointerOffset;
        for (int row = 0; row < MapHeight; row++)
        {
            int source = rom[pointer] + (rom[pointer + 1] << 8) + pointerAdd;
            // source advances once per byte read. A run advances it once more to skip its count
            // byte.
            for (int col = 0; col < MapWidth; source++)
            {
                byte b1 = rom[source];
                byte b2 = rom[source + 1];
                if (b1 < TileCount)
                {
                    map[row][col++] = b1;
                }
                else if (b1 == 255 || b2 == 255)
                {
                    while (col < MapWidth)
                    {
                        map[row][col++] = 0;
                    }
                }
                else
                {
                    source++;
                    byte tile = (byte)(b1 - TileCount);
                    // A count of 0 means 256. Runs are cut off at the row end.
                    int count = b2 == 0 ? MapWidth : b2;
                    for (int i = 0; i < count && col < MapWidth; i++, col++)
                    {
                        map[row][col] = tile;
                    }
                }
            }
            pointer += 2;
        }
        return map;
    }

    /// <summary>
    /// The 32 palette entries, with every fourth entry taken from the shared backdrop colour.
    /// </summary>
    public static byte[] LoadPalette(byte[] rom, ProjectData data)
    {
        int offset = data.RomValues.GetOffset("OverworldPaletteOffset");
        var palette = new byte[32];
        for (int i = 0; i < 32; i++)
        {
            // Entries 0, 4, 8 and so on all come from offset + 16. For example, palette[4] is
            // rom[offset + 16], not rom[offset + 4].
            palette[i] = (i % 4 == 0) ? rom[offset + TileSize] : rom[offset + i];
        }
        return palette;
    }

    /// <summary>
    /// Each tile's 16x16 RGBA pixels: its four 8x8 sub-tiles are picked through the pattern-table
    /// assignment and drawn in the four colours the palette assignment gives the tile, taken from
    /// the tile's tinted palette when one is given.
    /// </summary>
    public static byte[][] BuildTiles(byte[] rom, ProjectData data, byte[] paletteIndices,
        uint[][] tintPalette = null, IReadOnlyList<byte> tintTiles = null)
    {
        int pal2Table = data.RomValues.GetOffset("OverworldPaletteAssignment");
        int lookup = data.RomValues.GetOffset("OverworldPatternTableAssignment");
        int chrBase = data.RomValues.GetOffset("OverworldPatternTableOffset");

        var tiles = new byte[TileCount][];
        for (int tile = 0; tile < TileCount; tile++)
        {
            // The low two bits pick one of four 4-entry groups; assignment 2 uses entries 8-11.
            int assignment = (rom[pal2Table + tile] & 3) << 2;
            // Tint 0, no tint list, no tint palette, or a tile beyond the list all give the plain
            // colours.
            byte tint = tintTiles is { } list && tile < list.Count ? list[tile] : (byte)0;
            uint[] colours = tint != 0 && tintPalette is not null ? tintPalette[tint] : NesPalette.Colors;
            uint[] palette =
            {
                colours[paletteIndices[assignment + 0]], colours[paletteIndices[assignment + 1]],
                colours[paletteIndices[assignment + 2]], colours[paletteIndices[assignment + 3]]
            };
            var pixels = new byte[TileSize * TileSize * 4];
            // Four 128-byte tables give the top-left, top-right, bottom-left and bottom-right
            // sub-tile. Each byte is a pattern index, 16 bytes per pattern.
            int cell = lookup + tile;
            DrawSubTile(pixels, 0, 0, rom, chrBase + (rom[cell + 0x000] << 4), palette);
            DrawSubTile(pixels, 8, 0, rom, chrBase + (rom[cell + 0x080] << 4), palette);
            DrawSubTile(pixels, 0, 8, rom, chrBase + (rom[cell + 0x100] << 4), palette);
            DrawSubTile(pixels, 8, 8, rom, chrBase + (rom[cell + 0x180] << 4), palette);
            tiles[tile] = pixels;
        }
        return tiles;
    }

    /// <summary>
    /// The tile pictures stitched into the full 4096x4096 RGBA byte stream the preview panel's
    /// bitmap takes.
    /// </summary>
    public static byte[] ComposeMapPixels(byte[][] map, IReadOnlyList<byte[]> tiles)
    {
        const int width = MapWidth * TileSize;
        const int height = MapHeight * TileSize;
        // 4096 * 4096 * 4 = 67,108,864 bytes.
        var image = new byte[width * height * 4];
        for (int row = 0; row < MapHeight; row++)
        {
            for (int col = 0; col < MapWidth; col++)
            {
                // Map bytes index tiles, so they must stay below tiles.Count; Decompress only
                // yields 0-127.
                byte[] tile = tiles[map[row][col]];
                int destX = col * TileSize;
                int destY = row * TileSize;
                for (int y = 0; y < TileSize; y++)
                {
                    int from = y * TileSize * 4;
                    int to = ((destY + y) * width + destX) * 4;
                    Array.Copy(tile, from, image, to, TileSize * 4);
                }
            }
        }
        return image;
    }

    private static void DrawSubTile(byte[] pixels, int subX, int subY, byte[] rom, int tileOffset, uint[] colors)
    {
        byte[] tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                uint color = colors[tile[y * 8 + x]];
                int destX = subX + x;
                int offset = ((subY + y) * TileSize + destX) * 4;
                pixels[offset + 0] = (byte)(color & 0xFF);
                pixels[offset + 1] = (byte)((color >> 8) & 0xFF);
                pixels[offset + 2] = (byte)((color >> 16) & 0xFF);
                pixels[offset + 3] = 255;
            }
        }
    }
}
