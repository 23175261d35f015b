/*
 * Audits and proposes measured-D support windows. Evaluate takes a committed mesh of increasing
 * positive measured-D bins and their amplitudes, scales them to the peak, and marks an endpoint
 * censored when its amplitude is still significant and has not fallen off from the nearest local
 * maximum. Suggest runs signed multi-b observations through InversionSupportPreflight, keeps the
 * positive scalar estimates, and widens them against b-derived sensitivity limits into a suggested
 * window with a list of limitations. Both results carry a SHA-256 fingerprint of their
 * JSON-serialized inputs, so each output is tied to the exact arrays it came from.
 */
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Endpoint-support audit for an already committed measured-D mesh.</summary>
public static class DistributionSupportReviewService
{
    public const string Protocol = "observed-mesh-closure-v1";
    public const string ProposalProtocol = "measured-observation-window-proposal-v1";
    /// <summary>
    /// Evaluate treats an endpoint as unclosed only when it is at least this fraction of its local
    /// maximum; Suggest also uses it as the one-percent residual that defines the fast visibility
    /// limit.
    /// </summary>
    public const double EndpointClosureRelativeThreshold = 0.01;
    public const double EndpointSignificanceRelativeThreshold = 0.005;

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length Fingerprint produces for a SHA-256
    /// digest.
    /// </summary>
    internal static bool ValidHash(string hash) => hash.Length == 64 && hash.All(Uri.IsHexDigit);
    internal static bool ValidRange(double minimum, double maximum) =>
        double.IsFinite(minimum) && double.IsFinite(maximum) && minimum > 0 && maximum > minimum;
    /// <summary>
    /// The hash depends on JsonDefaults.Options and on the property order of the anonymous objects
    /// passed in, so renaming or reordering those properties changes every fingerprint.
    /// </summary>
    internal static string Fingerprint(object value) => System.Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(value, JsonDefaults.Options))));

    public static DistributionSupportReview Evaluate(
        double[] measuredD,
        double[] weights,
        double[]? massAxis = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(measuredD);
        ArgumentNullException.ThrowIfNull(weights);
        if (measuredD.Length < 2 || weights.Length != measuredD.Length
            || weights.Any(w => !double.IsFinite(w) || w < 0)
            || measuredD.Any(d => !double.IsFinite(d) || d <= 0)
            || !measuredD.Zip(measuredD.Skip(1)).All(p => p.First < p.Second)
            || (massAxis is not null && massAxis.Length != weights.Length))
            throw new ArgumentException(
                "Support review requires a complete increasing positive measured-D axis and unchanged finite nonnegative bin amplitudes.");

        // Weights are nonnegative, so a zero peak means every bin is zero; the zero array then
        // avoids dividing by zero.
        double peak = weights.Max();
        double[] normalized = peak <= 0 ? new double[weights.Length] : weights.Select(w => w / peak).ToArray();
        double total = normalized.Sum();
        // Walks inward from an endpoint while the next bin is no smaller, stopping at the first
        // local maximum, and returns endpoint divided by that maximum. Example: normalized [0.2,
        // 0.5, 0.4, 1.0] climbs from 0.2 to 0.5 and stops, giving 0.4; from the upper end 0.4 <
        // 1.0, so it stops at once and returns 1. Because ties are followed, plateaus are crossed.
        double localToward(int start, int direction)
        {
            int edge = start;
            while (edge + direction >= 0 && edge + direction < weights.Length &&
                   normalized[edge + direction] >= normalized[edge]) edge += direction;
            return normalized[edge] <= 0 ? 0 : normalized[start] / normalized[edge];
        }
        double lowerLocal = localToward(0, 1), upperLocal = localToward(weights.Length - 1, -1);
        // Both tests must pass: in the example the lower end is 0.2 ≥ 0.005 of the peak and 0.4 ≥
        // 0.01 of its local peak, so it is censored.
        bool lowerCensored = peak > 0 && normalized[0] >= EndpointSignificanceRelativeThreshold
            && lowerLocal >= EndpointClosureRelativeThreshold;
        bool upperCensored = peak > 0 && normalized[^1] >= EndpointSignificanceRelativeThreshold
            && upperLocal >= EndpointClosureRelativeThreshold;
        // Fraction of normalized amplitude on bins whose mass value is finite and positive; null
        // without a mass axis and 0 for an all-zero distribution.
        double? mapped = massAxis is null ? null : total <= 0 ? 0
            : Enumerable.Range(0, weights.Length)
                .Where(i => double.IsFinite(massAxis[i]) && massAxis[i] > 0)
                .Sum(i => normalized[i]) / total;
        ct.ThrowIfCancellationRequested();

        // Invalid mass entries are hashed as null, by the same rule that excludes them from the
        // mapped fraction. Each endpoint fraction sums up to three edge bins but never more than
        // half the mesh, so four bins use two per side. Status gives no-signal precedence over
        // censoring.
        return new DistributionSupportReview
        {
            InputSha256 = Fingerprint(new
            {
                measuredD,
                weights,
                massAxis = massAxis?.Select(m => double.IsFinite(m) && m > 0 ? m : default(double?)).ToArray()
            }),
            MinimumMeasuredD = measuredD[0],
            MaximumMeasuredD = measuredD[^1],
            LowerCensored = lowerCensored,
            UpperCensored = upperCensored,
            LowerEndpointToPeakRatio = normalized[0],
            UpperEndpointToPeakRatio = normalized[^1],
            LowerEndpointToLocalPeakRatio = lowerLocal,
            UpperEndpointToLocalPeakRatio = upperLocal,
            LowerEndpointAmplitudeFraction = total <= 0 ? 0 :
                normalized.Take(Math.Min(3, normalized.Length / 2)).Sum() / total,
            UpperEndpointAmplitudeFraction = total <= 0 ? 0 :
                normalized.TakeLast(Math.Min(3, normalized.Length / 2)).Sum() / total,
            MappedAmplitudeFraction = mapped,
            UnmappedAmplitudeFraction = mapped is null ? null : Math.Max(0, 1 - mapped.Value),
            Status = peak <= 0 ? "no-signal" : lowerCensored && upperCensored
                ? "both-endpoints-censored" : lowerCensored ? "lower-censored" :
                    upperCensored ? "upper-censored" : "closed-support"
        };
    }

    public static DistributionSupportProposal Suggest(
        double[] bSi,
        double[][] signals,
        double currentMin,
        double currentMax,
        double[]? ppm = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(bSi);
        ArgumentNullException.ThrowIfNull(signals);
        // b values must be nonnegative with at least three distinct, which guarantees at least two
        // positive values, so the smallest positive b and a nonzero spread below always exist.
        if (!ValidRange(currentMin, currentMax) || bSi.Length < 3 || bSi.Any(b => !double.IsFinite(b) || b < 0)
            || bSi.Distinct().Count() < 3 || signals.Length == 0
            || signals.Any(s => s is null || s.Length != bSi.Length || s.Any(v => !double.IsFinite(v)))
            || ppm is not null && (ppm.Length != signals.Length || ppm.Any(p => !double.IsFinite(p))))
            throw new ArgumentException(
                "Finite signed observations, at least three distinct b SI values and explicit positive measured-D bounds are required.");

        // Every b row is used as a source.
        int[] sources = [.. Enumerable.Range(0, bSi.Length)];
        var preflight = InversionSupportPreflight.EvaluateSignals(
            new InversionSupportPolicy(), currentMin, currentMax, bSi, signals, ppm, sources, ct);
        // Estimates without a positive measured D are dropped before the window is built.
        double[] estimates = preflight.Estimates.Where(e => e.MeasuredD is > 0)
            .Select(e => e.MeasuredD!.Value).ToArray();

        double spread = bSi.Max() - bSi.Min();
        double smallestPositive = bSi.Where(b => b > 0).Min();
        // slow is the D that loses 5% of signal across the whole b spread, fast the D that decays
        // to 1% at the smallest positive b, both scaled by 1e9. Example: spread 1e9 gives slow ≈
        // 0.0513; smallest positive b 1e8 gives fast ≈ 46.05.
        double slow = -Math.Log(0.95) / spread * 1e9;
        double fast = -Math.Log(EndpointClosureRelativeThreshold) / smallestPositive * 1e9;
        // The window takes the wider of the sensitivity limits and the estimates stretched by
        // three; estimates 0.5 to 2 with the limits above give 0.0513 to 46.05. With no estimates
        // the current bounds are kept.
        double centralMin = estimates.Length == 0 ? currentMin : Math.Min(slow, estimates.Min() / 3);
        double centralMax = estimates.Length == 0 ? currentMax : Math.Max(fast, estimates.Max() * 3);
        bool admissible = estimates.Length > 0 && ValidRange(centralMin, centralMax);

        var limitations = new List<string>
        {
            "operational-sensitivity-window-not-identifiability",
            "monoexponential-screen-does-not-bound-mixture-tails",
            "no-noise-covariance-or-experimental-validation",
            "no-inverse-solver-or-grid-extension-performed",
            "new-revision-and-post-inversion-endpoint-review-required"
        };
        // Conditional limitations record a missing b = 0 row, estimates outside the slow–fast
        // window, and a fallback to the current bounds.
        if (bSi.Min() > 0) limitations.Add("no-b-zero-observation-fast-amplitude-unobserved-before-first-encoding");
        if (estimates.Any(d => d < slow || d > fast)) limitations.Add("scalar-estimate-outside-operational-visibility-window-review-required");
        if (!admissible) limitations.Add("no-admissible-scalar-estimate-current-bounds-retained-as-unassessed");

        ct.ThrowIfCancellationRequested();
        // A proposal that is not admissible echoes the current bounds with status unassessed;
        // limits that are not finite and positive are reported as null.
        var proposal = new DistributionSupportProposal
        {
            InputSha256 = Fingerprint(new { bSi, signals, currentMin, currentMax, ppm, sources }),
            SourceRows = sources,
            CurrentMinimumMeasuredD = currentMin,
            CurrentMaximumMeasuredD = currentMax,
            SuggestedMinimumMeasuredD = admissible ? centralMin : currentMin,
            SuggestedMaximumMeasuredD = admissible ? centralMax : currentMax,
            FivePercentSlowSensitivityD = double.IsFinite(slow) && slow > 0 ? slow : null,
            OnePercentFastVisibilityD = double.IsFinite(fast) && fast > 0 ? fast : null,
            Status = admissible ? "proposal-requires-explicit-review" : "unassessed",
            Estimates = preflight.Estimates,
            Limitations = [.. limitations]
        };
        proposal.Validate();
        return proposal;
    }
}
