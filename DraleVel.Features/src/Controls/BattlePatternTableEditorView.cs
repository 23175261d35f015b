/*
 * Turns pointer presses and double-taps on the battle pattern table editor's preview, swatches,
 * layout cells and pattern blocks into commands on its view model. Each handler does nothing
 * unless the DataContext is a BattlePatternTableEditorViewModel. Most also require the sender to
 * be the expected control type with an int Tag, which becomes the command argument.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.ViewModels;
using Avalonia;

namespace DraleVel.Controls;

public partial class BattlePatternTableEditorView : UserControl
{
    public BattlePatternTableEditorView()
    {
        InitializeComponent();
    }

    private void GraphicsPreview_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm) return;
        if (sender is not Avalonia.Controls.Canvas canvas) return;
        // A press at canvas position (64, 30) is sent as (32, 15), in unscaled preview
        // coordinates.
        var point = e.GetPosition(canvas);
        // preview scaled by 2x
        vm.SelectGraphicsBlockCommand.Execute(new Point(point.X / 2.0, point.Y / 2.0));
    }

    private void PaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm)
            return;

        // A swatch with no Tag, or a Tag that is not a boxed int, is ignored.
        if (sender is not Border border || border.Tag is not int index)
            return;

        vm.SelectPaletteSwatchCommand.Execute(index);
    }

    private void PaletteSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm)
            return;

        if (sender is not Border border || border.Tag is not int index)
            return;

        vm.OpenNesPickerCommand.Execute(index);
    }

    private void LayoutCell_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm)
            return;

        if (sender is not Avalonia.Controls.Image image || image.Tag is not int index)
            return;

        vm.SelectLayoutCellCommand.Execute(index);
    }

    private void BorderSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm)
            return;

        // The sender is not inspected and the argument is null, so every border swatch selects the
        // same group.
        vm.SelectBorderGroupCommand.Execute(null);
    }

    private void PatternBlock_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlePatternTableEditorViewModel vm)
            return;

        if (sender is not Avalonia.Controls.Panel panel || panel.Tag is not int index)
            return;

        // In reshape mode the block is first assigned and then still selected. Outside reshape
        // mode it is only selected. Selection is skipped when ChrEditor is null.
        if (vm.IsReshapeMode)
        {
            vm.AssignReshapeBlockCommand.Execute(index);
        }
        vm.ChrEditor?.SelectBlockCommand.Execute(index);
    }
}
