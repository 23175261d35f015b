namespace DraleVel.Services;

/// <summary>The geometry of a 32x30 NES screen and its 64-byte attribute table - see
/// <see cref="GraphicScreenAttributes"/> for the semantics. No ROM and no UI here.</summary>
public static class GraphicScreenLayout
{
    public const int Columns = 32, Rows = 30;
    /// <summary>
    /// 960 tile bytes plus 64 attribute bytes make 1024.
    /// </summary>
    public const int TileBytes = Columns * Rows, AttributeBytes = 64, TotalBytes = TileBytes + AttributeBytes;

    public const int StoryTopRows = 16;
    /// <summary>
    /// 16 rows are four attribute-byte rows of 8 bytes each.
    /// </summary>
    public const int StoryTopAttributeBytes = 32;

    private const int StoryBoxLeft = 4;
    private const int StoryBoxTop = 4;
    private const int StoryBoxRight = 22;
    private const int StoryBoxBottom = 16;

    /// The top 32 attribute bytes of the screen, with the story box area cleared to palette 0.
    public static byte[] StorySecondaryAttributes(ReadOnlySpan<byte> attributes)
    {
        var view = attributes[..StoryTopAttributeBytes].ToArray();
        // Even bounds stepped by 2 clear each quadrant of columns 4-21, rows 4-15, once, all
        // inside the top 32 bytes.
        for (var row = StoryBoxTop; row < StoryBoxBottom; row += 2)
            for (var column = StoryBoxLeft; column < StoryBoxRight; column += 2)
                SetPalette(view, column, row, 0);

        return view;
    }

    /// The screen's tiles as an image layout: each cell's slot (its own slot, or one past the own
    /// ones by tile number when it has none), its palette, and whether it is locked.
    public static ChrImageLayout ImageLayout(ReadOnlySpan<byte> tiles,
        ReadOnlySpan<byte> attributes, ReadOnlySpan<int> ownSlot, int ownCount)
    {
        var slots = new int[TileBytes];
        var palettes = new byte[TileBytes];
        var locked = new bool[TileBytes];

        for (var i = 0; i < TileBytes; i++)
        {
            // ownSlot is indexed by tile number, so it needs 256 entries, and a negative value
            // means no own slot.
            var own = ownSlot[tiles[i]];
            // With ownCount 40, tile 5 without a slot of its own goes to slot 45.
            slots[i] = own >= 0 ? own : ownCount + tiles[i];
            palettes[i] = (byte)PaletteAt(attributes, i % Columns, i / Columns);
            locked[i] = own < 0;
        }

        return new ChrImageLayout(Columns, Rows, slots, palettes) { CellLocked = locked };
    }

    /// One byte covers a 4x4-tile block.
    private static int AttributeIndex(int column, int row) => (row / 4 * 8) + (column / 4);

    /// TL=0, TR=2, BL=4, BR=6.
    private static int Shift(int column, int row) => (row / 2 % 2 * 4) + (column / 2 % 2 * 2);

    /// Every 2x2-tile area, left to right within each of 15 rows.
    public static IEnumerable<(int Column, int Row)> Areas()
    {
        for (var row = 0; row < Rows; row += 2)
            for (var column = 0; column < Columns; column += 2)
                yield return (column, row);
    }

    public static int PaletteAt(ReadOnlySpan<byte> attributes, int column, int row) =>
        (attributes[AttributeIndex(column, row)] >> Shift(column, row)) & 0b11;

    /// Leaves every other quadrant's palette alone; false when nothing changed.
    public static bool SetPalette(Span<byte> attributes, int column, int row, int palette)
    {
        var index = AttributeIndex(column, row);
        var shift = Shift(column, row);
        // Palettes outside 0-3 keep their low two bits, so 5 writes 1.
        var value = (byte)((attributes[index] & ~(0b11 << shift)) | ((palette & 0b11) << shift));
        if (value == attributes[index]) return false;

        attributes[index] = value;
        return true;
    }
}
