/*
 * Finds ppm cells that a retained parent field leaves uncovered, gives each a measured Gaussian
 * support on the diffusion axis, refits all amplitudes with a cutting-plane quadratic program, and
 * can later check a saved result against a fresh recomputation. ProposeObservedSupport reads each
 * ppm row as a density profile (bin weight divided by its LogWidths width). It finds the peak, the
 * nearest qualifying valley on each side and the half-prominence crossings, and turns a passing
 * row into a zero-amplitude atom. ContinueObservedSupport appends those atoms to a clone of the
 * parent and solves the QP through FitObservedSupportQp. It keeps the new amplitudes only when the
 * fit is certified and beats the parent. ObservedSupportMatches rebuilds the rows, problem, cuts
 * and metrics from the stored audit and compares each with the saved values.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.Json;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Adds a row for each ppm cell that passes SkipFit and has no parent component within three
    /// quarters of its ppm width, taking cells in order of descending ppm width. Rows below the
    /// minimum peak fraction get -1 axis indices and no shape. Throws when the axis and map lengths
    /// differ, the parent has no components, or fewer than three bins have positive width. Returns
    /// empty when no density is positive.
    /// </summary>
    public static DosyFieldObservedRow[] ProposeObservedSupport(
        DosyMapResult map, double[] axis, DosyGaussianField parent,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        DosyGaussianField.ValidateFitGrid(map);
        if (axis.Length != map.MeasuredD.Length || parent.Components.Length == 0)
            throw new InvalidDataException(
                "Observed support requires an existing field on the saved grid.");
        double[] widths = DosyGaussianField.LogWidths(axis);
        // Only bins with positive log width are used, sorted by axis value, so y below is indexed
        // by position in order and order[i] maps back to the raw axis index.
        int[] order = Enumerable.Range(0, axis.Length)
            .Where(i => widths[i] > 0).OrderBy(i => axis[i]).ToArray();
        if (order.Length < 3)
            throw new InvalidDataException("Three observed mapped bins are required.");
        // global is the largest density over every fitted row and usable bin, and every fraction
        // below is measured against it; e.g. a row peaking at 3 against a global of 12 has
        // fraction 0.25.
        double global = 0;
        for (int p = 0; p < map.Ppm.Length; p++)
        {
            if (DosyGaussianField.SkipFit(map, p)) continue;
            foreach (int j in order)
                global = Math.Max(global,
                    map.Weights[p * axis.Length + j] / widths[j]);
        }
        // The negated comparison also returns empty when global is NaN.
        if (!(global > 0)) return [];
        var rows = new List<DosyFieldObservedRow>();
        foreach (int p in Enumerable.Range(0, map.Ppm.Length)
            .OrderByDescending(j => map.WidthPpm[j]))
        {
            ct.ThrowIfCancellationRequested();
            // A parent component counts as covering the row within max(1e-12, 0.75 × ppm width);
            // e.g. a width of 0.02 ppm gives a 0.015 ppm window.
            if (DosyGaussianField.SkipFit(map, p) || parent.Components.Any(
                    c => Math.Abs(c.Ppm - map.Ppm[p])
                         <= Math.Max(1e-12, .75 * map.WidthPpm[p]))) continue;
            double[] y = order.Select(i =>
                map.Weights[p * axis.Length + i] / widths[i]).ToArray();
            double peak = y.Max();
            // Ties for the maximum prefer the first bin, then the last, so a flat top that touches
            // an edge is handled as a boundary peak; otherwise the first interior maximum is used.
            int end = y[0] == peak ? 0
                : y[^1] == peak ? y.Length - 1
                    : Array.IndexOf(y, peak);
            bool boundary = end == 0 || end == y.Length - 1;
            string reason = peak / global < parent.Options.MinimumPeakFraction
                ? "below_original_minimum_peak_fraction" : "";
            if (reason.Length > 0)
            {
                rows.Add(new(p, map.Ppm[p], -1, -1, "", peak, peak / global,
                    null, null, false, reason, null));
                continue;
            }
            // For a boundary peak the inner valley is searched toward the interior; for an
            // interior peak inner is the lower-side search (step -1) and other the upper-side one.
            int inner = ValleyBeyond(end, end == 0 ? 1 : -1, ref y);
            int other = boundary ? -1 : ValleyBeyond(end, 1, ref y);
            // A missing valley makes floor equal the peak, so prominence becomes zero. An interior
            // peak uses the higher of its two valleys, so the half level must be crossed on both
            // sides.
            double floor = inner < 0 ? peak : boundary ? y[inner]
                : other < 0 ? peak : Math.Max(y[inner], y[other]);
            // Example: peak 10 and floor 2 give a half level of 6.
            double half = (peak + floor) / 2;
            var innerHalf = HorizontalCrossing(end, inner, half,
                end == 0 ? 1 : -1, ref y);
            double? otherHalf = boundary ? null : HorizontalCrossing(end, other,
                half, 1, ref y);
            int a = order[end];
            double center = Math.Log10(axis[a]);
            // Turns the measured half decline into a log10 sigma. A boundary half width is divided
            // by sqrt(2 ln 2) ≈ 1.1774, so 0.1 gives about 0.0849. An interior full width is
            // divided by twice that, so 0.2 also gives about 0.0849. A missing crossing leaves
            // scale null.
            double? scale = innerHalf is not null
                ? (boundary ? Math.Abs(innerHalf.Value - center)
                    / Math.Sqrt(2 * Math.Log(2))
                    : otherHalf is null ? (double?)null
                    : Math.Abs(otherHalf.Value - innerHalf.Value)
                      / (2 * Math.Sqrt(2 * Math.Log(2))))
                : null;
            string boundaryReason = innerHalf is null || !(boundary || otherHalf is not null)
                ? "no_measured_half_prominence_closure_before_first_valley"
                : (inner >= 0 && (boundary || other >= 0)
                    ? "measured_boundary_or_closed_interior_support" : "no_measured_closing_valley");
            // reason is overwritten step by step, so the last failing check wins: a missing
            // closing valley outranks an oversized scale, and an oversized scale outranks low
            // prominence.
            reason = boundaryReason;
            // Example: peak 10, global 40 and minimum fraction 0.05 need a peak-minus-floor drop
            // of max(1, 2) = 2.
            double prominenceThreshold = Math.Max(
                peak * .1, parent.Options.MinimumPeakFraction * global);
            bool prominent = peak - floor >= prominenceThreshold;
            if (!prominent) reason = "prominence_below_existing_original_thresholds";
            // A null scale compares false here and leaves the reason unchanged.
            if (scale > parent.Options.MaximumSigmaLog10) reason =
                "measured_scale_exceeds_original_global_sigma_bound";
            if (inner < 0 || (!boundary && other < 0)) reason = "no_measured_closing_valley";
            DosyFieldComponent? shape = null;
            // A shape is built only when the crossings and valleys needed for this peak position
            // exist, the scale is positive and within the parent's sigma bound, and the row is
            // prominent.
            if (innerHalf is not null && inner >= 0 && scale is > 0 and var zz2
                && zz2 <= parent.Options.MaximumSigmaLog10 && prominent
                && (boundary || otherHalf is not null && other >= 0))
            {
                // Sigma never falls below 0.55 of the peak bin's log width; e.g. a bin width of
                // 0.2 gives a floor of 0.11, so a measured 0.08 is raised to it and
                // ResolutionFloorApplied is set.
                double resolutionFloor = widths[a] * .55;
                double support = Math.Max(scale.Value, resolutionFloor);
                // A boundary support spans from the edge bin's log10 position to the inner valley
                // in whichever direction it lies. An interior support spans from the lower valley
                // to the upper valley.
                var audit = new DosyFieldObservedBoundarySupport {
                    PpmIndex = p, BoundaryAxisIndex = a,
                    ValleyAxisIndex = order[inner], OtherValleyAxisIndex = boundary ? null : order[other],
                    Boundary = boundary ? (end == 0 ? "lower" : "upper") : "interior",
                    Kind = boundary ? "censored-boundary" : "closed-observed-support",
                    MinimumLog10Q = boundary ? Math.Min(center, Math.Log10(axis[order[inner]]))
                        : Math.Log10(axis[order[inner]]),
                    MaximumLog10Q = boundary ? Math.Max(center, Math.Log10(axis[order[inner]]))
                        : Math.Log10(axis[order[other]]),
                    ObservedHalfDeclineLog10 = innerHalf.Value,
                    ObservedHalfDeclineSigmaLog10 = scale.Value,
                    ValleyDensity = y[inner], OtherValleyDensity = boundary ? null : y[other],
                    HalfProminenceDensity = half,
                    OtherHalfDeclineLog10 = boundary ? null : otherHalf,
                    ResolutionFloorApplied = scale.Value < support };
                // The atom starts at zero amplitude, centred on the row's ppm and the peak bin's
                // log10 axis value, with a ppm width of 0.55 of the cell width and ppm limits half
                // a cell width either side.
                shape = new(0, map.Ppm[p], center, map.WidthPpm[p] * .55, support,
                    map.Ppm[p] - map.WidthPpm[p] / 2, map.Ppm[p] + map.WidthPpm[p] / 2, true) {
                    ObservedBoundarySupport = audit };
            }
            // Rejected rows are kept too, so each skipped cell carries its reason. Eligibility is
            // simply whether a shape was built.
            rows.Add(new(p, map.Ppm[p], a, inner < 0 ? -1 : order[inner],
                boundary ? (end == 0 ? "lower" : "upper") : "interior", peak, peak / global,
                innerHalf, scale, shape is not null, reason, shape) {
                OtherValleyAxisIndex = boundary || other < 0 ? null : order[other] });
        }
        return [.. rows];
        // Returns the index of the first qualifying valley found stepping from start, or -1 when
        // none appears within ValleyLookaheadBins steps or before the profile edge.
        int ValleyBeyond(int start, int step, ref double[] yy)
        {
            for (int k = start + step, n = 0; k >= 0 && k < yy.Length; k += step, n++)
            {
                if (n >= parent.Options.Fit.Peak.ValleyLookaheadBins) break;
                // A candidate needs a falling step into a value at or below
                // MinimumLocalMinimumRelative of the row maximum.
                if (yy[k] < yy[k - step]
                    && yy[k] <= parent.Options.Fit.Peak.MinimumLocalMinimumRelative * yy.Max())
                {
                    // From the candidate, a flat or falling next step hands control back to the
                    // outer scan. A rise returns q once the next value is still at or below
                    // MinimumPeakRelative of the maximum, or jumps by more than 15% of it; a
                    // gentler rise keeps walking up.
                    for (int q = k; q + step >= 0 && q + step < yy.Length; q += step)
                    {
                        if (yy[q + step] <= yy[q]) break;
                        if (yy[q + step] <= parent.Options.Fit.Peak.MinimumPeakRelative
                            * yy.Max()
                            || yy[q + step] - yy[q] > .15 * yy.Max()) return q;
                    }
                }
            }
            return -1;
        }

        // Returns the log10 axis position where the profile first drops from above level to at or
        // below it while walking from start toward valley, or null if it never does.
        double? HorizontalCrossing(int start, int valley, double level,
            int step, ref double[] yy)
        {
            // The walk stops before the valley index, so the crossing must lie between peak and
            // valley; a valley of -1 lets it run to the profile edge.
            for (int k = start; k != valley && k + step >= 0 && k + step < yy.Length; k += step)
            {
                if (yy[k + step] > level || yy[k] <= level) continue;
                int left = Math.Min(k + step, k), right = Math.Max(k + step, k);
                // The two values straddle the level, so the denominator is nonzero. Example: left
                // 0.2, right 0.6 and level 0.5 give t = 0.75, three quarters of the way from the
                // left bin's log10 position.
                double t = (level - yy[left]) / (yy[right] - yy[left]);
                return Math.Log10(axis[order[left]]) + t
                    * (Math.Log10(axis[order[right]]) - Math.Log10(axis[order[left]]));
            }
            return null;
        }
    }

    /// <summary>
    /// Needs a retained field from one of three earlier algorithms on exactly this map and axis.
    /// Appends every eligible proposed atom, refits amplitudes, and returns a new revision that
    /// holds either the candidate amplitudes or the parent's components, with a full audit either
    /// way.
    /// </summary>
    public static DosyGaussianField ContinueObservedSupport(DosyMapResult map,
        double[] axis, string mode, DosyGaussianField parent, DosyFieldOptions options,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        options.Validate();
        parent.Validate();
        if (options.Protocol != ObservedSupportProtocol
            || !parent.Matches(map, axis, mode)
            || parent.Algorithm is not (RefinedAlgorithm or PeakConstrainedAlgorithm
                or ResidualRecycledAlgorithm))
            throw new InvalidDataException(
                "V7 requires an explicit retained V4/V5/V6 field on these exact original cells.");
        DosyFieldObservedRow[] rows = ProposeObservedSupport(map, axis, parent, ct);
        DosyFieldComponent[] added = rows.Where(r => r.Eligible)
            .Select(r => r.Shape!).ToArray();
        // Capacity must equal parent components plus eligible rows exactly and be at most 256. All
        // other options must match the parent's, apart from the fields ObservedOptionsMatch
        // exempts.
        if (added.Length == 0 || parent.Components.Length + added.Length
            != options.MaximumComponents || options.MaximumComponents > 256
            || !ObservedOptionsMatch(parent.Options, options))
            throw new InvalidDataException(
                "V7 capacity must equal retained parent slots plus measured eligible rows, at most256; no arbitrary capacity/criterion change.");

        var timer = Stopwatch.StartNew();
        // Parent atoms come first and added atoms after, and the QP coefficients and amplitude
        // scales are indexed in this order.
        var geometry = AnalysisRunner.Clone(parent);
        geometry.Components = [.. parent.Components, .. added];
        var problem = new ObservedSupportProblem(map, axis, geometry,
            options, ct);
        // The baseline is the parent field measured with the problem's initial coefficients, so it
        // is scored the same way as the candidate.
        var before = MeasurePeakField(parent, map, axis, problem.Initial,
            options.RegularizationRelative, ct);
        DosyFieldResidualQpAudit candidate = FitObservedSupportQp(problem,
            geometry, map, axis, options, progress, ct);
        // Adoption needs a certified QP that passes the global criterion, plus either a lower
        // positive peak residual or a passed peak criterion with lower relative error.
        bool adopt = candidate.QpConverged && candidate.GlobalCriterionPassed
            && (candidate.Metrics.PositivePeakResidual < before.PositivePeakResidual
                || candidate.PeakCriterionPassed
                    && candidate.Metrics.RelativeError < before.RelativeError);
        var audit = new GaussianFieldObservedSupportAudit {
            InputSha256 = parent.InputSha256,
            RecipeSha256 = JsonHash(options), ParentFieldSha256 = JsonHash(parent),
            ParentField = AnalysisRunner.Clone(parent),
            OriginalPpm = [.. map.Ppm], InitialCoefficientsUnitL2 = [.. problem.Initial],
            RetainedParentSlots = parent.Components.Length, AddedSlots = added.Length,
            OriginalMaximumContinuousDensity = problem.MaximumDensity,
            GeneratedRows = rows, CurrentQp = candidate,
            Before = before, Candidate = candidate.Metrics,
            Final = adopt ? candidate.Metrics : before,
            CandidateAdopted = adopt, StoppingReason = candidate.StoppingReason,
            Decision = adopt ? (candidate.PeakCriterionPassed
                    ? "certified_strict_targets_with_improvement"
                    : "certified_partial_peak_improvement_requires_review")
                : "parent_retained_no_certified_global_peak_improvement",
        };
        // The result starts as a parent clone, and the earlier refinement audits are cleared so
        // that only the observed-support audit describes it.
        var result = AnalysisRunner.Clone(parent);
        result.Algorithm = ObservedSupportAlgorithm;
        result.ProtocolVersion = options.Protocol;
        result.Options = AnalysisRunner.Clone(options);
        result.RefinementAudit = null;
        result.PeakRefinementAudit = null; result.ResidualRefinementAudit = null;
        result.ObservedSupportAudit = audit;
        // Without adoption the result keeps the parent's components.
        result.Components = adopt ? [.. candidate.Components] : [.. parent.Components];
        result.RevisionId = Guid.NewGuid().ToString("N");
        result.CreatedUtc = DateTimeOffset.UtcNow;
        result.ActiveAtoms = result.Components.Count(c => c.Amplitude > 0);
        result.SolverIterations = candidate.QpIterations;
        result.DictionaryAtoms = parent.DictionaryAtoms + added.Length;
        result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
        RecomputeRefinedMetrics(result, map, axis, ct);
        result.DictionaryAudit.Execution = null;
        // target_reached requires both adoption and a passed peak criterion; an adopted partial
        // improvement still needs review.
        result.Status = adopt && candidate.PeakCriterionPassed
            ? "target_reached" : "observed_support_requires_review";
        result.CoefficientConvention =
            "Observed-cell unit-L2 atoms; preserved parent geometry plus one measured censored base per eligible unsupported original ppm cell. Nonnegative coefficients0..1; certified original-cell peak QP. Current QP is separate from retained historical optimizers.";
        result.Notice = audit.Notice;
        result.Validate();
        return result;
    }

    /// <summary>
    /// Copies the protocol, capacity and three refinement sections from the previous options onto a
    /// clone of next, and drops ObservedSupport. Any other difference then changes the JSON hash
    /// and fails the match.
    /// </summary>
    static bool ObservedOptionsMatch(DosyFieldOptions previous, DosyFieldOptions next)
    {
        var n = AnalysisRunner.Clone(next);
        n.Protocol = previous.Protocol;
        n.MaximumComponents = previous.MaximumComponents;
        n.ObservedSupport = null;
        n.Refinement = AnalysisRunner.Clone(previous.Refinement);
        n.PeakRefinement = AnalysisRunner.Clone(previous.PeakRefinement);
        n.ResidualRefinement = AnalysisRunner.Clone(previous.ResidualRefinement);
        return JsonHash(n) == JsonHash(previous);
    }

    /// <summary>
    /// Cutting-plane loop. Each round solves the QP with the current cut cells, measures the field
    /// and, if the peak target is missed, adds the worst cell as a new cut. Unless the strict
    /// targets are met, it falls back to the first-round solution, which has no cuts.
    /// </summary>
    static DosyFieldResidualQpAudit FitObservedSupportQp(
        ObservedSupportProblem problem, DosyGaussianField geometry, DosyMapResult map,
        double[] axis, DosyFieldOptions options, IProgress<string>? progress,
        CancellationToken ct)
    {
        var o = options.ObservedSupport.CoefficientQp;
        var cuts = new List<int>(); var progressList = new List<DosyFieldPeakStep>();
        // If no round runs, u stays at the initial coefficients and a certificate is computed for
        // them after the loop.
        var u = problem.Initial.ToArray();
        QpCertificate? certificate = null; QpSolution? immediate = null;
        string stopping = "peak_constraint_round_limit"; int iterations = 0;
        for (int round = 0; round < o.MaximumConstraintRounds; round++)
        {
            ct.ThrowIfCancellationRequested();
            var cut = problem.Constraints(cuts, 7.105427357601002e-15);
            var q = SolvePeakQp(problem.Hessian, problem.Correlation,
                options.RegularizationRelative, cut.Rows, cut.Bounds, problem.N,
                o.MaximumQpIterations, o.OptimalityTolerance, ct);
            iterations += q.Iterations; u = q.Coefficients; certificate = q.Certificate;
            var m = MeasurePeakField(Field(), map, axis, u, options.RegularizationRelative, ct);
            progressList.Add(new(round + 1, cuts.Count, q.Iterations,
                m.RelativeError, m.PositivePeakResidual, certificate.Kkt));
            progress?.Report($"V7 original-cell QP round{round + 1}: global{m.RelativeError:P3}, peak{m.PositivePeakResidual:P3}, KKT{certificate.Kkt:G4}");
            if (!q.Converged) { stopping = "qp_uncertified_requires_review"; break; }
            // Round 0 has no cuts, so immediate holds the solution without cut constraints, used
            // as the certified fallback.
            if (round == 0) immediate = q;
            // Reaching the peak target ends the loop either way; failing the global target is
            // recorded as a guard rejection.
            if (m.PositivePeakResidual <= problem.PeakTarget)
            {
                stopping = m.RelativeError <= options.TargetRelativeError
                    ? "strict_global_and_peak_targets_reached" : "global_guard_rejects_candidate";
                break;
            }
            // Stops when no worst cell is returned or the same cell would be cut twice.
            var (worst, _) = problem.Worst(u);
            if (worst < 0 || cuts.Contains(worst)) { stopping = "original_cell_roundoff_requires_review"; break; }
            // Tries the extended cut set first, so a cell whose constraint cannot be built ends
            // the loop instead of entering cuts.
            try { var _t = new List<int>(cuts) { worst }; problem.Constraints(_t, 7.105427357601002e-15); }
            catch (InvalidDataException) { stopping = "remaining_original_cell_without_shape_support"; break; }
            cuts.Add(worst);
        }
        // The last solved round used progressList[^1].Constraints cuts. Any cut added after that
        // solve is removed so cuts match u.
        var rollbackRound = progressList.Count == 0 ? 0 : progressList[^1].Constraints;
        if (cuts.Count > rollbackRound) cuts.RemoveRange(rollbackRound, cuts.Count - rollbackRound);
        var field = Field();
        var metrics = MeasurePeakField(field, map, axis, u, options.RegularizationRelative, ct);
        // Every stop other than strict success, including the global guard, falls back to the
        // round-1 solution once one exists.
        bool certifiedFallback = stopping != "strict_global_and_peak_targets_reached" && immediate is not null;
        int certificateRound = progressList.Count;
        if (certifiedFallback)
        {
            u = immediate!.Coefficients.ToArray(); certificate = immediate.Certificate; cuts.Clear(); certificateRound = 1;
            field = Field();
            metrics = MeasurePeakField(field, map, axis, u, options.RegularizationRelative, ct);
            stopping = "certified_box_fallback_after_" + stopping;
        }
        var finalCut = problem.Constraints(cuts, 7.105427357601002e-15);
        certificate ??= Certificate(problem.Hessian, problem.Correlation, options.RegularizationRelative,
            u, finalCut.Rows, finalCut.Bounds, new double[finalCut.Bounds.Length]);
        bool spd = PositiveDefiniteGram(problem.Hessian, problem.N);
        // QpConverged reports this check (positive-definite Hessian and KKT residual within
        // tolerance), not the solver's own flag.
        bool certified = spd && certificate.Kkt <= o.OptimalityTolerance;
        return new() {
            Schema = "pelbetor.observed-support-qp.v1", StoppingReason = stopping,
            QpConverged = certified, HessianPositiveDefinite = spd,
            FullCellPeakFeasible = metrics.PositivePeakResidual <= problem.PeakTarget,
            GlobalCriterionPassed = metrics.RelativeError <= options.TargetRelativeError,
            PeakCriterionPassed = metrics.PositivePeakResidual <= problem.PeakTarget,
            OriginalPpmCells = map.Ppm.Length, OriginalAxisCells = axis.Length,
            CertificateRound = certificateRound, CertifiedBoxFallback = certifiedFallback,
            QpIterations = iterations, PrimalViolation = certificate.Primal,
            DualViolation = certificate.Dual, StationarityInfinityNorm = certificate.Stationarity,
            ComplementarityInfinityNorm = certificate.Complementarity, KktResidual = certificate.Kkt,
            FullCellPeakViolation = Math.Max(0, metrics.PositivePeakResidual - problem.PeakTarget),
            Metrics = metrics, Components = field.Components, CoefficientsUnitL2 = u,
            AmplitudePerUnitCoefficient = problem.AmplitudeScale,
            Hessian = problem.Hessian, Correlation = problem.Correlation,
            CutCellIndices = cuts.ToArray(), CutRows = finalCut.Rows,
            CutBounds = finalCut.Bounds, DualMultipliers = certificate.Multipliers,
            Progress = progressList.ToArray(),
        };

        // Reads u when called, not when defined, so it must be called after u is set for the
        // result it should describe.
        DosyGaussianField Field()
        {
            // The geometry of each atom (and its boundary-support audit) is kept and only the
            // amplitude changes.
            var f = AnalysisRunner.Clone(geometry);
            f.Components = geometry.Components.Select((c, i) => c with { Amplitude = u[i] * problem.AmplitudeScale[i] }).ToArray();
            return f;
        }
    }

    /// <summary>
    /// Rebuilds the proposal, problem, cuts and both metric sets from the saved audit and returns
    /// false at the first mismatch. Adoption and status are then recomputed and must agree with the
    /// stored flags.
    /// </summary>
    internal static bool ObservedSupportMatches(DosyGaussianField field,
        DosyMapResult map, double[] axis, string mode)
    {
        var a = field.ObservedSupportAudit;
        if (a is null || !a.OriginalPpm.SequenceEqual(map.Ppm)
            || a.CurrentQp.OriginalAxisCells != axis.Length) return false;
        // Regenerated rows must hash identically to the saved rows, so any change to the map or to
        // the parent options used in the proposal breaks the match.
        var generated = ProposeObservedSupport(map, axis, a.ParentField);
        if (JsonHash(generated) != JsonHash(a.GeneratedRows)) return false;
        var parentGeometry = AnalysisRunner.Clone(a.ParentField);
        parentGeometry.Components = [.. a.ParentField.Components,
            .. a.GeneratedRows.Where(r => r.Eligible).Select(r => r.Shape!)];
        var problem = new ObservedSupportProblem(map, axis, parentGeometry, field.Options, CancellationToken.None);
        var q = a.CurrentQp;
        if (!problem.Hessian.SequenceEqual(q.Hessian)
            || !problem.Correlation.SequenceEqual(q.Correlation)
            || !problem.AmplitudeScale.SequenceEqual(q.AmplitudePerUnitCoefficient)
            || !problem.Initial.SequenceEqual(a.InitialCoefficientsUnitL2)
            || problem.MaximumDensity != a.OriginalMaximumContinuousDensity) return false;
        // Uses the inward margin stored in the audit, so the rebuilt cut rows and bounds match
        // those saved.
        var cut = problem.Constraints(q.CutCellIndices.ToList(), q.ConstraintInwardMargin);
        if (!cut.Rows.SequenceEqual(q.CutRows) || !cut.Bounds.SequenceEqual(q.CutBounds))
            return false;
        // Metrics are remeasured with the stored QP components and coefficients, not the field's
        // current components.
        var captured = AnalysisRunner.Clone(field); captured.Components = [.. q.Components];
        var metrics = MeasurePeakField(captured, map, axis, q.CoefficientsUnitL2,
            field.Options.RegularizationRelative, CancellationToken.None);
        var before = MeasurePeakField(a.ParentField, map, axis, a.InitialCoefficientsUnitL2,
            field.Options.RegularizationRelative, CancellationToken.None);
        if (!PeakMetricsNear(metrics, a.Candidate) || !PeakMetricsNear(before, a.Before)) return false;
        // Example: MinimumPeakFraction 0.01 and TargetRelativeError 0.05 give a peak target of
        // max(0.02, 0.01) = 0.02.
        var target = Math.Max(2 * field.Options.MinimumPeakFraction,
            .2 * field.Options.TargetRelativeError);
        bool global = metrics.RelativeError <= field.Options.TargetRelativeError;
        bool peak = metrics.PositivePeakResidual <= target;
        // The same adoption rule as ContinueObservedSupport, applied to the recomputed metrics.
        bool adopted = q.QpConverged && global && (metrics.PositivePeakResidual
            < before.PositivePeakResidual || peak && metrics.RelativeError
            < before.RelativeError);
        if (q.GlobalCriterionPassed != global || q.PeakCriterionPassed != peak
            || q.FullCellPeakFeasible != peak || a.CandidateAdopted != adopted
            || field.Status != (adopted && peak ? "target_reached" : "observed_support_requires_review"))
            return false;
        // Validation of the parent projection runs last, only after every other check has passed.
        a.ParentProjection?.Validate(map, axis, mode, a.ParentField);
        return true;
    }

    // Column is declared once, in GaussianFieldDictionary.Records.cs.
}
