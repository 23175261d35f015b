using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Equivalent of dialogV2.pas Enemy_Sprite render functions. These produce pixel buffers that the
/// Avalonia layer converts to Avalonia.Media.Imaging.WriteableBitmap via the canonical renderer
/// and BitmapPixelDecoder. Nothing in this file touches Avalonia types.
/// </summary>
public static class BattleGraphicsRenderer
{
    /// <summary>
    /// Renders one small-enemy slot (4×4 or 6×6 tiles at 8px each) to BGRA bytes. Pixels of color
    /// index 0 stay transparent so the enemy can be composited over the caller's background.
    /// </summary>
    /// <param name="rom">Loaded ROM.</param>
    /// <param name="data">Project ROM-value catalog.</param>
    /// <param name="patternTableIndex">0-7 selects one of eight monster sprite banks.</param>
    /// <param name="picAssignment">0=None, 1=4x4, 2=6x6, 3=MaxQty.</param>
    /// <param name="paletteIndex">Low byte of Palette1/Palette2 (the high nibble is the battle-type class).</param>
    /// <param name="sizePx">Output square dimension in pixels (4 tiles * 8 = 32, or 6*8 = 48).</param>
    public static byte[] RenderEnemySlot(byte[] rom, ProjectData data, int patternTableIndex, int picAssignment, byte paletteIndex, out int sizePx)
    {
        // Assignments 2 and 3 are the 6×6 images and 0 and 1 both draw 4×4, so sizePx is 48 or 32.
        int tileCount = picAssignment > 1 ? 6 : 4;
        sizePx = tileCount * 8;

        // A monster bank is 128 tiles of 16 bytes, which is 2048 bytes and the reason for the
        // shift by 11.
        int patternBase = RomValueListExtensions.GetOffset(data.RomValues, "BattlePatternTableOffset") + (patternTableIndex << 11);
        // The four images start at tiles 18, 34, 50 and 86 of the bank. The offsets are 288 bytes,
        // then +256 for the 16 tiles of a 4×4, +256, and +576 for the 36 tiles of a 6×6.
        // Assignment 3 lands on 288+256+256+576 = 1376, which is tile 86.
        int tileOffset = patternBase + 288;
        if (picAssignment > 0)
        {
            tileOffset += 256;
        }

        if (picAssignment > 1)
        {
            tileOffset += 256;
        }

        if (picAssignment > 2)
        {
            tileOffset += 576;
        }

        // Each palette is four bytes, so paletteIndex 3 reads bytes 12..15 past the palette base.
        int paletteBase = RomValueListExtensions.GetOffset(data.RomValues, "BattleEnemyPaletteOffset") + (paletteIndex << 2);
        var colors = new uint[4];
        // Entry 0 is never read because index-0 pixels are skipped, so only three colors are
        // loaded.
        for (int i = 1; i < 4; i++)
        {
            colors[i] = NesPalette.Colors[rom[paletteBase + i]];
        }

        // A new array is all zero, so pixels left untouched have alpha 0 and Blit passes over
        // them.
        byte[] pixels = new byte[sizePx * sizePx * 4];

        // Tiles are decoded from the CHR bank and plotted row-major across the sprite canvas.
        int tileBase = tileOffset;
        for (int ty = 0; ty < tileCount; ty++)
        {
            for (int tx = 0; tx < tileCount; tx++)
            {
                // Tiles are stored one after another in row-major order, so a 4×4 image reads 16
                // consecutive tiles and a 6×6 reads 36.
                byte[] tile = ChrTileDecoder.DecodeTile(rom, tileBase);
                for (int py = 0; py < 8; py++)
                {
                    for (int px = 0; px < 8; px++)
                    {
                        byte idx = tile[py * 8 + px];
                        if (idx == 0)
                        {
                            continue;
                        }

                        int outIdx = ((ty * 8 + py) * sizePx + (tx * 8 + px)) * 4;
                        WriteBgra(pixels, outIdx, colors[idx], opaque: true);
                    }
                }

                tileBase += 16;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Renders a fiend or chaos custom map. Width/height are graphic-table dependent (fiend 64×64,
    /// chaos 112×96); caller passes the right tableOffset pair from the graphic table value list.
    /// </summary>
    public static byte[] RenderFiendOrChaos(
        byte[] rom,
        ProjectData data,
        int patternTableIndex,
        int drawTableOffset,
        int paletteTableOffset,
        byte pal0,
        byte pal1,
        bool chaos,
        out int widthPx,
        out int heightPx)
    {
        // Chaos is 14×12 tiles (112×96 px) and a fiend is 8×8 tiles (64×64 px).
        int tilesW = chaos ? 14 : 8;
        int tilesH = chaos ? 12 : 8;
        widthPx = tilesW * 8;
        heightPx = tilesH * 8;

        int palBase = RomValueListExtensions.GetOffset(data.RomValues, "BattleEnemyPaletteOffset");
        // The pal0 palette is used where the grid holds 1, and the pal1 palette where it holds 2.
        int pal0Offset = palBase + (pal0 << 2);
        int pal1Offset = palBase + (pal1 << 2);

        // Palettes 0 and 3 are fixed; palettes 1 and 2 come from the battle's two palette indexes.
        var localPalettes = new byte[][]
        {
            new byte[] { 0x0F, 0x0A, 0x1A, 0x2A },
            new[] { rom[pal0Offset], rom[pal0Offset + 1], rom[pal0Offset + 2], rom[pal0Offset + 3] },
            new[] { rom[pal1Offset], rom[pal1Offset + 1], rom[pal1Offset + 2], rom[pal1Offset + 3] },
            new byte[] { 0x0F, 0x00, 0x0F, 0x30 },
        };

        // Each palette-table byte fills a 2×2 cell of the shift grid; bits D6..D4..D2..D0
        // map to (1,1),(1,0),(0,1),(0,0).
        var shift = new byte[8, 8];
        // The 16 bytes at paletteTableOffset fill the 8×8 grid, four bytes for each pair of grid
        // rows.
        int pIdx = 0;
        for (int y = 0; y < 8; y += 2)
        {
            for (int x = 0; x < 8; x += 2)
            {
                byte pnib = rom[paletteTableOffset + pIdx];
                shift[y + 1, x + 1] = (byte)((pnib >> 6) & 3);
                shift[y + 1, x] = (byte)((pnib >> 4) & 3);
                shift[y, x + 1] = (byte)((pnib >> 2) & 3);
                shift[y, x] = (byte)(pnib & 3);
                pIdx++;
            }
        }

        int patternBase = RomValueListExtensions.GetOffset(data.RomValues, "BattlePatternTableOffset") + (patternTableIndex << 11);
        var pixels = new byte[widthPx * heightPx * 4];

        int drawIdx = drawTableOffset;
        for (int ty = 0; ty < tilesH; ty++)
        {
            for (int tx = 0; tx < tilesW; tx++)
            {
                // Each draw-table byte is a tile number within the bank, multiplied by the 16
                // bytes per tile.
                int tileOffset = (rom[drawIdx] << 4) + patternBase;
                byte[] chr = ChrTileDecoder.DecodeTile(rom, tileOffset);

                // Each grid cell covers 2×2 tiles. Chaos reads cells 1..7, since tx 13 gives cell
                // 7. A fiend adds one more, so its 8×8 tiles read cells 2..5 only.
                int shiftX = (tx >> 1) + 1;
                int shiftY = (ty >> 1) + 1;
                if (!chaos)
                {
                    shiftX += 1;
                    shiftY += 1;
                }

                // Each drawn tile picks one of 4 candidate palettes based on its position in the shift grid.
                byte[] pal = localPalettes[shift[shiftY, shiftX]];

                for (int py = 0; py < 8; py++)
                {
                    for (int px = 0; px < 8; px++)
                    {
                        byte chrIdx = chr[py * 8 + px];
                        // Index 0 goes through the palette like any other color, so fiend and
                        // chaos maps are fully opaque.
                        byte nesIdx = pal[chrIdx];
                        int oi = ((ty * 8 + py) * widthPx + (tx * 8 + px)) * 4;
                        WriteBgra(pixels, oi, NesPalette.Colors[nesIdx], opaque: true);
                    }
                }

                // The draw table is one byte per tile in row-major order, which is 64 bytes for a
                // fiend and 168 for chaos.
                drawIdx++;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Composes a battle's fight canvas from four enemy slot pixel buffers, matching dialogV2.pas's
    /// blit layouts (RecalculateBattle / type1..type4). CanvasW/H equals dialog.pas bmp4 (120×100).
    /// </summary>
    /// <param name="battleType">Battle class: 0=small enemy, 1=large enemy, 2=mixed, 3=fiend, 4=chaos.</param>
    /// <param name="picAssignment">Per-slot picture assignment, used by small/large composition.</param>
    /// <param name="slotPixels">BGRA buffers per slot.</param>
    /// <param name="slotSizePx">Square dimension of each slot buffer.</param>
    /// <param name="qty">Per-slot enemy quantity, used to lay out repeated enemies.</param>
    /// <param name="fiendChaosPixels">BGRA fiend or chaos map, required for battle types 3 and 4.</param>
    /// <param name="fiendChaosWidth">Width of the fiend or chaos map.</param>
    /// <param name="fiendChaosHeight">Height of the fiend or chaos map.</param>
    public static (byte[] Pixels, int Width, int Height) ComposePreview(
        int battleType,
        int[] picAssignment,
        byte[][] slotPixels,
        int[] slotSizePx,
        int[] qty,
        byte[]? fiendChaosPixels,
        int fiendChaosWidth,
        int fiendChaosHeight)
    {
        // The canvas is a fixed 120×100. It starts all zero, so any area no enemy covers stays
        // transparent.
        const int cw = 120;
        const int ch = 100;
        var canvas = new byte[cw * ch * 4];

        // Battle types outside 0..4 return the blank canvas.
        switch (battleType)
        {
            case 0:
                // type1 base(32) double(64) triple(32). Delphi counts remain = 9 here.
                DrawSmallEnemies(canvas, cw, ch, picAssignment, slotPixels, slotSizePx, qty, remain: 9);
                break;
            case 1:
                // type2: laid out via "case 4: inc(x, 48)" branch — 4 large enemies in a 2×2 grid.
                DrawLargeEnemies(canvas, cw, ch, picAssignment, slotPixels, slotSizePx, qty, remain: 4);
                break;
            case 2:
                // type3: large grid first, then stacked smalls in the lower row.
                DrawLargeEnemies(canvas, cw, ch, picAssignment, slotPixels, slotSizePx, qty, remain: 2);
                DrawSmallEnemies(canvas, cw, ch, picAssignment, slotPixels, slotSizePx, qty, remain: 6);
                break;
            case 3:
                // Fiend sits centered (Delphi: Delta*1+24, Delta*1+16 against bmp4 at top-left origin).
                if (fiendChaosPixels is not null)
                {
                    // A 64×64 fiend placed at (24,16) spans x 24..87 and y 16..79.
                    Blit(canvas, cw, ch, fiendChaosPixels, fiendChaosWidth, fiendChaosHeight, 24, 16);
                }

                break;
            case 4:
                if (fiendChaosPixels is not null)
                {
                    // A 112×96 chaos at the origin fits inside 120×100 without clipping.
                    Blit(canvas, cw, ch, fiendChaosPixels, fiendChaosWidth, fiendChaosHeight, 0, 0);
                }

                break;
        }

        return (canvas, cw, ch);
    }

    private static void DrawSmallEnemies(
        byte[] canvas,
        int cw,
        int ch,
        int[] picAssignment,
        byte[][] slotPixels,
        int[] slotSizePx,
        int[] qty,
        int remain)
    {
        // Y offsets, chosen by the remaining count modulo 3.
        int[] yOffsets = [32, 64, 0];
        // In a mixed battle the smalls start at x 48, to the right of the single large column. Two
        // columns of 32 px then end at x 112.
        int xOffset = remain == 6 ? 48 : 0;

        int row = 0;
        // The remain count is shared across slots and counts down, so earlier slots take space
        // first and later slots may draw nothing.
        for (int slot = 0; slot < 4 && remain > 0; slot++)
        {
            // Assignments 2 and 3 are drawn by DrawLargeEnemies, so only 0 and 1 are drawn here.
            if (picAssignment[slot] > 1)
            {
                continue; // Slot is a large enemy
            }

            int count = qty[slot];
            // A qty of zero or less draws nothing, and larger quantities are clamped to the space
            // left.
            if (count > remain)
            {
                count = remain;
            }

            for (int i = 0; i < count; i++)
            {
                // Each column holds three smalls, and the next column starts 32 px to the right.
                if (row == 3)
                {
                    xOffset += 32;
                    row = 0;
                }

                // Both callers start remain at a multiple of 3, so remain % 3 cycles 0, 2, 1 in
                // step with row. Each column therefore fills y 32, then 0, then 64.
                int yOffset = yOffsets[remain % 3];

                var pixels = slotPixels[slot];
                if (pixels is not null)
                {
                    Blit(canvas, cw, ch, pixels, slotSizePx[slot], slotSizePx[slot], xOffset, yOffset);
                }

                remain--;
                row++;
            }
        }
    }

    private static void DrawLargeEnemies(
        byte[] canvas,
        int cw,
        int ch,
        int[] picAssignment,
        byte[][] slotPixels,
        int[] slotSizePx,
        int[] qty,
        int remain)
    {
        int xOffset = 0;
        int yOffset = 0;
        int row = 0;

        for (int slot = 0; slot < 4 && remain > 0; slot++)
        {
            // Assignments 0 and 1 are drawn by DrawSmallEnemies, so only 2 and 3 are drawn here.
            if (picAssignment[slot] < 2)
            {
                continue; // Slot is a small enemy
            }

            int count = qty[slot];
            if (count > remain)
            {
                count = remain;
            }

            for (int i = 0; i < count; i++)
            {
                // Each column holds two larges. After (0,0) and (0,48), yOffset is 96, so
                // subtracting 96 returns to the top of the next column at x 48.
                if (row == 2)
                {
                    xOffset += 48;
                    yOffset -= 96;
                    row = 0;
                }

                var pixels = slotPixels[slot];
                if (pixels is not null)
                {
                    Blit(canvas, cw, ch, pixels, slotSizePx[slot], slotSizePx[slot], xOffset, yOffset);
                }

                yOffset += 48;
                remain--;
                row++;
            }
        }
    }

    private static void Blit(byte[] dst, int dstW, int dstH, byte[] src, int srcW, int srcH, int x, int y)
    {
        for (int sy = 0; sy < srcH; sy++)
        {
            int dy = y + sy;
            // Source pixels that fall outside the destination are clipped, so offsets may push
            // part of the image off the canvas.
            if (dy < 0 || dy >= dstH)
            {
                continue;
            }

            for (int sx = 0; sx < srcW; sx++)
            {
                int dx = x + sx;
                if (dx < 0 || dx >= dstW)
                {
                    continue;
                }

                int sIdx = (sy * srcW + sx) * 4;
                // Alpha-0 pixels leave the destination unchanged, and every other pixel overwrites
                // it, alpha included.
                if (src[sIdx + 3] == 0)
                {
                    continue; // Source pixel is fully transparent
                }

                int dIdx = (dy * dstW + dx) * 4;
                dst[dIdx] = src[sIdx];
                dst[dIdx + 1] = src[sIdx + 1];
                dst[dIdx + 2] = src[sIdx + 2];
                dst[dIdx + 3] = src[sIdx + 3];
            }
        }
    }

    private static void WriteBgra(byte[] pixels, int offset, uint rgb, bool opaque)
    {
        // rgb is read as 0xRRGGBB and written in B, G, R, A byte order.
        pixels[offset] = (byte)(rgb & 0xFF);
        pixels[offset + 1] = (byte)((rgb >> 8) & 0xFF);
        pixels[offset + 2] = (byte)((rgb >> 16) & 0xFF);
        pixels[offset + 3] = opaque ? (byte)0xFF : (byte)0x00;
    }
}
