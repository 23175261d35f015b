/*
 * Edits a shared bitmap that holds one byte per pixel and is split into 64-byte blocks. The block
 * list shows one image per block from the supplied builder, and the closeup shows the selected
 * block's 64 pixels through the color resolver. Selecting a block, by command or through the tile
 * grid interface, marks that block and refreshes the closeup. Painting writes the selected color
 * slot into the array, then refreshes both views.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public partial class ChrBlockPixelEditorViewModel : ObservableObject, IPixelPainter, ITileGridSelection
{
    public const int BytesPerBlock = 64;

    private readonly byte[] _bitmap;
    private readonly Func<int, IBrush> _resolveColor;
    private readonly Func<int, IImage> _buildBlockImage;

    [ObservableProperty]
    private int _selectedBlockIndex;

    public ObservableCollection<SourceTilePatternBlockViewModel> Blocks { get; } = new();
    public ObservableCollection<BackdropPixelViewModel> CloseupPixels { get; } = new();

    /// <inheritdoc />
    [ObservableProperty]
    private int _selectedColorSlot = 1;

    public ChrBlockPixelEditorViewModel(byte[] bitmap, int blockCount, Func<int, IImage> buildBlockImage, Func<int, IBrush> resolveColor)
    {
        _bitmap = bitmap;
        _buildBlockImage = buildBlockImage;
        _resolveColor = resolveColor;
        PaintColorSelection = new PaintColorNavigation(this);

        for (int i = 0; i < blockCount; i++)
            Blocks.Add(new SourceTilePatternBlockViewModel(i) { Image = buildBlockImage(i) });
        for (int i = 0; i < BytesPerBlock; i++)
            CloseupPixels.Add(new BackdropPixelViewModel(i));
        // Fills the closeup at start; with zero blocks the range check skips this and the closeup
        // colors stay unset.
        SelectBlock(0);
    }

    [RelayCommand]
    private void SelectBlock(int blockIndex)
    {
        if (blockIndex < 0 || blockIndex >= Blocks.Count)
            return;
        SelectedBlockIndex = blockIndex;
        foreach (var block in Blocks)
            block.IsSelected = block.BlockIndex == blockIndex;
        RefreshCloseup();
    }

    int ITileGridSelection.TileCount => Blocks.Count;
    int ITileGridSelection.SelectedTileIndex => SelectedBlockIndex;
    /// <summary>
    /// Routes grid selection through SelectBlock so that out-of-range indices are ignored.
    /// </summary>
    void ITileGridSelection.SelectTile(int index) => SelectBlock(index);

    /// <inheritdoc />
    public ITileGridSelection PaintColorSelection { get; }

    public void PaintPixel(int pixelIndex, bool erase)
    {
        if (pixelIndex < 0 || pixelIndex >= BytesPerBlock)
            return;
        // Block 3, pixel 10 writes index 3*64+10 = 202, and erasing stores 0 there.
        _bitmap[SelectedBlockIndex * BytesPerBlock + pixelIndex] = (byte)(erase ? 0 : SelectedColorSlot);
        RefreshCloseup();
        RefreshBlockImage(SelectedBlockIndex);
    }

    public void ReplaceBitmap(byte[] source)
    {
        // Copies into the existing array so its reference stays the same; a shorter source leaves
        // the trailing bytes as they were, and a longer one is cut off.
        Array.Copy(source, _bitmap, Math.Min(source.Length, _bitmap.Length));
        RefreshAllBlockImages();
        RefreshCloseup();
    }

    public void RefreshBlockImage(int blockIndex)
    {
        if (blockIndex < 0 || blockIndex >= Blocks.Count)
            return;
        Blocks[blockIndex].Image = _buildBlockImage(blockIndex);
    }

    public void RefreshAllBlockImages()
    {
        for (int i = 0; i < Blocks.Count; i++)
            RefreshBlockImage(i);
    }

    public void RefreshCloseup()
    {
        // The closeup always reads the 64 bytes that start at the selected block's offset.
        int start = SelectedBlockIndex * BytesPerBlock;
        for (int i = 0; i < CloseupPixels.Count; i++)
            CloseupPixels[i].Color = _resolveColor(_bitmap[start + i]);
    }
}
