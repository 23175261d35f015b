/*
 * Removes a fitted baseline from each row of an acquired map and attaches a hashed receipt that
 * lets the result be checked again later. The baseline is either a constant (the median) or a
 * least-squares line in ppm, fitted only on bins inside fixed anchor intervals of the raw native
 * spectra. Apply checks the plan, the raw rows and the interval coverage, then fits and subtracts
 * row by row. It builds and hashes the receipt and runs the new frame through Validate before
 * returning it. Validate rebuilds every baseline from the stored intercepts and slopes and
 * requires exact equality, so both paths must evaluate the same expression.
 */
using System.Text.Json;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Batch;

namespace PelbeTor.Continuum.Maps;

public static class MapInputProcessing
{
    /// <summary>
    /// These strings and the pivot are written into each receipt, and Validate compares them
    /// exactly, so changing any of them invalidates existing receipts.
    /// </summary>
    public const string ConstantMethod = "signed-constant-outer-anchors-v1";
    public const string AffineMethod = "signed-affine-outer-anchors-v1";
    public const string Protocol = "continuum-signed-spatial-baseline-fv-v1";
    /// <summary>
    /// Fits are centred on this ppm value, so each intercept is the baseline's value at 4 ppm
    /// rather than at 0 ppm.
    /// </summary>
    public const double PivotPpm = 4;

    /// <summary>
    /// A null plan means no preprocessing and passes. Otherwise the plan needs a known method, the
    /// Reviewed flag, and provenance of at least 20 characters once trimmed and at most 4000
    /// characters untrimmed.
    /// </summary>
    public static void ValidatePlan(MapInputProcessingPlan? plan)
    {
        if (plan is null) return;
        if (plan.Method is not (ConstantMethod or AffineMethod) || !plan.Reviewed ||
            plan.Provenance is null || plan.Provenance.Trim().Length < 20 || plan.Provenance.Length > 4000)
            throw new InvalidDataException("Baseline processing requires an explicit recognized method, anchor review and documentary provenance; no automatic fallback or phase reapplication.");
    }

