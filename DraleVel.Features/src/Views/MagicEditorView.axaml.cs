/*
 * Turns pointer presses on the graphic image, the down glyph and the palette swatches into the
 * matching commands of the MagicEditorViewModel held in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class MagicEditorView : UserControl
{
    public MagicEditorView()
    {
        InitializeComponent();
    }

    private void GraphicImage_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The type pattern also fails on a null DataContext, so the press is ignored until a
        // MagicEditorViewModel is bound.
        if (DataContext is not MagicEditorViewModel vm)
            return;

        // Executes with no parameter and without calling CanExecute first.
        vm.OpenWeaponMagicGraphicEditorCommand.Execute(null);
    }

    private void GraphicDownGlyph_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MagicEditorViewModel vm)
            return;

        vm.OpenWeaponGraphicPickerCommand.Execute(null);
    }

    private void PaletteSwatches_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MagicEditorViewModel vm)
            return;

        vm.OpenWeaponPalettePickerCommand.Execute(null);
    }
}
