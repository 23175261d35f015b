/*
 * Edits one backdrop graphic. The grid places cells by BackdropGraphicReader.PicFormation, and
 * each cell draws one tile of the shared bitmap. Next to it sit three palette swatches and a
 * 64-pixel close-up of the selected tile. The bitmap holds one palette index per pixel, 64 bytes
 * per tile, and each palette entry is an NES colour index looked up in NesPalette.Colors. Painting
 * rewrites bitmap bytes, while choosing a colour in the NES picker rewrites a palette entry; each
 * path then redraws the affected swatches, cells and close-up. Two TileGridSelection adapters
 * route grid selection to SelectCell and SelectPalette.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using System.Collections.ObjectModel;

namespace DraleVel.ViewModels;

public partial class BackdropGraphicCellViewModel : ObservableObject
{
    public int CellIndex { get; }
    /// <summary>
    /// Several cells can map to the same tile; SelectCell highlights all of them.
    /// </summary>
    public int TileIndex { get; }

    [ObservableProperty]
    private IImage? _image;

    [ObservableProperty]
    private bool _isHighlighted;

    public BackdropGraphicCellViewModel(int cellIndex, int tileIndex)
    {
        CellIndex = cellIndex;
        TileIndex = tileIndex;
    }
}

public partial class BackdropGraphicViewModel : ObservableObject, IPixelPainter
{
    private readonly BackdropGraphicData _graphic;
    /// <summary>
    /// The cell position is tracked separately from the tile because the same tile may appear in
    /// several cells, and GraphicSelection works in cells.
    /// </summary>
    private int _selectedCellIndex;

    public BackdropGraphicData Graphic => _graphic;
    public ITileGridSelection GraphicSelection { get; }
    public ITileGridSelection PaletteSelection { get; }
    public NesPalettePickerViewModel NesPicker { get; }
    public ObservableCollection<BackdropGraphicCellViewModel> GraphicCells { get; } = new();
    public ObservableCollection<BackdropPaletteSwatchViewModel> PaletteSwatches { get; } = new();
    public ObservableCollection<BackdropPixelViewModel> CloseupPixels { get; } = new();

    [ObservableProperty]
    private int _selectedTileIndex;

    [ObservableProperty]
    private int _selectedPaletteIndex = 1;

    public BackdropGraphicViewModel(BackdropGraphicData graphic)
    {
        _graphic = graphic;
        // Runs when a colour is chosen: it stores the NES index in the given palette slot and then
        // redraws everything that uses it.
        NesPicker = new NesPalettePickerViewModel((slot, nesIndex) =>
        {
            _graphic.Palette[slot] = nesIndex;
            RefreshPalette();
            RefreshGraphic();
            RefreshCloseup();
        });

        for (var i = 0; i < BackdropGraphicReader.PicFormation.Length; i++)
        {
            GraphicCells.Add(new BackdropGraphicCellViewModel(i, BackdropGraphicReader.PicFormation[i]));
        }

        for (var i = 1; i <= 3; i++)
        {
            PaletteSwatches.Add(new BackdropPaletteSwatchViewModel(i));
        }

        for (var i = 0; i < 64; i++)
        {
            CloseupPixels.Add(new BackdropPixelViewModel(i));
        }

        GraphicSelection = new TileGridSelection(
            tileCount: () => GraphicCells.Count,
            selectedTileIndex: () => _selectedCellIndex,
            selectTile: SelectCell);

        // Swatch positions are zero-based but palette indices start at 1, hence the -1 and +1;
        // position 2 selects palette 3. Activating a swatch opens the NES picker.
        PaletteSelection = new TileGridSelection(
            tileCount: () => PaletteSwatches.Count,
            selectedTileIndex: () => SelectedPaletteIndex - 1,
            selectTile: i => SelectPalette(i + 1),
            activate: _ => OpenNesPalettePicker());

        // SelectCell(0) sets the tile and builds every cell image and the close-up, so the view
        // starts fully drawn.
        RefreshPalette();
        SelectCell(0);
    }

    [RelayCommand]
    private void SelectCell(int cellIndex)
    {
        if (cellIndex < 0 || cellIndex >= GraphicCells.Count)
        {
            return;
        }

        _selectedCellIndex = cellIndex;
        SelectedTileIndex = GraphicCells[cellIndex].TileIndex;
        foreach (var cell in GraphicCells)
        {
            cell.IsHighlighted = cell.TileIndex == SelectedTileIndex;
        }

        RefreshGraphic();
        RefreshCloseup();
    }

    [RelayCommand]
    private void SelectPalette(int paletteIndex)
    {
        SelectedPaletteIndex = paletteIndex;
        foreach (var swatch in PaletteSwatches)
        {
            swatch.IsSelected = swatch.PaletteIndex == paletteIndex;
        }
    }

    [RelayCommand]
    private void OpenNesPalettePicker()
    {
        NesPicker.Open(SelectedPaletteIndex, _graphic.Palette[SelectedPaletteIndex]);
    }

    public void PaintPixel(int pixelIndex, bool erase)
    {
        if (pixelIndex < 0 || pixelIndex >= 64)
        {
            return;
        }

        // Byte offset is tile × 64 + pixel, e.g. tile 3, pixel 10 is byte 202.
        _graphic.Bitmap[(SelectedTileIndex * 64) + pixelIndex] = (byte)(erase ? 0 : SelectedPaletteIndex);
        RefreshCloseup();
        // Every cell is redrawn because the edited tile can appear in several cells.
        RefreshGraphic();
    }

    private void RefreshGraphic()
    {
        foreach (var cell in GraphicCells)
        {
            cell.Image = BuildTileImage(cell.TileIndex);
        }
    }

    // The closeup editor shows the active 8x8 tile pixel by pixel.
    private void RefreshCloseup()
    {
        for (var i = 0; i < CloseupPixels.Count; i++)
        {
            CloseupPixels[i].Color = ResolveColor(_graphic.Bitmap[(SelectedTileIndex * 64) + i]);
        }
    }

    private void RefreshPalette()
    {
        for (var i = 0; i < PaletteSwatches.Count; i++)
        {
            PaletteSwatches[i].Color = ResolveColor(PaletteSwatches[i].PaletteIndex);
        }

        // Reapplies the selection flags; at construction this marks swatch 1 selected.
        SelectPalette(SelectedPaletteIndex);
    }

    private IImage BuildTileImage(int tileIndex)
    {
        var pixels = new byte[8 * 8 * 4];
        for (var i = 0; i < 64; i++)
        {
            var colorIndex = _graphic.Bitmap[(tileIndex * 64) + i];
            // Two lookups: the pixel byte picks a palette entry, and that entry picks an NES
            // colour.
            var rgb = NesPalette.Colors[_graphic.Palette[colorIndex]];
            var offset = i * 4;
            // Colours are packed as 0xRRGGBB, and bytes are written blue, green, red, then opaque
            // alpha; 0xFF8000 becomes 00 80 FF FF.
            pixels[offset] = (byte)(rgb & 0xFF);
            pixels[offset + 1] = (byte)((rgb >> 8) & 0xFF);
            pixels[offset + 2] = (byte)((rgb >> 16) & 0xFF);
            pixels[offset + 3] = 255;
        }

        return BitmapBuilder.CreateBitmap(pixels, 8, 8);
    }

    private IBrush ResolveColor(int colorIndex) => ToBrush(NesPalette.Colors[_graphic.Palette[colorIndex]]);

    /// <summary>
    /// Red is taken from bits 16–23, green from 8–15 and blue from 0–7.
    /// </summary>
    private static SolidColorBrush ToBrush(uint rgb) => new(
        Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
}

public partial class BackdropPaletteSwatchViewModel : ObservableObject
{
    public int PaletteIndex { get; }

    [ObservableProperty]
    private IBrush _color = Brushes.Transparent;

    [ObservableProperty]
    private bool _isSelected;

    public BackdropPaletteSwatchViewModel(int paletteIndex)
    {
        PaletteIndex = paletteIndex;
    }
}

public partial class BackdropPixelViewModel : ObservableObject
{
    public int PixelIndex { get; }

    [ObservableProperty]
    private IBrush _color = Brushes.Transparent;

    public BackdropPixelViewModel(int pixelIndex)
    {
        PixelIndex = pixelIndex;
    }
}
