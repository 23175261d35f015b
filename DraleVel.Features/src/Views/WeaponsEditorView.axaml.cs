using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class WeaponsEditorView : UserControl
{
    public WeaponsEditorView()
    {
        InitializeComponent();

        // F2 opens the editors of the parameterised cells: on Graphic it opens the graphic
        // editor (the graphic picker with Shift held), on Palette the palette editor.
        // Tunnelling so it fires while a cell is in edit — the editor's own KeyDown
        // handlers mark these Handled, and a bubbling handler would never see them.
        WeaponsGrid.AddHandler(InputElement.KeyDownEvent, WeaponsGrid_OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void WeaponsGrid_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys, other columns or no selected row return without setting Handled, so the
        // grid's usual F2 handling still runs.
        if (e.Key != Key.F2 || DataContext is not WeaponsEditorViewModel vm ||
            WeaponsGrid.SelectedItem is not WeaponRowViewModel row)
        {
            return;
        }

        // Matched on the header text, so renaming the Graphic or Palette column in the XAML
        // silently turns its shortcut off. Modifiers must match exactly, so Ctrl+F2 or
        // Ctrl+Shift+F2 give null.
        var command = (WeaponsGrid.CurrentColumn?.Header as string, e.KeyModifiers) switch
        {
            // Graphic opens its editor, with Shift the graphic picker; Palette opens
            // the palette editor.
            ("Graphic", KeyModifiers.None) => vm.OpenWeaponMagicGraphicEditorCommand,
            ("Graphic", KeyModifiers.Shift) => vm.OpenWeaponGraphicPickerCommand,
            ("Palette", KeyModifiers.None) => vm.OpenWeaponPaletteEditorCommand,
            _ => null,
        };

        if (command is null)
        {
            return;
        }

        command.Execute(row);
        // Set only after a command runs, so the grid and the cell's own handlers don't also act on
        // this F2.
        e.Handled = true;
    }

    // Click on a Graphic cell's thumbnail to open the graphic editor.
    private void GraphicImage_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // The row comes from the clicked image's DataContext rather than the grid's selection, so
        // clicking an unselected row still acts on that row.
        if (DataContext is not WeaponsEditorViewModel vm ||
            sender is not Image image ||
            image.DataContext is not WeaponRowViewModel row)
        {
            return;
        }

        vm.OpenWeaponMagicGraphicEditorCommand.Execute(row);
    }

    // Click on a Graphic cell's ▼ glyph to open the graphic picker.
    private void GraphicDownGlyph_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is not WeaponsEditorViewModel vm ||
            sender is not TextBlock tb ||
            tb.DataContext is not WeaponRowViewModel row)
        {
            return;
        }

        vm.OpenWeaponGraphicPickerCommand.Execute(row);
    }

    private void PaletteSwatches_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is not WeaponsEditorViewModel vm ||
            sender is not ItemsControl ic ||
            ic.DataContext is not WeaponRowViewModel row)
        {
            return;
        }

        vm.OpenWeaponPaletteEditorCommand.Execute(row);
    }
}
