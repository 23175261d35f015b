using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Where each 8x8 cell of a CHR image takes its pixels from: the block each
/// cell draws, its palette group, whether it is mirrored and whether it is
/// locked. The <see cref="ProjectData"/> knows where the graphic's bytes live;
/// this describes how they are arranged in the picture.
/// </summary>
public sealed record ChrImageLayout(
    int WidthInCells,
    int HeightInCells,
    // The block drawn at each cell, or -1 for a cell that draws no block.
    int[] CellBlocks,
    // The palette group at each cell.
    byte[] CellGroups,
    // The cells flipped across their vertical axis, or null.
    bool[] CellMirrored = null)
{
    public int PixelWidth => WidthInCells * 8;
    public int PixelHeight => HeightInCells * 8;

    /// <summary>
    /// A null mirroring array means no cell is mirrored.
    /// </summary>
    public bool IsMirrored(int cell) => CellMirrored != null && CellMirrored[cell];

    /// <summary>The index into a block's stored pixels at block pixel x,y,
    /// accounting for the cell's mirroring.</summary>
    public int BlockPixel(int cell, int x, int y) =>
        y * 8 + (IsMirrored(cell) ? 7 - x : x);

    /// <summary>The cells whose blocks an import must leave unchanged, or null.</summary>
    public bool[] CellLocked { get; init; }

    /// <summary>
    /// A null lock array means no cell is locked.
    /// </summary>
    public bool IsLocked(int cell) => CellLocked != null && CellLocked[cell];

    /// <summary>The natural block-per-cell arrangement: cell i draws block i.</summary>
    public static ChrImageLayout Sequential(int widthInCells, int heightInCells, Func<int, byte> groupOf = null)
    {
        int cells = widthInCells * heightInCells;
        var blocks = new int[cells];
        var groups = new byte[cells];
        for (int i = 0; i < cells; i++)
        {
            blocks[i] = i;
            groups[i] = groupOf != null ? groupOf(i) : (byte)0;
        }
        // No mirroring or lock array is passed, so every cell reads its block unmirrored and
        // unlocked.
        return new ChrImageLayout(widthInCells, heightInCells, blocks, groups);
    }

    /// <summary>
    /// A strip of frames placed side by side in order. Each cell keeps the
    /// block and mirroring its frame gives it; cells no frame covers draw
    /// nothing.
    /// </summary>
    public static ChrImageLayout FrameStrip(IReadOnlyList<GraphicFrame> frames, Func<GraphicFrame, byte> groupOf = null)
    {
        // Frames may differ in height, so the strip is as tall as its tallest
        // frame.
        int width = frames.Sum(f => f.WidthInTiles);
        // An empty frame list gives a 0x0 layout with no cells.
        int height = frames.Count == 0 ? 0 : frames.Max(f => f.HeightInTiles);
        var blocks = new int[width * height];
        var groups = new byte[blocks.Length];
        var mirrored = new bool[blocks.Length];
        // Cells no frame covers stay at -1, so Export leaves their pixels at index 0.
        Array.Fill(blocks, -1);
        int x0 = 0;
        foreach (var frame in frames)
        {
            byte group = groupOf != null ? groupOf(frame) : (byte)0;
            for (int i = 0; i < frame.Cells.Count; i++)
            {
                // Frame cells are row-major within the frame. For example, in a strip 5 cells
                // wide, cell 3 of a frame 2 wide placed at x0 = 3 is row 1, column 1, so target =
                // 1*5 + 3 + 1 = 9.
                int target = (i / frame.WidthInTiles) * width + x0 + i % frame.WidthInTiles;
                blocks[target] = frame.Cells[i].Tile;
                groups[target] = group;
                mirrored[target] = frame.Cells[i].Mirrored;
            }
            x0 += frame.WidthInTiles;
        }
        return new ChrImageLayout(width, height, blocks, groups, mirrored);
    }
}

