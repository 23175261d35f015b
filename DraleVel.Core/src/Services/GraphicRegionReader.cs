using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads a <see cref="GraphicRegion"/>'s graphics and a screen's layout out of the ROM.
/// </summary>
public static class GraphicRegionReader
{
    public const int BytesPerTile = 64; // 8 px * 8 rows, one byte per pixel

    public static byte[] ReadBitmap(byte[] rom, ProjectData data, GraphicRegion region)
    {
        // Shared high plane regions take 8 ROM bytes per tile, starting ChrTileOffset tiles past
        // the named offset.
        if (region.SharedHighPlaneTiles is {} boundary)
            return SharedHighPlaneChr.Decode(
                rom.AsSpan(
                    data.RomValues.GetOffset(region.ChrOffsetName) + region.ChrTileOffset * 8,
                    region.TileCount * 8),
                region.TileCount, boundary);

        var bitmap = new byte[region.TileCount * BytesPerTile];
        var at = 0;
        foreach (var run in region.ChrRuns)
        {
            // Each tile takes 16 ROM bytes, so TileOffset 3 starts 48 bytes past the named offset.
            var offset = data.RomValues.GetOffset(run.OffsetName) + run.TileOffset * 16;
            // The tile index keeps counting across runs, so their tiles land back to back in the
            // bitmap.
            for (var i = 0; i < run.TileCount; i++, at++)
                ChrTileDecoder.DecodeTile(rom, offset + i * 16)
                    .CopyTo(bitmap, at * BytesPerTile);
        }
        return bitmap;
    }

    /// Null when the screen has no placements.
    public static int[]? ReadPlacements(byte[] rom, ProjectData data, GraphicScreen screen)
    {
        if (screen.Placements is not {} placements) return null;

        // Each placement holds its low bytes first, then its high bytes.
        var addresses = new List<int>();
        foreach (var placement in placements)
        {
            var offset = data.RomValues.GetOffset(placement.OffsetName);
            for (var i = 0; i < placement.Count; i++)
                addresses.Add(rom[offset + i] | (rom[offset + placement.Count + i] << 8));
        }
        return addresses.ToArray();
    }

    /// The NES palette index an entry currently holds.
    public static byte ReadEntry(byte[] rom, ProjectData data, GraphicPaletteEntry entry) =>
        entry.OffsetName is {} o
            ? (byte)(rom[data.RomValues.GetOffset(o) + entry.ByteOffset] & 0x3F)
            : entry.FixedNesIndex;
}
