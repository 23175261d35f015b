/*
 * Writes a class's battle portrait back into the ROM in place: 32 decoded tiles re-encoded as 2bpp
 * planar bytes, its palette assignment stored in two tables, and three of a palette's four
 * colours.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Stateless write helpers for per-class battle portrait data.
/// </summary>
public static class ClassBattlePicWriter
{
    public static void WritePixelBitmap(byte[] rom, ProjectData data, int classIndex, byte[] bitmap)
    {
        // Each class owns 512 bytes (classIndex << 9), 32 tiles of 16 bytes, so class 2 starts
        // 1024 bytes in.
        int picOffset = data.RomValues.GetOffset("BattleChrOffset") + (classIndex << 9);
        var tile      = new byte[64];
        for (int i = 0; i < 32; i++)
        {
            Array.Copy(bitmap, i * 64, tile, 0, 64);
            ChrTileDecoder.EncodeTile(rom, picOffset + i * 16, tile);
        }
    }

    public static void WritePalAssign(byte[] rom, ProjectData data, int classIndex, int palAssign)
    {
        rom[data.RomValues.GetOffset("BattlePaletteAssignment") + classIndex] = (byte)palAssign;
        rom[data.RomValues.GetOffset("CharBattlePaletteAssignment2") + classIndex] = (byte)palAssign;
    }

    public static void WritePalette(byte[] rom, ProjectData data, int palAssign, byte[] palette)
    {
        // Colour 0 has no byte here: the slot's first byte is skipped and palette[0] is never
        // stored.
        int paletteOffset = data.RomValues.GetOffset("BattlePaletteOffset") + (palAssign << 2) + 1;
        rom[paletteOffset + 0] = palette[1];
        rom[paletteOffset + 1] = palette[2];
        rom[paletteOffset + 2] = palette[3];
    }
}
