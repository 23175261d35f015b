using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.Models;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class ShopsEditorView : UserControl
{
    public ShopsEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A hotspot's Tag is one of the open region set's regions; clicking it makes that region the
    /// selected one. Non-Border senders or another view model leave the press unhandled, so it
    /// bubbles up.
    /// </summary>
    private void ShopGraphicsHotspotPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border ||
            border.Tag is not GraphicRegion region ||
            DataContext is not ShopsEditorViewModel viewModel)
        {
            return;
        }

        if (viewModel.ActiveShopGraphics is { } regionSet)
            regionSet.SelectedRegion = region;
        // Marked handled even when ActiveShopGraphics is null.
        e.Handled = true;
    }
}