    public static MapFrame Apply(BrukerRamp raw, MapPlan plan, MapFrame original)
    {
        // The plan is validated before the null check, and a null plan returns the frame
        // unchanged.
        ValidatePlan(plan.Preprocessing);
        if (plan.Preprocessing is null) return original;
        // A frame that already carries a receipt is refused, so a baseline is never subtracted
        // twice.
        if (original.InputProcessing is not null) throw new InvalidDataException("Do not preprocess a derived map twice.");
        // The row count must match the frame's rows and be at least four. Each row needs 32 or
        // more bins, an axis identical to row 0's, and only finite intensities.
        if (raw.Rows.Length != original.Acquired.Length || raw.Rows.Length < 4 || raw.Rows.Any(r =>
                r.Ppm.Length < 32 || r.Ppm.Length != r.Intensity.Length || !r.Ppm.SequenceEqual(raw.Rows[0].Ppm) || r.Intensity.Any(v => !double.IsFinite(v))))
            throw new InvalidDataException("Baseline requires finite original signed spectra on their unchanged common native axis.");
        var ppm = raw.Rows[0].Ppm;
        // Anchors[0] is -2.2 and Anchors[^1] is 10.2, so the axis must reach both ends.
        if (ppm.Min() > Anchors[0] || ppm.Max() < Anchors[^1])
            throw new InvalidDataException("Measured native spectrum does not cover both declared baseline-anchor intervals; no anchor extrapolation.");
        var anchorIndices = Enumerable.Range(0, ppm.Length).Where(i => InAnchors(ppm[i])).ToArray();
        // Chunk(2) pairs the flat Anchors array into two closed intervals, and each must hold at
        // least 16 bins on its own.
        if (anchorIndices.Length < 32 || Anchors.Chunk(2).Any(pair => ppm.Count(p => p >= pair[0] && p <= pair[1]) < 16))
            throw new InvalidDataException("Each reviewed baseline interval needs at least sixteen native bins.");
        // Reserved bins are pooled across all regions and only feed the before and after RMS
        // diagnostics, never the fit.
        var reservedIndices = Enumerable.Range(0, ppm.Length).Where(i => Reserved.Any(q => ppm[i] >= q.Start && ppm[i] <= q.End)).ToArray();
        if (reservedIndices.Length < 32 || Reserved.Any(q => ppm.Min() > q.Start || ppm.Max() < q.End || ppm.Count(p => p >= q.Start && p <= q.End) < 16))
            throw new InvalidDataException("Every declared reserved baseline region requires full native coverage and sixteen bins; missing held-out regions are not silently omitted.");
        var intercept = new double[raw.Rows.Length];
        var slope = new double[raw.Rows.Length];
        var beforeReserved = new double[raw.Rows.Length];
        var afterReserved = new double[raw.Rows.Length];
        var relative = new double[raw.Rows.Length];
        var processed = new double[raw.Rows.Length][];
        // Slope stays 0 unless the affine branch sets it. The same holds for intercept when every
        // anchor value is zero, so such rows get a zero baseline.
        double ModelAt(int row, double p) => intercept[row] + slope[row] * (p - PivotPpm);
        for (var row = 0; row < raw.Rows.Length; row++)
        {
            var values = raw.Rows[row].Intensity;
            if (plan.Preprocessing.Method == ConstantMethod)
                intercept[row] = Median(anchorIndices.Select(i => values[i]));
            else
            {
                // Dividing by the largest absolute anchor value keeps the terms within ±1 before
                // the sums. Example: offsets from the pivot of -6 and 6 with values 1 and 3 give
                // scale 3, mx 0, my 2/3 and den 72. The numerator is 4, so the slope is 4/72*3 =
                // 1/6 and the intercept is 2.
                var scale = anchorIndices.Select(i => Math.Abs(values[i])).Max();
                if (scale > 0)
                {
                    var y = anchorIndices.Select(i => values[i] / scale).ToArray();
                    var mx = anchorIndices.Average(i => ppm[i] - PivotPpm);
                    var my = y.Average();
                    double den = anchorIndices.Sum(i => Math.Pow(ppm[i] - PivotPpm - mx, 2));
                    // den is zero when every anchor bin sits at the same ppm, and the negated test
                    // also rejects NaN.
                    if (!(den > 0)) throw new InvalidDataException("Baseline anchors do not identify an affine spatial model.");
                    slope[row] = anchorIndices.Sum(i => (ppm[i] - PivotPpm - mx) * (values[i] / scale - my)) / den * scale;
                    intercept[row] = my * scale - slope[row] * mx;
                }
            }
            // The fit comes from the raw native intensities, but the model is evaluated on the
            // frame's own axis and subtracted from the frame's acquired values, which is why it
            // must be a continuous function of ppm.
            processed[row] = original.Acquired[row].Select((value, x) => value - ModelAt(row, original.PpmAxis[x])).ToArray();
            // Dividing the norm by the square root of the bin count gives the RMS over reserved
            // bins, measured on native data before and after subtraction.
            beforeReserved[row] = Norm(reservedIndices.Select(i => values[i])) / Math.Sqrt(reservedIndices.Length);
            afterReserved[row] = Norm(reservedIndices.Select(i => values[i] - ModelAt(row, ppm[i]))) / Math.Sqrt(reservedIndices.Length);
            var originalNorm = Norm(original.Acquired[row]);
            var baselineNorm = Norm(original.PpmAxis.Select(p => ModelAt(row, p)));
            // A zero row with a nonzero baseline is rejected, while a zero row with a zero
            // baseline records a relative change of 0.
            if (originalNorm == 0 && baselineNorm > 0) throw new InvalidDataException("A zero observed map row cannot acquire invented signal from an external baseline estimate.");
            relative[row] = originalNorm == 0 ? 0 : baselineNorm / originalNorm;
            // New arrays are built throughout, so throwing here leaves the input frame untouched.
            if (!double.IsFinite(intercept[row]) || !double.IsFinite(slope[row]) || !double.IsFinite(beforeReserved[row]) || !double.IsFinite(afterReserved[row]) ||
                processed[row].Any(v => !double.IsFinite(v)) || !double.IsFinite(relative[row]))
                throw new InvalidDataException("Baseline derivation exceeds finite numeric support; original spectra remain intact.");
        }
        // OriginalAcquired copies each row so that later changes to the source arrays cannot alter
        // the archived input. AnchorCounts repeats the single shared count once per row.
        var receipt = new MapInputProcessingReceipt
        {
            Protocol = Protocol, Method = plan.Preprocessing.Method, Provenance = plan.Preprocessing.Provenance,
            SourceHash = raw.SourceHash, NativePpmHash = BatchJson.Hash(ppm), NativeRowHashes = raw.Rows.Select(r => r.DataHash).ToArray(),
            AnchorIntervals = Anchors.ToArray(), PivotPpm = PivotPpm, Intercepts = intercept, Slopes = slope,
            AnchorCounts = Enumerable.Repeat(anchorIndices.Length, raw.Rows.Length).ToArray(), OriginalAcquired = original.Acquired.Select(r => r.ToArray()).ToArray(),
            ReservedRmsBefore = beforeReserved, ReservedRmsAfter = afterReserved, RelativeChange = relative,
            OriginalHash = BatchJson.Hash(original.Acquired), ProcessedHash = BatchJson.Hash(processed)
        };
        // Validate recomputes this hash over the receipt with ReceiptHash set to an empty string
        // and compares the two.
        receipt = receipt with { ReceiptHash = BatchJson.Hash(receipt) };
        var result = original with { Acquired = processed, InputProcessing = receipt };
        // The freshly built result is checked with the same rules later applied to stored frames.
        Validate(result, plan.Preprocessing, raw.SourceHash);
        return result;
    }

