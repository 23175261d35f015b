/*
 * Draws a heat map of chemical shift against a log-scaled diffusion or mass axis, with a marginal
 * curve beside it. Prepare picks a revision's source map and projection over the original and
 * validates them. It paints the weight density of each non-excluded column's bins into a fixed
 * 768×384 buffer, keeps the highest value per pixel, and shades this into a frozen BGRA bitmap
 * stored with the axis bounds in Prepared. SetPrepared stores that record and invalidates the
 * element. OnRender then scales the bitmap into an inset area and adds tick labels, titles and the
 * orange log10-density curve.
 */
global using System;
global using System.Collections.Generic;
global using System.Globalization;
global using System.Linq;
global using System.Windows;
global using System.Windows.Media;
global using System.Windows.Media.Imaging;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Chemical-shift versus diffusion or apparent molar-mass map with a marginal
/// log10-density projection drawn beside it.
/// </summary>
public sealed class FamilyMapCalibrationPlot : FrameworkElement
{
  /// <summary>
  /// Null until a map is set; while null, OnRender paints only the background.
  /// </summary>
  private Prepared? prepared;

  /// <summary>
  /// Returns the bin centres of the prepared axis.
  /// </summary>
  public double[] AxisValues => prepared?.Axis.ToArray() ?? [];

  /// <summary>
  /// Counts every ppm column of the source map, excluded ones included.
  /// </summary>
  public int DisplayedColumns => prepared?.Columns ?? 0;

  /// <summary>
  /// Passes a default token, so this preparation cannot be cancelled.
  /// </summary>
  public void Set(DosyMapResult original, FamilyMapCalibrationRevision? revision)
    => SetPrepared(Prepare(original, revision, default));

  internal void SetPrepared(Prepared? value)
  {
    prepared = value;
    InvalidateVisual();
  }

