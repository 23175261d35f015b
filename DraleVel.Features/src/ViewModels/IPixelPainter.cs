namespace DraleVel.ViewModels;

/// <summary>
/// What a painting grid (<see cref="Controls.PixelPaintStroke"/>) paints with.
/// </summary>
public interface IPixelPainter
{
    /// <summary>
    /// Paints the pixel at <paramref name="pixelIndex"/> (row-major within the grid) with the selected colour, or with the
    /// background colour when <paramref name="erase"/> is set.
    /// </summary>
    void PaintPixel(int pixelIndex, bool erase);
}