/// <summary>The colours a graphic's blocks may draw, four per palette
/// group, and which of them are transparent.</summary>
public sealed record ChrImagePalette(uint[] Colors, bool[] Transparent)
{
    /// <summary>
    /// Colours past the last full group of four belong to no group.
    /// </summary>
    public int GroupCount => Colors.Length / 4;

    public static ChrImagePalette Opaque(uint[] colors) =>
        new ChrImagePalette(colors, new bool[colors.Length]);
}

/// <summary>The outcome of importing an edited image: the new bitmap and
/// counts of what the import changed.</summary>
public sealed record ChrImageImportResult
{
    public string Error { get; init; }
    public byte[] Bitmap { get; init; } = Array.Empty<byte>();

    /// <summary>Pixels whose colour is not in their cell's palette group and
    /// were written as the group's nearest colour.</summary>
    public int MismatchedPixels { get; init; }
    public int MismatchedCells { get; init; }

    /// <summary>Blocks the image drew in more than one new way; the first
    /// new drawing is kept.</summary>
    public int ConflictingBlocks { get; init; }

    /// <summary>Locked cells the image changed. Their blocks are left as
    /// they were.</summary>
    public int ChangedLockedCells { get; init; }

    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>Whether any block of the bitmap changed.</summary>
    public bool HasChanges { get; init; }

    /// <summary>Whether the result should be confirmed before it is written.</summary>
    public bool NeedsConfirmation =>
        MismatchedPixels > 0 || ConflictingBlocks > 0 ||
        ChangedLockedCells > 0 || Problems.Count > 0;
}

/// <summary>
/// Renders the graphic byte buffers of a <see cref="ProjectData"/> to indexed
/// images and turns an edited image back into bytes.
/// </summary>
/// <remarks>
/// Transparent palette slots are exported as <see cref="TransparentKey"/> and
/// flagged in the image, so they can be told apart from opaque colours when
/// the image comes back.
/// </remarks>
public static class ChrImageConverter
{
    /// <summary>Magenta, the colour a transparent palette slot is exported as.</summary>
    public const uint TransparentKey = 0xFF00FF;

    private const int BytesPerBlock = 64;

    /// <summary>Renders each cell's block with its palette group. A block
    /// holds 64 bytes, one 2-bit colour number per pixel.</summary>
    public static IndexedImage Export(byte[] bitmap, ChrImageLayout layout, ChrImagePalette palette)
    {
        var colors = new uint[palette.Colors.Length];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = palette.Transparent[i] ? TransparentKey : palette.Colors[i] & 0xFFFFFF;

        int width = layout.PixelWidth;
        var indices = new byte[width * layout.PixelHeight];
        for (int cell = 0; cell < layout.CellBlocks.Length; cell++)
        {
            int block = layout.CellBlocks[cell];
            if (block < 0) continue; // no block drawn at this cell

            // The stored 2-bit value is offset into the cell's group. For example, group 2 and
            // value 3 give index 11.
            int baseSlot = layout.CellGroups[cell] * 4;
            int cx = (cell % layout.WidthInCells) * 8;
            int cy = (cell / layout.WidthInCells) * 8;
            for (int p = 0; p < BytesPerBlock; p++)
                indices[(cy + p / 8) * width + cx + p % 8] =
                    (byte)(baseSlot + bitmap[block * BytesPerBlock + layout.BlockPixel(cell, p % 8, p / 8)]);
        }
        // Transparency flags are attached only when some slot is transparent. They are cloned so
        // the image does not share the palette's array.
        bool transparent = Array.IndexOf(palette.Transparent, true) >= 0;
        return new IndexedImage(width, layout.PixelHeight, colors, indices,
            transparent ? (bool[])palette.Transparent.Clone() : null);
    }

