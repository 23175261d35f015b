using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Equivalent of dialog.pas Render_Battle_Chrs_Click + pict_Fight / pict_ChrClick handlers.
/// </summary>
public static class BattlePatternTableGraphicReader
{
    /// <summary>128 tile blocks per NES monster pattern bank, indexed from 0 to 127.</summary>
    public const int BlockCount = 128;

    /// <summary>Each tile block is 8x8 decoded pixels of one byte each = 64 bytes.</summary>
    public const int BytesPerBlock = 64;

    /// <summary>The preview is 12 blocks wide and 10 blocks tall (dialog.pas 96x80).</summary>
    public const int PreviewWidth = 96;
    public const int PreviewHeight = 80;

    /// <summary>
    /// These first blocks match RenderEnemySlot's tile offsets. The 4×4 images span blocks 18..33
    /// and 34..49, and the 6×6 images span 50..85 and 86..121. Blocks 0..17 and 122..127 have no
    /// place in the preview.
    /// </summary>
    public static readonly SpriteSlot[] SpriteSlots =
    [
        new(18, 4, 0, 0),
        new(34, 4, 32, 0),
        new(50, 6, 0, 32),
        new(86, 6, 48, 32),
    ];

    /// <summary>
    /// X and Y are pixel positions in the preview, and TileSize is the number of tiles per side.
    /// </summary>
    public sealed record SpriteSlot(int FirstBlock, int TileSize, int X, int Y);

    /// <summary>Renders a bitmap as the 96x80 tile grid with its four sprite images drawn in place.</summary>
    public static byte[] RenderPreview(byte[] bitmap, uint[] colors)
    {
        var pixels = new byte[PreviewWidth * PreviewHeight * 4];
        // 96 * 10 * 8 covers every preview pixel, so everything starts as colors[0], including the
        // uncovered 32×32 corner at x 64, y 0.
        for (int i = 0; i < PreviewWidth * 10 * 8; i++)
        {
            WriteBgra(pixels, i * 4, colors[0]);
        }

        foreach (var slot in SpriteSlots)
        {
            for (int i = 0; i < slot.TileSize * slot.TileSize; i++)
            {
                int x = slot.X + (i % slot.TileSize) * 8;
                int y = slot.Y + (i / slot.TileSize) * 8;
                int block = (slot.FirstBlock + i) * BytesPerBlock;
                for (int py = 0; py < 8; py++)
                {
                    for (int px = 0; px < 8; px++)
                    {
                        int offset = ((y + py) * PreviewWidth + x + px) * 4;
                        // Each bitmap byte is a color index and must be below colors.Length.
                        WriteBgra(pixels, offset, colors[bitmap[block + py * 8 + px]]);
                    }
                }
            }
        }

        return pixels;
    }

    /// <summary>The preview pixel where a block index is drawn, or null when no sprite image holds it.</summary>
    public static (int X, int Y)? LocateBlock(int blockIndex)
    {
        foreach (var slot in SpriteSlots)
        {
            int offset = blockIndex - slot.FirstBlock;
            if (offset >= 0 && offset < slot.TileSize * slot.TileSize)
            {
                return (slot.X + (offset % slot.TileSize) * 8, slot.Y + (offset / slot.TileSize) * 8);
            }
        }

        return null;
    }

    /// <summary>The block index under a preview pixel, or -1 outside the mapped sprites.</summary>
    public static int BlockAt(int x, int y)
    {
        foreach (var slot in SpriteSlots)
        {
            int size = slot.TileSize * 8;
            if (x >= slot.X && x < slot.X + size && y >= slot.Y && y < slot.Y + size)
            {
                // The slots don't overlap, so BlockAt and LocateBlock invert each other for blocks
                // 18..121.
                return slot.FirstBlock + ((y - slot.Y) / 8) * slot.TileSize + (x - slot.X) / 8;
            }
        }

        // -1 is also returned for the empty corner at x 64..95, y 0..31.
        return -1;
    }

    private static void WriteBgra(byte[] pixels, int offset, uint rgb)
    {
        pixels[offset] = (byte)(rgb & 0xFF);
        pixels[offset + 1] = (byte)((rgb >> 8) & 0xFF);
        pixels[offset + 2] = (byte)((rgb >> 16) & 0xFF);
        pixels[offset + 3] = 0xFF;
    }

    public static byte[] ReadBitmap(byte[] rom, ProjectData data, int patternTableIndex)
    {
        int offset = RomValueListExtensions.GetOffset(data.RomValues, "BattlePatternTableOffset") + (patternTableIndex << 11);
        // The result is laid out tile by tile, 64 bytes each and 8192 in all, rather than as rows
        // of one image. Tile i comes from the 16 bytes at offset + i*16.
        var bitmap = new byte[BlockCount * BytesPerBlock];
        for (int i = 0; i < BlockCount; i++)
        {
            Array.Copy(ChrTileDecoder.DecodeTile(rom, offset + (i << 4)), 0, bitmap, i * BytesPerBlock, BytesPerBlock);
        }

        return bitmap;
    }
}
