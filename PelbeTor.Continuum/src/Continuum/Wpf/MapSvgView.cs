using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PelbeTor.Continuum.Wpf;

/// <summary>
/// Shows the exact SVG that MapFrozenReport (or SignedRegionDiagnostic) wrote, drawn by the Svg
/// library, fitted to the width and at most MaximumFigureHeight high. The map's plot area is read
/// from the SVG's data-plot attribute ("left top right bottom" in SVG units), so pointer positions
/// can be given as fractions of the visible map for zoom and framing.
/// </summary>
public sealed class MapSvgView : FrameworkElement
{
    /// <summary>Rendered at this multiple of the SVG's own size, so the fitted figure stays sharp.</summary>
    private const double Oversampling = 1.5;
    private BitmapSource? _image;
    private Size _svgSize;
    private Rect? _plot;
    private Rect? _dragBox;
    private double _maximumFigureHeight = double.PositiveInfinity;

    public double MaximumFigureHeight
    {
        get => _maximumFigureHeight;
        set { _maximumFigureHeight = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>Replaces the figure; an empty string clears it.</summary>
    public void SetSvg(string svg)
    {
        _image = null; _plot = null; _dragBox = null; _svgSize = Size.Empty;
        if (!string.IsNullOrEmpty(svg))
        {
            var root = XDocument.Parse(svg).Root ?? throw new System.Xml.XmlException("Empty SVG.");
            double Attribute(string name) => double.Parse((string?)root.Attribute(name) ?? throw new System.Xml.XmlException("SVG lacks " + name + "."), NumberStyles.Float, CultureInfo.InvariantCulture);
            _svgSize = new Size(Attribute("width"), Attribute("height"));
            if ((string?)root.Attribute("data-plot") is { } plot)
            {
                var v = plot.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length == 4 && v[2] > v[0] && v[3] > v[1]) _plot = new Rect(v[0], v[1], v[2] - v[0], v[3] - v[1]);
            }
            var document = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg);
            using var bitmap = document.Draw((int)Math.Ceiling(_svgSize.Width * Oversampling), (int)Math.Ceiling(_svgSize.Height * Oversampling));
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try { _image = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride); }
            finally { bitmap.UnlockBits(data); }
            _image.Freeze();
        }
        InvalidateMeasure(); InvalidateVisual();
    }

    /// <summary>Shows the framing box, in fractions of the plot area; null hides it.</summary>
    public void SetDragBox(Rect? box) { _dragBox = box; InvalidateVisual(); }

    /// <summary>
    /// Maps a position on this element to fractions (0–1, top-left origin) of the map's plot area.
    /// False when nothing is shown, or the point lies outside the plot and clamp is off; with clamp
    /// the fractions are held at the plot's edges.
    /// </summary>
    public bool TryMapPoint(Point position, out Point fraction, bool clamp = false)
    {
        fraction = default;
        if (_image is null || _plot is not { } plot) return false;
        var figure = Figure();
        if (figure.Width <= 0 || figure.Height <= 0) return false;
        var scale = figure.Width / _svgSize.Width;
        var x = ((position.X - figure.Left) / scale - plot.Left) / plot.Width;
        var y = ((position.Y - figure.Top) / scale - plot.Top) / plot.Height;
        if (!clamp && (x < 0 || x > 1 || y < 0 || y > 1)) return false;
        fraction = new Point(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        return true;
    }

    /// <summary>The figure's box on this element: full width, aspect kept, no higher than MaximumFigureHeight.</summary>
    private Rect Figure()
    {
        if (_image is null || _svgSize.Width <= 0 || _svgSize.Height <= 0) return Rect.Empty;
        var width = ActualWidth;
        var height = width * _svgSize.Height / _svgSize.Width;
        if (height > MaximumFigureHeight) { height = MaximumFigureHeight; width = height * _svgSize.Width / _svgSize.Height; }
        return new Rect(0, 0, width, height);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_image is null) return new Size(0, 0);
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : _svgSize.Width;
        var height = width * _svgSize.Height / _svgSize.Width;
        if (height > MaximumFigureHeight) { height = MaximumFigureHeight; width = height * _svgSize.Width / _svgSize.Height; }
        return new Size(width, height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent background keeps the whole element hit-testable for the mouse handlers.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_image is null) return;
        var figure = Figure();
        dc.DrawImage(_image, figure);
        if (_dragBox is { } box && _plot is { } plot)
        {
            var scale = figure.Width / _svgSize.Width;
            var area = new Rect(figure.Left + plot.Left * scale, figure.Top + plot.Top * scale, plot.Width * scale, plot.Height * scale);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 134, 126)), new Pen(new SolidColorBrush(Color.FromRgb(0, 134, 126)), 1.5),
                new Rect(area.Left + box.Left * area.Width, area.Top + box.Top * area.Height, box.Width * area.Width, box.Height * area.Height));
        }
    }
}
