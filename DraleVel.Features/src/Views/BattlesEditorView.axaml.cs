/*
 * Avalonia code-behind that turns pointer presses on two palette swatches into calls to the bound
 * view model's matching picker-opening commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class BattlesEditorView : UserControl
{
    public BattlesEditorView()
    {
        InitializeComponent();
    }

    private void Palette1Swatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press before the view model is bound, or with another DataContext, is ignored.
        if (DataContext is not BattlesEditorViewModel vm)
        {
            return;
        }

        // The command takes no parameter, so null is passed.
        vm.OpenPalette1PickerCommand.Execute(null);
    }

    private void Palette2Swatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlesEditorViewModel vm)
        {
            return;
        }

        vm.OpenPalette2PickerCommand.Execute(null);
    }
}
