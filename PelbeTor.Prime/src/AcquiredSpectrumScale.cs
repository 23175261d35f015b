/*
 * Works out the vertical range for an acquired-spectrum plot over the visible columns, and finds
 * the ppm positions where data runs off the top or bottom of that range. Resolve takes the min and
 * max of each column across all rows, then builds a full range and an inner range that leaves out
 * columns near 0 ppm. In automatic mode it can switch to the inner range when an off-centre spike
 * dominates. The local Clipped helper then scans against whichever bounds were chosen.
 */
using System;
using System.Collections.Generic;

namespace PelbeTor.Prime.App;

internal readonly record struct AcquiredYBounds(double Low, double High)
{
    /// <summary>
    /// The span check rejects ends that are each finite but whose difference overflows, e.g.
    /// -1e308..1e308.
    /// </summary>
    internal bool Valid => double.IsFinite(Low) && double.IsFinite(High) && High > Low
                                                              && double.IsFinite(High - Low);
}
internal sealed record AcquiredScaleView(AcquiredYBounds Bounds, bool AutomaticDetail,
                                                    double[] ClippedHighPpm,
                                                    double[] ClippedLowPpm);

internal static class AcquiredSpectrumScale
{
    /// <summary>
    /// Columns within ±0.1 ppm count toward the full range only, not toward the inner range or the
    /// median.
    /// </summary>
    internal const double NearZeroHalfWidth = 0.1;

    internal static AcquiredScaleView Resolve(double[] ppm, double[][] rows,
        int[] visible, AcquiredYMode mode, AcquiredYBounds manual)
    {
        if (mode == AcquiredYMode.Manual && !manual.Valid)
            throw new ArgumentOutOfRangeException(nameof(manual));
        var low = new double[visible.Length];
        var high = new double[visible.Length];
        var support = new List<double>(visible.Length);
        // The global and inner ranges start at zero, so both always contain the zero baseline.
        double globalLow = 0, globalHigh = 0, innerLow = 0, innerHigh = 0;
        // Columns with no finite sample keep these infinities, and the second loop skips them.
        Array.Fill(low, double.PositiveInfinity);
        Array.Fill(high, double.NegativeInfinity);
        foreach (double[] row in rows)
            for (int column = 0; column < visible.Length; column++)
            {
                int source = visible[column];
                if (source < row.Length && double.IsFinite(row[source]))
                {
                    low[column] = Math.Min(low[column], row[source]);
                    high[column] = Math.Max(high[column], row[source]);
                }
            }
        for (int column = 0; column < visible.Length; column++)
        {
            if (!double.IsFinite(high[column])) continue;
            globalLow = Math.Min(globalLow, low[column]);
            globalHigh = Math.Max(globalHigh, high[column]);
            // Near-zero columns are left out of the inner range and the support list.
            if (Math.Abs(ppm[visible[column]]) <= NearZeroHalfWidth) continue;
            innerLow = Math.Min(innerLow, low[column]);
            innerHigh = Math.Max(innerHigh, high[column]);
            support.Add(Math.Max(Math.Abs(low[column]), Math.Abs(high[column])));
        }
        var full = new AcquiredYBounds(globalLow, globalHigh);
        // If every sample is zero, full is not Valid and the range falls back to -1..1.
        var bounds = mode == AcquiredYMode.Manual ? manual :
            full.Valid ? full : new AcquiredYBounds(-1, 1);
        bool automatic = false;
        // Detail needs at least 8 off-centre columns, at least one visible column excluded, and a
        // full span at least 4× the inner span, e.g. -1..40 over -2..3 gives 41/5 = 8.2.
        if (mode == AcquiredYMode.Automatic && full.Valid && support.Count >= 8
            && support.Count < visible.Length && innerHigh > innerLow
            && (globalHigh - globalLow) / (innerHigh - innerLow) >= 4)
        {
            support.Sort();
            // With an even count this takes the upper of the two middle values.
            double median = support[support.Count / 2];
            double maximum = Math.Max(Math.Abs(innerLow), Math.Abs(innerHigh));
            if (median == 0 ? maximum > 0 : maximum / median >= 4)
            {
                // Adds 4% padding on each side, so -2..3 becomes -2.2..3.2.
                double margin = (innerHigh - innerLow) * 0.04;
                var detail = new AcquiredYBounds(innerLow - margin, innerHigh + margin);
                if (detail.Valid) { bounds = detail; automatic = true; }
            }
        }
        return new(bounds, automatic, Clipped(high, positive: true),
            Clipped(low, positive: false));

        // Groups consecutive columns that lie beyond the chosen bounds and returns one ppm per
        // run, taken at that run's most extreme column.
        double[] Clipped(double[] values, bool positive)
        {
            var result = new List<double>();
            int best = -1;
            // Going one step past the end flushes a run that reaches the last column.
            for (int i = 0; i <= visible.Length; i++)
            {
                if (i < visible.Length && double.IsFinite(values[i])
                    && (positive ? values[i] > bounds.High : values[i] < bounds.Low))
                {
                    if (best < 0 || (positive
                        ? values[i] > values[best] : values[i] < values[best]))
                        best = i;
                }
                else if (best >= 0)
                {
                    result.Add(ppm[visible[best]]);
                    best = -1;
                }
            }
            return result.ToArray();
        }
    }
}
