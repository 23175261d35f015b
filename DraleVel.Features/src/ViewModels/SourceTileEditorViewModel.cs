/*
 * Edits one overworld tile graphic built from four 8x8 quadrants, each mapped to a block of a
 * shared pattern-table bitmap that stores one in-group color index per pixel. The constructor
 * builds child view models for the quadrants, the blocks, a 64-pixel close-up and the twelve
 * selectable palette swatches, then keeps them in step with the graphic. Selecting a quadrant
 * moves the cursor to its assigned block, selecting a block remaps the selected quadrant, and
 * selecting a swatch sets both the graphic's palette group and the paint color. Painting writes
 * into the bitmap and redraws every view that shows the changed block. All colors are resolved
 * through the palette-index list, which RefreshPaletteColors can replace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public partial class SourceTileEditorViewModel : ObservableObject, IPixelPainter
{
    /// <summary>Number of block columns in the pattern-table sheet used for image transfer.</summary>
    public const int PatternTableColumns = 16;

    /// <summary>
    /// Shared and mutated in place by painting, block remapping, palette selection and imports.
    /// </summary>
    private readonly OverworldTileGraphicData _graphic;
    private readonly Action<int>? _openPalettePicker;
    /// <summary>
    /// Four entries per palette group, so a group starts at PaletteAssign * 4 and each entry is
    /// indexed by an overworld slot index.
    /// </summary>
    private IReadOnlyList<byte> _paletteIndices;
    /// <summary>
    /// Keyboard cursor in the block grid, tracked separately from the block highlighted as
    /// assigned; moving it alone changes no mapping.
    /// </summary>
    private int _patternCursor;

    public SourceTileEditorViewModel(OverworldTileGraphicData graphic, IReadOnlyList<byte> paletteIndices,
        string sheetName = "Pattern Tables", Action<int>? openPalettePicker = null)
    {
        _graphic = graphic;
        _paletteIndices = paletteIndices;
        _openPalettePicker = openPalettePicker;
        // The lambdas read state when called, so the layout and palette follow later changes; with
        // PaletteAssign 2 the export palette is entries 8 to 11, and the row count is the block
        // count divided by 16 in integer division.
        ImageTransfer = new ChrImageTransfer(
            () => sheetName,
            () => _graphic.PatternTableBitmap,
            () => ChrImageLayout.Sequential(PatternTableColumns, _graphic.PatternTableBlockCount / PatternTableColumns),
            () => ChrImageTransfer.ResolveNesPalette(_paletteIndices.Skip(_graphic.PaletteAssign * 4).Take(4).ToArray()),
            ApplyImportedBitmap);
        // Raw CHR import and export cover the whole bitmap, and imports land in
        // ApplyImportedBitmap just like image imports.
        RawTransfer = new RawGraphicTransfer(
            () => sheetName, RawGraphicTransfer.TilesOnly,
            _ => RawGraphicFile.EncodeChr(_graphic.PatternTableBitmap),
            (_, file) => RawGraphicTransfer.AnalyzeChr(file, _graphic.PatternTableBitmap, sheetName, ApplyImportedBitmap));

        // Swatches are made only for columns 1 to 3 of each of the four rows, so column 0 of a
        // group is never a selectable swatch.
        for (int i = 0; i < 4; i++) Quadrants.Add(new SourceTileQuadrantViewModel(i));
        for (int i = 0; i < graphic.PatternTableBlockCount; i++) PatternBlocks.Add(new SourceTilePatternBlockViewModel(i));
        for (int i = 0; i < 8 * 8; i++) CloseupPixels.Add(new BackdropPixelViewModel(i));
        for (int row = 0; row < 4; row++)
            for (int col = 1; col <= 3; col++) PaletteSwatches.Add(new SourceTilePaletteSwatchViewModel(row, col));

        // Built after the swatches exist, because each row filters PaletteSwatches by its row.
        PaletteRows = Enumerable.Range(0, 4).Select(PaletteRow).ToList();
        QuadrantSelection = new TileGridSelection(
            () => Quadrants.Count,
            () => SelectedQuadrantIndex,
            SelectQuadrant);
        // MovePatternCursor is passed where the quadrant grid passes SelectQuadrant, and
        // SelectPatternBlock is supplied as a separate fourth callback.
        PatternBlockSelection = new TileGridSelection(
            () => PatternBlocks.Count,
            () => _patternCursor,
            MovePatternCursor,
            SelectPatternBlock);
        // Swatch brushes are filled first; then re-selecting the current group with the current
        // slot (PaletteAssign 3 and slot 1 give index 13) draws all images, and SelectQuadrant(0)
        // sets the highlight, cursor and close-up.
        RefreshPalette();
        SelectPaletteSwatch(_graphic.PaletteAssign * 4 + SelectedColorSlot);
        SelectQuadrant(0);
    }

    /// <summary>One key-addressable row per in-game palette (label equals row + 1).</summary>
    private SourceTilePaletteRowViewModel PaletteRow(int row)
    {
        // The row owns its slot 1...3 strip; index maps to OverworldSlotIndex.
        int slotAt(int index) => row * 4 + index + 1;
        // Rows other than the tile's current group report -1, so only the active row shows a
        // selection; slot 1 to 3 becomes index 0 to 2.
        var selection = new TileGridSelection(
            () => 3,
            () => _graphic.PaletteAssign == row ? SelectedColorSlot - 1 : -1,
            index => SelectPaletteSwatch(slotAt(index)),
            index =>
            {
                // Negative indices are ignored; otherwise the picker receives the overworld slot
                // index, not the row-local index.
                if (index >= 0) _openPalettePicker?.Invoke(slotAt(index));
            });
        return new SourceTilePaletteRowViewModel(row + 1, PaletteSwatches.Where(s => s.Row == row).ToList(), selection);
    }

    /// <summary>Moves the pattern cursor alone -- no graphic changes.</summary>
    private void MovePatternCursor(int blockIndex)
    {
        // Out-of-range indices leave the cursor where it was.
        if (blockIndex < 0 || blockIndex >= PatternBlocks.Count) return;
        _patternCursor = blockIndex;
        // Leaves exactly one block marked as the cursor.
        foreach (var block in PatternBlocks) block.IsCursor = block.BlockIndex == blockIndex;
    }

    public OverworldTileGraphicData Graphic => _graphic;

    /// <summary>Native keyboard selection model for the quadrant tile grid.</summary>
    public ITileGridSelection QuadrantSelection { get; }

    /// <summary>Native keyboard selection model for the pattern table tile grid.</summary>
    public ITileGridSelection PatternBlockSelection { get; }

    public IReadOnlyList<SourceTilePaletteRowViewModel> PaletteRows { get; }

    public ChrImageTransfer ImageTransfer { get; }

    public RawGraphicTransfer RawTransfer { get; }

    [ObservableProperty]
    private int _selectedQuadrantIndex;

    [ObservableProperty]
    private int _selectedColorSlot = 1;

    public ObservableCollection<SourceTileQuadrantViewModel> Quadrants { get; } = new();

    public ObservableCollection<SourceTilePatternBlockViewModel> PatternBlocks { get; } = new();

    public ObservableCollection<BackdropPixelViewModel> CloseupPixels { get; } = new();

    public ObservableCollection<SourceTilePaletteSwatchViewModel> PaletteSwatches { get; } = new();

    /// <summary>Selects the overworld quadrant whose sub-tile the cursor edits and jumps to its assigned block.</summary>
    [RelayCommand]
    private void SelectQuadrant(int quadrantIndex)
    {
        // Out-of-range indices are ignored with no state change.
        if (quadrantIndex < 0 || quadrantIndex >= Quadrants.Count) return;
        SelectedQuadrantIndex = quadrantIndex;
        foreach (var quadrant in Quadrants) quadrant.IsSelected = quadrant.QuadrantIndex == quadrantIndex;
        RefreshPatternBlockHighlight();
        // The cursor jumps to the block this quadrant is mapped to.
        MovePatternCursor(_graphic.SubTileAssignment[quadrantIndex]);
        RefreshCloseup();
    }

    /// <summary>Remaps the selected quadrant to a pattern table block and moves the cursor there.</summary>
    [RelayCommand]
    private void SelectPatternBlock(int blockIndex)
    {
        if (blockIndex < 0 || blockIndex >= _graphic.PatternTableBlockCount) return;
        // Only the selected quadrant is remapped, so only its image is redrawn below; other
        // quadrants keep their blocks.
        _graphic.SubTileAssignment[SelectedQuadrantIndex] = (byte)blockIndex;
        MovePatternCursor(blockIndex);
        RefreshPatternBlockHighlight();
        RefreshQuadrantImage(SelectedQuadrantIndex);
        RefreshCloseup();
    }

    /// <summary>The swatch's palette group becomes the tile's and its column the selected color slot.</summary>
    [RelayCommand]
    private void SelectPaletteSwatch(int overworldSlotIndex)
    {
        // Decodes a slot index, e.g. 6 gives row 1 and column 2; column 0, rows beyond 3 and
        // negative input (where the remainder is negative) are rejected.
        int paletteRow = overworldSlotIndex / 4;
        int column = overworldSlotIndex % 4;
        if (paletteRow < 0 || paletteRow > 3 || column < 1 || column > 3) return;
        // Changing the group recolors every image, hence the full redraw.
        _graphic.PaletteAssign = (byte)paletteRow;
        SelectedColorSlot = column;
        foreach (var swatch in PaletteSwatches) swatch.IsSelected = swatch.Row == paletteRow && swatch.Column == column;
        RefreshAllQuadrantImages();
        RefreshAllPatternBlockImages();
        RefreshCloseup();
    }

    public void PaintPixel(int pixelIndex, bool erase)
    {
        // The index addresses a pixel of the selected quadrant's block; erasing writes color 0 and
        // painting writes the selected slot 1 to 3.
        if (pixelIndex < 0 || pixelIndex >= 64) return;
        int blockIndex = _graphic.SubTileAssignment[SelectedQuadrantIndex];
        _graphic.PatternTableBitmap[blockIndex * 64 + pixelIndex] = erase ? (byte)0 : (byte)SelectedColorSlot;
        RefreshCloseup();
        RefreshPatternBlockImage(blockIndex);
        // Several quadrants may share one block, so each one mapped to the painted block is
        // redrawn.
        for (int q = 0; q < Quadrants.Count; q++)
            if (_graphic.SubTileAssignment[q] == blockIndex) RefreshQuadrantImage(q);
    }

    /// <summary>Re-resolves preview colors against a new set of palette indices.</summary>
    public void RefreshPaletteColors(IReadOnlyList<byte> paletteIndices)
    {
        // Swatch colors, all images and the close-up are re-resolved against the new list.
        _paletteIndices = paletteIndices;
        RefreshPalette();
        RefreshAllQuadrantImages();
        RefreshAllPatternBlockImages();
        RefreshCloseup();
    }

    private void ApplyImportedBitmap(byte[] bitmap)
    {
        // Copies only the overlap, so a shorter import leaves the tail of the bitmap as it was and
        // a longer one is cut off.
        Array.Copy(bitmap, _graphic.PatternTableBitmap, Math.Min(bitmap.Length, _graphic.PatternTableBitmap.Length));
        RefreshAllQuadrantImages();
        RefreshAllPatternBlockImages();
        RefreshCloseup();
    }

    private void RefreshAllQuadrantImages()
    {
        for (int q = 0; q < Quadrants.Count; q++) RefreshQuadrantImage(q);
    }

    private void RefreshQuadrantImage(int quadrantIndex) =>
        Quadrants[quadrantIndex].Image = BuildBlockImage(_graphic.SubTileAssignment[quadrantIndex]);

    private void RefreshAllPatternBlockImages()
    {
        for (int i = 0; i < PatternBlocks.Count; i++) RefreshPatternBlockImage(i);
    }

    private void RefreshPatternBlockImage(int blockIndex) => PatternBlocks[blockIndex].Image = BuildBlockImage(blockIndex);

    private void RefreshPatternBlockHighlight()
    {
        int assigned = _graphic.SubTileAssignment[SelectedQuadrantIndex];
        foreach (var block in PatternBlocks) block.IsSelected = block.BlockIndex == assigned;
    }

    private void RefreshCloseup()
    {
        // Each block occupies 64 bytes, e.g. block 5 covers bytes 320 to 383.
        int start = _graphic.SubTileAssignment[SelectedQuadrantIndex] * 64;
        for (int i = 0; i < CloseupPixels.Count; i++) CloseupPixels[i].Color = ResolveColor(_graphic.PatternTableBitmap[start + i]);
    }

    private void RefreshPalette()
    {
        foreach (var swatch in PaletteSwatches)
            swatch.Color = ToBrush(NesPalette.Colors[_paletteIndices[swatch.OverworldSlotIndex]]);
    }

    /// <summary>
    /// The in-group index 0 to 3 is added to the group's base offset in the palette-index list.
    /// </summary>
    private IBrush ResolveColor(int colorIndexWithinGroup) =>
        ToBrush(NesPalette.Colors[_paletteIndices[_graphic.PaletteAssign * 4 + colorIndexWithinGroup]]);

    private IImage BuildBlockImage(int blockIndex)
    {
        // The four group colors are looked up once, and each bitmap byte then indexes this
        // four-entry table.
        int group = _graphic.PaletteAssign * 4;
        var colors = new uint[4];
        for (int i = 0; i < 4; i++) colors[i] = NesPalette.Colors[_paletteIndices[group + i]];
        byte[] rgba = new byte[8 * 8 * 4];
        int start = blockIndex * 64;
        for (int i = 0; i < 64; i++)
        {
            uint rgb = colors[_graphic.PatternTableBitmap[start + i]];
            // Colors are read as 0xRRGGBB, and the bytes are written low byte first, so each pixel
            // is laid out blue, green, red, then a fully opaque alpha.
            rgba[i * 4] = (byte)(rgb & 0xFF);
            rgba[i * 4 + 1] = (byte)((rgb >> 8) & 0xFF);
            rgba[i * 4 + 2] = (byte)((rgb >> 16) & 0xFF);
            rgba[i * 4 + 3] = 0xFF;
        }
        return BitmapBuilder.CreateBitmap(rgba, 8, 8);
    }

    /// <summary>
    /// Red comes from bits 16 to 23, green from 8 to 15 and blue from 0 to 7.
    /// </summary>
    private static SolidColorBrush ToBrush(uint rgb) =>
        new(global::Avalonia.Media.Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));

}

/// <summary>
/// Groups one palette row's three swatches with the keyboard selection model built in PaletteRow.
/// </summary>
public sealed class SourceTilePaletteRowViewModel(
    int number, IReadOnlyList<SourceTilePaletteSwatchViewModel> swatches, ITileGridSelection selection)
{
    /// <summary>In-game palette number; the swatch row value is one less.</summary>
    public int Number { get; } = number;

    public IReadOnlyList<SourceTilePaletteSwatchViewModel> Swatches { get; } = swatches;

    /// <summary>Native keyboard selection for these three swatches (display order = OverworldSlotIndex order).</summary>
    public ITileGridSelection Selection { get; } = selection;
}

public partial class SourceTilePaletteSwatchViewModel : ObservableObject
{
    [ObservableProperty]
    private IBrush _color = Brushes.Transparent;

    [ObservableProperty]
    private bool _isSelected;

    public SourceTilePaletteSwatchViewModel(int row, int column)
    {
        Row = row;
        Column = column;
    }

    public int Row { get; }

    public int Column { get; }

    /// <summary>
    /// Row 2, column 3 gives 11, the same index used into the palette-index list and decoded by
    /// SelectPaletteSwatch.
    /// </summary>
    public int OverworldSlotIndex => Row * 4 + Column;
}

public partial class SourceTilePatternBlockViewModel : ObservableObject
{
    [ObservableProperty]
    private IImage? _image;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Marks the keyboard cursor, while IsSelected marks the block assigned to the selected
    /// quadrant; both can be on different blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isCursor;

    public SourceTilePatternBlockViewModel(int blockIndex)
    {
        BlockIndex = blockIndex;
    }

    public int BlockIndex { get; }
}

public partial class SourceTileQuadrantViewModel : ObservableObject
{
    /// <summary>
    /// Set by RefreshQuadrantImage from the block this quadrant is mapped to.
    /// </summary>
    [ObservableProperty]
    private IImage? _image;

    [ObservableProperty]
    private bool _isSelected;

    public SourceTileQuadrantViewModel(int quadrantIndex)
    {
        QuadrantIndex = quadrantIndex;
    }

    public int QuadrantIndex { get; }
}
