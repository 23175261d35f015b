/*
 * Reads a map's tile grid, palettes and tileset from the ROM image and renders them to RGBA
 * pixels. Decompress expands the run-length stream into a 64×64 grid of tile ids. BuildTiles draws
 * a tileset's 128 tiles as 16×16 bitmaps in a 16-byte palette half, and ComposeMapPixels copies
 * those bitmaps into one image indexed by the grid. Each map has a 48-byte palette block: bytes
 * 0–15 and 32–47 are the two background halves, 16–23 the control palette and 24–31 the sprite
 * palette.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalMapReader
{
    public const int MapWidth = 64;
    public const int MapHeight = 64;
    /// <summary>
    /// A tile is 16×16 pixels built from four 8×8 CHR tiles; ids 0–127 stay below the 0x80 bit that
    /// marks a run in the map stream.
    /// </summary>
    public const int TileSize = 16;
    public const int TileCount = 128;

    public static byte[][] Decompress(byte[] rom, ProjectData data, int mapIndex)
    {
        var map = new byte[MapHeight][];
        for (int i = 0; i < MapHeight; i++)
            map[i] = new byte[MapWidth];

        int mapOffset = data.RomValues.GetOffset("MapOffset");
        int ptrAdd = data.RomValues.GetOffset("MapPtrAdd");
        // The pointer table holds one little-endian 16-bit entry per map, and MapPtrAdd turns that
        // entry into a ROM offset.
        int offset = mapOffset + (mapIndex << 1);
        int mapPtr = (rom[offset] + (rom[offset + 1] << 8)) + ptrAdd;

        int thisRun = 0;
        int count = 0;
        bool done = false;

        for (int h = 0; h < MapHeight && !done; h++)
        {
            for (int w = 0; w < MapWidth && !done; w++)
            {
                // A new code is read only when the current run is used up, so a run continues
                // across row ends.
                if (count == 0)
                {
                    byte b = rom[mapPtr];
                    // 0xff stops decoding after this cell, and cells not yet reached keep 0.
                    if (b == 0xff)
                        done = true;
                    // A byte below 128 is a single tile. Otherwise its low 7 bits are the tile and
                    // the next byte is the run length: 0x85 0x10 fills 16 cells with tile 5, and a
                    // length of 0 means 256.
                    if (b < TileCount)
                    {
                        count = 1;
                        thisRun = b;
                        mapPtr++;
                    }
                    else
                    {
                        count = rom[mapPtr + 1];
                        thisRun = b - TileCount;
                        mapPtr += 2;
                        // A length byte of 0xff also ends decoding, which is why the writer never
                        // emits a run of 255.
                        if (count == 0xff)
                            done = true;
                        if (count == 0)
                            count = 256;
                    }
                }

                map[h][w] = (byte)thisRun;
                count--;
            }
        }

        return map;
    }

    public static int GetAssignedTileset(byte[] rom, ProjectData data, int mapIndex)
        => rom[data.RomValues.GetOffset("MapTilesetAssignment") + mapIndex];

    public static byte[] LoadPalette(byte[] rom, ProjectData data, int mapIndex)
    {
        int palOff = data.RomValues.GetOffset("MapPaletteOffset");
        int offs = palOff + (mapIndex * 48);

        byte black = rom[offs + TileSize];
        var pal = new byte[32];

        for (int i = 0; i < 32; i++)
        {
            if ((i % 4) == 0)
            {
                pal[i] = black;
            }
            else
            {
                int romOffs = (i < TileSize) ? offs + i : offs + TileSize + i;
                pal[i] = rom[romOffs];
            }
        }

        return pal;
    }

    public static ReadOnlySpan<byte> SelectPaletteHalf(byte[] palette32, bool showRooms)
        => showRooms ? palette32.AsSpan(16, 16) : palette32.AsSpan(0, 16);

    public static byte[] LoadControlPalette(byte[] rom, ProjectData data, int mapIndex)
    {
        int palOff = data.RomValues.GetOffset("MapPaletteOffset");
        int offs = palOff + (mapIndex * 48) + TileSize;
        var p = new byte[8];
        for (int i = 0; i < 8; i++)
            p[i] = rom[offs + i];
        return p;
    }

    public static byte[] LoadSpritePalette(byte[] rom, ProjectData data, int mapIndex)
    {
        int palOff = data.RomValues.GetOffset("MapPaletteOffset");
        int offs = palOff + (mapIndex * 48) + 24;
        var p = new byte[8];
        for (int i = 0; i < 8; i++)
            p[i] = rom[offs + i];
        // The first entry of each 4-byte sprite group is forced to 0x40 whatever the stored byte.
        p[0] = 0x40;
        p[4] = 0x40;
        return p;
    }

    public static byte[][] BuildTiles(
        byte[] rom,
        ProjectData data,
        int tileset,
        ReadOnlySpan<byte> palette16,
        uint[][]? tintPalette = null,
        IReadOnlyList<byte>? tintTiles = null)
    {
        int tilesetPatternOffset = data.RomValues.GetOffset("TilesetPatternTableOffset");
        int tilesetPatternAssignment = data.RomValues.GetOffset("TilesetPatternTableAssignment");
        int tilesetPaletteAssignment = data.RomValues.GetOffset("TilesetPaletteAssignment");

        // Each tileset owns 2048 pattern bytes (128 CHR tiles × 16), 512 arrangement bytes (four
        // 128-byte tables for the top-left, top-right, bottom-left and bottom-right quarters) and
        // 128 palette-assignment bytes.
        int patternBase = (tileset << 11) + tilesetPatternOffset;
        int tilesetBase = tilesetPatternAssignment + (tileset << 9);
        int palBase = tilesetPaletteAssignment + (tileset << 7);

        var tiles = new byte[TileCount][];
        for (int tile = 0; tile < TileCount; tile++)
        {
            // The low two bits pick a colour group: an assignment byte of 6 gives group 2 and pi =
            // 8, so palette16 entries 8–11 are used.
            int pi = (rom[palBase + tile] & 3) << 2;

            // A nonzero tint id swaps in tintPalette[id]; NesPalette.Colors is kept when tintTiles
            // is null, the index is past its end, the id is 0, or tintPalette is null.
            byte tintId = tintTiles != null && tile < tintTiles.Count ? tintTiles[tile] : (byte)0;
            uint[] colors = tintId != 0 && tintPalette != null
                ? tintPalette[tintId]
                : NesPalette.Colors;

            var colorTable = new uint[]
            {
                colors[palette16[pi]], colors[palette16[pi + 1]],
                colors[palette16[pi + 2]], colors[palette16[pi + 3]],
            };

            var tileBitmap = new byte[TileSize * TileSize * 4];
            int tsRef = tilesetBase + tile;

            // Arrangement bytes index 16-byte CHR tiles in the tileset's pattern block; the
            // entries at +128, +256 and +384 are the other three quarters.
            DrawSubTile(tileBitmap, 0, 0, rom, patternBase + (rom[tsRef] << 4), colorTable);
            DrawSubTile(tileBitmap, 8, 0, rom, patternBase + (rom[tsRef + 128] << 4), colorTable);
            DrawSubTile(tileBitmap, 0, 8, rom, patternBase + (rom[tsRef + 256] << 4), colorTable);
            DrawSubTile(tileBitmap, 8, 8, rom, patternBase + (rom[tsRef + 384] << 4), colorTable);
            tiles[tile] = tileBitmap;
        }

        return tiles;
    }

    public static byte[] ComposeMapPixels(byte[][] map, IReadOnlyList<byte[]> tiles)
    {
        int width = MapWidth * TileSize;
        int height = MapHeight * TileSize;
        byte[] pixels = new byte[width * height * 4];

        for (int h = 0; h < MapHeight; h++)
        {
            for (int w = 0; w < MapWidth; w++)
            {
                byte[] tile = tiles[map[h][w]];
                int baseX = w * TileSize;
                int baseY = h * TileSize;

                for (int y = 0; y < TileSize; y++)
                {
                    int srcRow = y * TileSize * 4;
                    int dstRow = ((baseY + y) * width + baseX) * 4;
                    Array.Copy(tile, srcRow, pixels, dstRow, TileSize * 4);
                }
            }
        }

        return pixels;
    }

    private static void DrawSubTile(byte[] pixels, int subX, int subY, byte[] rom, int tileOffset, uint[] colors)
    {
        byte[] tile = ChrTileDecoder.DecodeTile(rom, tileOffset);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                byte ci = tile[y * 8 + x];
                uint c = colors[ci];
                int px = (((subY + y) * TileSize) + (subX + x)) * 4;
                pixels[px] = (byte)(c & 0xff);
                pixels[px + 1] = (byte)((c >> 8) & 0xff);
                pixels[px + 2] = (byte)((c >> 16) & 0xff);
                pixels[px + 3] = 0xff;
            }
        }
    }
}
