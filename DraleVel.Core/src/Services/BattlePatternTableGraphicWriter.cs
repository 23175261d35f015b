using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Equivalent of dialog.pas's Render_Battle_Chrs_Click. The NES bitmap stores two bits per pixel,
/// bitplane 0 of each row followed by bitplane 1 of each row, where the Graphic Viewer works with
/// one decoded byte per pixel. Each decoded tile is staged back into a buffer and
/// ChrTileDecoder.EncodeTile produces the real NES bytes.
/// </summary>
public static class BattlePatternTableGraphicWriter
{
    /// <summary>
    /// The bitmap must use ReadBitmap's layout and hold at least 8192 bytes. All 128 tiles of the
    /// bank, 2048 ROM bytes, are overwritten.
    /// </summary>
    public static void WriteBitmap(byte[] rom, ProjectData data, int patternTableIndex, byte[] bitmap)
    {
        int offset = RomValueListExtensions.GetOffset(data.RomValues, "BattlePatternTableOffset") + (patternTableIndex << 11);
        var tile = new byte[BattlePatternTableGraphicReader.BytesPerBlock];
        for (int i = 0; i < BattlePatternTableGraphicReader.BlockCount; i++)
        {
            Array.Copy(bitmap, i * BattlePatternTableGraphicReader.BytesPerBlock, tile, 0, BattlePatternTableGraphicReader.BytesPerBlock);
            ChrTileDecoder.EncodeTile(rom, offset + (i << 4), tile);
        }
    }
}
