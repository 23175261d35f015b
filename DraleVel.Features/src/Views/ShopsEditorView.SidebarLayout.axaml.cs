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

#if SHOP_GRAPHICS_HOTSPOTS_OTHER_VERSION
    // Switched off with the hotspot markup it serves, kept in an XML comment in ShopsEditorView.SidebarLayout.axaml: both belong
    // to another version, whose GraphicRegionViewModel and GraphicImageRegionRole no file defines here. The shop
    // graphics panel is GraphicRegionSetView, where a region is picked from its list.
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
#endif
}
