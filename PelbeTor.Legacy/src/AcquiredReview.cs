namespace PelbeTor.Desktop;

/// <summary>
/// Read-only signed review of an attenuation straight from the acquired spectra: the signed mean
/// of a fixed window around the resonance minus the background, with σ taken from independent
/// windows of the same width in the same spectrum; rows with S/N ≥ 5 enter a ln(I/I_anchor) line.
/// </summary>
public static class AcquiredReview
{
    public const double MinimumSignalToNoise = 5;
    private const int WindowsPerSide = 6;

    /// <summary>One spectrum: background-corrected signed mean, its σ, S/N and the number of background windows.</summary>
    public sealed record Row(double Intensity, double Sigma, double Snr, int Windows);

    public sealed record LineFit(bool[] Included, double[] LogRatio, double Rate, double Intercept, double RSquared)
    {
        public double Predict(double x) => Intercept - Rate * x;
    }

    public sealed record PositiveControl(bool[] Included, double RSquared);

    /// <summary>
    /// Mean of the samples within ±halfWidth of the center, less the median of the means of
    /// same-width windows placed at 4, 6, 8 … half-widths on both sides; σ is the standard
    /// deviation of those background means.
    /// </summary>
    public static Row Measure(double[] ppm, double[] intensity, double center, double halfWidth)
    {
        double? Mean(double from, double to)
        {
            double sum = 0; int count = 0;
            for (int i = 0; i < Math.Min(ppm.Length, intensity.Length); i++)
                if (ppm[i] >= from && ppm[i] <= to && double.IsFinite(intensity[i])) { sum += intensity[i]; count++; }
            return count == 0 ? null : sum / count;
        }
        var signal = Mean(center - halfWidth, center + halfWidth) ?? double.NaN;
        var background = new List<double>();
        for (int k = 2; k < 2 + WindowsPerSide; k++)
            foreach (var side in new[] { -1, 1 })
            {
                var middle = center + side * 2 * k * halfWidth;
                if (Mean(middle - halfWidth, middle + halfWidth) is { } mean) background.Add(mean);
            }
        if (background.Count < 2) return new Row(double.NaN, double.NaN, double.NaN, background.Count);
        var ordered = background.Order().ToArray();
        var median = ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
        var average = background.Average();
        var sigma = Math.Sqrt(background.Sum(v => (v - average) * (v - average)) / (background.Count - 1));
        var value = signal - median;
        return new Row(value, sigma, sigma > 0 ? value / sigma : double.NaN, background.Count);
    }

    /// <summary>
    /// Least-squares line of ln(I/I_anchor) on x over the included rows with S/N ≥ 5 and I &gt; 0,
    /// where the anchor is the included row of lowest x and must itself qualify. It needs five
    /// distinct x levels and a decreasing slope; otherwise Rate is NaN.
    /// </summary>
    public static LineFit Fit(double[] x, Row[] rows, bool[] included)
    {
        var kept = Enumerable.Range(0, rows.Length).Select(i => included[i] && double.IsFinite(x[i]) && rows[i].Intensity > 0 && rows[i].Snr >= MinimumSignalToNoise).ToArray();
        var logRatio = new double[rows.Length];
        Array.Fill(logRatio, double.NaN);
        var candidates = Enumerable.Range(0, rows.Length).Where(i => included[i] && double.IsFinite(x[i])).OrderBy(i => x[i]).ToArray();
        if (candidates.Length == 0 || !kept[candidates[0]]) return new LineFit(kept, logRatio, double.NaN, double.NaN, double.NaN);
        var anchor = rows[candidates[0]].Intensity;
        for (int i = 0; i < rows.Length; i++)
            if (rows[i].Intensity > 0) logRatio[i] = Math.Log(rows[i].Intensity / anchor);
        var use = Enumerable.Range(0, rows.Length).Where(i => kept[i]).ToArray();
        if (use.Select(i => x[i]).Distinct().Count() < 5) return new LineFit(kept, logRatio, double.NaN, double.NaN, double.NaN);
        var (slope, intercept, r2) = Ols(use.Select(i => x[i]).ToArray(), use.Select(i => logRatio[i]).ToArray());
        return slope < 0 ? new LineFit(kept, logRatio, -slope, intercept, r2) : new LineFit(kept, logRatio, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>Control without the S/N rule: ln I on x over every included row with I &gt; 0.</summary>
    public static PositiveControl AllPositiveControl(double[] x, Row[] rows, bool[] included)
    {
        var kept = Enumerable.Range(0, rows.Length).Select(i => included[i] && double.IsFinite(x[i]) && rows[i].Intensity > 0).ToArray();
        var use = Enumerable.Range(0, rows.Length).Where(i => kept[i]).ToArray();
        if (use.Select(i => x[i]).Distinct().Count() < 2) return new PositiveControl(kept, double.NaN);
        return new PositiveControl(kept, Ols(use.Select(i => x[i]).ToArray(), use.Select(i => Math.Log(rows[i].Intensity)).ToArray()).RSquared);
    }

    public static string Status(double x, Row row, bool included) =>
        !included ? "excluido / excluded"
        : !double.IsFinite(x) ? "coordenada no válida / invalid coordinate"
        : !double.IsFinite(row.Snr) ? "sin ventanas de fondo / no background windows"
        : row.Intensity <= 0 ? "I ≤ 0"
        : row.Snr < MinimumSignalToNoise ? "S/N < 5"
        : "S/N ≥ 5";

    private static (double Slope, double Intercept, double RSquared) Ols(double[] x, double[] y)
    {
        double mx = x.Average(), my = y.Average(), sxx = 0, sxy = 0, syy = 0;
        for (int i = 0; i < x.Length; i++) { sxx += (x[i] - mx) * (x[i] - mx); sxy += (x[i] - mx) * (y[i] - my); syy += (y[i] - my) * (y[i] - my); }
        var slope = sxy / sxx;
        return (slope, my - slope * mx, syy > 0 ? sxy * sxy / (sxx * syy) : 1);
    }
}
