using System.Linq;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The finger cursor decoded from the ROM: the cursor region's 2×2 grid of 8×8 tiles,
/// colored with its first palette variant's entries as stored in the ROM.
/// </summary>
public static class FingerGraphicReader
{
    private const int TileSize = 8;
    private const int GridTiles = 2;

    /// <summary>16 × 16 — the decoded frame's width and height.</summary>
    public const int FrameSize = TileSize * GridTiles;

    /// <summary>
    /// Renders the finger cursor from <paramref name="rom"/> content supplied by the caller
    /// using <paramref name="data"/>'s addressing. Returns a <see cref="FrameSize"/> ×
    /// <see cref="FrameSize"/> straight-RGBA buffer.
    /// </summary>
    public static byte[] Decode(byte[] rom, ProjectData data)
    {
        var region = DefaultGraphicRegions.CreateCursor();
        var bitmap = GraphicRegionReader.ReadBitmap(rom, data, region);

        var colors = region.PaletteVariants[0].Entries
            .Select(entry => NesPalette.Colors[GraphicRegionReader.ReadEntry(rom, data, entry)])
            .ToArray();

        // 16 × 16 pixels × 4 bytes gives 1024 bytes. Skipped texels stay all-zero, which is fully
        // transparent.
        var pixels = new byte[FrameSize * FrameSize * 4];
        for (int index = 0; index < bitmap.Length; index++)
        {
            var texel = bitmap[index];
            if (texel == 0)
                continue; // texel 0 is transparent (a cursor is a shape, not a box)

            // The bitmap is tile-major, with 64 texels per tile and tiles laid out row by row in
            // the 2×2 grid. For example, index 75 is tile 1, pixel x = 8 + 3 = 11, y = 0 + 11 / 8
            // = 1.
            int tile = index / (TileSize * TileSize);
            int x = (tile % GridTiles) * TileSize + index % TileSize;
            int y = tile / GridTiles * TileSize + index % (TileSize * TileSize) / TileSize;
            int offset = (y * FrameSize + x) * 4;
            var color = colors[texel];
            // The low byte of the packed color is red, then green, then blue, written in RGBA
            // order.
            pixels[offset] = (byte)(color & 0xFF);
            pixels[offset + 1] = (byte)(color >> 8 & 0xFF);
            pixels[offset + 2] = (byte)(color >> 16 & 0xFF);
            pixels[offset + 3] = 255;
        }

        return pixels;
    }
}