    /// <summary>
    /// Folds an edited image back into the bitmap buffer. Pixels are read by
    /// palette index when the image carries the graphic's own palette, and by
    /// colour otherwise.
    /// </summary>
    /// <remarks>
    /// Locked cells are only compared, never written. A block drawn by several
    /// cells takes the first drawing that differs from its current one; other
    /// differing drawings count as a conflict.
    /// </remarks>
    public static ChrImageImportResult Import(DecodedImage image, byte[] bitmap, ChrImageLayout layout, ChrImagePalette palette)
    {
        // The image must match the layout exactly. It is never cropped or padded.
        if (image.Width != layout.PixelWidth || image.Height != layout.PixelHeight)
            return new ChrImageImportResult
            {
                Error = $"The image is {image.Width}x{image.Height} pixels, but this graphic needs exactly " +
                        $"{layout.PixelWidth}x{layout.PixelHeight}.",
            };

        // Decided once for the whole image. Even with a matching palette, each pixel still falls
        // back to colour matching when its index is outside the cell's group.
        bool byIndex = PaletteMatches(image, palette);

        // Resolve every cell first, collecting the drawings of each block, as
        // a block may be drawn by several cells.
        var resolved = new Dictionary<int, List<byte[]>>();
        int mismatchedPixels = 0, mismatchedCells = 0, lockedChanges = 0;
        for (int cell = 0; cell < layout.CellBlocks.Length; cell++)
        {
            int block = layout.CellBlocks[cell];
            if (block < 0) continue; // no block drawn at this cell

            // This holds the group number, not a slot. ResolveSlot multiplies it by four.
            byte baseSlot = layout.CellGroups[cell];
            int cx = (cell % layout.WidthInCells) * 8;
            int cy = (cell / layout.WidthInCells) * 8;
            var sub = new byte[BytesPerBlock];
            int cellChanged = 0;
            for (int p = 0; p < BytesPerBlock; p++)
            {
                int x = cx + p % 8, y = cy + p / 8;
                // The drawing is kept in stored order, so a mirrored cell's pixels compare
                // directly with the block's bytes.
                int slot = layout.BlockPixel(cell, p % 8, p / 8);
                byte current = bitmap[block * BytesPerBlock + slot];
                sub[slot] = ResolveSlot(image, y * image.Width + x, baseSlot, current, palette, byIndex, out bool exact);
                if (!exact) cellChanged++;
            }

            // Mismatched pixels in locked cells are not counted. The cell is only compared.
            if (layout.IsLocked(cell))
            {
                // A locked cell is reported when changed, but its block keeps
                // its drawing.
                if (!bitmap.AsSpan(block * BytesPerBlock, BytesPerBlock).SequenceEqual(sub))
                    lockedChanges++;
            }
            else
            {
                mismatchedPixels += cellChanged;
                if (cellChanged > 0) mismatchedCells++;
                // Drawings are gathered in cell order, so the first drawing of a block comes from
                // its lowest-numbered unlocked cell.
                if (!resolved.TryGetValue(block, out var drawings))
                    resolved[block] = drawings = new List<byte[]>();
                drawings.Add(sub);
            }
        }

        // The caller's bitmap is left untouched. Blocks that no unlocked cell draws keep their
        // bytes.
        var result = (byte[])bitmap.Clone();
        int conflicting = 0;
        bool hasChanges = false;
        foreach (var (block, drawings) in resolved)
        {
            var current = bitmap.AsSpan(block * BytesPerBlock, BytesPerBlock);

            // The first drawing that differs from the block's current one is
            // kept; another differing drawing marks the block as conflicting.
            byte[] majority = null;
            bool conflict = false;
            // Drawings equal to the current block are skipped, so cells left unedited never cancel
            // an edit made in another cell.
            foreach (var candidate in drawings)
                if (!current.SequenceEqual(candidate))
                {
                    if (majority == null) majority = candidate;
                    else if (!majority.AsSpan().SequenceEqual(candidate)) conflict = true;
                }
            // A conflicting block is still written, using the first differing drawing.
            if (conflict) conflicting++;
            if (majority != null)
            {
                majority.CopyTo(result, block * BytesPerBlock);
                // Set only when a block's bytes actually differ from before.
                hasChanges = true;
            }
        }
        return new ChrImageImportResult
        {
            Bitmap = result, MismatchedPixels = mismatchedPixels, MismatchedCells = mismatchedCells,
            ConflictingBlocks = conflicting, ChangedLockedCells = lockedChanges, HasChanges = hasChanges,
        };
    }