    public static void Validate(MapFrame frame, MapInputProcessingPlan? plan, string sourceHash)
    {
        ValidatePlan(plan);
        var receipt = frame.InputProcessing;
        // Without a plan the frame must carry no receipt.
        if (plan is null) { if (receipt is not null) throw new InvalidDataException("An original-input plan cannot contain transformed observations."); return; }
        var n = frame.Acquired.Length;
        if (receipt is null || receipt.Protocol != Protocol || receipt.Method != plan.Method || receipt.Provenance != plan.Provenance || receipt.SourceHash != sourceHash ||
            !IsHexHash(receipt.SourceHash) || !IsHexHash(receipt.NativePpmHash) || receipt.NativeRowHashes is null || receipt.NativeRowHashes.Length != n ||
            receipt.NativeRowHashes.Any(h => !IsHexHash(h)) || receipt.AnchorIntervals is null || !receipt.AnchorIntervals.SequenceEqual(Anchors) ||
            receipt.PivotPpm != PivotPpm || receipt.Intercepts is null || receipt.Intercepts.Length != n || receipt.Intercepts.Any(v => !double.IsFinite(v)) ||
            receipt.Slopes is null || receipt.Slopes.Length != n || receipt.Slopes.Any(v => !double.IsFinite(v)) || receipt.AnchorCounts is null || receipt.AnchorCounts.Length != n ||
            receipt.AnchorCounts.Any(v => v < 32) || receipt.OriginalAcquired is null || receipt.OriginalAcquired.Length != n ||
            receipt.OriginalAcquired.Any(v => v is null || v.Length != frame.PpmAxis.Length || v.Any(x => !double.IsFinite(x))) || receipt.ReservedRmsBefore is null ||
            receipt.ReservedRmsBefore.Length != n || receipt.ReservedRmsBefore.Any(v => !double.IsFinite(v) || v < 0) || receipt.ReservedRmsAfter is null ||
            receipt.ReservedRmsAfter.Length != n || receipt.ReservedRmsAfter.Any(v => !double.IsFinite(v) || v < 0) || receipt.RelativeChange is null ||
            receipt.RelativeChange.Length != n || receipt.RelativeChange.Any(v => !double.IsFinite(v) || v < 0) || receipt.PhaseAction != "unchanged-no-PHC-reapplication" ||
            receipt.NoiseCompatibility != "unknown" || receipt.ExperimentalAcceptance || receipt.ReservedDiagnosticWeighting != "pooled-native-bins-not-equal-region-validation" ||
            receipt.ReceiptHash != BatchJson.Hash(receipt with { ReceiptHash = "" }) || receipt.OriginalHash != BatchJson.Hash(receipt.OriginalAcquired) ||
            receipt.ProcessedHash != BatchJson.Hash(frame.Acquired))
            throw new InvalidDataException("Invalid or changed baseline receipt, signed original input, method, source binding or provenance.");
        for (var row = 0; row < n; row++)
        {
            // Constant-method receipts must have exactly zero slopes.
            if (receipt.Method == ConstantMethod && receipt.Slopes[row] != 0) throw new InvalidDataException("A constant-baseline receipt cannot include a slope.");
            var originalNorm = Norm(receipt.OriginalAcquired[row]);
            var baseline = frame.PpmAxis.Select(p => receipt.Intercepts[row] + receipt.Slopes[row] * (p - receipt.PivotPpm)).ToArray();
            var baseNorm = Norm(baseline);
            // Exact equality holds only because Apply used this same Norm on the same values in
            // the same order.
            if ((originalNorm == 0 && baseNorm > 0) || receipt.RelativeChange[row] != (originalNorm == 0 ? 0 : baseNorm / originalNorm))
                throw new InvalidDataException("Archived relative input change does not reproduce its original data and spatial baseline.");
            // Every bin must equal the archived original minus the rebuilt baseline exactly, with
            // no tolerance.
            for (var x = 0; x < frame.PpmAxis.Length; x++)
                if (frame.Acquired[row][x] != receipt.OriginalAcquired[row][x] - baseline[x])
                    throw new InvalidDataException("Transformed input does not reproduce its archived signed original minus continuous spatial baseline.");
        }
    }

