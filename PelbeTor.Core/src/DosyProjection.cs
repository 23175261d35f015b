/*
 * Looks for a declining lobe at the low or high end of a DOSY projection's positive axis, outside
 * the half-height of the outermost closed reference lobes found in the active profile. An edge
 * lobe is kept only when raw, smoothed and decimated versions of both the original and active
 * profiles agree on it. Each accepted edge yields censored evidence with a Gaussian-width estimate
 * taken from its half-height crossing, plus both profiles' SHA-256 digests. The audit record
 * checks a Gaussian term count chosen by held-out folds over ppm blocks: Validate re-derives the
 * fold statistics and the one-standard-error choice, and throws InvalidDataException on any
 * mismatch.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

internal static class DosyProjectionObservedSupport
{
    internal const string Schema = "resinatonce.dosy-projection.v5";
    internal const string Algorithm = "mode-audited-mixture-lobes-observed-support-v2";

    /// <summary>
    /// Builds the active profile from the given field and representation, then delegates with that
    /// profile's continuous values and digest.
    /// </summary>
    internal static DosyProjectionCensoredEvidence[] Discover(
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyProjectionOptions options,
        DosyGaussianField field,
        string representation,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var source = new DosyProjectionSource(map, axis, mode, field, representation);
        return Discover(map, axis, mode, options, source.Continuous, source.Sha256, ct);
    }

    /// <summary>
    /// activeContinuous is read at the same axis positions as the original profile, so it must
    /// cover every index kept in mass.
    /// </summary>
    internal static DosyProjectionCensoredEvidence[] Discover(
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyProjectionOptions options,
        double[] activeContinuous,
        string activeSha256,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The original profile is always rebuilt with no field, so every control can compare it
        // against the active one.
        var originalSource = new DosyProjectionSource(map, axis, mode, null, "original");
        var widths = DosyGaussianField.LogWidths(axis);
        // Keeps only bins with a positive log width and a finite positive axis value, ordered by
        // axis value so later scans run from low to high.
        var mass = Enumerable.Range(0, axis.Length)
            .Where(i => widths[i] > 0 && axis[i] > 0 && double.IsFinite(axis[i]))
            .OrderBy(i => axis[i])
            .ToArray();
        // Fewer than six usable bins gives no evidence.
        if (mass.Length < 6) return Array.Empty<DosyProjectionCensoredEvidence>();
        var supportLog = mass.Select(i => Math.Log10(axis[i])).ToArray();
        var activeMass = mass.Select(i => activeContinuous[i]).ToArray();
        var originalMass = mass.Select(i => originalSource.Continuous[i]).ToArray();
        var top = activeMass.Max();
        // An all-nonpositive active or original profile gives no evidence; dividing by top scales
        // the active peak to 1 before Find.
        if (top <= 0 || originalMass.Max() <= 0) return Array.Empty<DosyProjectionCensoredEvidence>();
        // Only lobes closed on both sides qualify. At most MaximumComponents of the most prominent
        // are kept, capped at one per three bins (10 bins allow (10-1)/3 = 3), then re-sorted by
        // center so [0] and [^1] are the outermost.
        var references = DosyProjectionSupport.Find(supportLog, activeMass.Select(v => v / top).ToArray(), options, 1)
            .Where(a => a.LeftClosed && a.RightClosed)
            .OrderByDescending(a => a.Prominence)
            .Take(Math.Min(options.MaximumComponents, (mass.Length - 1) / 3))
            .OrderBy(a => a.Center)
            .ToArray();
        if (references.Length == 0) return Array.Empty<DosyProjectionCensoredEvidence>();

        // Median log spacing: n bins give n-1 gaps, and the sorted gap at index (n-1)/2 is taken,
        // e.g. 7 bins give 6 gaps and index 3.
        var step = supportLog.Zip(supportLog.Skip(1), (a, b) => b - a).Order().ElementAt((mass.Length - 1) / 2);
        // The 0.001 floor keeps the minimum width positive when spacing is tiny.
        var stepMatch = Math.Max(0.001, step * 0.75);
        var shapes = new List<DosyProjectionCensoredEvidence>();
        // false scans the lower edge and true the upper. The upper pass reverses the arrays and
        // negates log positions so the same ascending scan and boundary test apply; stored
        // positions are negated back.
        foreach (var upper in new[] { false, true })
        {
            ct.ThrowIfCancellationRequested();
            var indices = upper ? mass.Reverse().ToArray() : mass;
            var support = upper ? supportLog.Reverse().Select(v => -v).ToArray() : supportLog;
            var active = upper ? activeMass.Reverse().ToArray() : activeMass;
            var original = upper ? originalMass.Reverse().ToArray() : originalMass;
            // The scan must stay short of the half-height side of the outermost reference lobe
            // facing this edge.
            var boundary = upper ? -references[^1].RightHalf : references[0].LeftHalf;
            var controls = new List<DosyProjectionCensoredControl>();
            (string Id, int Smooth, int Stride, int Offset)[] specs = [("raw", 0, 1, 0), ("triangular-3", 1, 1, 0),
                ("binomial-5-interior-fixed-endpoints", 2, 1, 0), ("coarse-even-triangular-3", 1, 2, 0), ("coarse-odd-triangular-3", 1, 2, 1)];
            // Five variants (raw, one or two [1,2,1]/4 smoothing passes, and every-other-bin
            // selections from even or odd offsets) each run on the original and active profiles.
            foreach (var spec in specs)
            {
                foreach (var (source, inputValues) in new[] { ("original", original), ("active", active) })
                {
                    ct.ThrowIfCancellationRequested();
                    // Offset 1 with stride 2 keeps bins 1, 3, 5 and so on.
                    var selection = Enumerable.Range(spec.Offset, support.Length - spec.Offset).Where(i => (i - spec.Offset) % spec.Stride == 0).ToArray();
                    var selectedSupport = selection.Select(i => support[i]).ToArray();
                    var values = selection.Select(i => inputValues[i]).ToArray();
                    for (var pass = 0; pass < spec.Smooth; pass++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var old = values;
                        // Endpoints stay fixed on each pass; two passes give a five-point binomial
                        // kernel in the interior.
                        values = old.Select((v, i) => i == 0 || i == old.Length - 1 ? v : (old[i - 1] + 2 * v + old[i + 1]) / 4).ToArray();
                    }
                    var valley = -1;
                    // Finds the first local minimum, no higher than its left neighbour and
                    // strictly lower than its right, before the boundary; index 0 is never tested.
                    for (var i = 1; i < values.Length - 1 && selectedSupport[i] < boundary; i++)
                        if (values[i] <= values[i - 1] && values[i] < values[i + 1]) { valley = i; break; }
                    // A missing valley in any variant empties controls and leaves this loop; the
                    // count check then fails and the edge is dropped.
                    if (valley < 1) { controls.Clear(); break; }
                    var monotone = Enumerable.Range(0, valley).All(i => values[i] >= values[i + 1]);
                    var prominence = values[0] - values[valley];
                    var half = (values[0] + values[valley]) / 2;
                    // Prominence must clear both a fraction of the profile maximum and a fraction
                    // of the endpoint height.
                    var prominenceSupported = prominence >= values.Max() * options.MinimumProminenceFraction &&
                        prominence >= values[0] * options.MinimumRelativeProminence;
                    // FirstOrDefault yields 0 when no bin reaches half height, which marks the
                    // crossing as not closed.
                    var halfIndex = Enumerable.Range(1, valley).FirstOrDefault(i => values[i] <= half);
                    var interiorHalfHeightClosed = halfIndex > 0 && values[halfIndex - 1] > values[halfIndex];
                    // Interpolates linearly in log position between the bins straddling half
                    // height, e.g. values 10 then 4 with half 6 at logs 0 and 0.1 give
                    // (6-10)/(4-10)*0.1 ≈ 0.067.
                    var halfHeight = interiorHalfHeightClosed
                        ? selectedSupport[halfIndex - 1] + (half - values[halfIndex - 1]) / (values[halfIndex] - values[halfIndex - 1]) *
                            (selectedSupport[halfIndex] - selectedSupport[halfIndex - 1])
                        : selectedSupport[0];
                    controls.Add(new(
                        spec.Id, source, indices[selection[0]], indices[selection[valley]], upper ? -selectedSupport[0] : selectedSupport[0],
                        upper ? -selectedSupport[valley] : selectedSupport[valley], upper ? -halfHeight : halfHeight,
                        values[0], values[valley], monotone, prominenceSupported, interiorHalfHeightClosed, false));
                }
                // After the k-th variant exactly 2k controls must exist (2, 4, 6, 8, 10); any
                // shortfall stops further variants.
                if (controls.Count != (spec.Smooth == 0 ? 2 : spec.Id == "triangular-3" ? 4 :
                    spec.Id == "binomial-5-interior-fixed-endpoints" ? 6 :
                    spec.Id == "coarse-even-triangular-3" ? 8 : 10)) break;
            }
            // Only edges where all ten controls found a valley go on.
            if (controls.Count != 10) continue;
            var raw = controls.Single(c => c.Id == "raw" && c.Source == "active");
            // Each control's valley must lie within two median steps of the raw active valley.
            controls = controls.Select(c => c with { ValleyMatched = Math.Abs(c.ValleyLog - raw.ValleyLog) <= 2 * step + 1e-14 }).ToList();
            if (controls.Any(c => !c.MonotoneDecline || !c.ProminenceSupported || !c.InteriorHalfHeightClosed || !c.ValleyMatched)) continue;
            // Treats the endpoint-to-half-height distance as a Gaussian half width at half maximum
            // and divides by sqrt(2 ln 2) ≈ 1.177 to get sigma, e.g. 0.1 gives about 0.085.
            var halfHeightLimit = Math.Abs(raw.HalfHeightLog - raw.EndpointLog) / Math.Sqrt(2 * Math.Log(2));
            // Rejects the edge if valley and endpoint are fewer than three mass bins apart, sigma
            // is non-finite or below stepMatch, or the valley lies within two sigma of the
            // endpoint.
            if (Math.Abs(Array.IndexOf(mass, raw.ValleyAxisIndex) - Array.IndexOf(mass, raw.EndpointAxisIndex)) < 3 ||
                !double.IsFinite(halfHeightLimit) || halfHeightLimit < stepMatch ||
                Math.Abs(raw.ValleyLog - raw.EndpointLog) < 2 * halfHeightLimit) continue;
            // Half-height distance counted in median steps; the final flag is set when it is under
            // three.
            var muLimitLog = Math.Abs(raw.HalfHeightLog - raw.EndpointLog) / step;
            var shape = new DosyProjectionCensoredShape(upper ? "upper" : "lower", raw.EndpointAxisIndex, raw.ValleyAxisIndex,
                raw.EndpointLog, raw.ValleyLog, raw.HalfHeightLog, halfHeightLimit, raw.EndpointDensity, raw.ValleyDensity,
                muLimitLog, muLimitLog < 3);
            // Evidence pairs the raw active shape with all ten controls and both digests.
            shapes.Add(new(shape, controls.ToArray(), originalSource.Sha256, activeSha256));
        }
        ct.ThrowIfCancellationRequested();
        return shapes.ToArray();
    }
}

/// <summary>
/// One candidate Gaussian order with its per-fold held-out errors and their mean and standard
/// error.
/// </summary>
public sealed record DosyPpmOrderCandidate(int Order, double[] FoldErrors, double MeanError, double StandardError);

public sealed class DosyPpmSelectionAudit
{
    public string Protocol { get; init; } = "ppm-block-gaussian-1se-v1";
    public string SelectionStatus { get; init; } = "";
    public double BlockWidthPpm { get; init; } = 0.1;
    public int[] BlockIds { get; init; } = [];
    public int[] BlockFolds { get; init; } = [];
    public int SelectedOrder { get; init; }
    public int EffectiveMaximum { get; init; }
    public int FoldCount { get; init; }
    /// <summary>
    /// Derived from BlockIds rather than stored separately.
    /// </summary>
    public int BlockCount => BlockIds.Length;
    public double OneStandardErrorThreshold { get; init; }
    public DosyPpmOrderCandidate[] Candidates { get; init; } = [];

    public void Validate(int gaussianCount, int maximumComponents)
    {
        // BlockIds must equal its own distinct sorted form, so it is strictly ascending with no
        // duplicates; EffectiveMaximum must lie in 0..maximumComponents.
        if (Protocol != "ppm-block-gaussian-1se-v1" || SelectedOrder != gaussianCount ||
            BlockWidthPpm != 0.1 || EffectiveMaximum is < 0 || EffectiveMaximum > maximumComponents ||
            BlockIds is null || BlockFolds is null || Candidates is null ||
            !BlockIds.SequenceEqual(BlockIds.Distinct().Order()) || !double.IsFinite(OneStandardErrorThreshold))
            throw new InvalidDataException("Invalid spectral-block Gaussian selection audit.");
        // These statuses record that no selection was made, so every selection field must be zero
        // or empty; insufficient_ppm_blocks also needs fewer than three blocks.
        if (SelectionStatus is "no_continuous_signal" or "insufficient_mass_bins" or "insufficient_ppm_blocks")
        {
            if (SelectedOrder != 0 || Candidates.Length != 0 || EffectiveMaximum != 0 || FoldCount != 0 ||
                BlockFolds.Length != 0 || OneStandardErrorThreshold != 0 ||
                SelectionStatus == "insufficient_ppm_blocks" && BlockCount >= 3)
                throw new InvalidDataException("Unsupported spectral-block selection must have zero fitted Gaussian terms.");
            return;
        }
        // Folds number min(5, BlockCount) and must be at least three, so 3 or 4 blocks give that
        // many folds and 5 or more give 5. Each block needs a fold in range, and each fold must be
        // used.
        if (SelectionStatus != "selected_one_standard_error" || FoldCount != Math.Min(5, BlockCount) || FoldCount < 3 ||
            BlockFolds.Length != BlockCount || BlockFolds.Any(f => f < 0 || f >= FoldCount) ||
            BlockFolds.Distinct().Count() != FoldCount ||
            SelectedOrder < 1 || Candidates.Length != EffectiveMaximum || SelectedOrder > EffectiveMaximum)
            throw new InvalidDataException("Incomplete spectral-block validation or Gaussian order.");
        for (var i = 0; i < Candidates.Length; i++)
        {
            var candidate = Candidates[i];
            // Candidates must be numbered 1, 2, … in position order, each with one finite
            // non-negative error per fold.
            if (candidate is null || candidate.Order != i + 1 || candidate.FoldErrors is null ||
                candidate.FoldErrors.Length != FoldCount ||
                candidate.FoldErrors.Any(v => !double.IsFinite(v) || v < 0))
                throw new InvalidDataException("Invalid held-out Gaussian prediction error.");
            var (mean, standardError) = Scores(candidate.FoldErrors);
            if (!Close(candidate.MeanError, mean) || !Close(candidate.StandardError, standardError))
                throw new InvalidDataException("Gaussian order statistics differ from their held-out folds.");
        }
        // MinBy keeps the first candidate on ties, which is the lowest order.
        var best = Candidates.MinBy(c => c.MeanError)!;
        var threshold = best.MeanError + best.StandardError;
        // The stored order must be the smallest one whose mean error lies within one standard
        // error of the best.
        if (!Close(OneStandardErrorThreshold, threshold) || SelectSmallest(Candidates, threshold) != SelectedOrder)
            throw new InvalidDataException("Stored Gaussian order does not satisfy the one-standard-error rule.");
    }

    /// <summary>
    /// Walks candidates in array order, so once Validate has checked numbering the first match is
    /// the smallest order; the relative tolerance of 1e-8, floored at 1, absorbs rounding.
    /// </summary>
    internal static int SelectSmallest(DosyPpmOrderCandidate[] candidates, double threshold) =>
        candidates.First(c => c.MeanError <= threshold + 1e-8 * Math.Max(1, threshold)).Order;

    /// <summary>
    /// Standard error of the mean is the sample deviation divided by the square root of the count,
    /// e.g. errors 1 and 3 give mean 2 and standard error sqrt(2/2) = 1; it needs at least two
    /// values.
    /// </summary>
    internal static (double Mean, double StandardError) Scores(double[] v)
    {
        var mean = v.Average();
        return (mean, Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / (v.Length * (v.Length - 1))));
    }

    /// <summary>
    /// Rejects non-finite stored values; the tolerance is 1e-12 relative to b, and absolute when
    /// |b| is below 1.
    /// </summary>
    private static bool Close(double a, double b) =>
        double.IsFinite(a) && Math.Abs(a - b) <= 1e-12 * Math.Max(1, Math.Abs(b));
}
