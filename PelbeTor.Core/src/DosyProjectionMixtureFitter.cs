/*
 * Fits a one-dimensional DOSY projection on a log10 diffusion axis and checks the stored result
 * against its source. Fit normalizes the continuous signal to a peak of 1 and picks closed,
 * prominent morphology anchors. It sweeps per-lobe Gaussian basis counts in increasing total,
 * fitting each allocation from several starts. It then adds censored endpoint bands
 * (observed-support protocol only) and discrete deposit bands, and derives fitted, residual,
 * assigned and unassigned profiles plus an optimizer audit. Validate repeats the same anchor,
 * floor, allocation-order and diagnostic derivations and throws on any mismatch, so a change to
 * one must be mirrored in the other. Status maps the finished model to a single verdict string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace PelbeTor.Core;

internal static class DosyProjectionMixtureFitter
{
    /// <summary>
    /// Schema label for the plain mixture protocol; the observed-support protocol writes a v5 label
    /// instead.
    /// </summary>
    internal const string Schema = "resinatonce.dosy-projection.v4";

    /// <summary>
    /// Throws when fewer than six usable bins exist, and honours cancellation between steps. Any
    /// bands, profiles and area fractions it adds are aligned by index across the model's parallel
    /// arrays.
    /// </summary>
    internal static DosyProjectionModel Fit(DosyMapResult map, double[] axis, string mode, DosyProjectionOptions options, IProgress<string>? progress, CancellationToken ct, DosyGaussianField field, string representation)
    {
        ct.ThrowIfCancellationRequested(); var sw = Stopwatch.StartNew(); var recipe = options.MixtureOptions;
        // Only this exact protocol string turns on censored endpoint discovery, the v5 schema and
        // algorithm labels, the observed-support audit label and the extra notice text; any other
        // value runs the plain mixture path.
        bool observed = options.DecompositionProtocol == "gaussian-mixture-lobes-observed-support-v2";
        var source = new DosyProjectionSource(map, axis, mode, field, representation);
        var widths = DosyGaussianField.LogWidths(axis);
        // Without the observed protocol the evidence array is empty, so the edge loop later adds
        // no bands and FitCandidate receives no edge parameters.
        var censored = observed
            ? DosyProjectionObservedSupport.Discover(map, axis, mode, options, source.Continuous, source.Sha256, ct)
            : Array.Empty<DosyProjectionCensoredEvidence>();
        int n = axis.Length;
        // Usable bins need a positive log width and a positive, finite axis value. They are sorted
        // by axis value, so x rises even if the axis itself is stored descending, and every later
        // integral runs only over these bins.
        var f = Enumerable.Range(0, n).Where(i => widths[i] > 0 && axis[i] > 0 && double.IsFinite(axis[i])).OrderBy(i => axis[i]).ToArray();
        if (f.Length < 6) throw new InvalidOperationException("Not enough valid projection bins.");
        var x = f.Select(i => Math.Log10(axis[i])).ToArray();
        // Maximum is the continuous peak used for normalization; when it is zero or negative the
        // whole fitting block is skipped and only discrete bands can appear.
        var continuous = source.Continuous; double maximum = continuous.Max();
        var model = new DosyProjectionModel
        {
            Schema = observed ? "resinatonce.dosy-projection.v5" : Schema,
            Algorithm = observed
                ? "mode-audited-mixture-lobes-observed-support-v2"
                : "mode-audited-mixture-lobes-v1",
            Axis = (double[])axis.Clone(),
            AxisMode = mode,
            InputSha256 = DosyGaussianField.Fingerprint(map, axis),
            SourceSha256 = source.Sha256,
            SourceRepresentation = representation,
            Options = AnalysisRunner.Clone(options),
            Observed = continuous.Zip(source.Discrete, (a, b) => a + b).ToArray(),
        };
        // Bands and profiles grow in step, so profiles[k] is always the curve of bands[k]: closed
        // lobes first, then censored edges, then discrete deposits.
        var bands = new List<DosyProjectionBand>();
        var profiles = new List<double[]>();
        var candidateRecords = new List<DosyProjectionCandidateOptimization>();
        Candidate? selected = null;
        int selectedCandidate = -1;
        // Both flags change together only when the candidate budget runs out; Validate requires
        // exactly one of them to be true.
        bool complete = true, budgetLimited = false;
        if (maximum > 0)
        {
            // Widths act as quadrature weights on the log axis, so the objective and all areas are
            // width-weighted sums rather than plain bin sums.
            var y = f.Select(i => continuous[i] / maximum).ToArray(); var weights = f.Select(i => widths[i]).ToArray();
            var support = DosyProjectionSupport.Find(x, y, options, 1);
            model.DetectedModes = support.Length;
            // Only modes closed on both sides qualify. The most prominent are kept, up to
            // MaximumComponents and (usable bins − 1)/3 (10 bins allow 3), then reordered by
            // centre so lobe i becomes band L{i+1}.
            var anchors = support.Where(a => a.LeftClosed && a.RightClosed).OrderByDescending(a => a.Prominence)
                .Take(Math.Min(options.MaximumComponents, (f.Length - 1) / 3)).OrderBy(a => a.Center).ToArray();
            // The width floor is 0.75 of the middle adjacent log spacing (the upper of the two
            // middle values for an even count), never below 1e-3; uniform spacing 0.02 gives
            // 0.015.
            double floor = Math.Max(1e-3, x.Zip(x.Skip(1), (a, b) => b - a).Order().ElementAt((x.Length - 1) / 2) * .75);
            // Signal is the weighted squared norm of the normalized data, so error =
            // sqrt(objective / signal); an objective of 0.01 against a signal of 4 gives 0.05.
            double span = x[^1] - x[0]; double signal = y.Zip(weights, (v, wi) => v * v * wi).Sum();
            if (anchors.Length != 0)
            {
                // Totals run from one basis per lobe up to MaximumBasisPerLobe per lobe. The first
                // total holding any candidate under TargetError ends the sweep, which yields the
                // fewest bases that reach the target.
                for (int total = anchors.Length; total <= anchors.Length * recipe.MaximumBasisPerLobe; total++)
                {
                    Candidate? targetCandidate = null;
                    int targetCandidateIndex = -1;
                    // Allocations arrive in ascending lexicographic order within each total, and
                    // candidate records keep that order; Validate rebuilds the same sequence and
                    // rejects any skip or reordering.
                    foreach (var allocation in Allocations(anchors.Length, total, recipe.MaximumBasisPerLobe, ct))
                    {
                        ct.ThrowIfCancellationRequested();
                        // The budget is checked before fitting, so at most MaximumCandidates
                        // records exist; hitting it also stops the outer sweep at the budget check
                        // after this loop.
                        if (candidateRecords.Count >= recipe.MaximumCandidates)
                        {
                            budgetLimited = true;
                            complete = false;
                            break;
                        }
                        progress?.Report($"Lóbulos / lobes: {anchors.Length}; bases {total}; candidato / candidate {candidateRecords.Count + 1}");
                        // Edge evidence is passed only when present; maximum lets FitCandidate
                        // express the edge starting amplitude in normalized units.
                        var fit = FitCandidate(x, y, weights, anchors, allocation, floor, span, recipe, ct, observed && censored.Length != 0 ? censored : null, maximum);
                        double error = Math.Sqrt(fit.Objective / signal);
                        var candidate = new Candidate(allocation, fit, error);
                        int candidateIndex = candidateRecords.Count;
                        candidateRecords.Add(new DosyProjectionCandidateOptimization(
                            allocation.ToArray(), fit.InitialObjective, fit.Objective, error,
                            fit.Iterations, fit.Evaluations, fit.Termination, fit.ProjectedGradient,
                            fit.Stationary));
                        // Keeps the lowest objective seen across all totals as the fallback when
                        // no total reaches the target.
                        if (selected == null || fit.Objective < selected.Fit.Objective) { selected = candidate; selectedCandidate = candidateIndex; }
                        // Within the current total, only target-meeting candidates compete, and
                        // the lowest objective among them wins.
                        if (error <= options.TargetError && (targetCandidate == null || fit.Objective < targetCandidate.Fit.Objective))
                        {
                            targetCandidate = candidate; targetCandidateIndex = candidateIndex;
                        }
                    }
                    if (targetCandidate != null)
                    {
                        // A target hit at this total replaces the overall fallback, even if the
                        // budget ran out partway through the total.
                        selected = targetCandidate; selectedCandidate = targetCandidateIndex;
                        break;
                    }
                    if (budgetLimited) break;
                }
                if (selected != null)
                {
                    // Parameters are consecutive triples (normalized amplitude, log10 centre,
                    // natural log of sigma): lobes in anchor order with their counts, then one
                    // triple per censored edge, matching FitCandidate's layout.
                    int offset = 0;
                    for (int i = 0; i < anchors.Length; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var basis = new DosyProjectionGaussianBasis[selected.Counts[i]];
                        for (int j = 0; j < basis.Length; j++, offset += 3)
                            basis[j] = new(selected.Fit.Parameters[offset] * maximum,
                                selected.Fit.Parameters[offset + 1], Math.Exp(selected.Fit.Parameters[offset + 2]));
                        // The lobe curve covers the whole axis; bins with a non-positive or
                        // non-finite axis value get 0.
                        var values = axis.Select(q => q > 0 && double.IsFinite(q)
                            ? basis.Sum(b => b.Value(Math.Log10(q))) : 0d).ToArray();
                        // Peak and half-height crossings are found only on the usable, x-ordered
                        // grid, which is how Validate recomputes them.
                        var sorted = f.Select(i => values[i]).ToArray();
                        int peakIndex = Enumerable.Range(0, sorted.Length).MaxBy(i => sorted[i]);
                        var left = Half(x, sorted, peakIndex, -1); var right = Half(x, sorted, peakIndex, 1);
                        var anchor = anchors[i];
                        // Records the anchor geometry and the same width limits used as optimizer
                        // bounds, so Validate can confirm they are unchanged.
                        var shape = new DosyProjectionLobeShape(
                            anchor.Center, anchor.LeftHalf, anchor.RightHalf, floor,
                            Math.Min(Math.Max(floor, span), anchor.MaximumSigma(floor)), left.Item1, right.Item1,
                            left.Item2, right.Item2);
                        // Flags a lobe when any basis reaches past the observed range within two
                        // sigma, or sits within 5% of the floor; with a floor of 0.015, a sigma of
                        // 0.0155 is flagged.
                        bool touching = basis.Any(b => b.LogCenter - 2 * b.SigmaLog < x[0] || b.LogCenter + 2 * b.SigmaLog > x[^1] || b.SigmaLog <= floor * 1.05);
                        // The band peak and its position come from the summed bases on the usable
                        // grid; Validate demands these exact values.
                        bands.Add(new DosyProjectionBand($"L{i + 1}", "gaussian-mixture-lobe", sorted[peakIndex],
                            x[peakIndex], 0, 0, touching, false, Array.Empty<DosyCrossPeak>())
                        { BasisComponents = basis, MixtureShape = shape });
                        profiles.Add(values);
                    }
                    foreach (var edge in censored)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Edge triples follow all lobe triples. Only their amplitude can move,
                        // because FitCandidate pins centre and sigma bounds to equal values.
                        double amplitude = selected.Fit.Parameters[offset] * maximum; offset += 3;
                        var edgeProfile = axis.Select(q => q > 0 && double.IsFinite(q)
                            ? amplitude * edge.Shape.Value(Math.Log10(q)) : 0).ToArray();
                        bands.Add(new DosyProjectionBand(
                            edge.Shape.Side == "lower" ? "E-low" : "E-high",
                            "censored-continuous", amplitude, edge.Shape.EndpointLog, 0, 0, true, false,
                            Array.Empty<DosyCrossPeak>()) { CensoredShape = edge.Shape });
                        profiles.Add(edgeProfile);
                    }
                }
            }
        }
        // Discrete deposits start from usable bins with positive discrete signal, visited in x
        // order.
        int[] positive = f.Where(i => source.Discrete[i] > 0).ToArray();
        var components = new List<List<int>>();
        foreach (var i in positive)
        {
            ct.ThrowIfCancellationRequested();
            // A bin joins the current deposit when its axis index differs from the previous one by
            // at most 1; indices 4, 5, 6 and 9 give deposits [4,5,6] and [9].
            if (components.Count != 0 && Math.Abs(i - components[^1][^1]) <= 1) components[^1].Add(i); else components.Add([i]);
        }
        // The signal area integrates continuous plus discrete signal and is the denominator for
        // every area fraction.
        double signalArea = f.Sum(i => model.Observed[i] * widths[i]);
        foreach (var c in components)
        {
            ct.ThrowIfCancellationRequested();
            double area = c.Sum(i => source.Discrete[i] * widths[i]);
            var profile = new double[n]; foreach (int i in c) profile[i] = source.Discrete[i];
            // Area is positive here because every member bin has a positive discrete value and
            // width, so the log10 centroid division is defined.
            double centroid = c.Sum(i => Math.Log10(axis[i]) * profile[i] * widths[i]) / area;
            // Deposit ids continue the band count, so two lobes and one edge make the first
            // deposit S4. The band is flagged boundary when it contains the first or last usable
            // bin.
            bands.Add(new DosyProjectionBand($"S{bands.Count + 1}", "discrete", profile.Max(), centroid, 0,
                signalArea > 0 ? area / signalArea : 0, c.Contains(f[0]) || c.Contains(f[^1]), c.Count > 2, Array.Empty<DosyCrossPeak>()));
            profiles.Add(profile);
        }
        model.Bands = [.. bands]; model.Profiles = [.. profiles];
        model.AssignedProfiles = profiles.Select(_ => new double[n]).ToArray();
        model.Fitted = new double[n]; model.Residual = new double[n]; model.Unassigned = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Cancellation is polled every 64 bins to keep the per-bin loop cheap.
            if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
            // Assigned is the summed profile of the bands flagged continuous at this bin.
            double assigned = profiles.Where((_, k) => bands[k].IsContinuous).Sum(p => p[i]);
            // Responsibility scales continuous profiles down where they overshoot the observed
            // continuous signal: observed 0.8 against assigned 1.0 gives 0.8. It is capped at 1
            // and is 0 when nothing is assigned, and discrete profiles are kept unscaled.
            double responsibility = assigned > 0 ? Math.Min(1, continuous[i] / assigned) : 0;
            for (int k = 0; k < bands.Count; k++)
            {
                model.Fitted[i] += profiles[k][i];
                model.AssignedProfiles[k][i] = profiles[k][i] * (bands[k].IsContinuous ? responsibility : 1);
            }
            // Residual is signed and keeps overshoot; Unassigned keeps only the uncovered positive
            // part of the continuous signal.
            model.Residual[i] = model.Observed[i] - model.Fitted[i];
            model.Unassigned[i] = Math.Max(0, continuous[i] - assigned);
        }
        model.UnresolvedModes = Math.Max(0, model.DetectedModes - model.ContinuousLobeCount);
        double totalContinuous = f.Sum(i => continuous[i] * continuous[i] * widths[i]);
        // Relative error is a width-weighted RMS of the residual over the continuous signal alone;
        // it is 0 when there is no continuous signal.
        model.RelativeError = totalContinuous > 0 ? Math.Sqrt(f.Sum(i => model.Residual[i] * model.Residual[i] * widths[i]) / totalContinuous) : 0;
        // A fitted area of 1.05 times the observed signal area gives +0.05.
        model.RelativeAreaError = signalArea > 0 ? f.Sum(i => model.Fitted[i] * widths[i]) / signalArea - 1 : 0;
        model.UnassignedAreaFraction = signalArea > 0 ? f.Sum(i => model.Unassigned[i] * widths[i]) / signalArea : 0;
        for (int k = 0; k < bands.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            // Each band record is replaced with its area fraction from the responsibility-scaled
            // profile and its peak list.
            model.Bands[k] = model.Bands[k] with
            {
                AreaFraction = signalArea > 0 ? f.Sum(i => model.AssignedProfiles[k][i] * widths[i]) / signalArea : 0,
                Peaks = DosyProjectionFitter.Peaks(map, model, k, ct, source)
            };
        }
        var selectedResult = selected?.Fit;
        // With no selected candidate, the final objective falls back to the normalized signal
        // norm, which is the objective of an empty fit and what Validate recomputes from the
        // residual. Termination then names why nothing was fitted.
        model.OptimizerAudit = new DosyProjectionOptimizerAudit
        {
            InitialObjective = selectedResult?.InitialObjective ?? 0,
            FinalObjective = selectedResult?.Objective ?? (maximum > 0 ? f.Sum(i => widths[i] * Math.Pow(continuous[i] / maximum, 2)) : 0),
            Iterations = selectedResult?.Iterations ?? 0,
            Evaluations = selectedResult?.Evaluations ?? 0,
            Termination = selectedResult?.Termination ?? (maximum > 0 ? "no_closed_lobe" : "no_continuous_signal"),
            ProjectedGradient = selectedResult?.ProjectedGradient ?? 0,
            StationarityTolerance = recipe.GradientTolerance,
            Stationary = selectedResult?.Stationary ?? true,
            SelectedCandidate = selectedCandidate,
            SelectionComplete = complete,
            BudgetLimited = budgetLimited,
            Candidates = [.. candidateRecords]
        };
        model.SupportAudit = DosyProjectionSupportAudit.Create(model, map, ct,
            observed
                ? "pelbetor.projection-morphology-audit.v4-observed-support"
                : "pelbetor.projection-morphology-audit.v3-mixture-lobes");
        // Status runs after both audits exist because it reads SupportAudit and OptimizerAudit.
        model.Status = Status(model, source); model.Seconds = sw.Elapsed.TotalSeconds;
        model.Notice = "Descriptive morphology-anchored lobes approximated by bounded positive Gaussian bases. One lobe is not one Gaussian and a basis is not a lobe or species. Fewest tested bases meeting the unchanged residual target; no noise likelihood or confidence interval. Original positive residual, signed overshoot, discrete deposits, calibrations and inverse results are preserved. Convergence, target attainment, censoring, representation sensitivity and experimental validation remain separate.";
        if (observed)
        {
            model.Notice +=
                " Observed-support v2 adds one fixed inward-half-height, endpoint-anchored censored continuous shape " +
                "per eligible endpoint, evaluated only as far as its observed valley. It is not another closed lobe, " +
                "full Gaussian width, discrete deposit or species; censoring requires review. No error-dependent edge " +
                "width or basis sweep.";
        }
        model.Validate(map, axis, mode, field, representation);
        ct.ThrowIfCancellationRequested(); return model;
    }
    /// <summary>
    /// Builds box bounds for the shared parameter layout, runs StartsPerCandidate starts and
    /// returns the lowest-objective result. At least one start is needed for any result to exist.
    /// </summary>
    private static DosyProjectionMixtureOptimizer.Result FitCandidate(
        double[] x, double[] y, double[] w, DosyProjectionSupport.Mode[] anchors, int[] counts,
        double floor, double span, DosyProjectionMixtureOptions recipe, CancellationToken ct,
        DosyProjectionCensoredEvidence[]? edges = null, double maximum = 1)
    {
        var lower = new List<double>(); var upper = new List<double>();
        for (int lobe = 0; lobe < anchors.Length; lobe++)
        {
            for (int b = 0; b < counts[lobe]; b++)
            {
                // Lobe bases take a normalized amplitude in [e^-25, e^3], a centre inside the
                // anchor's half-height interval, and a log sigma from the floor up to the smaller
                // of the span (or floor) and the anchor's own sigma limit.
                lower.AddRange([Math.Exp(-25), anchors[lobe].LeftHalf, Math.Log(floor)]);
                upper.AddRange([Math.Exp(3), anchors[lobe].RightHalf,
                    Math.Log(Math.Min(Math.Max(floor, span), anchors[lobe].MaximumSigma(floor)))]);
            }
        }
        double[]? edgeLower = null, edgeUpper = null;
        if (edges != null)
        {
            foreach (var edge in edges)
            {
                // Edge centre and log sigma share identical lower and upper bounds, which fixes
                // the edge shape and leaves only its non-negative amplitude free.
                lower.AddRange([0, edge.Shape.EndpointLog, Math.Log(edge.Shape.SigmaLog)]);
                upper.AddRange([Math.Exp(3), edge.Shape.EndpointLog, Math.Log(edge.Shape.SigmaLog)]);
            }
            // One entry per basis: infinite for lobe bases, and for each edge the interval between
            // its endpoint and its valley, in the same order as the parameter triples.
            edgeLower =
                [.. Enumerable.Repeat(double.NegativeInfinity, counts.Sum()),
                 .. edges.Select(e => Math.Min(e.Shape.EndpointLog, e.Shape.ValleyLog))];
            edgeUpper =
                [.. Enumerable.Repeat(double.PositiveInfinity, counts.Sum()),
                 .. edges.Select(e => Math.Max(e.Shape.EndpointLog, e.Shape.ValleyLog))];
        }
        // The seed depends on the allocation, so every allocation reruns identically; seed S with
        // counts [2,1] starts from S + 1·2 + 2·1 = S + 4.
        uint state = (uint)(recipe.Seed + counts.Select((v, i) => (i + 1) * v).Sum());
        // A 32-bit xorshift step with shifts 13, 17 and 5, mapped into the open interval (0,1) by
        // adding 0.5 and dividing by 2^32.
        double Random() { state ^= state << 13; state ^= state >> 17; state ^= state << 5; return (state + 0.5) / 4294967296.0; }
        DosyProjectionMixtureOptimizer.Result? best = null;
        for (int start = 0; start < recipe.StartsPerCandidate; start++)
        {
            ct.ThrowIfCancellationRequested();
            var initial = new List<double>();
            for (int lobe = 0; lobe < anchors.Length; lobe++)
            {
                for (int b = 0; b < counts[lobe]; b++)
                {
                    var anchor = anchors[lobe];
                    // Start 0 spreads bases evenly across the half-height interval; two bases on
                    // [1,2] sit at 1.25 and 1.75, each narrowed by sqrt(count).
                    double fraction = (b + .5) / counts[lobe];
                    double center = anchor.LeftHalf + (anchor.RightHalf - anchor.LeftHalf) * fraction;
                    double sigma = anchor.SigmaEstimate / Math.Sqrt(counts[lobe]);
                    if (start == 1)
                    {
                        // Start 1 clusters bases about the anchor centre, giving the first the
                        // full width estimate and the others a width divided by the count.
                        center = anchor.Center + (fraction - .5) * anchor.SigmaEstimate;
                        sigma = b == 0 ? anchor.SigmaEstimate : anchor.SigmaEstimate / counts[lobe];
                    }
                    else if (start >= 2)
                    {
                        // Later starts draw the centre uniformly inside the half-height interval
                        // and sigma log-uniformly between the floor and the anchor sigma limit.
                        center = anchor.LeftHalf + (anchor.RightHalf - anchor.LeftHalf) * Random();
                        sigma = Math.Exp(Math.Log(floor) + (Math.Log(anchor.MaximumSigma(floor)) - Math.Log(floor)) * Random());
                    }
                    // The starting amplitude is the normalized height at the anchor (at least
                    // 0.01), split evenly among the lobe's bases; sigma is kept at or above the
                    // floor.
                    initial.AddRange([Math.Max(.01, y[anchor.Index]) / counts[lobe], center, Math.Log(Math.Max(floor, sigma))]);
                }
            }
            if (edges != null)
                foreach (var edge in edges)
                    initial.AddRange([
                        Math.Max(0, edge.Shape.EndpointDensity - edge.Shape.ValleyDensity) / maximum,
                        edge.Shape.EndpointLog, Math.Log(edge.Shape.SigmaLog)]);
            var result = DosyProjectionMixtureOptimizer.Fit(
                x, y, w, initial.ToArray(), lower.ToArray(), upper.ToArray(), recipe, ct,
                edgeLower, edgeUpper);
            if (best == null || result.Objective < best.Objective) best = result;
        }
        return best!;
    }
    /// <summary>
    /// Lazily yields every way to split total into groups parts, each between 1 and maximum, in
    /// ascending lexicographic order; groups 2, total 3, maximum 2 gives [1,2] then [2,1].
    /// </summary>
    private static IEnumerable<int[]> Allocations(int groups, int total, int maximum, CancellationToken ct)
    {
        // The shared buffer is copied at each yield, so callers may keep the returned arrays.
        var current = new int[groups];
        IEnumerable<int[]> Search(int at, int remaining)
        {
            ct.ThrowIfCancellationRequested();
            if (at == groups)
            {
                if (remaining == 0) yield return current.ToArray();
                yield break;
            }
            for (int k = 1; k <= maximum; k++)
            {
                // Prunes a value when the groups still to fill could not absorb the remainder at
                // one to maximum each.
                if (remaining - k < groups - at - 1 || remaining - k > (groups - at - 1) * maximum) continue;
                current[at] = k;
                foreach (var item in Search(at + 1, remaining - k)) yield return item;
            }
        }
        return Search(0, total);
    }
    /// <summary>
    /// Walks from the peak in one direction while values stay above half the peak, then
    /// interpolates linearly to the half-height crossing. The flag tells whether the half level was
    /// actually reached; a peak at the array end facing outward returns its own x and false.
    /// </summary>
    private static (double, bool) Half(double[] x, double[] y, int peak, int direction)
    {
        double level = y[peak] / 2; int low = peak, high = peak + direction;
        if (high < 0 || high >= x.Length) return (x[peak], false);
        // The walk never steps past index 0 or the last index. Example: peak 1, next 0.7, then 0.3
        // gives the crossing midway between those two bins.
        while (high > 0 && high < x.Length - 1 && y[high] > level) { low = high; high += direction; }
        if (y[low] == y[high]) return (x[high], y[high] <= level);
        return (x[low] + Math.Clamp((level - y[low]) / (y[high] - y[low]), 0, 1) * (x[high] - x[low]), y[high] <= level);
    }
    /// <summary>
    /// Checks run in precedence order: no continuous signal, no lobes, residual or unresolved
    /// modes, morphology audit, then optimizer stationarity and completeness. Only a model passing
    /// all of them reports target_reached.
    /// </summary>
    internal static string Status(DosyProjectionModel model, DosyProjectionSource source)
    {
        if (source.Continuous.Max() <= 0) return source.Discrete.Any(v => v > 0) ? "discrete_only" : "no_signal_supported";
        if (model.ContinuousLobeCount == 0) return "unresolved_projection";
        if (model.RelativeError > model.Options.TargetError || model.UnresolvedModes > 0) return "review_residuals";
        if (model.SupportAudit?.RequiresReview == true) return "review_morphology";
        var optimizer = model.OptimizerAudit;
        return optimizer == null || !optimizer.Stationary || !optimizer.SelectionComplete
            ? "review_optimizer" : "target_reached";
    }

    /// <summary>
    /// Rebuilds from the source what Fit derived and throws InvalidDataException on any
    /// disagreement. It covers protocol, anchors, width limits, band geometry, censored edges,
    /// optimizer audit, allocation order, the selection rule, and the responsibility and area
    /// diagnostics.
    /// </summary>
    internal static void Validate(DosyProjectionModel model, DosyProjectionSource source)
    {
        if (model.Options.DecompositionProtocol !=
                (model.IsObservedSupport ? "gaussian-mixture-lobes-observed-support-v2" : "gaussian-mixture-lobes-v1") ||
            model.Options.MixtureOptions is not { } recipe || model.OptimizerAudit is not { } audit ||
            model.Bands.Any(b => b.Kind == "gaussian"))
            throw new InvalidDataException("Invalid explicit Gaussian-mixture lobe recipe.");
        var widths = DosyGaussianField.LogWidths(model.Axis);
        var f = Enumerable.Range(0, model.Axis.Length).Where(i =>
            widths[i] > 0 && model.Axis[i] > 0 && double.IsFinite(model.Axis[i])).OrderBy(i => model.Axis[i]).ToArray();
        var x = f.Select(i => Math.Log10(model.Axis[i])).ToArray(); double top = source.Continuous.Max();

        // Anchors are recomputed with the model's stored options. Fit's selection must reproduce
        // them exactly, since later comparisons use exact equality.
        var anchors = top > 0
            ? DosyProjectionSupport.Find(x, f.Select(i => source.Continuous[i] / top).ToArray(), model.Options, 1)
            : [];
        var expectedAnchors = anchors.Where(a => a.LeftClosed && a.RightClosed).OrderByDescending(a => a.Prominence)
            .Take(Math.Min(model.Options.MaximumComponents, (f.Length - 1) / 3)).OrderBy(a => a.Center).ToArray();
        var lobes = model.Bands.Where(b => b.IsMixture).ToArray();
        // Lobes must match the expected anchor centres one for one and in order; a missing shape
        // yields NaN, which never matches.
        if (!lobes.Select(b => b.MixtureShape?.AnchorLogCenter ?? double.NaN).SequenceEqual(expectedAnchors.Select(a => a.Center)))
            throw new InvalidDataException("Mixture groups require exact one-to-one correspondence and order with the selected closed anchors.");
        if (model.DetectedModes != anchors.Length || model.UnresolvedModes != Math.Max(0, anchors.Length - model.ContinuousLobeCount) ||
            model.ContinuousLobeCount > model.Options.MaximumComponents)
            throw new InvalidDataException("Mixture lobe count is not bound to unchanged morphology.");

        // Uses the same floor formula as Fit and compares it exactly, so the two derivations must
        // stay identical.
        double floor = Math.Max(1e-3, x.Zip(x.Skip(1), (a, b) => b - a).Order().ElementAt((x.Length - 1) / 2) * .75);
        double span = x[^1] - x[0];
        foreach (var band in model.Bands)
        {
            if (band.IsCensoredContinuous)
            {
                if (!model.IsObservedSupport || band.CensoredShape is not { } edge
                    || band.BasisComponents != null || band.MixtureShape != null || band.SigmaLog != 0
                    || band.LogCenter != edge.EndpointLog || band.Amplitude < 0 || !band.Boundary || band.Overlap)
                    throw new InvalidDataException(
                        "Censored continuous support is not a closed Gaussian lobe or discrete deposit.");
                // Each censored band must have one audited support on the same side, compared by
                // serialized JSON for full structural equality, and the id must match its side.
                var audited = model.SupportAudit?.CensoredSupports?.SingleOrDefault(e =>
                    e.Shape.Side == edge.Side);
                if (audited == null ||
                    JsonSerializer.Serialize(edge, JsonDefaults.Options) !=
                        JsonSerializer.Serialize(audited.Shape, JsonDefaults.Options) ||
                    band.Id != (edge.Side == "lower" ? "E-low" : "E-high"))
                    throw new InvalidDataException(
                        "Censored geometry is not its unchanged observed endpoint/half-height/valley.");
                // Its band profile lives wholly inside the observed interval (the shape clips at its valley).
                int m = Array.IndexOf(model.Bands, band);
                // Every stored edge profile value must match the band's evaluated shape to within
                // 1e-10 of its amplitude, with a tiny absolute floor.
                for (int i = 0; i < model.Axis.Length; i++)
                    if (Math.Abs(model.Profiles[m][i] - band.Value(Math.Log10(model.Axis[i]))) >
                        Math.Max(1e-280, band.Amplitude * 1e-10))
                        throw new InvalidDataException("Censored profile differs from its clipped observed-domain shape.");
                continue;
            }
            if (band.CensoredShape != null)
                throw new InvalidDataException("Only censored continuous support can have endpoint geometry.");
            if (band.Kind == "discrete")
            {
                if (band.BasisComponents != null || band.MixtureShape != null)
                    throw new InvalidDataException("Discrete deposits cannot acquire Gaussian bases.");
                continue;
            }
            // Only the closed mixture lobes are Gaussian-mixture bands; a censored endpoint is excluded.
            if (!band.IsMixture || band.SigmaLog != 0 || band.MixtureShape is not { } shape ||
                band.BasisComponents is not { Length: >0 } basis || basis.Length > recipe.MaximumBasisPerLobe)
                throw new InvalidDataException("A mixture lobe is not a pure Gaussian; its basis and shape are required.");
            // The shape must point at a recomputed, fully closed anchor with bit-identical centre
            // and half-height bounds.
            var anchor = anchors.SingleOrDefault(a => a.Center == shape.AnchorLogCenter && a.LeftHalf == shape.AnchorLeftHalfLog &&
                a.RightHalf == shape.AnchorRightHalfLog && a.LeftClosed && a.RightClosed);
            if (anchor == null || shape.MinimumSigmaLog != floor ||
                shape.MaximumSigmaLog != Math.Min(Math.Max(floor, span), anchor.MaximumSigma(floor)))
                throw new InvalidDataException("Mixture anchor or width limits changed.");
            // Basis bounds allow 1e-12 relative slack on sigma for rounding in the exp/log round
            // trip; centres must stay inside the anchor's half-height interval.
            if (basis.Any(b => !double.IsFinite(b.Amplitude + b.LogCenter + b.SigmaLog) || b.Amplitude <= 0 ||
                    b.LogCenter < shape.AnchorLeftHalfLog || b.LogCenter > shape.AnchorRightHalfLog ||
                    b.SigmaLog < floor * (1 - 1e-12) || b.SigmaLog > shape.MaximumSigmaLog * (1 + 1e-12)))
                throw new InvalidDataException("Gaussian basis escaped original local support or positivity.");
            int k = Array.IndexOf(model.Bands, band);
            // Peak and half-height values are recomputed from the band's evaluated curve on the
            // usable grid and must equal Fit's stored values exactly.
            var values = f.Select(i => band.Value(Math.Log10(model.Axis[i]))).ToArray();
            int peak = Enumerable.Range(0, values.Length).MaxBy(i => values[i]);
            var half = Half(x, values, peak, -1); var right = Half(x, values, peak, 1);
            if (band.LogCenter != x[peak] || band.Amplitude != values[peak] || shape.LeftHalfLog != half.Item1 ||
                shape.RightHalfLog != right.Item1 || shape.LeftHalfClosed != half.Item2 || shape.RightHalfClosed != right.Item2)
                throw new InvalidDataException("Mixture group shape differs from its summed Gaussian bases.");
            for (int i = 0; i < f.Length; i++)
                if (Math.Abs(values[i] - model.Profiles[k][f[i]]) >
                    Math.Max(1e-280, Math.Max(values[i], band.Amplitude) * 1e-10))
                    throw new InvalidDataException("Mixture profile is not its exact Gaussian-basis sum.");
        }
        if (model.IsObservedSupport)
        {
            var censored = model.SupportAudit?.CensoredSupports;
            if (censored == null || censored.Length > 2 || model.CensoredContinuousCount != censored.Length ||
                model.Bands.Where(b => b.IsCensoredContinuous).Select(b => b.CensoredShape.Side).Distinct().Count() !=
                    censored.Length)
                throw new InvalidDataException(
                    "Censored observed endpoints require exactly one separate basis per eligible endpoint, or " +
                    "zero when no endpoint qualifies.");
        }
        double continuousArea = f.Sum(i => source.Continuous[i] * source.Continuous[i] * widths[i]);
        double residualArea = f.Sum(i => model.Residual[i] * model.Residual[i] * widths[i]);
        double relative = continuousArea > 0 ? Math.Sqrt(residualArea / continuousArea) : 0;
        // The objective is the residual norm in normalized units, and signalArea matches Fit's
        // signal, so candidate errors can be checked as sqrt(objective / signalArea).
        double objective = top > 0 ? residualArea / (top * top) : 0;
        double signalArea = top > 0 ? continuousArea / (top * top) : 0;
        // The audit must agree with the recomputed residual. Its numbers must be finite and
        // non-negative, and stationarity must mean the projected gradient is within tolerance.
        if (Math.Abs(model.RelativeError - relative) > 1e-10 ||
            Math.Abs(audit.FinalObjective - objective) > 1e-10 * Math.Max(1, objective) ||
            !double.IsFinite(audit.InitialObjective + audit.FinalObjective + audit.ProjectedGradient) ||
            audit.InitialObjective < 0 || audit.FinalObjective < 0 || audit.ProjectedGradient < 0 ||
            audit.StationarityTolerance != recipe.GradientTolerance ||
            audit.Stationary != (audit.ProjectedGradient <= recipe.GradientTolerance) ||
            audit.Candidates.Length > recipe.MaximumCandidates ||
            audit.SelectedCandidate >= audit.Candidates.Length || audit.SelectedCandidate < -1)
            throw new InvalidDataException("Mixture residual or optimizer audit is inconsistent.");
        if (audit.SelectedCandidate >= 0)
        {
            var selected = audit.Candidates[audit.SelectedCandidate];
            // The selected record must match the retained lobes' basis counts and every copied
            // audit field, and its objective may not rise above its start.
            if (!selected.BasisPerLobe.SequenceEqual(lobes.Select(b => b.BasisComponents!.Length)) ||
                selected.FinalObjective != audit.FinalObjective || selected.InitialObjective != audit.InitialObjective ||
                selected.ProjectedGradient != audit.ProjectedGradient ||
                selected.Termination != audit.Termination || selected.Iterations != audit.Iterations ||
                selected.Evaluations != audit.Evaluations || selected.Stationary != audit.Stationary ||
                selected.FinalObjective > selected.InitialObjective + 1e-12 ||
                selected.Iterations > recipe.MaximumIterations)
                throw new InvalidDataException("Selected Gaussian-basis recipe differs from retained lobe data.");
        }
        // Completeness and budget exhaustion are exclusive, and an exhausted budget means exactly
        // MaximumCandidates records. Candidates exist exactly when lobes do.
        if (audit.Algorithm != "bounded-scaled-active-set-lm-v1" ||
            audit.SelectionComplete == audit.BudgetLimited ||
            (audit.BudgetLimited && audit.Candidates.Length != recipe.MaximumCandidates) ||
            (lobes.Length != 0 && (audit.SelectedCandidate < 0 || audit.Candidates.Length == 0)) ||
            (lobes.Length == 0 && (audit.SelectedCandidate != -1 || audit.Candidates.Length != 0)))
            throw new InvalidDataException("Optimizer selection index or completeness/budget metadata is inconsistent.");
        foreach (var candidate in audit.Candidates)
        {
            // Each candidate needs one count per expected anchor, and only the listed termination
            // codes are accepted. Stationarity must coincide with the projected_gradient
            // termination.
            if (candidate.BasisPerLobe.Length != expectedAnchors.Length ||
                candidate.BasisPerLobe.Any(c => c < 1 || c > recipe.MaximumBasisPerLobe) ||
                !double.IsFinite(candidate.InitialObjective + candidate.FinalObjective +
                    candidate.RelativeError + candidate.ProjectedGradient) ||
                candidate.InitialObjective < 0 || candidate.FinalObjective < 0 ||
                candidate.RelativeError < 0 || candidate.ProjectedGradient < 0 ||
                candidate.FinalObjective > candidate.InitialObjective + 1e-12 ||
                candidate.Iterations < 1 || candidate.Iterations > recipe.MaximumIterations ||
                candidate.Evaluations < 1 ||
                candidate.Termination is not
                    ("maximum_iterations" or "projected_gradient" or "small_feasible_step" or
                     "objective_stagnation" or "no_descent") ||
                candidate.Stationary != (candidate.ProjectedGradient <= recipe.GradientTolerance) ||
                (candidate.Termination == "projected_gradient") != candidate.Stationary ||
                !(signalArea > 0) || Math.Abs(candidate.RelativeError -
                    Math.Sqrt(candidate.FinalObjective / signalArea)) > 1e-10)
                throw new InvalidDataException(
                    "A Gaussian-basis candidate audit has invalid counts, finite objective, " +
                    "iterations, termination or stationarity.");
        }
        if (audit.Candidates.Length != 0)
        {
            // Rebuilds the allocation sequence over totals L to L·maximum and takes one extra
            // entry to tell whether untested allocations remain. L=2, maximum 2 gives [1,1],
            // [1,2], [2,1], [2,2].
            var expectedAllocations = Enumerable.Range(expectedAnchors.Length,
                    expectedAnchors.Length * (recipe.MaximumBasisPerLobe - 1) + 1)
                .SelectMany(total => Allocations(expectedAnchors.Length, total,
                    recipe.MaximumBasisPerLobe, CancellationToken.None))
                .Take(audit.Candidates.Length + 1).ToArray();
            for (int i = 0; i < audit.Candidates.Length; i++)
                if (!audit.Candidates[i].BasisPerLobe.AsSpan().SequenceEqual(expectedAllocations[i]))
                    throw new InvalidDataException(
                        "Basis selection skipped or reordered an earlier bounded allocation.");
            var targetCandidates = audit.Candidates.Where(c => c.RelativeError <= model.Options.TargetError)
                .ToArray();
            var selectedCandidate = audit.Candidates[audit.SelectedCandidate];
            if (targetCandidates.Length != 0)
            {
                int minimumAllocation = targetCandidates.Min(c => c.BasisPerLobe.Sum());
                double bestTarget = targetCandidates.Where(c => c.BasisPerLobe.Sum() == minimumAllocation)
                    .Min(c => c.FinalObjective);
                // Fit finishes a whole total before stopping. So a complete search whose next
                // untested allocation still has the winning total means that total was not fully
                // tested.
                if (selectedCandidate.BasisPerLobe.Sum() != minimumAllocation ||
                    selectedCandidate.FinalObjective != bestTarget ||
                    (audit.SelectionComplete && expectedAllocations.Length > audit.Candidates.Length &&
                     expectedAllocations[^1].Sum() == minimumAllocation))
                    throw new InvalidDataException(
                        "Selected mixture is not the lowest-objective target at the first completely tested " +
                        "basis count.");
            }
            else if (selectedCandidate.FinalObjective !=
                    audit.Candidates.Min(c => c.FinalObjective) ||
                audit.SelectionComplete && expectedAllocations.Length > audit.Candidates.Length)
                throw new InvalidDataException(
                    "An unfinished or inferior no-target search cannot claim complete best-tested selection.");
        }
        double signal = f.Sum(i => model.Observed[i] * widths[i]);
        double unassigned = f.Sum(i => model.Unassigned[i] * widths[i]);
        // Per-bin checks use an absolute slack of 1e-9 times the largest observed value.
        double absoluteSlack = Math.Max(
            1e-280, model.Observed.Max() * 1e-9);
        for (int i = 0; i < model.Axis.Length; i++)
        {
            // Repeats Fit's responsibility rule bin by bin, so unassigned and assigned profiles
            // must follow the same capped scaling.
            double assigned = model.Profiles.Where((_, k) => model.Bands[k].IsContinuous).Sum(p => p[i]);
            double responsibility = assigned > 0 ? Math.Min(1, source.Continuous[i] / assigned) : 0;
            if (Math.Abs(model.Unassigned[i] - Math.Max(0, source.Continuous[i] - assigned)) > absoluteSlack)
                throw new InvalidDataException("Mixture unassigned residual differs from the observed continuous support.");
            for (int k = 0; k < model.Bands.Length; k++)
                if (Math.Abs(model.AssignedProfiles[k][i] -
                        model.Profiles[k][i] * (model.Bands[k].IsContinuous ? responsibility : 1)) > absoluteSlack)
                    throw new InvalidDataException("Mixture assigned profile differs from signal-conserving grouped responsibility.");
        }
        if (signal > 0)
        {
            if (Math.Abs(model.UnassignedAreaFraction - unassigned / signal) > 1e-10 ||
                Math.Abs(model.RelativeAreaError - (f.Sum(i => model.Fitted[i] * widths[i]) / signal - 1)) > 1e-10)
                throw new InvalidDataException("Mixture integrated residual/area diagnostics are inconsistent.");
        }
        // Band area fractions must equal their responsibility-scaled area over the same signal
        // area that Fit used.
        if (signal > 0)
        {
            for (int k = 0; k < model.Bands.Length; k++)
                if (Math.Abs(model.Bands[k].AreaFraction -
                        f.Sum(i => model.AssignedProfiles[k][i] * widths[i]) / signal) > 1e-10)
                    throw new InvalidDataException("Mixture band area differs from its assigned observed signal.");
        }
    }
    /// <summary>
    /// Pairs a per-lobe basis allocation with its best optimizer result and the relative error
    /// derived from that result's objective.
    /// </summary>
    private sealed record Candidate(int[] Counts, DosyProjectionMixtureOptimizer.Result Fit, double Error);
}
