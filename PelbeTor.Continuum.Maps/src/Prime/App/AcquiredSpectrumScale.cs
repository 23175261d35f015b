/*
 * Picks the y-axis range for a plot of acquired spectrum rows and marks where plotted columns
 * leave that range. Resolve takes each visible column's minimum and maximum over all rows; a
 * visible index selects both a ppm value and an entry in each row. From these it builds a full
 * range that includes zero, plus a detail range that skips columns within 0.1 ppm of zero. In Auto
 * mode it may zoom to the detail range when those columns dwarf the rest. The local Clip then
 * reports, against the final bounds, one ppm position for each run of columns past the top or the
 * bottom.
 */
namespace PelbeTor.Prime.App;

public readonly record struct AcquiredYBounds(double Low, double High)
{
    /// <summary>
    /// Also rejects ranges whose width overflows, such as lowest to highest finite double.
    /// </summary>
    public bool Valid =>
        double.IsFinite(Low)
        && double.IsFinite(High)
        && High > Low
        && double.IsFinite(High - Low);
}

public sealed record AcquiredScaleView(
    AcquiredYBounds Bounds,
    bool AutomaticDetail,
    double[] ClippedHighPpm,
    double[] ClippedLowPpm);

public static class AcquiredSpectrumScale
{
    public const double NearZeroHalfWidth = 0.1;

    public static AcquiredScaleView Resolve(
        double[] ppm,
        double[][] rows,
        int[] visible,
        AcquiredYMode mode,
        AcquiredYBounds manual)
    {
        if (mode == AcquiredYMode.Manual && !manual.Valid)
            throw new ArgumentOutOfRangeException(nameof(manual));

        double[] low = new double[visible.Length], high = new double[visible.Length];
        List<double> offScaleMagnitudes = new(visible.Length);
        // Starting at zero keeps zero inside both ranges even when all data lie on one side of it.
        double lowAll = 0, highAll = 0, lowDetail = 0, highDetail = 0;
        Array.Fill(low, double.PositiveInfinity);
        Array.Fill(high, double.NegativeInfinity);
        foreach (double[] row in rows)
            for (int index = 0; index < visible.Length; index++)
            {
                int source = visible[index];
                if (source >= row.Length || !double.IsFinite(row[source])) continue;
                low[index] = Math.Min(low[index], row[source]);
                high[index] = Math.Max(high[index], row[source]);
            }

        for (int index = 0; index < visible.Length; index++)
        {
            if (!double.IsFinite(high[index])) continue;
            lowAll = Math.Min(lowAll, low[index]); highAll = Math.Max(highAll, high[index]);
            if (Math.Abs(ppm[visible[index]]) <= NearZeroHalfWidth) continue;
            lowDetail = Math.Min(lowDetail, low[index]);
            highDetail = Math.Max(highDetail, high[index]);
            offScaleMagnitudes.Add(Math.Max(Math.Abs(low[index]), Math.Abs(high[index])));
        }

        AcquiredYBounds allBounds = new(lowAll, highAll);
        var bounds = mode == AcquiredYMode.Manual ? manual : allBounds.Valid ? allBounds : new AcquiredYBounds(-1, 1);
        bool detailed = false;
        // Zooms only with at least eight off-centre columns, at least one column left out, and a
        // full range at least four times the detail range.
        if (mode == AcquiredYMode.Auto && allBounds.Valid && offScaleMagnitudes.Count >= 8
            && offScaleMagnitudes.Count < visible.Length && highDetail > lowDetail
            && (highAll - lowAll) / (highDetail - lowDetail) >= 4)
        {
            offScaleMagnitudes.Sort();
            // Count / 2 takes the upper middle value, e.g. index 4 of 8 sorted magnitudes.
            var representative = offScaleMagnitudes[offScaleMagnitudes.Count / 2];
            var peak = Math.Max(Math.Abs(lowDetail), Math.Abs(highDetail));
            if (representative == 0 ? peak > 0 : peak / representative >= 4)
            {
                // Pads 4% of the detail span on each side, e.g. -2..10 becomes -2.48..10.48.
                var pad = (highDetail - lowDetail) * 0.04;
                var detailBounds = new AcquiredYBounds(lowDetail - pad, highDetail + pad);
                if (detailBounds.Valid) { bounds = detailBounds; detailed = true; }
            }
        }

        return new AcquiredScaleView(bounds, detailed, Clip(high, positive: true), Clip(low, positive: false));

        double[] Clip(double[] values, bool positive)
        {
            var clipped = new List<double>();
            int run = -1;
            // Runs to visible.Length inclusive so a run reaching the last column is still
            // recorded; a non-finite column ends a run.
            for (int index = 0; index <= visible.Length; index++)
            {
                bool off = index < visible.Length && double.IsFinite(values[index])
                    && (positive ? values[index] > bounds.High : values[index] < bounds.Low);
                if (off)
                {
                    // Keeps the most extreme column of the run as its reported position.
                    if (run < 0 || (positive ? values[index] > values[run] : values[index] < values[run]))
                        run = index;
                    continue;
                }
                if (run >= 0) { clipped.Add(ppm[visible[run]]); run = -1; }
            }
            return clipped.ToArray();
        }
    }
}
