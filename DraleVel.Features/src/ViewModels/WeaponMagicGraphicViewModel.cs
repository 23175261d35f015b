/*
 * Edits one weapon or magic graphic in place. The grid shows the tiles laid out by the graphic's
 * formation, the strip offers the three paintable palette colours, and the closeup shows the 64
 * pixels of the selected tile. Painting, imports and redraws all go through the same Bitmap array,
 * which holds one byte per pixel and 64 bytes per tile. Save and Cancel only invoke the caller's
 * callbacks, so discarding changes is left to the caller.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

// The weapon/magic graphic editor: a tile grid in the graphic's formation, a palette strip and
// the selected 8x8 tile zoomed for painting. Edits go straight into the graphic's bitmap.
public partial class WeaponMagicGraphicViewModel : ObservableObject, IPixelPainter
{
    private readonly WeaponMagicGraphicData _graphic;
    private readonly Action _onSave;
    private readonly Action _onCancel;

    private int _selectedCellIndex;

    public WeaponMagicGraphicData Graphic => _graphic;

    public ObservableCollection<BackdropGraphicCellViewModel> GraphicCells { get; } = [];
    public ObservableCollection<BackdropPaletteSwatchViewModel> PaletteSwatches { get; } = [];
    public ObservableCollection<BackdropPixelViewModel> CloseupPixels { get; } = [];

    public ITileGridSelection GraphicSelection { get; }
    public ITileGridSelection PaletteSelection { get; }

    public ChrImageTransfer ImageTransfer { get; }

    [ObservableProperty]
    private int _selectedTileIndex;

    [ObservableProperty]
    private int _selectedPaletteIndex = 1;

    public WeaponMagicGraphicViewModel(WeaponMagicGraphicData graphic, Action onSave, Action onCancel)
    {
        _graphic = graphic;
        _onSave = onSave;
        _onCancel = onCancel;

        // Each formation byte is the tile index drawn in that grid cell, and a tile index can
        // appear in more than one cell.
        byte[] formation = graphic.IsWeapon ? WeaponMagicGraphicData.WeaponPicFormation : WeaponMagicGraphicData.MagicPicFormation;
        for (int cellIndex = 0; cellIndex < formation.Length; cellIndex++)
            GraphicCells.Add(new BackdropGraphicCellViewModel(cellIndex, formation[cellIndex]));
        // Swatches cover pixel values 1 to 3 only; value 0 is written by erasing.
        for (int paletteIndex = 1; paletteIndex <= 3; paletteIndex++)
        {
            PaletteSwatches.Add(new BackdropPaletteSwatchViewModel(paletteIndex));
        }
        for (int pixelIndex = 0; pixelIndex < 64; pixelIndex++)
            CloseupPixels.Add(new BackdropPixelViewModel(pixelIndex));

        GraphicSelection = new TileGridSelection(
            () => GraphicCells.Count,
            () => _selectedCellIndex,
            SelectCell);
        // The selection works with zero-based positions, so position 0 maps to palette index 1 and
        // back again.
        PaletteSelection = new TileGridSelection(
            () => PaletteSwatches.Count,
            () => SelectedPaletteIndex - 1,
            paletteIndex => SelectPalette(paletteIndex + 1));

        // Swatch colours and cell images are built before the first cell is selected, and that
        // selection then fills the closeup.
        RefreshPalette();
        SelectCell(0);

        int[] blocks = Array.ConvertAll(formation, tile => (int)tile);
        // The layout's height is the block count divided by the grid width, e.g. 16 blocks at
        // width 4 give 4 rows; the last array supplies a zero for every block.
        ImageTransfer = new ChrImageTransfer(
            () => $"{(graphic.IsWeapon ? "Weapon" : "Magic")} Graphic {graphic.GraphicId}",
            () => _graphic.Bitmap,
            () => new ChrImageLayout(graphic.GridWidth, blocks.Length / graphic.GridWidth, blocks, new byte[blocks.Length]),
            () => ChrImageTransfer.ResolveNesPalette(_graphic.Palette),
            ApplyImportedBitmap);
    }

    private void ApplyImportedBitmap(byte[] bitmap)
    {
        // An import shorter than the bitmap overwrites only its own length, and a longer one is
        // cut off at the bitmap's end.
        Array.Copy(bitmap, _graphic.Bitmap, Math.Min(bitmap.Length, _graphic.Bitmap.Length));
        RefreshCloseup();
        RefreshGraphic();
    }

    [RelayCommand]
    private void SelectCell(int cellIndex)
    {
        if (cellIndex < 0 || cellIndex >= GraphicCells.Count)
            return;

        _selectedCellIndex = cellIndex;
        SelectedTileIndex = GraphicCells[cellIndex].TileIndex;
        // Every cell showing the same tile lights up, since each of them reflects edits to that
        // tile.
        foreach (var cell in GraphicCells)
            cell.IsHighlighted = cell.TileIndex == SelectedTileIndex;

        RefreshCloseup();
    }

    [RelayCommand]
    private void SelectPalette(int paletteIndex)
    {
        SelectedPaletteIndex = paletteIndex;
        foreach (var swatch in PaletteSwatches)
            swatch.IsSelected = swatch.PaletteIndex == paletteIndex;
    }

    [RelayCommand]
    private void Save() => _onSave();

    [RelayCommand]
    private void Cancel() => _onCancel();

    public void PaintPixel(int pixelIndex, bool erase)
    {
        // Out-of-range positions are ignored, which keeps the write below inside the selected
        // tile.
        if (pixelIndex < 0 || pixelIndex >= 64)
            return;

        // The pixel's byte sits at tile * 64 + pixel, e.g. tile 3, pixel 10 is byte 202; erasing
        // writes 0 and painting writes the selected palette index.
        _graphic.Bitmap[SelectedTileIndex * 64 + pixelIndex] = (byte)(erase ? 0 : SelectedPaletteIndex);
        RefreshCloseup();
        RefreshGraphic();
    }

    private void RefreshGraphic()
    {
        foreach (var cell in GraphicCells)
            cell.Image = BuildTileImage(cell.TileIndex);
    }

    private void RefreshCloseup()
    {
        for (int pixelIndex = 0; pixelIndex < CloseupPixels.Count; pixelIndex++)
            CloseupPixels[pixelIndex].Color = ResolveColor(_graphic.Bitmap[SelectedTileIndex * 64 + pixelIndex]);
    }

    private void RefreshPalette()
    {
        for (int i = 0; i < PaletteSwatches.Count; i++)
            PaletteSwatches[i].Color = ResolveColor(PaletteSwatches[i].PaletteIndex);

        SelectPalette(SelectedPaletteIndex);
        RefreshGraphic();
    }

    // One 8x8 tile decoded to a 32-bit pixel buffer.
    private IImage BuildTileImage(int tileIndex)
    {
        byte[] rgba = new byte[64 * 4];
        for (int pixel = 0; pixel < 64; pixel++)
        {
            // Each pixel value picks an entry of the graphic's palette, which in turn picks a
            // master NES colour.
            uint rgb = NesPalette.Colors[_graphic.Palette[_graphic.Bitmap[tileIndex * 64 + pixel]]];
            // The colour's lowest byte is written first, and the fourth byte is a fixed opaque
            // alpha.
            rgba[pixel * 4] = (byte)(rgb & 0xFF);
            rgba[pixel * 4 + 1] = (byte)((rgb >> 8) & 0xFF);
            rgba[pixel * 4 + 2] = (byte)((rgb >> 16) & 0xFF);
            rgba[pixel * 4 + 3] = 0xFF;
        }

        return BitmapBuilder.CreateBitmap(rgba, 8, 8);
    }

    private IBrush ResolveColor(int colorIndex) =>
        ToBrush(NesPalette.Colors[_graphic.Palette[colorIndex]]);

    /// <summary>
    /// Bits 16 to 23 are read as red, 8 to 15 as green and 0 to 7 as blue.
    /// </summary>
    private static SolidColorBrush ToBrush(uint rgb) =>
        new(Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
}
