/*
 * Handles pointer input on the local maps editor's palette swatches. A press selects the swatch's
 * index, and a double tap runs the palette's pop-up command for that swatch. Both handlers read
 * the swatch from the Border's Tag and the palette from the view model, and ignore the event if
 * either is missing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using DraleVel.Tools.LocalMaps;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    public LocalMapsEditorView()
    {
        InitializeComponent();
    }

    private void SourceTilePaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border ||
            border.Tag is not SourceTilePaletteSwatchViewModel swatch ||
            DataContext is not LocalMapsEditorViewModel { Palette: { } palette })
        {
            return;
        }

        // Creates a selection first if none exists, so the index assignment below has a target.
        palette.Selection ??= new DraleVel.ViewModels.TileGridNavigationSelection();
        palette.Selection.Index = swatch.Index;
        // Stops the press from bubbling to parent controls.
        e.Handled = true;
    }

    private void SourceTilePaletteSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border border ||
            border.Tag is not SourceTilePaletteSwatchViewModel swatch ||
            DataContext is not LocalMapsEditorViewModel { Palette: { } palette })
        {
            return;
        }

        // Runs the command only when it accepts this swatch. The event is still marked handled
        // either way.
        if (palette.PopUpCommand.CanExecute(swatch))
        {
            palette.PopUpCommand.Execute(swatch);
        }

        e.Handled = true;
    }
}
