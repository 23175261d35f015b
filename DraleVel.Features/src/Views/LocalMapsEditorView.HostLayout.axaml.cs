/*
 * Builds a map editor for the location with reference 0, handing that location's local map
 * definition to a host shared with the tile grid. On load and on every size change it recomputes a
 * layout, sizing the grid and placing the palette directly beneath it. It raises the host's dirty
 * state as DirtyChanged, and repaints the grid on each host revision.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DraleVel.Services;
using DraleVel.Services.LocalMapsEditor;
using System;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    private readonly LocalMapsEditorHost _host;

    public LocalMapsEditorView()
    {
        // Throws if no location exists for reference 0.
        Location loc = FF1GameLocationCatalog.FindLocation(new FF1LocationRef(0))
            ?? throw new InvalidOperationException("No local locations defined for map editor seam.");

        LocalMapDefinition? def = loc.LocalMap;
        if (def is null)
            throw new InvalidOperationException("Local location has no LocalMap definition.");

        // Must run before TilemapGrid is used, since it loads the markup that creates the named
        // controls.
        InitializeComponent();

        _host = new LocalMapsEditorHost(def, loc.Id);
        TilemapGrid.Host = _host;

        Loaded            += (_, _) => _relayout();
        PropertyChanged   += (_, e) => { if (e.Property == BoundsProperty) _relayout(); };
        _host.Dirty       += (_, dirty) => OnDirty(dirty);
        _host.Revision    += (_, _) => TilemapGrid.InvalidateVisual();
    }

    /// <summary>
    /// Current working pixel buffer.
    /// </summary>
    public int[] CurrentWorkingPixels => _host.SaveWorkingBuffer();

    /// <summary>
    /// The argument carries the host's current dirty state.
    /// </summary>
    public event EventHandler<bool>? DirtyChanged;

    private void OnDirty(bool dirty) => DirtyChanged?.Invoke(this, dirty);

    private void _relayout()
    {
        LocalMapsEditorHost.MapLayout l = LocalMapsEditorHost.ComputeLayout(Bounds.Width, Bounds.Height);
        TilemapGrid.PixelWidth  = l.GridWidth;
        TilemapGrid.PixelHeight = l.GridHeight;
        TilemapGrid.OffsetX     = l.OffsetX;
        TilemapGrid.OffsetY     = l.OffsetY;

        PalettePanel.PixelWidth  = l.GridWidth;  // palette spans same width as map
        PalettePanel.PixelHeight = l.PaletteHeight;
        PalettePanel.OffsetX     = l.OffsetX;
        // Places the palette under the grid: offset 10 with grid height 200 gives 210.
        PalettePanel.OffsetY     = l.OffsetY + l.GridHeight;
    }
}
