using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes one overworld or tileset slot's graphic data back into its ROM byte array. Every
/// change is a direct last-write-wins rewrite of the same small fixed number of bytes per
/// tile - there is no compression/reassignment logic here, unlike the map itself.
/// </summary>
public static class OverworldTileGraphicWriter
{
    /// <summary>
    /// Addressing must stay identical to OverworldTileGraphicReader.Read, or a round trip moves
    /// data.
    /// </summary>
    public static void Write(byte[] rom, ProjectData data, OverworldTileGraphicData graphic)
    {
        int assignOffset;
        int paletteOffset;
        int patternTableOffset;

        if (graphic.Tileset == null)
        {
            assignOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPatternTableAssignment)) + graphic.TileId;
            paletteOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPaletteAssignment)) + graphic.TileId;
            patternTableOffset = data.RomValues.GetOffset(nameof(RomOffset.OverworldPatternTableOffset));
        }
        else
        {
            var t = graphic.Tileset.Value;
            assignOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPatternTableAssignment)) + (t << 9) + graphic.TileId;
            paletteOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPaletteAssignment)) + (t << 7) + graphic.TileId;
            patternTableOffset = data.RomValues.GetOffset(nameof(RomOffset.TilesetPatternTableOffset)) + (t << 11);
        }

        rom[assignOffset] = graphic.SubTileAssignment[0];
        rom[assignOffset + 0x80] = graphic.SubTileAssignment[1];
        rom[assignOffset + 0x100] = graphic.SubTileAssignment[2];
        rom[assignOffset + 0x180] = graphic.SubTileAssignment[3];

        // The 2-bit value is repeated into all four fields, so 2 becomes 0b10101010 (0xAA). Only
        // values 0-3 keep the fields separate.
        var packed = (graphic.PaletteAssign << 6)
                     | (graphic.PaletteAssign << 4)
                     | (graphic.PaletteAssign << 2)
                     | graphic.PaletteAssign;
        rom[paletteOffset] = (byte)packed;

        // Reused for every block. EncodeTile writes 16 ROM bytes per 64-pixel block.
        var blockBuffer = new byte[64];
        for (var i = 0; i < graphic.PatternTableBlockCount; i++)
        {
            Array.Copy(graphic.PatternTableBitmap, i * 64, blockBuffer, 0, 64);
            ChrTileDecoder.EncodeTile(rom, patternTableOffset + (i << 4), blockBuffer);
        }
    }
}
