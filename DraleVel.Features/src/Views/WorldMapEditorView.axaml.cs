/*
 * Code-behind for the world map editor: it turns pointer input on the map image into middle-button
 * panning, left-button painting and right-button inspection, and passes tile coordinates to the
 * view model. A minimap rectangle follows the scroll viewer's offset, viewport and extent, and
 * dragging on the minimap asks the view model to scroll the main map to a tile. Two floating
 * panels can be dragged by their handles. Import and export go through the platform file pickers,
 * and palette swatches and source-tile buttons turn presses into view-model commands. Each drag
 * sets a flag and captures the pointer on press, and clears both on release.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia;
using DraleVel.Controls;
using DraleVel.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Platform.Storage;

namespace DraleVel.Views;

public partial class WorldMapEditorView : UserControl
{
    /// <summary>
    /// Set by a middle press and checked first on every move and release, so while panning the map
    /// neither paints nor updates the hover.
    /// </summary>
    private bool _isPanning;
    /// <summary>
    /// Measured against the scroll viewer rather than the image, because the image moves as the
    /// offset changes and would feed the scroll back into the delta.
    /// </summary>
    private Avalonia.Point _panStartPointerPosition;
    private Vector _panStartOffset;
    private bool _isPainting;
    /// <summary>
    /// The panel being dragged, shared by both panels' handle handlers; null means no panel drag is
    /// active.
    /// </summary>
    private Border? _dragTarget;
    private Avalonia.Point _dragStartPointerPosition;
    private double _dragStartLeft;
    private double _dragStartTop;
    /// <summary>
    /// True only between a left press and the release on the minimap image.
    /// </summary>
    private bool _isDraggingMinimapView;

    // Source-tile buttons open the tint picker on a right double-press
    // — see SourceTileButton_OnPointerPressed.
    private readonly RightDoubleClickTracker _sourceTileRightClicks = new();

    public WorldMapEditorView()
    {
        InitializeComponent();
        // Each new view model gets its redraw, scroll-request and minimap-visibility notifications
        // wired to this view.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is WorldMapEditorViewModel vm)
            {
                vm.MapImageChanged += (_, _) => MapImageControl.InvalidateVisual();
                vm.ScrollToTileRequested += ScrollToPendingTile;
                vm.PropertyChanged += (_, args) =>
                {
                    // Recomputed when the minimap is switched on, so its rectangle matches the
                    // current scroll position from the start.
                    if (args.PropertyName == nameof(WorldMapEditorViewModel.IsMinimapVisible) && vm.IsMinimapVisible)
                    {
                        UpdateMinimapViewportRect();
                    }
                };
            }
        };

        // The viewport has a real size once laid out. Use that size to
        // center a pending goto jump.
        Loaded += (_, _) => ScrollToPendingTile();

        // Trackpad pinch zooms this workspace.
        MapZoom.Attach(MapScrollViewer);

        // Scrolling, resizing the window or changing the map's size all move or resize the minimap
        // rectangle.
        MapScrollViewer.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.OffsetProperty ||
                e.Property == ScrollViewer.ViewportProperty ||
                e.Property == ScrollViewer.ExtentProperty)
            {
                UpdateMinimapViewportRect();
            }
        };
    }

    private void ScrollToPendingTile()
    {
        // Deferred so the newly bound map image's size is known before the offset
        // is computed; otherwise it reads back as 0 and the clamp snaps the view
        // toward the top-left instead of staying centered on the requested tile.
        Dispatcher.UIThread.Post(() =>
        {
            // With no view model of this type or no pending tile, nothing scrolls.
            if (DataContext is not TileMapPaintingViewModelBase vm || vm.TakePendingScrollTile() is not { } target)
            {
                return;
            }

            // Example: with a tile size of 16 and Scale 2, cell is 32; tile (10, 5) in a 400x300
            // viewport gives offset (10.5*32-200, 5.5*32-150) = (136, 26), which is then clamped.
            var cell = vm.TilePixelSize * vm.Scale;
            var viewport = MapScrollViewer.Viewport;
            var extent = MapScrollViewer.Extent;
            // The upper bound is floored at 0, so a map smaller than the viewport gets offset 0
            // instead of a negative range.
            MapScrollViewer.Offset = new Vector(
                Math.Clamp((target.Item1 + 0.5) * cell - viewport.Width / 2, 0, Math.Max(0, extent.Width - viewport.Width)),
                Math.Clamp((target.Item2 + 0.5) * cell - viewport.Height / 2, 0, Math.Max(0, extent.Height - viewport.Height)));
        }, DispatcherPriority.Background);
    }

    private void MapImageControl_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_isPanning)
        {
            // Drag the content in the pointer's direction: content under the cursor
            // lands on the pointer, and the 1:1 delta follows the pointer back out
            // when reversing.
            var delta = e.GetPosition(MapScrollViewer) - _panStartPointerPosition;
            // Example: moving the pointer 30 right lowers the X offset by 30, so the content moves
            // right with the pointer.
            MapScrollViewer.Offset = _panStartOffset - new Vector(delta.X, delta.Y);
            return;
        }

        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        // Outside panning, a move either continues the current stroke or only updates the hover
        // readout.
        var (x, y) = ToTileCoordinates(e.GetPosition(MapImageControl), vm.Scale);

        if (_isPainting)
        {
            vm.ContinuePaint(x, y);
            MapImageControl.InvalidateVisual();
        }
        else
        {
            vm.UpdateHover(x, y);
        }
    }

    private void MapImageControl_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MapImageControl);

        // Panning is checked before the view-model check, so it works even without a view model;
        // capture keeps moves and the release arriving when the pointer leaves the image.
        if (point.Properties.IsMiddleButtonPressed)
        {
            _isPanning = true;
            _panStartPointerPosition = e.GetPosition(MapScrollViewer);
            _panStartOffset = MapScrollViewer.Offset;
            e.Pointer.Capture(MapImageControl);
            return;
        }

        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        var (x, y) = ToTileCoordinates(e.GetPosition(MapImageControl), vm.Scale);

        // Right-click inspect works with no tool selected — it just reads that
        // tile's info. Left-click still requires an active tool to paint.
        if (point.Properties.IsRightButtonPressed)
        {
            vm.HandleInspect(x, y);
            // Inspection runs first; the reset call follows it on every right press.
            vm.ResetCustomToolAfterInspect();
        }
        else if (point.Properties.IsLeftButtonPressed)
        {
            _isPainting = true;
            vm.BeginPaint(x, y);
            MapImageControl.InvalidateVisual();
            // Painting captures the pointer, so the stroke keeps getting moves and its release
            // outside the image.
            e.Pointer.Capture(MapImageControl);
        }
    }

    private void MapImageControl_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing a pan takes precedence and skips the painting branch.
        if (_isPanning)
        {
            _isPanning = false;
            e.Pointer.Capture(null);
            return;
        }

        if (_isPainting)
        {
            _isPainting = false;

            // The painting flag and the capture are cleared even when no view model is bound;
            // EndPaint runs only when one is.
            if (DataContext is WorldMapEditorViewModel vm)
            {
                vm.EndPaint();
                MapImageControl.InvalidateVisual();
            }

            e.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Uses a fixed 16-pixel tile times scale. Example: scale 2 gives 32-pixel tiles, so (70, 40)
    /// maps to (2, 1). The int cast truncates toward zero, so positions just left of or above the
    /// image also map to 0, and points past the map give indices outside the grid.
    /// </summary>
    private static (int x, int y) ToTileCoordinates(Avalonia.Point position, double scale)
    {
        var tileSize = 16 * scale;
        var x = (int)(position.X / tileSize);
        var y = (int)(position.Y / tileSize);
        return (x, y);
    }

    private void TeleportsPanelDragHandle_OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
        BeginPanelDrag(TeleportsPanelBorder, sender, e);

    private void TeleportsPanelDragHandle_OnPointerMoved(object? sender, PointerEventArgs e) =>
        ContinuePanelDrag(e);

    private void TeleportsPanelDragHandle_OnPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        EndPanelDrag(e);

    /// <summary>
    /// The pointer is measured against the whole view, which does not move with the panel, and the
    /// panel's Canvas Left/Top are recorded. The handle (sender) takes the capture, so its move and
    /// release handlers receive the rest of the drag.
    /// </summary>
    private void BeginPanelDrag(Border? panel, object? sender, PointerPressedEventArgs e)
    {
        _dragTarget = panel;
        _dragStartPointerPosition = e.GetPosition(this);
        _dragStartLeft = Canvas.GetLeft(panel!);
        _dragStartTop = Canvas.GetTop(panel!);
        e.Pointer.Capture((IInputElement?)sender);
    }

    private void ContinuePanelDrag(PointerEventArgs e)
    {
        var panel = _dragTarget;
        if (panel == null)
        {
            return;
        }

        // Example: a start Left of 100 and a 25-pixel pointer move to the right put the panel at
        // 125.
        var delta = e.GetPosition(this) - _dragStartPointerPosition;
        Canvas.SetLeft(panel, _dragStartLeft + delta.X);
        Canvas.SetTop(panel, _dragStartTop + delta.Y);
    }

    private void EndPanelDrag(PointerReleasedEventArgs e)
    {
        // Ignores releases that did not end a panel drag, so capture is released only for a drag
        // started here.
        if (_dragTarget == null)
        {
            return;
        }

        _dragTarget = null;
        e.Pointer.Capture(null);
    }

    private void MinimapPanelDragHandle_OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
        BeginPanelDrag(MinimapPanelBorder, sender, e);

    private void MinimapPanelDragHandle_OnPointerMoved(object? sender, PointerEventArgs e) =>
        ContinuePanelDrag(e);

    private void MinimapPanelDragHandle_OnPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        EndPanelDrag(e);

    private void UpdateMinimapViewportRect()
    {
        // A zero MapPixelSize would make the ratio infinite, so the rectangle is left as it is.
        if (DataContext is not WorldMapEditorViewModel vm || vm.MapPixelSize == 0)
        {
            return;
        }

        // Converts main-map pixels to minimap units using the width ratio on both axes. Example:
        // GridWidth 256 over MapPixelSize 4096 is 1/16, so an 800-wide viewport at offset 1600
        // becomes 50 wide at margin 100.
        var scale = (double)vm.GridWidth / vm.MapPixelSize;
        var offset = MapScrollViewer.Offset;
        var viewport = MapScrollViewer.Viewport;

        // The size is floored at 1 so the rectangle stays visible on very small ratios.
        MinimapViewportRect.Width = Math.Max(1, viewport.Width * scale);
        MinimapViewportRect.Height = Math.Max(1, viewport.Height * scale);
        MinimapViewportRect.Margin = new Thickness(offset.X * scale, offset.Y * scale, 0, 0);
    }

    private void MinimapImageControl_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDraggingMinimapView)
        {
            return;
        }

        ScrollMainMapToMinimapPoint(e.GetPosition(MinimapImageControl));
    }

    private void MinimapImageControl_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(MinimapImageControl).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _isDraggingMinimapView = true;
        // The first press jumps at once; later moves keep scrolling while the capture lasts.
        ScrollMainMapToMinimapPoint(e.GetPosition(MinimapImageControl));
        e.Pointer.Capture(MinimapImageControl);
    }

    private void MinimapImageControl_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDraggingMinimapView)
        {
            return;
        }

        _isDraggingMinimapView = false;
        e.Pointer.Capture(null);
    }

    private void ScrollMainMapToMinimapPoint(Avalonia.Point point)
    {
        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        // Minimap points are read as tile coordinates and clamped into the grid, so dragging past
        // the minimap's edge while captured pins to the border tile.
        var tileX = Math.Clamp((int)point.X, 0, vm.GridWidth - 1);
        var tileY = Math.Clamp((int)point.Y, 0, vm.GridHeight - 1);
        // The centering is done by ScrollToPendingTile, which runs when the view model raises
        // ScrollToTileRequested.
        vm.RequestScrollToTile(tileX, tileY);
    }

    private async void ImportMapButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        // With no view model, top level or storage provider the handler returns without showing a
        // picker.
        var topLevel = TopLevel.GetTopLevel(this);
        var storage = topLevel?.StorageProvider;

        if (storage == null)
        {
            return;
        }

        var selected = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Overworld Map",
            AllowMultiple = false,
            FileTypeFilter = vm.MapFileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(storage, Models.PreferredFolderKind.MapImportExport)
        });

        if (selected.Count > 0)
        {
            // Picked files with no local path are ignored, and the map is redrawn only when the
            // import reports success.
            var path = selected[0].TryGetLocalPath();
            if (path != null)
            {
                if (vm.ImportMapFromFile(path))
                {
                    MapImageControl.InvalidateVisual();
                }
            }
        }
    }

    private async void ExportMapButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        var storage = topLevel?.StorageProvider;

        if (storage == null)
        {
            return;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Overworld Map",
            SuggestedFileName = "Overworld Map.ffomap",
            FileTypeChoices = vm.MapFileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(storage, Models.PreferredFolderKind.MapImportExport)
        });

        // A cancelled dialog gives a null file, so nothing is exported.
        var path = file?.TryGetLocalPath();
        if (path != null)
        {
            vm.ExportMapToFile(path);
        }
    }

    // Pressing a swatch applies that palette to the active backdrop tile grid.
    private void PaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm || vm.ActiveBackdropGraphic is not { } backdrop)
        {
            return;
        }

        // Swatches carry their palette index in Tag; a sender without an int Tag is ignored.
        if (sender is Border { Tag: int paletteIndex })
        {
            backdrop.SelectPaletteCommand.Execute(paletteIndex);
        }
    }

    private void PaletteSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm || vm.ActiveBackdropGraphic is not { } backdrop)
        {
            return;
        }

        // Opens the same picker whichever swatch was double-tapped, because no index is passed.
        backdrop.OpenNesPalettePickerCommand.Execute(null);
    }

    // Pressing the backdrop preview opens the graphic editor.
    private void BackdropPreview_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is WorldMapEditorViewModel vm)
        {
            vm.OpenBackdropGraphicEditorCommand.Execute(null);
        }
    }

    // Pressing a swatch opens the picker for that color in the map's overworld-tile palette.
    private void OverworldPaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is WorldMapEditorViewModel vm &&
            sender is Border { Tag: int paletteIndex })
        {
            vm.OpenOverworldPalettePickerCommand.Execute(paletteIndex);
        }
    }

    // Right-click selects the tile; a right double-press additionally opens the tint picker.
    private void SourceTileButton_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Control);

        // Only right presses are handled here; left clicks are left to the button itself.
        if (!point.Properties.IsRightButtonPressed)
        {
            return;
        }

        if (DataContext is not WorldMapEditorViewModel vm ||
            sender is not Control { DataContext: OverworldTilePickerItemViewModel item })
        {
            return;
        }

        // The tile is selected on every right press before the double-press check, so the tint
        // picker opens for the tile just selected.
        vm.SelectTileCommand.Execute(item.TileId);

        // The press position is measured against the whole view and passed to the tracker, which
        // returns true when the press completes a right double-press.
        if (_sourceTileRightClicks.RegisterPress(e.GetPosition(this)))
        {
            vm.OpenTintPickerCommand.Execute(item.TileId);
        }
    }

    // Double-click opens the source-tile editor directly.
    private void SourceTileButton_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm ||
            sender is not Control { DataContext: OverworldTilePickerItemViewModel item })
        {
            return;
        }

        vm.OpenSourceTileEditorCommand.Execute(item.TileId);
    }

    private void SourceTilePaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not WorldMapEditorViewModel vm || vm.ActiveSourceTileEditor is not { } editor)
        {
            return;
        }

        if (sender is Border { Tag: int paletteIndex })
        {
            editor.SelectPaletteSwatchCommand.Execute(paletteIndex);
        }
    }

    private void SourceTilePaletteSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Unlike the single press, this needs no active source-tile editor; it opens the overworld
        // palette picker at the swatch's index.
        if (DataContext is not WorldMapEditorViewModel vm)
        {
            return;
        }

        if (sender is Border { Tag: int paletteIndex })
        {
            vm.OpenOverworldPalettePickerCommand.Execute(paletteIndex);
        }
    }
}
