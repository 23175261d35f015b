/*
 * Draws a Bitmap scaled to fill the control, without smoothing, and redraws whenever the bitmap
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DraleVel.Controls;

/// <summary>A graphic's picture, stretched over the control with nearest-neighbour sampling so its pixels stay sharp.</summary>
public class GraphicRegionPreview : Control
{
    public static readonly StyledProperty<Bitmap?> SourceProperty =
        AvaloniaProperty.Register<GraphicRegionPreview, Bitmap?>(nameof(Source));

    public Bitmap? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    static GraphicRegionPreview()
    {
        // Setting a new Source invalidates the visual, so Render runs again.
        AffectsRender<GraphicRegionPreview>(SourceProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // With no bitmap, only the base rendering happens.
        if (Source is not { } source)
            return;
        // The destination is the full control bounds, so the aspect ratio isn't kept.
        // Interpolation None keeps each enlarged pixel a hard-edged block.
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            context.DrawImage(source, new Rect(source.Size), new Rect(Bounds.Size));
    }
}
