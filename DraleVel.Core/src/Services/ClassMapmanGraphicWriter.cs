using System;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes a class's overworld walk-sprite bitmap and palette back. Symmetric with
/// <see cref="ClassMapmanGraphicReader"/>.
/// </summary>
public static class ClassMapmanGraphicWriter
{
    /// <summary>
    /// Encodes the 16 tiles of the bitmap back into the class slot's mapman-graphic
    /// block at the positions given by <see cref="LocalSpriteGraphicReader.PicFormation"/> -
    /// the inverse of the reader's gather.
    /// </summary>
    public static void WritePixelBitmap(byte[] rom, ProjectData data, int classIndex, byte[] bitmap)
    {
        var romOffset = data.RomValues.GetOffset("MapmanGraphicOffset") + (classIndex << 8);
        var tile = new byte[64];

        for (var i = 0; i < 16; i++)
        {
            // The bitmap must hold at least 1024 bytes, with tile i at bytes i*64 to i*64+63.
            Array.Copy(bitmap, i * 16 * 4, tile, 0, tile.Length);
            var t = LocalSpriteGraphicReader.PicFormation[i];
            ChrTileDecoder.EncodeTile(rom, romOffset + (t * 16), tile);
        }
    }

    /// <summary>
    /// Writes a class slot's 8-byte walk-sprite palette back: the odd entries into the
    /// overworld palette, entries 2 and 6 into the class's mapman palette pair.
    /// </summary>
    public static void WritePalette(byte[] rom, ProjectData data, int classIndex, byte[] palette)
    {
        var owPaletteOffset = data.RomValues.GetOffset("OverworldPaletteOffset") + 16;

        // The overworld palette offset does not depend on classIndex, so these odd entries change
        // for every class. Its bytes at entries 2 and 6 are never written, since the reader takes
        // those from the class pair.
        rom[owPaletteOffset + 1] = palette[1];
        rom[owPaletteOffset + 3] = palette[3];
        rom[owPaletteOffset + 5] = palette[5];
        rom[owPaletteOffset + 7] = palette[7];

        var mapmanPaletteOffset = data.RomValues.GetOffset("MapmanPaletteOffset") + (classIndex << 1);
        // Entries 0 and 4 are fixed values and are not written.
        rom[mapmanPaletteOffset] = palette[2];
        rom[mapmanPaletteOffset + 1] = palette[6];
    }
}
