/*
 * Code-behind for the local map editor: it turns pointer input on the map image into tile
 * coordinates and forwards painting, inspecting and sprite dragging to the view model. Private
 * flags track whether a middle-button pan, a left-button paint or a right-button sprite drag is
 * active, so move and release events carry on the gesture that the press started. It also drags
 * the floating teleports panel, runs the import and export file pickers, routes palette and source
 * tile clicks to view model commands, and centres the map on a tile the view model asks to show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DraleVel.Controls;
using DraleVel.ViewModels;
using System;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    /// <summary>
    /// Only one of the panning, painting and sprite drag flags is set at a time, because the press
    /// handler returns right after setting one of them.
    /// </summary>
    private bool _isPanning;
    private Point _panStartPointerPosition;
    private Vector _panStartOffset;
    private bool _isPainting;
    private bool _isDraggingSprite;
    private Border? _dragTarget;
    private Point _dragStartPointerPosition;
    private double _dragStartLeft;
    private double _dragStartTop;
    /// <summary>
    /// Counts right presses on source tile buttons to detect a right double-click.
    /// </summary>
    private readonly RightDoubleClickTracker _sourceTileRightClicks = new();

    public LocalMapsEditorView()
    {
        InitializeComponent();

        // Bind to the view model's MapImageChanged event once the DataContext is set.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LocalMapsEditorViewModel viewModel)
            {
                viewModel.MapImageChanged += (_, _) => MapImageControl.InvalidateVisual();
                viewModel.ScrollToTileRequested += ScrollToPendingTile;
            }
        };

        // Handles a scroll request made before the view was loaded.
        Loaded += (_, _) => ScrollToPendingTile();

        // Right double-click opens the tint picker.
        SourceTilesItemsControl.AddHandler(Button.PointerPressedEvent, SourceTileButton_OnPointerPressed, RoutingStrategies.Tunnel);

        // Ctrl+wheel / pinch zoom.
        MapZoom.Attach(MapScrollViewer);
    }

    /// <summary>
    /// Panning wins over everything else. Painting returns early, but a sprite drag still falls
    /// through so the hover state follows the pointer.
    /// </summary>
    private void MapImageControl_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_isPanning)
        {
            // The position is taken relative to the scroll viewer, not the image, because the
            // image moves under the pointer while it scrolls. For example, with a start offset of
            // (100, 50) and the pointer moved 30 right, the offset becomes (70, 50), so the
            // content follows the pointer.
            var delta = e.GetPosition(MapScrollViewer) - _panStartPointerPosition;
            MapScrollViewer.Offset = _panStartOffset - new Vector(delta.X, delta.Y);
            return;
        }

        if (DataContext is not LocalMapsEditorViewModel vm)
        {
            return;
        }

        var (tileX, tileY) = ToTileCoordinates(e.GetPosition(MapImageControl), vm.Scale);

        if (_isPainting)
        {
            vm.ContinuePaint(tileX, tileY);
            MapImageControl.InvalidateVisual();
            return;
        }

        if (_isDraggingSprite)
        {
            vm.ContinueSpriteDrag(tileX, tileY);
        }

        vm.UpdateHover(tileX, tileY);
    }

    //
    // Pointer Down / Up / Move Handlers
    //
    private void MapImageControl_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Middle-button panning needs no view model, so it is checked before the DataContext test.
        var point = e.GetCurrentPoint(MapImageControl);
        if (point.Properties.IsMiddleButtonPressed)
        {
            _isPanning = true;
            _panStartPointerPosition = e.GetPosition(MapScrollViewer);
            _panStartOffset = MapScrollViewer.Offset;
            // Capturing the pointer keeps move and release events coming to the image even after
            // the pointer leaves it.
            e.Pointer.Capture(MapImageControl as IInputElement);
            return;
        }

        if (DataContext is not LocalMapsEditorViewModel vm)
        {
            return;
        }

        var (tileX, tileY) = ToTileCoordinates(e.GetPosition(MapImageControl), vm.Scale);

        // Right-click: inspect the tile and start dragging a sprite on it, if any.
        if (point.Properties.IsRightButtonPressed)
        {
            vm.HandleInspect(tileX, tileY);
            // Inspecting runs on every right-click. A sprite drag starts only when BeginSpriteDrag
            // returns true.
            vm.ResetCustomToolAfterInspect();
            if (vm.BeginSpriteDrag(tileX, tileY))
            {
                _isDraggingSprite = true;
                e.Pointer.Capture(MapImageControl as IInputElement);
            }
            return;
        }

        if (point.Properties.IsLeftButtonPressed)
        {
            _isPainting = true;
            vm.BeginPaint(tileX, tileY);
            MapImageControl.InvalidateVisual();
            e.Pointer.Capture(MapImageControl as IInputElement);
        }
    }

    /// <summary>
    /// Gestures end in the order pan, sprite drag, paint. The button that was released is not
    /// checked; any release ends the active gesture.
    /// </summary>
    private void MapImageControl_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isPanning)
        {
            _isPanning = false;
            e.Pointer.Capture(null);
            return;
        }

        if (_isDraggingSprite)
        {
            _isDraggingSprite = false;
            (DataContext as LocalMapsEditorViewModel)?.EndSpriteDrag();
            e.Pointer.Capture(null);
            return;
        }

        if (!_isPainting)
        {
            return;
        }

        _isPainting = false;
        if (DataContext is LocalMapsEditorViewModel vm)
        {
            vm.EndPaint();
            MapImageControl.InvalidateVisual();
        }

        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Tiles are 16 pixels at scale 1, and the cast truncates. At scale 2 a tile is 32 pixels, so
    /// the point (70, 33) maps to tile (2, 1).
    /// </summary>
    private static (int TileX, int TileY) ToTileCoordinates(Point position, double scale)
    {
        var tileX = (int)(position.X / (16d * scale));
        var tileY = (int)(position.Y / (16d * scale));
        return (tileX, tileY);
    }

    private void TeleportsPanelDragHandle_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginPanelDrag(TeleportsPanelBorder, sender, e);
    }

    private void TeleportsPanelDragHandle_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        ContinuePanelDrag(e);
    }

    private void TeleportsPanelDragHandle_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        EndPanelDrag(e);
    }

    /// <summary>
    /// Stores the pointer position relative to this view and the panel's Canvas position, so later
    /// moves place the panel at its start position plus the pointer delta. The drag handle
    /// (sender), not the panel, captures the pointer.
    /// </summary>
    private void BeginPanelDrag(Border panel, object? sender, PointerPressedEventArgs e)
    {
        _dragTarget = panel;
        _dragStartPointerPosition = e.GetPosition(this);
        _dragStartLeft = Canvas.GetLeft(panel);
        _dragStartTop = Canvas.GetTop(panel);
        e.Pointer.Capture(sender as IInputElement);
    }

    private void ContinuePanelDrag(PointerEventArgs e)
    {
        // A null target means no panel drag is in progress, so moves without a preceding press are
        // ignored.
        if (_dragTarget == null)
        {
            return;
        }

        var currentPosition = e.GetPosition(this);
        var delta = currentPosition - _dragStartPointerPosition;
        Canvas.SetLeft(_dragTarget, _dragStartLeft + delta.X);
        Canvas.SetTop(_dragTarget, _dragStartTop + delta.Y);
    }

    private void EndPanelDrag(PointerReleasedEventArgs e)
    {
        if (_dragTarget == null)
        {
            return;
        }

        _dragTarget = null;
        e.Pointer.Capture(null);
    }

    private async void ImportMapButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Import Local Map",
            AllowMultiple = false,
            FileTypeFilter = viewModel.MapFileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(storageProvider, Models.PreferredFolderKind.MapImportExport),
        };

        // Only the first picked file is used. A file with no local path, or an import that returns
        // false, leaves the map image as it is.
        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result.Count > 0 &&
            result[0].TryGetLocalPath() is { } path &&
            viewModel.ImportMapFromFile(path))
        {
            MapImageControl.InvalidateVisual();
        }
    }

    private async void ExportMapButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var options = new FilePickerSaveOptions
        {
            Title = "Export Local Map",
            SuggestedFileName = "Local Map.ffsmap",
            FileTypeChoices = viewModel.MapFileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(storageProvider, Models.PreferredFolderKind.MapImportExport),
        };

        // A cancelled picker returns null, so nothing is exported.
        var file = await storageProvider.SaveFilePickerAsync(options);
        if (file?.TryGetLocalPath() is { } path)
        {
            viewModel.ExportMapToFile(path);
        }
    }

    //
    // Palette swatch handlers
    //
    private void BackgroundPaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        // The palette entry's index comes from the Border's Tag; a Tag that is not an int is
        // ignored. The two handlers below follow the same pattern.
        if (sender is Border { Tag: int index })
        {
            viewModel.OpenBackgroundPaletteSwatchCommand.Execute(index);
        }
    }

    private void ControlPaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        if (sender is Border { Tag: int index })
        {
            viewModel.OpenControlPaletteSwatchCommand.Execute(index);
        }
    }

    private void SpritePaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        if (sender is Border { Tag: int index })
        {
            viewModel.OpenSpritePaletteSwatchCommand.Execute(index);
        }
    }

    /// <summary>
    /// Scrolls the map surface so the requested tile is centered. Runs after the next
    /// layout pass so the viewport and extent reflect the current bitmap.
    /// </summary>
    private void ScrollToPendingTile()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // TakePendingScrollTile hands over the pending tile, and the pattern fails when it
            // yields none. This covers both the Loaded call and the view model's request, since
            // whichever runs with a pending tile pending does the scroll.
            if (DataContext is not TileMapPaintingViewModelBase viewModel ||
                viewModel.TakePendingScrollTile() is not (var tileX, var tileY))
            {
                return;
            }

            var tileSize = viewModel.TilePixelSize * viewModel.Scale;
            var viewport = MapScrollViewer.Viewport;
            var extent = MapScrollViewer.Extent;
            // Centres the tile and clamps the result to the scrollable range. With 32-pixel tiles,
            // tile 10 has its centre at 336; a 200-wide viewport gives 236, which falls within 0
            // to 312 for a 512 extent. Math.Max keeps the upper bound from going below 0 when the
            // map is smaller than the viewport, because Math.Clamp throws if min exceeds max.
            var offsetX = Math.Clamp(((tileX + 0.5) * tileSize) - (viewport.Width / 2d), 0, Math.Max(0, extent.Width - viewport.Width));
            var offsetY = Math.Clamp(((tileY + 0.5) * tileSize) - (viewport.Height / 2d), 0, Math.Max(0, extent.Height - viewport.Height));

            MapScrollViewer.Offset = new Vector(offsetX, offsetY);
        }, DispatcherPriority.Background);
    }

    private void SourceTileButton_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        // e.Source is the element under the pointer inside the button; its DataContext identifies
        // the tile item it belongs to.
        if (e.Source is not StyledElement { DataContext: OverworldTilePickerItemViewModel item })
        {
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            return;
        }

        // Every right press selects the tile. Only a press that completes a double-click also
        // opens the tint picker. Left presses are left to the button.
        viewModel.SwitchToTileCommand.Execute(item.TileId);

        // The tracker reports when this press completes a right double-click.
        if (_sourceTileRightClicks.RegisterPress(e.GetPosition(this)))
        {
            viewModel.OpenTintPickerCommand.Execute(item.TileId);
        }
    }

    private void SourceTileButton_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        // Unlike the right-press handler, this one reads the item from the sender rather than the
        // event source.
        if (sender is Control { DataContext: OverworldTilePickerItemViewModel item })
        {
            viewModel.OpenSourceTileEditorCommand.Execute(item.TileId);
        }
    }

    private void SourceTilePaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A single press selects a swatch only while a source tile editor is open; otherwise it
        // does nothing.
        if (DataContext is not LocalMapsEditorViewModel viewModel ||
            viewModel.ActiveSourceTileEditor is not { } editor)
        {
            return;
        }

        if (sender is Border { Tag: int index })
        {
            editor.SelectPaletteSwatchCommand.Execute(index);
        }
    }

    private void SourceTilePaletteSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not LocalMapsEditorViewModel viewModel)
        {
            return;
        }

        // A double-tap opens the swatch through the view model, whether or not a source tile
        // editor is active.
        if (sender is Border { Tag: int index })
        {
            viewModel.OpenSourceTilePaletteSwatchCommand.Execute(index);
        }
    }
}