    /// <summary>Whether the image's own palette starts with the graphic's
    /// colours, so its palette indices can be trusted.</summary>
    private static bool PaletteMatches(DecodedImage image, ChrImagePalette palette)
    {
        // The image palette may be longer. Only its first entries, as many as the graphic has, are
        // compared.
        if (image.Indices == null || image.Palette == null || image.Palette.Length < palette.Colors.Length)
            return false;
        for (int i = 0; i < palette.Colors.Length; i++)
        {
            uint expect = palette.Transparent[i] ? TransparentKey : palette.Colors[i] & 0xFFFFFF;
            // Alpha is ignored here. Export already wrote transparent slots as the key colour.
            if ((image.Palette[i] & 0xFFFFFF) != expect) return false;
        }
        return true;
    }

    /// <summary>
    /// The 4-colour slot a pixel means: by palette index while the image
    /// carries the graphic's own palette, else by colour within the cell's
    /// group. A pixel matching no slot takes the group's nearest opaque colour
    /// by RGB distance and is reported as not exact.
    /// </summary>
    private static byte ResolveSlot(DecodedImage image, int pixel, int group, byte current,
                                    ChrImagePalette palette, bool byIndex, out bool exact)
    {
        exact = true;
        int baseSlot = group * 4;

        // An index within the cell's own group is taken as it stands.
        if (byIndex)
        {
            byte slot = image.Indices[pixel];
            // Only indices inside the cell's group count. For example, group 1 accepts indices 4
            // to 7, and index 6 gives slot 2.
            if (slot / 4 == group && slot < palette.Colors.Length) return (byte)(slot % 4);
        }

        uint color = image.Argb[pixel];
        uint rgb = color & 0xFFFFFF;

        // An alpha below half, or the key colour, reads as transparent.
        bool transparent = color >> 24 < 128 || rgb == TransparentKey;

        int nearest = -1;
        long best = long.MaxValue;
        for (int s = 0; s < 4; s++)
        {
            int cellSlot = baseSlot + s;
            // A transparent slot matches any transparent pixel. An opaque slot needs alpha of at
            // least 128 and the exact RGB.
            if (palette.Transparent[cellSlot] ? transparent : color >> 24 >= 128 && (palette.Colors[cellSlot] & 0xFFFFFF) == rgb)
            {
                // The pixel keeps the value it already had when several
                // slots match it.
                if (s == current) return current;
                // If the current value is not among the matches, the lowest matching slot is used.
                if (nearest < 0) nearest = s;
            }
        }
        if (nearest >= 0) return (byte)nearest;

        // Only opaque slots are candidates. If all four slots are transparent, the pixel becomes
        // slot 0.
        exact = false;
        int closest = 0;
        for (int s = 0; s < 4; s++)
            if (!palette.Transparent[baseSlot + s])
            {
                // Squared distance is enough for comparison and avoids a square root.
                long d = ColorDistance(rgb, palette.Colors[baseSlot + s] & 0xFFFFFF);
                if (d < best) { best = d; closest = s; }
            }
        return (byte)closest;
    }

    private static long ColorDistance(uint a, uint b)
    {
        // The channel subtraction is unsigned and wraps. The cast to int restores the sign, so 10
        // - 20 gives -10. The largest sum, 3 * 255², fits easily.
        long dr = (int)((a >> 16 & 0xFF) - (b >> 16 & 0xFF));
        long dg = (int)((a >> 8 & 0xFF) - (b >> 8 & 0xFF));
        long db = (int)((a & 0xFF) - (b & 0xFF));
        return dr * dr + dg * dg + db * db;
    }
}
