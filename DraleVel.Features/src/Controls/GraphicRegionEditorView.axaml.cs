/*
 * Turns pointer and tap events on tiles, frame previews, a screen image and color swatches into
 * calls on the GraphicRegionEditorViewModel held in DataContext. Tiles and swatches carry their
 * index in Tag, and frame previews carry their preview view model there. Frame and screen clicks
 * convert pixel positions into tile coordinates before passing them on. Each handler does nothing
 * unless both the sender and DataContext have the expected types.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public partial class GraphicRegionEditorView : UserControl
{
    public GraphicRegionEditorView()
    {
        InitializeComponent();
    }

    private void Tile_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Panel { Tag: int tileIndex } &&
            DataContext is GraphicRegionEditorViewModel editor)
        {
            editor.ChrEditor.SelectBlockCommand.Execute(tileIndex);
        }
    }

    private void Frame_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Image { Tag: GraphicFramePreviewViewModel frame } ||
            DataContext is not GraphicRegionEditorViewModel editor)
        {
            return;
        }

        var position = e.GetPosition(sender as Visual);
        // The cast truncates toward zero, so with TileDisplaySize 16 a click at (40, 20) gives
        // column 2 and row 1; in a frame 4 tiles wide that selects cell 1*4+2 = 6.
        int column = (int)(position.X / frame.TileDisplaySize);
        int row = (int)(position.Y / frame.TileDisplaySize);
        if (column >= 0 && column < frame.Frame.WidthInTiles && row >= 0)
        {
            editor.SelectFrameCell(frame.FrameIndex, row * frame.Frame.WidthInTiles + column);
        }
    }

    private void Screen_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointScreen(sender, e, isDrag: false);
    }

    private void Screen_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves only count as a drag-paint while palette-area painting is on and the left button
        // is held.
        if (DataContext is GraphicRegionEditorViewModel { IsPaintingPaletteAreas: true } &&
            sender is Avalonia.Controls.Image image &&
            e.GetCurrentPoint(image).Properties.IsLeftButtonPressed)
        {
            PointScreen(sender, e, isDrag: true);
        }
    }

    private void PointScreen(object? sender, PointerEventArgs e, bool isDrag)
    {
        if (sender is not Avalonia.Controls.Image image ||
            DataContext is not GraphicRegionEditorViewModel editor)
        {
            return;
        }

        // Dividing the Point scales both axes at once; Floor, unlike an int cast, keeps positions
        // just left of or above the image negative instead of mapping them to tile 0.
        var position = e.GetPosition(image) / editor.ScreenTileDisplaySize;
        editor.PointScreen((int)Math.Floor(position.X), (int)Math.Floor(position.Y), isDrag);
    }

    private void Swatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: int slot } ||
            DataContext is not GraphicRegionEditorViewModel editor)
        {
            return;
        }

        editor.SelectColorSlotCommand.Execute(slot);
    }

    private void Swatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { Tag: int slot } ||
            DataContext is not GraphicRegionEditorViewModel editor)
        {
            return;
        }

        editor.OpenNesPickerCommand.Execute(slot);
    }
}
