using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class ShopsEditorView : UserControl
{
    public ShopsEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Other roles, non-Border senders or another view model leave the press unhandled, so it
    /// bubbles up.
    /// </summary>
    private void ShopGraphicsHotspotPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border ||
            border.Tag is not GraphicRegionViewModel { Role: GraphicImageRegionRole.ShopNamePlate2Monster } region ||
            DataContext is not ShopsEditorViewModel viewModel)
        {
            return;
        }

        viewModel.ActiveShopGraphics?.SelectRegion(region);
        // Marked handled even when ActiveShopGraphics is null.
        e.Handled = true;
    }
}