  internal static Prepared Prepare(
    DosyMapResult original, FamilyMapCalibrationRevision? revision,
    System.Threading.CancellationToken ct)
  {
    ct.ThrowIfCancellationRequested();
    revision?.Validate(ct);
    var s = revision?.SourceMap ?? original;
    s.Validate();
    DistributionMeasure projection = revision?.MolecularProjection
      ?? s.DescribeDistribution("DOSY", false, true);
    // Every centre and edge must have a value; a null one throws InvalidOperationException.
    var logcentres = projection.Centers.Select(v => v!.Value).ToArray();
    var logedges = projection.LowerEdges.Select(v => v!.Value).ToArray();
    var upper = projection.UpperEdges.Select(v => v!.Value).ToArray();
    double mn = Math.Log10(logedges.Min()), mx = Math.Log10(upper.Max());
    // The horizontal extent includes each column's full width, and x maps the highest ppm to pixel
    // 0.
    double left = s.Ppm.Select((p, j) => p - s.WidthPpm[j] / 2).Min();
    double right = s.Ppm.Select((p, j) => p + s.WidthPpm[j] / 2).Max();
    bool mass = projection.Quantity == "M";
    const int width = 768, height = 384;
    var values = new double[width * height];
    double peak = 0;
    for (int j = 0; j < s.Ppm.Length; j++)
    {
      ct.ThrowIfCancellationRequested();
      if (s.Excluded[j]) continue;
      // Each column covers at least one pixel. With ppm 0–10, a column at 5 with width 0.1 gives x
      // from floor(380.16)=380 to ceil(387.84)=388.
      int x0 = Math.Clamp((int)Math.Floor(x(s.Ppm[j] + s.WidthPpm[j] / 2)), 0, width - 1);
      int x1 = Math.Clamp((int)Math.Ceiling(x(s.Ppm[j] - s.WidthPpm[j] / 2)), x0 + 1, width);
      for (int i = 0; i < logcentres.Length; i++)
      {
        if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
        // Dividing by the bin's width in decades gives a density per decade, so bins of unequal
        // log width compare fairly; a bin spanning ×10 divides by 1.
        double value = s.Weights[j * logcentres.Length + i]
          / Math.Log10(upper[i] / logedges[i]);
        if (value <= 0) continue;
        peak = Math.Max(peak, value);
        // Mass grows downward and diffusion grows upward, matching Y in OnRender.
        double yb = Y(logedges[i]), yt = Y(upper[i]);
        int y0 = Math.Clamp((int)Math.Floor(Math.Min(yb, yt)), 0, height - 1);
        int y1 = Math.Clamp((int)Math.Ceiling(Math.Max(yb, yt)), y0 + 1, height);
        for (int r = y0; r < y1; r++)
          for (int c = x0; c < x1; c++)
            values[r * width + c] = Math.Max(values[r * width + c], value);
      }
    }
    var pixels = new byte[width * height * 4];
    if (peak > 0)
    {
      for (int i = 0; i < values.Length; i++)
      {
        if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
        // The square root lifts faint values. A value of peak/4 gives shade 0.5 and alpha
        // 35+102.5≈137. Pixels below 0.002 stay fully transparent.
        double shade = Math.Sqrt(Math.Clamp(values[i] / peak, 0, 1));
        if (shade < .002) continue;
        pixels[i * 4] = 210; pixels[i * 4 + 1] = 115; pixels[i * 4 + 2] = 40;
        pixels[i * 4 + 3] = (byte)(35 + shade * 205);
      }
    }
    var raster = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
      null, pixels, width * 4);
    // Freezing lets the bitmap be used from threads other than the one that built it.
    raster.Freeze();
    // The marginal comes from the projection, not the weights, so a revision's projection shows
    // here.
    double[] lmarginal = projection.ToRepresentation("log10-density").Values;
    ct.ThrowIfCancellationRequested();
    return new(raster, logcentres, lmarginal, mn, mx, left, right, s.Ppm.Length,
      mass);
    double x(double p) => (right - p) / (right - left) * width;
    double Y(double q) => ((mass ? Math.Log10(q) - mn : mx - Math.Log10(q))
      / (mx - mn) * height);
  }

  internal sealed record Prepared(BitmapSource Raster, double[] Axis,
    double[] Projection, double MinimumLog, double MaximumLog,
    double LeftPpm, double RightPpm, int Columns, bool Mass);

  protected override void OnRender(DrawingContext dc)
  {
    base.OnRender(dc);
    var ink = TryFindResource("InkBrush") as Brush ?? Brushes.DarkSlateGray;
    var panel = TryFindResource("PanelBrush") as Brush ?? Brushes.White;
    dc.DrawRectangle(panel, null, new(0, 0, ActualWidth, ActualHeight));
    var p = prepared;
    // Areas smaller than 300×180 show only the background.
    if (p == null || ActualWidth < 300 || ActualHeight < 180) return;
    // Leaves margins of 85 left, 32 top, 90 right for the curve and 60 bottom.
    var area = new Rect(85, 32, ActualWidth - 175, ActualHeight - 92);
    dc.DrawImage(p.Raster, area);
    dc.DrawRectangle(null, new(ink, .8), area);
    for (int i = 0; i <= 5; i++)
    {
      double ppm = p.RightPpm - (p.RightPpm - p.LeftPpm) * i / 5;
      Text(ppm.ToString("G3", CultureInfo.InvariantCulture), X(ppm) - 12,
        area.Bottom + 7);
      // Six labels, evenly spaced in log10 between the axis bounds.
      double q = Math.Pow(10, p.MinimumLog
        + (p.MaximumLog - p.MinimumLog) * i / 5);
      Text(q.ToString("G3", CultureInfo.InvariantCulture), 4, Y(q) - 7);
    }
    Text("δ / ppm", area.Left + area.Width / 2 - 20, area.Bottom + 30);
    Text(p.Mass
        ? UiText.Language == "es"
          ? "M aparente / Da · mapa COMPLETO"
          : "Apparent M / Da · COMPLETE map"
        : "D / 10⁻⁹ m² s⁻¹",
      area.Left, 5, 14);
    Text(UiText.Language == "es"
      ? "Color: raster visual; bins y exportación íntegros"
      : "Colour: display raster; full bins and export",
      area.Left, ActualHeight - 16, 10);
    // Scales the curve so its largest value reaches 62 pixels right of the plot.
    double maximum = p.Projection.Max();
    if (maximum > 0)
      for (int i = 1; i < p.Axis.Length; i++)
        dc.DrawLine(new(Brushes.DarkOrange, 1.4),
          new(area.Right + 8 + p.Projection[i - 1] / maximum * 62, Y(p.Axis[i - 1])),
          new(area.Right + 8 + p.Projection[i] / maximum * 62, Y(p.Axis[i])));
    double X(double ppm) => area.Left + (p.RightPpm - ppm)
      / (p.RightPpm - p.LeftPpm) * area.Width;
    // Uses the same orientation as Prepare, so the curve lines up with the raster rows.
    double Y(double q) => area.Top + (p.Mass ? Math.Log10(q) - p.MinimumLog
      : p.MaximumLog - Math.Log10(q))
        / (p.MaximumLog - p.MinimumLog) * area.Height;
    void Text(string t, double x, double y, int size = 12) => dc.DrawText(
      new FormattedText(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip), new(x, y));
  }
}
