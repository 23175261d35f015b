/*
 * Provides mouse-driven zoom for the interactive map. Gestures report a viewport, which is kept in
 * zoomWindow, and each draw builds a zoomed copy of the prepared view from it. The raster is not
 * rebuilt: DrawZoomRaster stretches and clips the original bitmap to the chosen window.
 */
using System.Collections.Concurrent;


using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    public MapViewportGestures Navigation { get; }
    private DosyViewport? zoomWindow;
    public RampMapAveragePlot() {
        // Gesture state is null in report mode or when nothing is prepared. The support delegate
        // passes the full extent plus a span equal to two raster pixels in ppm and in log Q.
        Navigation = new MapViewportGestures(this,
            () => new MapViewportGestures.Layout(MapBounds, SpectrumBounds, ProfileDataBounds, prepared?.Mass == true),
            () => prepared is null || ReportLanguage is not null ? null
                : new MapViewportGestures.State(zoomWindow ?? Base(prepared), zoomWindow is null),
            () => prepared is null ? null : new MapViewportGestures.Support(Base(prepared),
                (prepared.RightPpm - prepared.LeftPpm) * 2 / prepared.Raster.PixelWidth,
                (prepared.MaximumLog - prepared.MinimumLog) * 2 / prepared.Raster.PixelHeight),
            s => {
                // An automatic state means the full extent, which is stored as a null zoomWindow.
                zoomWindow = s.Automatic ? null : s.View;
                InvalidateVisual();
            });
    }
    public void ResetZoom() { Navigation.Clear(); zoomWindow = null; InvalidateVisual(); }
    /// <summary>
    /// RasterDomain keeps the extent the bitmap was built for; the ?? keeps an existing domain, so
    /// repeated zooms still place the bitmap against the original grid.
    /// </summary>
    private Prepared? CurrentZoomView() => prepared is null || zoomWindow is null ? prepared : prepared with {
        LeftPpm = zoomWindow.MinimumPpm, RightPpm = zoomWindow.MaximumPpm, MinimumLog = zoomWindow.MinimumLogQ,
        MaximumLog = zoomWindow.MaximumLogQ, CapturedViewport = true, RasterDomain = prepared.RasterDomain ?? Base(prepared)
    };
    private static DosyViewport Base(Prepared p) => new(p.LeftPpm, p.RightPpm, p.MinimumLog, p.MaximumLog, p.HasVisibleRaster);
    private static void DrawZoomRaster(DrawingContext dc, Prepared p, Rect area) {
        if (p.RasterDomain is not { } d) {
            dc.DrawImage(p.Raster, area);
            return;
        }
        // Example: a raster built for 0–10 ppm, viewed at 2–6 ppm in a 400 px area, gives left =
        // area.Left − 400 and width 1000, so only the 2–6 ppm slice falls inside the clip. The
        // vertical offset uses MinimumLogQ for mass views and MaximumLogQ for DOSY, matching their
        // flipped axes.
        var left = area.Left + area.Width * (p.RightPpm - d.MaximumPpm) / (p.RightPpm - p.LeftPpm);
        var top = area.Top + area.Height * (p.Mass ? d.MinimumLogQ - p.MinimumLog : p.MaximumLog - d.MaximumLogQ) / (p.MaximumLog - p.MinimumLog);
        var width = area.Width * (d.MaximumPpm - d.MinimumPpm) / (p.RightPpm - p.LeftPpm);
        var height = area.Height * (d.MaximumLogQ - d.MinimumLogQ) / (p.MaximumLog - p.MinimumLog);
        dc.PushClip(new RectangleGeometry(area));
        dc.DrawImage(p.Raster, new Rect(left, top, width, height));
        dc.Pop();
    }
}