    /// <summary>
    /// `and` binds tighter than `or`, giving the closed intervals [-2.2,-1] and [8.8,10.2], which
    /// must stay in step with Anchors.
    /// </summary>
    private static bool InAnchors(double p) => p is >= -2.2 and <= -1 or >= 8.8 and <= 10.2;

    private static double Median(IEnumerable<double> source)
    {
        // For an even count, each middle value is halved before adding to avoid overflow. Example:
        // [1,2,3,4] gives 1 + 1.5 = 2.5. Empty input would index -1, but Apply always passes at
        // least 32 values.
        var ordered = source.Order().ToArray();
        return ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : ordered[ordered.Length / 2 - 1] / 2 + ordered[ordered.Length / 2] / 2;
    }

    private static double Norm(IEnumerable<double> source)
    {
        // scale tracks the largest magnitude seen so far and ss the sum of squares relative to it,
        // starting at 1 for that largest element. Example: for 3 then 4, ss becomes 1 and then 1 +
        // (3/4)² = 1.5625, giving 4*1.25 = 5.
        double scale = 0, ss = 1;
        foreach (var value in source)
        {
            var absolute = Math.Abs(value);
            // Zeros are skipped so the ratios never divide by a zero scale, and empty or all-zero
            // input returns 0.
            if (absolute == 0) continue;
            if (scale < absolute) { ss = 1 + ss * Math.Pow(scale / absolute, 2); scale = absolute; }
            else ss += Math.Pow(absolute / scale, 2);
        }
        return scale == 0 ? 0 : scale * Math.Sqrt(ss);
    }

    private static readonly double[] Anchors = [-2.2, -1, 8.8, 10.2];
    /// <summary>
    /// Nine closed regions, none overlapping the anchor intervals, and each must be fully covered
    /// by the native axis.
    /// </summary>
    private static readonly (double Start, double End)[] Reserved =
        [(-2.7, -2.35), (-0.6, -0.25), (0.35, 0.55), (2.4, 2.7), (4.5, 4.8), (5.4, 5.8), (6, 6.4), (8, 8.3), (10.4, 10.9)];

    /// <summary>
    /// Requires exactly 64 hexadecimal characters in either case, and null fails the pattern.
    /// </summary>
    internal static bool IsHexHash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
