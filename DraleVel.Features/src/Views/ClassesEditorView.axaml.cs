/*
 * Code-behind that turns pointer presses and double taps on the editor's cells and swatches into
 * commands on the ClassesEditorViewModel found in DataContext. Most handlers take an int index
 * from the sender's Tag. The battle picture handler instead walks up the visual tree to find the
 * cell's item position. Each handler does nothing when the sender, Tag or DataContext is not the
 * expected type.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.VisualTree;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class ClassesEditorView : UserControl
{
    public ClassesEditorView()
    {
        InitializeComponent();
    }

    private void MapmanBlock_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Panel cell && cell.Tag is int index && DataContext is ClassesEditorViewModel vm)
        {
            // Nothing runs when no Mapman graphic editor is active.
            vm.ActiveMapmanGraphicEditor?.SelectBlockCommand.Execute(index);
        }
    }

    private void MapmanSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border swatch && swatch.Tag is int index && DataContext is ClassesEditorViewModel vm)
        {
            vm.SelectMapmanColorCommand.Execute(index);
        }
    }

    private void MapmanTopSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        OpenMapmanColorPicker(sender, 0);
    }

    private void MapmanBottomSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The bottom row is offset by 4, so a bottom swatch tagged 1 opens the picker for color
        // index 5.
        OpenMapmanColorPicker(sender, 4);
    }

    private void OpenMapmanColorPicker(object? sender, int rowOffset)
    {
        if (sender is Border swatch && swatch.Tag is int index && DataContext is ClassesEditorViewModel vm)
        {
            vm.OpenMapmanColorPickerCommand.Execute(rowOffset + index);
        }
    }

    private void BattlePicBlock_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Panel cell)
        {
            return;
        }

        // The cell's index is taken from the position of its item container rather than from a
        // Tag.
        var itemPresenter = cell.FindAncestorOfType<ContentPresenter>();
        if (itemPresenter is null)
        {
            return;
        }

        var itemsControl = itemPresenter.FindAncestorOfType<ItemsControl>();
        if (itemsControl is null)
        {
            return;
        }

        var index = itemsControl.IndexFromContainer(itemPresenter);
        // The tile is selected only while a selection object exists.
        if (DataContext is ClassesEditorViewModel vm && vm.BattlePicBlockSelection is not null)
        {
            vm.BattlePicBlockSelection.SelectTile(index);
        }
    }
}
