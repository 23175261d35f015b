using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DraleVel.Controls;

/// <summary>
/// The surface under a graphic region's hotspots: its frame, and an 8-pixel tile grid when
/// <see cref="GridOverlayVisible"/> is set. The region, hovered and selected borders are drawn by
/// the hotspot items laid over it; their brushes are kept here for them.
/// </summary>
public class GraphicRegionPreview : Control
{
    public static readonly StyledProperty<bool> GridOverlayVisibleProperty =
        AvaloniaProperty.Register<GraphicRegionPreview, bool>(nameof(GridOverlayVisible));

    public static readonly StyledProperty<IBrush?> RegionBorderBrushProperty =
        AvaloniaProperty.Register<GraphicRegionPreview, IBrush?>(nameof(RegionBorderBrush));

    public static readonly StyledProperty<IBrush?> HoveredRegionBorderBrushProperty =
        AvaloniaProperty.Register<GraphicRegionPreview, IBrush?>(nameof(HoveredRegionBorderBrush));

    public static readonly StyledProperty<IBrush?> SelectedRegionBorderBrushProperty =
        AvaloniaProperty.Register<GraphicRegionPreview, IBrush?>(nameof(SelectedRegionBorderBrush));

    public bool GridOverlayVisible { get => GetValue(GridOverlayVisibleProperty); set => SetValue(GridOverlayVisibleProperty, value); }
    public IBrush? RegionBorderBrush { get => GetValue(RegionBorderBrushProperty); set => SetValue(RegionBorderBrushProperty, value); }
    public IBrush? HoveredRegionBorderBrush { get => GetValue(HoveredRegionBorderBrushProperty); set => SetValue(HoveredRegionBorderBrushProperty, value); }
    public IBrush? SelectedRegionBorderBrush { get => GetValue(SelectedRegionBorderBrushProperty); set => SetValue(SelectedRegionBorderBrushProperty, value); }

    static GraphicRegionPreview()
    {
        AffectsRender<GraphicRegionPreview>(GridOverlayVisibleProperty, RegionBorderBrushProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = new Rect(Bounds.Size);
        if (RegionBorderBrush is { } frame)
            context.DrawRectangle(null, new Pen(frame, 1), bounds.Deflate(0.5));
        if (!GridOverlayVisible)
            return;

        var pen = new Pen(new SolidColorBrush(Colors.White, 0.15), 1);
        for (double x = 8; x < bounds.Width; x += 8)
            context.DrawLine(pen, new Point(x + 0.5, 0), new Point(x + 0.5, bounds.Height));
        for (double y = 8; y < bounds.Height; y += 8)
            context.DrawLine(pen, new Point(0, y + 0.5), new Point(bounds.Width, y + 0.5));
    }
}
