/*
 * Scores one benchmark solver fit against a known truth measure of amplitudes over D9 coordinates
 * and returns a BenchmarkMetricResult. Score first validates every input and fills the truth-only
 * fields. If the fit did not execute, it stops there. Otherwise it adds total amplitude, mean
 * bias, a log10 Wasserstein shape distance, reserved-row prediction error, window amplitudes, mode
 * counts and endpoint amplitudes. Score relies on the public helpers MeanD9, MatchModeCounts,
 * WassersteinLogD9 and RelativeNorm, and hands multi-component mode separation to
 * NativeComponents.Separate. MeanD9, RelativeNorm and Rms divide by the largest magnitude before
 * summing, which keeps intermediate sums within range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core
{
    /// <summary>
    /// Metrics of the original amplitude <c>F(log10D)</c>.
    /// <c>Score</c> treats a fit as executed only when its actual solver status is
    /// <c>Executed</c>; nonconvergence remains a descriptive fitted measure.
    /// </summary>
    public static class ScientificBenchmarkMetrics
    {
        public const string Version = "integrated-response-logD9-W1-v1";

        /// <summary>
        /// Truth-side fields are filled whenever validation passes; fitted fields are filled only
        /// when result.Executed is true. Reserved rows are indices into both observed and
        /// result.PredictionsAll.
        /// </summary>
        public static BenchmarkMetricResult Score(
            BenchmarkSolverResult result,
            double[] truthD9,
            double[] truthWeights,
            double[] observed,
            int[] reservedRows,
            double supportMinD9,
            double supportMaxD9,
            BenchmarkScoringWindow[]? windows = null,
            double[]? expectedModesD9 = null,
            double relativeModeTolerance = 0.15,
            CancellationToken ct = default)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (observed == null) throw new ArgumentNullException(nameof(observed));
            if (reservedRows == null) throw new ArgumentNullException(nameof(reservedRows));
            ValidateMeasure(truthD9, truthWeights);
            // The support must be finite and positive, with its maximum strictly above its
            // minimum, so min 1 and max 1 is rejected. Reserved indices must be unique and lie
            // inside observed. The mode tolerance must lie strictly between 0 and 1.
            if (!double.IsFinite(supportMinD9) || !double.IsFinite(supportMaxD9) ||
                supportMinD9 <= 0d || supportMaxD9 <= supportMinD9 ||
                observed.Any(v => !double.IsFinite(v)) ||
                reservedRows.Distinct().Count() != reservedRows.Length ||
                reservedRows.Any(i => i < 0 || i >= observed.Length) ||
                !double.IsFinite(relativeModeTolerance) ||
                relativeModeTolerance <= 0d || relativeModeTolerance >= 1d)
                throw new ArgumentException("Frozen scoring support, finite observations, unique valid reserved rows and mode tolerance in (0,1) are required.");
            // Captured before the null coalescing below, so an explicit empty array still counts
            // as declared and yields numeric false/missed counts, while null leaves those counts
            // null.
            bool modesDeclared = expectedModesD9 != null;
            windows ??= Array.Empty<BenchmarkScoringWindow>();
            expectedModesD9 ??= Array.Empty<double>();
            // Windows need nonblank, unique Ids and finite positive bounds with Minimum <=
            // Maximum, so a single-point window is allowed. The cap of 128 expected modes matches
            // the limit enforced by MatchModeCounts.
            if (windows.Any(w => w == null || string.IsNullOrWhiteSpace(w.Id) ||
                    !double.IsFinite(w.MinimumD9) || !double.IsFinite(w.MaximumD9) ||
                    w.MinimumD9 <= 0d || w.MaximumD9 < w.MinimumD9) ||
                windows.Select(w => w.Id).Distinct().Count() != windows.Length ||
                expectedModesD9.Length > 128 ||
                expectedModesD9.Any(d => !double.IsFinite(d) || d <= 0d) ||
                expectedModesD9.Distinct().Count() != expectedModesD9.Length)
                throw new ArgumentException("Scoring windows/modes must be predeclared finite positive values with unique identities.");
            ct.ThrowIfCancellationRequested();

            double truthArea = truthWeights.Sum();
            // Only truth weight strictly outside the support is counted; atoms exactly at
            // supportMinD9 or supportMaxD9 count as inside.
            double below = truthD9.Select((d, i) => d < supportMinD9 ? truthWeights[i] : 0d).Sum();
            double above = truthD9.Select((d, i) => d > supportMaxD9 ? truthWeights[i] : 0d).Sum();
            double? truthMean = MeanD9(truthD9, truthWeights);

            var limitations = new List<string>
            {
                "Shape W1 is the exact normalized discrete CDF integral in declared log10(D9); it is separate from integrated total-amplitude error.",
                "Truth and minor windows are scoring-only. Signal amplitudes do not establish concentration when response factors are unknown.",
                "Endpoint amplitude is fitted censored response, not a reconstruction of truth outside support. Wider grids do not establish identifiability.",
                "Modes are descriptive original-distribution basins under a frozen detector, not species. Broad truth modes require a predeclared scoring target.",
                "Reserved prediction compares signed noisy observations. Correlation/shared errors do not imply independent row-wise validation or a noise-compatibility acceptance test.",
                "Metrics of a nonconverged fit are retained descriptively with its convergence state; they do not promote that method."
            };
            // Holds only the truth-side fields; both returns copy and extend it with `with`. The
            // outside fraction is null when the truth area is zero.
            var metric = new BenchmarkMetricResult
            {
                TruthIntegratedAmplitude = truthArea,
                TruthMeanD9 = truthMean,
                TruthAmplitudeBelowSupport = below,
                TruthAmplitudeAboveSupport = above,
                TruthOutsideSupportFraction = truthArea > 0d ? (below + above) / truthArea : null,
                ReservedRows = reservedRows.Length,
                Limitations = limitations.ToArray()
            };

            // A non-executed fit keeps its fitted fields at their defaults, and its measure and
            // predictions are never validated or read.
            if (!result.Executed)
                return metric with { Limitations = limitations.Append(
                    "Execution failure: fitted metrics are unavailable, never replaced by zero error or a successful fallback.").ToArray() };

            ValidateMeasure(result.MeasuredD9, result.IntegratedWeights);
            // Predictions must cover every observed row, not only the reserved ones, because
            // reserved indices address the full array.
            if (result.PredictionsAll.Length != observed.Length ||
                result.PredictionsAll.Any(v => !double.IsFinite(v)))
                throw new ArgumentException("Executed benchmark fit must contain a finite prediction for every original current row.");

            double area = result.IntegratedWeights.Sum();
            double? mean = MeanD9(result.MeasuredD9, result.IntegratedWeights);
            double[] obs = reservedRows.Select(i => observed[i]).ToArray();
            // Signed prediction minus observation. Finite operands can still overflow, e.g. 1e308
            // - (-1e308), which is rejected below.
            double[] err = reservedRows.Select(i => result.PredictionsAll[i] - observed[i]).ToArray();
            if (err.Any(v => !double.IsFinite(v)))
                throw new ArithmeticException("Reserved response difference exceeds finite binary64 units.");

            var outputWindows = windows.Select(window =>
            {
                // Sums truth and fitted weight inside the inclusive window. Relative error is null
                // for an empty truth window; truth 2 and measured 3 give difference 1 and relative
                // 0.5.
                double truth = WindowAmplitude(truthD9, truthWeights, window);
                double measured = WindowAmplitude(result.MeasuredD9, result.IntegratedWeights, window);
                return new BenchmarkWindowMetric(
                    window.Id, window.Minor, truth, measured, measured - truth,
                    truth > 0d ? measured / truth - 1d : null);
            }).ToArray();

            int? modes = null, boundary = null, unresolved = null, falseModes = null, missedModes = null;
            double[] centers = Array.Empty<double>();
            // A zero-area fit has no modes of any kind; when modes are declared, every expected
            // mode counts as missed.
            if (area == 0d)
            {
                modes = boundary = unresolved = 0;
                falseModes = modesDeclared ? 0 : null;
                missedModes = modesDeclared ? expectedModesD9.Length : null;
            }
            else if (result.Method == "mono-profile")
            {
                // A mono-profile fit is one component. At the support boundary it counts as a
                // boundary mode with no center; otherwise every MeasuredD9 coordinate is copied
                // into the centers.
                modes = result.MonoAtSupportBoundary ? 0 : 1;
                boundary = result.MonoAtSupportBoundary ? 1 : 0;
                unresolved = 0;
                centers = result.MonoAtSupportBoundary
                    ? Array.Empty<double>()
                    : result.MeasuredD9.ToArray();
            }
            else
            {
                // Components are sorted by ascending D9 so that Separate receives weights and
                // coordinates in axis order.
                int[] order = Enumerable.Range(0, result.MeasuredD9.Length)
                    .OrderBy(i => result.MeasuredD9[i]).ToArray();
                double[] dm = order.Select(i => result.MeasuredD9[i]).ToArray();
                double[] wt = order.Select(i => result.IntegratedWeights[i]).ToArray();
                // Boundary components are counted apart and excluded from the centers. Each
                // interior center is the weighted mean D9 of the weights that its component
                // assigns over the sorted grid.
                var separation = NativeComponents.Separate(wt, dm, 12, ct);
                var interior = separation.Components.Where(c => !c.Boundary).ToArray();
                centers = interior.Select(c => MeanD9(dm, c.Assigned)!.Value).ToArray();
                modes = interior.Length;
                boundary = separation.Components.Count(c => c.Boundary);
                unresolved = separation.Unresolved;
            }

            // The zero-area branch above has already set the counts, so matching runs only for a
            // positive area with declared modes.
            if (area > 0d && modesDeclared)
            {
                var match = MatchModeCounts(centers, expectedModesD9, relativeModeTolerance, ct);
                falseModes = match.FalseModes;
                missedModes = match.MissedTruthModes;
            }

            double lower, upper;
            if (result.Method == "mono-profile")
            {
                // For mono-profile, the whole area is a lower endpoint only when the fit is
                // flagged at the boundary and its first coordinate lies within a relative 1e-6 of
                // the minimum; supportMin 2 gives threshold 2.000002. The upper test mirrors this
                // at the maximum.
                lower = result.MonoAtSupportBoundary && result.MeasuredD9.Length > 0 &&
                        result.MeasuredD9[0] <= supportMinD9 * 1.000001 ? area : 0d;
                upper = result.MonoAtSupportBoundary && result.MeasuredD9.Length > 0 &&
                        result.MeasuredD9[^1] >= supportMaxD9 * 0.999999 ? area : 0d;
            }
            else
            {
                int[] ascending = Enumerable.Range(0, result.MeasuredD9.Length)
                    .OrderBy(i => result.MeasuredD9[i]).ToArray();
                // Endpoints are the weights of the two smallest and two largest coordinates, fewer
                // on short grids. Length 3 uses one atom each; length 1 uses none, so both
                // endpoints are 0. Length 4 gives 2 each, covering the whole area.
                int endpointCount = Math.Min(2, ascending.Length / 2);
                lower = ascending.Take(endpointCount).Sum(i => result.IntegratedWeights[i]);
                upper = ascending.TakeLast(endpointCount).Sum(i => result.IntegratedWeights[i]);
            }
            ct.ThrowIfCancellationRequested();
            // Relative fields are null when the truth area or either mean is missing. RMSE and the
            // relative norm are null when there are no reserved rows.
            return metric with
            {
                EstimatedIntegratedAmplitude = area,
                TotalAmplitudeError = area - truthArea,
                RelativeTotalAmplitudeError = truthArea > 0d ? area / truthArea - 1d : null,
                EstimatedMeanD9 = mean,
                MeanDBias9 = mean != null && truthMean != null ? mean.Value - truthMean.Value : null,
                RelativeMeanDBias = mean != null && truthMean != null ? mean.Value / truthMean.Value - 1d : null,
                ShapeWassersteinLogD9 = WassersteinLogD9(truthD9, truthWeights, result.MeasuredD9, result.IntegratedWeights),
                ReservedPredictionRmse = err.Length == 0 ? null : Rms(err),
                ReservedPredictionRelativeNorm = err.Length == 0 ? null : RelativeNorm(err, obs),
                LowerEndpointAmplitude = lower,
                UpperEndpointAmplitude = upper,
                EndpointAmplitudeFraction = area > 0d ? (lower + upper) / area : null,
                EstimatedInteriorModes = modes,
                EstimatedBoundaryModes = boundary,
                UnresolvedModes = unresolved,
                FalseInteriorModes = falseModes,
                MissedTruthModes = missedModes,
                EstimatedModeCentersD9 = centers,
                Windows = outputWindows
            };
        }

        /// <summary>
        /// Returns the weighted mean coordinate, or null for a zero total or a nonfinite result.
        /// Each coordinate is divided by the largest one and each weight by the total, so every
        /// term is at most 1 before rescaling. Axis [1,3] with weights [1,1] gives scale 3, sum
        /// (1/3)(0.5)+(1)(0.5)=2/3, and mean 2.
        /// </summary>
        public static double? MeanD9(double[] axis, double[] weights)
        {
            ValidateMeasure(axis, weights);
            double total = weights.Sum();
            if (!(total > 0d)) return null;
            // Validation makes every coordinate positive, so the scale is positive whenever the
            // axis is nonempty; an empty axis has already returned because its total is 0.
            double scale = axis.DefaultIfEmpty(0d).Max();
            if (!(scale > 0d)) return null;
            double scaled = scale * axis.Select((d, i) => (d / scale) * (weights[i] / total)).Sum();
            return double.IsFinite(scaled) ? scaled : null;
        }

        /// <summary>
        /// Finds a maximum bipartite matching between estimated centers and expected modes. A pair
        /// is compatible when |estimate/truth - 1| is within tolerance. The result reports
        /// unmatched estimates, unmatched truths and the number of pairs.
        /// </summary>
        public static BenchmarkModeMatch MatchModeCounts(
            double[] estimated, double[] expected,
            double relativeTolerance = 0.15, CancellationToken ct = default)
        {
            if (estimated == null) throw new ArgumentNullException(nameof(estimated));
            if (expected == null) throw new ArgumentNullException(nameof(expected));
            if (estimated.Length > 128 || expected.Length > 128 ||
                estimated.Concat(expected).Any(d => !double.IsFinite(d) || d <= 0d) ||
                !double.IsFinite(relativeTolerance) || relativeTolerance <= 0d || relativeTolerance >= 1d)
                throw new ArgumentException(
                    "Mode matching uses finite positive coordinates, at most 128 nodes per side, and tolerance in (0,1).");
            // For each estimate, lists compatible truth indices ordered by error, then by index,
            // so the search tries the closest truth first. Estimate 1.1 against truth 1.0 has
            // error 0.1 and is kept; against truth 1.3 the error is about 0.154, which exceeds
            // 0.15, so that truth is dropped.
            var compatible = estimated.Select(d => expected.Select((truth, i) =>
                    (Truth: i, Error: Math.Abs(d / truth - 1d)))
                .OrderBy(p => p.Error).ThenBy(p => p.Truth).ThenBy(p => p.Truth)
                .Where(p => p.Error <= relativeTolerance)
                .Select(p => p.Truth).ToArray()).ToArray();
            // assignment[truth] holds the index of the matched estimate, or -1 when that truth is
            // free.
            var assignment = Enumerable.Repeat(-1, expected.Length).ToArray();
            // Augmenting-path search: a truth is taken if it is free or if its current estimate
            // can be rematched elsewhere. The visited array stops a truth from being revisited
            // within one search, so recursion depth is bounded by the expected count.
            int Match(int fit, bool[] visited)
            {
                ct.ThrowIfCancellationRequested();
                foreach (int truth in compatible[fit])
                {
                    if (visited[truth]) continue;
                    visited[truth] = true;
                    if (assignment[truth] < 0 || Match(assignment[truth], visited) == 1)
                    {
                        assignment[truth] = fit;
                        return 1;
                    }
                }
                return 0;
            }
            int pairs = 0;
            // Each estimate starts a fresh search, and each success grows the matching by one. Two
            // estimates compatible only with the same truth give 1 pair and 1 false mode.
            for (int i = 0; i < estimated.Length; i++)
                pairs += Match(i, new bool[expected.Length]);
            return new BenchmarkModeMatch(
                estimated.Length - pairs, expected.Length - pairs, pairs);
        }

        /// <summary>
        /// Exact Wasserstein-1 distance between two normalized atomic amplitudes
        /// over their declared <c>log10(D9)</c> coordinate. Unmatched support
        /// contributes to the metric, unlike mere detection of a mode.
        /// </summary>
        public static double? WassersteinLogD9(
            double[] axis1, double[] weights1,
            double[] axis2, double[] weights2)
        {
            // Zero-weight atoms are skipped; null is returned if either measure has zero total.
            ValidateMeasure(axis1, weights1);
            ValidateMeasure(axis2, weights2);
            double area1 = weights1.Sum();
            double area2 = weights2.Sum();
            if (!(area1 > 0d) || !(area2 > 0d)) return null;

            // Maps each log10 coordinate to the jumps of both normalized CDFs; atoms from either
            // measure at the same coordinate merge into one entry.
            var jumps = new SortedDictionary<double, (double A, double B)>();
            void Add(double[] axis, double[] weights, double total, bool first)
            {
                for (int i = 0; i < axis.Length; i++)
                {
                    if (weights[i] == 0d) continue;
                    double x = Math.Log10(axis[i]);
                    var previous = jumps.GetValueOrDefault(x);
                    double share = weights[i] / total;
                    jumps[x] = first ? (previous.A + share, previous.B)
                        : (previous.A, previous.B + share);
                }
            }
            Add(axis1, weights1, area1, true);
            Add(axis2, weights2, area2, false);
            // Integrates |CDF1 - CDF2| over each gap between consecutive coordinates; the first
            // step adds nothing because prevX starts at the first key. All mass at 1 versus all
            // mass at 100 differs by 1 over log-width 2, giving 2. Positive areas guarantee at
            // least one entry.
            double d1 = 0d, d2 = 0d, prevX = jumps.First().Key, total = 0d;
            foreach (var (x, delta) in jumps)
            {
                total += Math.Abs(d1 - d2) * (x - prevX);
                d1 += delta.A;
                d2 += delta.B;
                prevX = x;
            }
            return double.IsFinite(total) ? total : null;
        }

        /// <summary>
        /// Scale-stable vector norm ratio. Each vector is scaled by its own
        /// largest magnitude before the two norms are compared.
        /// </summary>
        public static double? RelativeNorm(double[] error, double[] reference)
        {
            // Computes ||error||2 / ||reference||2 in log space. Error [3,4] and reference [6,8]
            // both have scaled square sums of 1.5625, so the result is exp(log 4 - log 8) = 0.5.
            if (error == null) throw new ArgumentNullException(nameof(error));
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            if (error.Length != reference.Length ||
                error.Any(v => !double.IsFinite(v)) || reference.Any(v => !double.IsFinite(v)))
                throw new ArgumentException("Matched finite signed vectors required for a descriptive relative norm.");
            if (error.Length == 0) return null;
            double errorScale = error.Max(Math.Abs);
            double referenceScale = reference.Max(Math.Abs);
            // Null for an all-zero reference. Zero error returns exactly 0, which avoids log(0).
            if (!(referenceScale > 0d)) return null;
            if (errorScale == 0d) return 0d;
            double logRatio = Math.Log(errorScale) - Math.Log(referenceScale) +
                .5 * (Math.Log(error.Sum(v => Math.Pow(v / errorScale, 2))) -
                      Math.Log(reference.Sum(v => Math.Pow(v / referenceScale, 2))));
            double result = Math.Exp(logRatio);
            return double.IsFinite(result) ? result : null;
        }

        /// <summary>
        /// Root mean square scaled by the largest magnitude; Score calls it only with a nonempty
        /// array. [3,4] gives 4 * sqrt(1.5625/2), about 3.536.
        /// </summary>
        private static double Rms(double[] values)
        {
            double scale = values.Max(Math.Abs);
            if (!(scale > 0d)) return 0d;
            return scale * Math.Sqrt(values.Sum(v => Math.Pow(v / scale, 2)) / values.Length);
        }

        /// <summary>
        /// Both window bounds are inclusive.
        /// </summary>
        private static double WindowAmplitude(
            double[] axis, double[] weights, BenchmarkScoringWindow window) =>
            axis.Select((d, i) => d >= window.MinimumD9 && d <= window.MaximumD9 ? weights[i] : 0d).Sum();

        /// <summary>
        /// Accepts at most 8192 atoms with positive finite coordinates and nonnegative finite
        /// weights whose sum is also finite, which rejects an overflowing total. A zero total
        /// passes here, and callers turn it into a null or zero result.
        /// </summary>
        private static void ValidateMeasure(double[] axis, double[] weights)
        {
            if (axis == null) throw new ArgumentNullException(nameof(axis));
            if (weights == null) throw new ArgumentNullException(nameof(weights));
            if (axis.Length != weights.Length || axis.Length > 8192 ||
                axis.Any(d => !double.IsFinite(d) || d <= 0d) ||
                weights.Any(w => !double.IsFinite(w) || w < 0d) ||
                !double.IsFinite(weights.Sum()))
                throw new ArgumentException(
                    "Matched positive finite measured D coordinates and finite nonnegative integrated amplitudes are required; zero total amplitude stays a null measure.");
        }
    }
}
