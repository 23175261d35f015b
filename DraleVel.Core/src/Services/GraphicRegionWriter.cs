/*
 * Writes edited graphics, screen layout and palette entries back into a ROM byte array, in the
 * same byte layout GraphicRegionReader reads. Regions with a shared-high-plane boundary are
 * encoded in one call to SharedHighPlaneChr; all others are encoded one tile at a time across
 * their CHR runs, at 16 ROM bytes and 64 bitmap bytes per tile.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class GraphicRegionWriter
{
    public static void WriteBitmap(byte[] rom, ProjectData data, GraphicRegion region, byte[] bitmap)
    {
        if (region.SharedHighPlaneTiles is {} boundary)
        {
            SharedHighPlaneChr.Encode(bitmap, rom.AsSpan(
                    data.RomValues.GetOffset(region.ChrOffsetName) + region.ChrTileOffset * 8,
                    region.TileCount * 8));
            return;
        }

        var scratch = new byte[GraphicRegionReader.BytesPerTile];
        // Counts tiles across every run, so the bitmap is consumed in run order and must hold at
        // least the runs' total tile count times 64 bytes.
        var at = 0;
        foreach (var run in region.ChrRuns)
        {
            var offset = data.RomValues.GetOffset(run.OffsetName) + run.TileOffset * 16;
            for (var i = 0; i < run.TileCount; i++, at++)
            {
                Array.Copy(bitmap, at * GraphicRegionReader.BytesPerTile, scratch, 0, scratch.Length);
                ChrTileDecoder.EncodeTile(rom, offset + i * 16, scratch);
            }
        }
    }

    /// Writes layout in the order <see cref="GraphicRegionReader.ReadPlacements"/> read it.
    public static void WritePlacements(byte[] rom, ProjectData data, GraphicScreen screen, int[] addresses)
    {
        var at = 0;
        // A screen with no placements writes nothing.
        foreach (var placement in screen.Placements ?? [])
        {
            var offset = data.RomValues.GetOffset(placement.OffsetName);
            for (var i = 0; i < placement.Count; i++)
            {
                // Low bytes fill the first Count slots and high bytes the next Count, so an
                // address of 0x2345 stores 0x45 and then 0x23.
                rom[offset + i] = (byte)(addresses[at] & 0xFF);
                rom[offset + placement.Count + i] = (byte)(addresses[at] >> 8);
                at++;
            }
        }
    }

    public static void WriteEntry(byte[] rom, ProjectData data, GraphicPaletteEntry entry, byte nesIndex)
    {
        // Fixed entries have no ROM byte and are left unwritten; the index is stored as given,
        // without the 0x3F mask the reader applies.
        if (entry.OffsetName is {} offset)
            rom[data.RomValues.GetOffset(offset) + entry.ByteOffset] = nesIndex;
    }
}
