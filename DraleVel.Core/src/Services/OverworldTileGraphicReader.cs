/*
 * Finds one tile's four subtile assignment bytes, its palette assignment byte and its CHR pattern
 * blocks, either in the overworld tables or in one tileset's copy of them. It decodes these into
 * an OverworldTileGraphicData laid out as OverworldTileGraphicWriter expects.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads one overworld or tileset slot's graphic data - its decoded CHR pattern table plus
/// its palette assignment and subtile assignment bytes - using the overworld tables when no
/// tileset is given and the per-tileset tables otherwise.
/// </summary>
public static class OverworldTileGraphicReader
{
    public static OverworldTileGraphicData Read(byte[] rom, ProjectData data, int tileId, int? tileset = null)
    {
        var graphic = new OverworldTileGraphicData { TileId = tileId, Tileset = tileset };
        graphic.PatternTableBitmap = new byte[graphic.PatternTableBlockCount * 64];

        int assignOffset;
        int paletteOffset;
        int patternTableOffset;

        if (tileset == null)
        {
            assignOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPatternTableAssignment)) + tileId;
            paletteOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPaletteAssignment)) + tileId;
            patternTableOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPatternTableOffset));
        }
        else
        {
            var t = tileset.Value;
            // Per-tileset strides are 512 assignment bytes (four 0x80 tables), 128 palette bytes
            // and 2048 CHR bytes (128 tiles of 16 bytes); for tileset 2, tile 5, assignment is at
            // base + 1024 + 5.
            assignOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPatternTableAssignment)) + (t << 9) + tileId;
            paletteOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPaletteAssignment)) + (t << 7) + tileId;
            patternTableOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPatternTableOffset)) + (t << 11);
        }

        // The four subtile bytes sit 0x80 apart, one table per subtile position.
        graphic.SubTileAssignment[0] = rom[assignOffset];
        graphic.SubTileAssignment[1] = rom[assignOffset + 0x80];
        graphic.SubTileAssignment[2] = rom[assignOffset + 0x100];
        graphic.SubTileAssignment[3] = rom[assignOffset + 0x180];

        // Only the low two bits are kept; the writer repeats them in all four 2-bit fields.
        graphic.PaletteAssign = (byte)(rom[paletteOffset] & 3);

        // Each 16-byte CHR block decodes to 64 pixel values, so block i lands at bitmap offset i *
        // 64.
        for (var i = 0; i < graphic.PatternTableBlockCount; i++)
            Array.Copy(ChrTileDecoder.DecodeTile(rom, patternTableOffset + (i << 4)), 0,
                graphic.PatternTableBitmap, i * 64, 64);

        return graphic;
    }
}
