using System;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads a class's overworld walk-sprite bitmap and palette.
/// </summary>
public static class ClassMapmanGraphicReader
{
    /// <summary>
    /// Decodes a class slot's 16 walk-sprite tiles (16 bytes each in ROM) into one
    /// 1024-byte buffer, 64 pixels per tile, placing tile i's data at
    /// <see cref="LocalSpriteGraphicReader.PicFormation"/>[i] in the class's block.
    /// </summary>
    public static byte[] ReadPixelBitmap(byte[] rom, ProjectData data, int classIndex)
    {
        // Each class has 256 bytes, made of sixteen 16-byte tiles, the same stride the copy/swap
        // service uses.
        var romOffset = data.RomValues.GetOffset("MapmanGraphicOffset") + (classIndex << 8);
        var dst = new byte[1024];

        for (var i = 0; i < 16; i++)
        {
            var t = LocalSpriteGraphicReader.PicFormation[i];
            // Stored tile t becomes the i-th 64-byte run of the output, so tiles come out in
            // PicFormation order.
            var pixel = ChrTileDecoder.DecodeTile(rom, romOffset + (t * 16));
            Array.Copy(pixel, 0, dst, i * 16 * 4, 16 * 4);
        }

        return dst;
    }

    /// <summary>
    /// Reads a class slot's 8-byte walk-sprite palette: the overworld palette entries,
    /// with entries 2 and 6 taken from the class's mapman palette pair.
    /// </summary>
    public static byte[] ReadPalette(byte[] rom, ProjectData data, int classIndex)
    {
        var result = new byte[8];

        var owPaletteOffset = data.RomValues.GetOffset("OverworldPaletteOffset") + 16;
        for (var i = 0; i < 8; i++)
        {
            result[i] = rom[owPaletteOffset + i];
        }

        var mapmanPaletteOffset = data.RomValues.GetOffset("MapmanPaletteOffset") + (classIndex << 1);
        // These are set after the loop, so the class's pair overrides the overworld bytes at
        // entries 2 and 6.
        result[2] = rom[mapmanPaletteOffset];
        result[6] = rom[mapmanPaletteOffset + 1];

        // Entries 0 and 4 are always 64.
        result[0] = 64;
        // Set last, so ROM bytes at entries 0 and 4 are never returned.
        result[4] = 64;

        return result;
    }
}
