using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// One colour slot of a graphic's palette. With an OffsetName the colour is the ROM byte at that
/// RomValue plus ByteOffset (editable, keyed by that location); without one it is the fixed
/// FixedNesIndex that the game sets elsewhere.
/// </summary>
public sealed record GraphicPaletteEntry(string Label, string? OffsetName, byte FixedNesIndex)
{
    public int ByteOffset { get; init; }
    public bool IsTransparent { get; init; }
    public string? SaveTarget { get; init; }

    /// <summary>Null for fixed entries; entries naming the same ROM byte share a key.</summary>
    public string? Key => OffsetName is null ? null : $"{OffsetName}+{ByteOffset}";

    public bool IsEditable => OffsetName is not null;
}

/// <summary>A named set of four palette entries a graphic can be drawn in.</summary>
public sealed record GraphicPaletteVariant(string Name, IReadOnlyList<GraphicPaletteEntry> Entries);

/// <summary>One cell of a frame: a tile of the region (-1 for none), optionally mirrored.</summary>
public readonly record struct GraphicFrameCell(int Tile, bool Mirrored = false);

/// <summary>
/// A picture made of the region's tiles, row-major, WidthInTiles wide. PaletteVariant, when set,
/// picks the region's palette variant the frame is drawn in.
/// </summary>
public sealed record GraphicFrame(string Name, IReadOnlyList<GraphicFrameCell> Cells, int WidthInTiles)
{
    public int? PaletteVariant { get; init; }

    public int HeightInTiles => WidthInTiles <= 0 ? 0 : (Cells.Count + WidthInTiles - 1) / WidthInTiles;
}
