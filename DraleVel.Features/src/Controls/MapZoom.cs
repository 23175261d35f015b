/*
 * Ctrl+wheel zoom for a ScrollViewer showing a tile-map painting view model: the scale steps once
 * per wheel event, and the offset shifts so the content under the pointer stays put.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public static class MapZoom {
    public static void Attach(ScrollViewer viewer) {
        viewer.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e) {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) {
            return;
        }

        if (sender is not ScrollViewer viewer || viewer.DataContext is not TileMapPaintingViewModelBase vm) {
            return;
        }

        e.Handled = true;

        var oldScale = vm.Scale;
        var pointer = e.GetPosition(viewer);
        var contentPoint = pointer + viewer.Offset;
        if (!vm.StepScale(e.Delta.Y > 0 ? 1 : -1)) {
            return;
        }

        // Layout runs first so the extent reflects the new scale before the offset is set.
        viewer.UpdateLayout();

        // Example: pointer X 100, offset 200, scale 1→2: content point 300 becomes 600, and offset
        // 500 keeps it under the pointer.
        var ratio = vm.Scale / oldScale;
        viewer.Offset = new(
            contentPoint.X * ratio - pointer.X,
            contentPoint.Y * ratio - pointer.Y
        );
    }
}
