/*
 * Computes a display window, in ppm and in log10 of the diffusion axis, around map cells whose
 * magnitude reaches a fraction of the peak. The window is then padded and clipped to the extent of
 * the data.
 */
namespace PelbeTor.Core;

/// <summary>Fits a small presentation window to the visible signal while preserving its valid data extent.</summary>
public sealed record DosyViewport(double MinimumPpm, double MaximumPpm, double MinimumLogQ, double MaximumLogQ, bool HasVisibleSignal)
{
    public static DosyViewport Fit(DosyMapResult map, double[] axis, double threshold, DosyGaussianField? field = null,
        string representation = "original", bool density = false)
    {
        var n = axis.Length;
        // Axis values that are non-positive or non-finite become NaN, and their columns are
        // skipped in every scan.
        var variable = axis.Select(v => double.IsFinite(v) && v > 0 ? Math.Log10(v) : double.NaN).ToArray();
        var usable = variable.Where(double.IsFinite).ToArray();
        // The full data extent is the fallback result. Min throws if the axis has no positive
        // finite value.
        var data = new DosyViewport(map.Ppm.Min(), map.Ppm.Max(), usable.Min(), usable.Max(), false);
        // With a field or density, each weight is divided by its column's log width, and a zero
        // width gives 0.
        var widths = field is null && !density ? null : DosyGaussianField.LogWidths(axis);
        var display = field is not null && representation != "original" ? new DosyFieldDisplay(map, axis, field, representation) : null;
        // When a non-original display exists, its density replaces the weight, and widths no
        // longer matter.
        double Value(int row, int column)
        {
            var weight = widths is null ? map.Weights[row * n + column] : widths[column] > 0 ? map.Weights[row * n + column] / widths[column] : 0;
            return display is not null ? display.Density[row * n + column] : weight;
        }
        var local = field is not null && representation == "residual";
        // With a display, the peak is the display's own maximum. Otherwise it is the largest
        // magnitude over rows that are not excluded and columns with finite coordinates.
        var level = display?.Maximum ?? 0;
        if (display is null)
            for (var y = 0; y < map.Ppm.Length; y++)
                if (!DosyGaussianField.Excluded(map, y))
                    for (var z = 0; z < n; z++)
                        if (double.IsFinite(variable[z])) level = Math.Max(level, Math.Abs(Value(y, z)));
        // A peak of zero or NaN returns the data extent.
        if (!(level > 0)) return data;
        // Residual views cap the fraction at 0.001, so a threshold of 0.05 becomes 0.001 × level.
        var visibleLevel = level * (local ? Math.Min(threshold, .001) : threshold);
        var minimumPpm = double.PositiveInfinity;
        var maximumPpm = double.NegativeInfinity;
        var minimumFit = minimumPpm;
        var maximumFit = maximumPpm;
        for (var y = 0; y < map.Ppm.Length; y++)
            if (!DosyGaussianField.Excluded(map, y))
                for (var z = 0; z < n; z++)
                    if (double.IsFinite(variable[z]) && Math.Abs(Value(y, z)) >= visibleLevel && Math.Abs(Value(y, z)) > 0)
                    {
                        // The ppm extent spans half of each row's width on either side of its
                        // centre.
                        minimumPpm = Math.Min(minimumPpm, map.Ppm[y] - map.WidthPpm[y] / 2);
                        maximumPpm = Math.Max(maximumPpm, map.Ppm[y] + map.WidthPpm[y] / 2);
                        minimumFit = Math.Min(minimumFit, variable[z]);
                        maximumFit = Math.Max(maximumFit, variable[z]);
                    }
        if (!double.IsFinite(minimumPpm)) return data;
        // The step is the median nonzero gap between adjacent log coordinates, or 0.01 if there is
        // none. Logs [-10, -9.9, -9.7] give gaps [0.1, 0.2] and a step of 0.2.
        var spacing = usable.Zip(usable.Skip(1), (a, b) => Math.Abs(a - b)).Where(v => v > 0)
            .DefaultIfEmpty(.01).Order().ToArray();
        var step = spacing[spacing.Length / 2];
        var ppmPad = Math.Max(map.WidthPpm.Max() * 1.5, Math.Max(.02, (maximumPpm - minimumPpm) * .04));
        var diffusionPad = Math.Max(step, Math.Max(.08, (maximumFit - minimumFit) * .1));
        // Padding never pushes the window past the data extent.
        return new DosyViewport(Math.Max(data.MinimumPpm, minimumPpm - ppmPad), Math.Min(data.MaximumPpm, maximumPpm + ppmPad),
            Math.Max(data.MinimumLogQ, minimumFit - diffusionPad), Math.Min(data.MaximumLogQ, maximumFit + diffusionPad), true);
    }
}
