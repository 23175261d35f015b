using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Stateless helpers for reading per-class battle portrait data out of the
/// ROM's CHR, palette and palette-assignment tables.
/// </summary>
public static class ClassBattlePicReader
{
    public const int TileCount           = 32;
    /// <summary>
    /// Each tile decodes to 64 one-byte pixels, so 32 tiles give 2048 bytes.
    /// </summary>
    public const int PixelBitmapSize     = TileCount * 64;   // 2048
    /// <summary>
    /// 13 columns by 3 rows give 39 cells. Tiles 0 to 3 appear twice in the top two rows, and the
    /// last three cells of the top row are blank.
    /// </summary>
    public const int PicFormationColumns = 13;
    public const byte BlankCell          = 0xFF;

    /// <summary>
    /// The portrait cell arrangement, 13 columns by 3 rows: each value is the
    /// tile drawn at that cell, or <see cref="BlankCell"/>.
    /// </summary>
    public static ReadOnlySpan<byte> PicFormation => new byte[]
    {
         0,  1,  0,          1,  8,  9, 14, 15, 20, 21,   BlankCell, BlankCell, BlankCell,
         2,  3,  2,          3, 10, 11, 16, 17, 22, 23,   26,         27,         28,
         4,  5,  6,          7, 12, 13, 18, 19, 24, 25,   29,         30,         31,
    };

    public static byte[] ReadPixelBitmap(byte[] rom, ProjectData data, int classIndex)
    {
        // Each class takes 512 bytes, which is 32 tiles of 16 bytes. Class 3, for example, starts
        // 1536 bytes in.
        int picOffset = data.RomValues.GetOffset("BattleChrOffset") + (classIndex << 9);
        var bitmap = new byte[PixelBitmapSize];
        for (int i = 0; i < TileCount; i++)
            Array.Copy(ChrTileDecoder.DecodeTile(rom, picOffset + i * 16), 0, bitmap, i * 64, 64);
        return bitmap;
    }

    public static int ReadPalAssign(byte[] rom, ProjectData data, int classIndex)
    {
        int entryOffset = data.RomValues.GetOffset("BattlePaletteAssignment") + classIndex;
        // Only the low two bits count, which selects one of four palettes.
        return rom[entryOffset] & 3;
    }

    public static byte[] ReadPalette(byte[] rom, ProjectData data, int palAssign)
    {
        var palette = new byte[4];
        // Palettes are 4 bytes apart and the first byte is skipped. For example, palAssign 2 reads
        // from offset + 9.
        int paletteOffset = data.RomValues.GetOffset("BattlePaletteOffset") + (palAssign << 2) + 1;
        palette[1] = rom[paletteOffset + 0];
        palette[2] = rom[paletteOffset + 1];
        palette[3] = rom[paletteOffset + 2];
        // Slot 0 is always 15, whatever the ROM holds in the skipped byte.
        palette[0] = 15;
        return palette;
    }
}
