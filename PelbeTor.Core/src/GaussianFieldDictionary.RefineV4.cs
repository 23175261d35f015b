/*
 * Fits a refined Gaussian field by taking a separable V3 seed and continuously adjusting every
 * slot's coefficient, mean and width under box bounds. RefineExisting checks that the seed is
 * bound to the same map, axis, mode and recipe. It then runs a projected, diagonally
 * preconditioned L-BFGS loop over a RefinementProblem, recomputes metrics on the full-resolution
 * cells and records an audit. ValidateRefined and ValidateRefinedExecution re-derive every audit
 * claim from the stored field and throw on any mismatch. JsonHash ties the recipe and the seed to
 * the result. The separable helpers work on a flat residual indexed column * ny + bin.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Weighted inner product of the residual with a separable atom, divided by the atom's norm.
    /// For each row the Y profile is summed against the residual across the atom's bins, weighted
    /// by bin width. That partial sum is then scaled by the row's X value and column width. Cells
    /// outside the atom's Rows × Bins support contribute nothing.
    /// </summary>
    private static double SeparableCorrelation(SeparableAtom atom, double[] residual, Column[] columns, AxisBin[] bins, int ny)
    {
        double numerator = 0;
        for (int row = 0; row < atom.Rows.Length; row++)
        {
            int column = atom.Rows[row]; double axisSum = 0;
            for (int a = 0; a < atom.Bins.Length; a++)
            {
                int bin = atom.Bins[a];
                // The residual is row-major with ny bins per column, so cell (column, bin) sits at
                // column * ny + bin.
                axisSum += atom.Y[a] * residual[column * ny + bin] * bins[bin].Width;
            }
            numerator += atom.X[row] * columns[column].Width * axisSum;
        }
        return numerator / atom.Norm;
    }
    /// <summary>
    /// Normalized inner product of two separable atoms, computed as the product of their X overlap
    /// and their Y overlap. Each overlap is a merge-join over index lists, so Rows and Bins must be
    /// ascending for matching indices to be found. Disjoint supports give 0.
    /// </summary>
    private static double SeparableInner(SeparableAtom a, SeparableAtom b, Column[] columns, AxisBin[] bins)
    {
        double x = 0, y = 0; int i = 0, j = 0;
        while (i < a.Rows.Length && j < b.Rows.Length)
        {
            int an = a.Rows[i], bn = b.Rows[j];
            if (an < bn) i++; else if (an > bn) j++; else x += columns[an].Width * a.X[i++] * b.X[j++];
        }
        i = j = 0;
        while (i < a.Bins.Length && j < b.Bins.Length)
        {
            int an = a.Bins[i], bn = b.Bins[j];
            if (an < bn) i++; else if (an > bn) j++; else y += bins[an].Width * a.Y[i++] * b.Y[j++];
        }
        // Dividing by both norms means an atom paired with itself gives 1 when Norm equals the
        // weighted product of its X and Y L2 norms.
        return x * y / (a.Norm * b.Norm);
    }
    /// <summary>
    /// Removes coefficient times the unit-normalized atom from the residual in place, touching only
    /// the Rows × Bins support cells.
    /// </summary>
    private static void SeparableSubtract(SeparableAtom atom, double coefficient, double[] residual, int ny)
    {
        double scale = coefficient / atom.Norm;
        for (int r = 0; r < atom.Rows.Length; r++)
        {
            for (int b = 0; b < atom.Bins.Length; b++)
                residual[atom.Rows[r] * ny + atom.Bins[b]] -= scale * atom.X[r] * atom.Y[b];
        }
    }
    /// <summary>
    /// SHA-256 of the JSON serialization under the shared options, as uppercase hex. Two values
    /// hash equal only if they serialize to identical bytes, so any field change breaks the binding
    /// checks.
    /// </summary>
    private static string JsonHash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options)));
    /// <summary>
    /// Rebuilds the V3 recipe implied by V4 options: a clone with the V3 protocol name and no
    /// refinement settings. The seed's stored options must hash equal to this, so every
    /// non-refinement option must be unchanged.
    /// </summary>
    private static DosyFieldOptions SeedOptions(DosyFieldOptions options) { var seed = AnalysisRunner.Clone(options); seed.Protocol = "dictionary-v3-separable"; seed.Refinement = null; return seed; }
    /// <summary>
    /// Runs a fresh V3 fit under the derived seed options and then refines it. Options are
    /// validated first so a bad V4 recipe fails before the costly seed fit.
    /// </summary>
    private static DosyGaussianField FitV4(DosyMapResult map, double[] axis, string mode, DosyFieldOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        options.Validate();
        return RefineExisting(map, axis, mode, FitV3(map, axis, mode, SeedOptions(options), progress, ct), options, progress, ct);
    }

    /// <summary>Continue an already persisted and exactly matching V3 field.</summary>
    public static DosyGaussianField RefineExisting(DosyMapResult map, double[] axis, string mode, DosyGaussianField seed, DosyFieldOptions options, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); options.Validate(); DosyGaussianField.ValidateFitGrid(map);
        seed.Validate();
        // The seed must come from the separable algorithm and match the source, axis, mode and
        // V3-derived options. Otherwise the refinement would continue a field built from a
        // different recipe.
        if (options.Protocol != "dictionary-v4-refined" || seed.Algorithm != SeparableAlgorithm || !seed.Matches(map, axis, mode, SeedOptions(options))) throw new InvalidDataException("V4 requires a validated V3 seed for the identical source, axis, mode and unchanged dictionary recipe.");
        var timer = Stopwatch.StartNew();
        // The audit keeps a clone of the seed along with its hash and the V4 recipe hash.
        // ValidateRefined later re-hashes both to prove the result is bound to this exact seed.
        var audit = new DosyFieldRefinementAudit { InputSha256 = seed.InputSha256, RecipeSha256 = JsonHash(options), SeedSha256 = JsonHash(seed), SeedField = AnalysisRunner.Clone(seed), InitialAtoms = seed.Components.Length, InitialPositiveAtoms = seed.Components.Count(c => c.Amplitude > 0) };
        var result = AnalysisRunner.Clone(seed);
        // Each refinement gets a fresh revision id and timestamp. The seed clone's algorithm,
        // protocol and options are replaced so the result identifies as V4.
        result.Algorithm = RefinedAlgorithm; result.ProtocolVersion = options.Protocol; result.Options = AnalysisRunner.Clone(options); result.RevisionId = Guid.NewGuid().ToString("N"); result.CreatedUtc = DateTimeOffset.UtcNow; result.RefinementAudit = audit;
        result.Notice = "Explicit dictionary-v4-refined revision of a preserved V3 field. Continuous bounded means, widths and nonnegative coefficients optimize original-cell descriptive L2 plus V3's relative unit-L2 L1 penalty convention. Unlike V3's local discrete width catalogue, V4 searches continuously up to the unchanged global option width maxima. Original-cell 8-sigma sampling replaces the grouped 4-sigma catalogue operator for this new optimization. No atom cap, acceptance criterion, inverse weights, axes, references, calibration or molecular moments changed. Seed and final diagnostics are separate. Residual remains unassigned; atoms are not species.";
        result.CoefficientConvention = "Nonnegative weighted unit-L2 original-cell separable Gaussian coefficients; fixed seed ppm support, 8-sigma sampler cutoff, bounded means/log-widths; peak density is NOT area. Full-resolution objective and SSE must both be nonincreasing.";
        // With no atoms or no positive density there is nothing to optimize. Seed metrics are
        // copied, and the objective is set to half the squared relative error. For example, a
        // relative error of 0.2 gives 0.02. The peak threshold is max(2 × MinimumPeakFraction, 0.2
        // × TargetRelativeError); with 0.01 and 0.05 that is 0.02. Status stays the seed's.
        if (seed.Components.Length == 0 || seed.MaximumDensity <= 0) { audit.StoppingReason = "no_seed_atoms_requires_review"; audit.ObjectiveNonincreasing = true; audit.WeightedSseNonincreasing = true; audit.InitialRelativeError = audit.FinalRelativeError = result.RelativeError; audit.FinalPositivePeakResidual = result.DictionaryAudit?.FullResolutionPeakResidual ?? 0; audit.InitialObjective = audit.FinalObjective = 0.5 * result.RelativeError * result.RelativeError; audit.GlobalCriterionPassed = result.RelativeError <= options.TargetRelativeError; audit.PositivePeakCriterionPassed = audit.FinalPositivePeakResidual <= Math.Max(options.MinimumPeakFraction * 2, options.TargetRelativeError * .2); result.DictionaryAudit!.Execution = RefinedExecution(result, audit); result.Status = seed.Status; result.ElapsedSeconds = timer.Elapsed.TotalSeconds; result.Validate(); return result; }
        // p is a copy of the problem's starting vector, so line-search candidates never alter
        // problem.Initial.
        var problem = new RefinementProblem(map, axis, seed, options, ct); var limits = options.Refinement!; var p = problem.Initial.ToArray();
        // best holds the initial evaluation and is never reassigned. The final monotonicity flags
        // therefore compare the end state against the start.
        var eval = problem.Evaluate(p); var best = eval; audit.MinimumSigmaPpm = problem.FloorX; audit.MinimumSigmaLog10Q = problem.FloorY;
        audit.InitialObjective = eval.Objective; audit.InitialRelativeError = Math.Sqrt(eval.Sse);
        // L-BFGS pairs (step s, gradient change y, 1/(s·y)), oldest first. They are bounded by
        // HistoryLength and cleared on restarts.
        var history = new System.Collections.Generic.List<(double[] s, double[] y, double rho)>();
        var progress_records = new System.Collections.Generic.List<DosyFieldRefinementStep> { new(0, eval.Objective, Math.Sqrt(eval.Sse), eval.Peak) };
        // The default reason stands if the loop exhausts MaximumIterations without a break.
        string stop = "refinement_iteration_limit"; progress?.Report($"Dictionary-v4-refined: preserved {seed.Components.Length}-slot V3 seed; initial original-cell error {Math.Sqrt(eval.Sse):P2}; positive peak {eval.Peak:P2}"); ct.ThrowIfCancellationRequested();
        for (int iteration = 0; iteration < limits.MaximumIterations; iteration++)
        {
            ct.ThrowIfCancellationRequested(); audit.Iterations = iteration + 1;
            // Stationarity uses the projected gradient: components pushing outward at an active
            // bound are ignored, so a point pinned at a bound can still stop.
            if (ProjectedInfinity(p, eval.Gradient, problem.Lower, problem.Upper) <= limits.GradientTolerance) { stop = "refinement_stationary"; break; }
            var gradient = eval.Gradient.ToArray();
            // Exclude immediately blocked bounds before computing the preconditioned quasi-Newton direction.
            for (int i = 0; i < p.Length; i++)
                if ((p[i] <= problem.Lower[i] + 1e-12 && gradient[i] > 0) || (p[i] >= problem.Upper[i] - 1e-12 && gradient[i] < 0)) gradient[i] = 0;
            // The direction comes from the gradient with outward-blocked components zeroed. It is
            // projected again so no coordinate at a bound moves further out.
            var direction = LbfgsDirection(gradient, eval.InverseDiagonal, history);
            ProjectDirection(direction, p, problem.Lower, problem.Upper);
            // If projection leaves a non-descent direction, the curvature history is dropped. The
            // loop falls back to preconditioned steepest descent, −D·g, on the masked gradient.
            if (DotV(direction, eval.Gradient) >= -1e-20)
            {
                history.Clear(); audit.HistoryRestarts++;
                direction = gradient.Select((v, k) => -v * eval.InverseDiagonal[k]).ToArray();
                ProjectDirection(direction, p, problem.Lower, problem.Upper);
            }
            double alpha = 1; Evaluation? trial = null; double[]? candidate = null;
            // Backtracking halves alpha up to 40 times, down to 2^-39 of the full step. Each
            // candidate is clamped into the bounds, so the actual step can be shorter than alpha ×
            // direction.
            for (int trial_index = 0; trial_index < 40; trial_index++)
            {
                candidate = p.Select((v, k) => Math.Clamp(v + alpha * direction[k], problem.Lower[k], problem.Upper[k])).ToArray();
                double slope = 0; for (int i = 0; i < p.Length; i++) slope += (candidate[i] - p[i]) * eval.Gradient[i];
                var candidate_eval = problem.Evaluate(candidate);
                // Acceptance requires real descent along the clamped step and an Armijo decrease
                // with constant 1e-4. The SSE must also not rise, which keeps both objective and
                // SSE monotone as the audit and validator require.
                if (slope < 0 && candidate_eval.Objective <= eval.Objective + 1e-4 * slope && candidate_eval.Sse <= eval.Sse) { trial = candidate_eval; break; }
                audit.LineSearchRejections++; alpha *= .5;
            }
            if (trial is null || candidate is null)
            {
                // A failed search with history retries the next iteration from plain
                // preconditioned descent; that retry still uses up an iteration. Only a failure
                // with empty history stops the run.
                if (history.Count > 0) { history.Clear(); audit.HistoryRestarts++; continue; }
                stop = "refinement_line_search_stalled"; break;
            }
            var s = candidate.Select((v, k) => v - p[k]).ToArray(); var y = trial.Gradient.Select((v, k) => v - eval.Gradient[k]).ToArray(); double sy = DotV(s, y);
            // A pair is kept only when s·y is positive relative to |s||y|. This preserves a
            // positive-definite inverse Hessian approximation. The oldest pair is dropped once the
            // history reaches its limit.
            if (sy > 1e-12 * Math.Sqrt(DotV(s, s) * DotV(y, y))) { if (history.Count >= limits.HistoryLength) history.RemoveAt(0); history.Add((s, y, 1 / sy)); }
            p = candidate; eval = trial; audit.AcceptedSteps++; audit.Iterations = iteration + 1;
            // A progress record is taken every 25 accepted iterations; the final state is appended
            // after the loop.
            if ((iteration + 1) % 25 == 0) { progress_records.Add(new(iteration + 1, eval.Objective, Math.Sqrt(eval.Sse), eval.Peak)); progress?.Report($"Dictionary-v4-refined: {iteration + 1}/{limits.MaximumIterations}; {seed.Components.Length} bounded atoms; original-cell error {Math.Sqrt(eval.Sse):P2}; positive peak {eval.Peak:P2}"); }
        }
        audit.Evaluations = problem.Evaluations; audit.StoppingReason = stop; audit.FinalObjective = eval.Objective; audit.FinalAtoms = seed.Components.Length;
        audit.ProjectedGradientInfinityNorm = ProjectedInfinity(p, eval.Gradient, problem.Lower, problem.Upper);
        // The same projected-gradient norm, restricted to the first N parameters, one per seed
        // slot. These feed LastCoefficientsConverged.
        audit.CoefficientProjectedGradientInfinityNorm = ProjectedInfinity(p[..seed.Components.Length], eval.Gradient[..seed.Components.Length], problem.Lower[..seed.Components.Length], problem.Upper[..seed.Components.Length]);
        // If the last iteration is a multiple of 25, its record appears twice. The validator
        // accepts equal consecutive iteration numbers.
        audit.ObjectiveNonincreasing = eval.Objective <= best.Objective; audit.WeightedSseNonincreasing = eval.Sse <= best.Sse; progress_records.Add(new(audit.Iterations, eval.Objective, Math.Sqrt(eval.Sse), eval.Peak)); audit.Progress = progress_records.ToArray();
        // Slots are never removed, so FinalAtoms equals the seed count. Atoms driven to zero
        // amplitude only lower ActiveAtoms.
        result.Components = problem.Components(p); result.ActiveAtoms = result.Components.Count(c => c.Amplitude > 0); audit.FinalPositiveAtoms = result.ActiveAtoms; result.SolverIterations = audit.Iterations;
        // Reported error and peak residual come from resampling the final components over the map,
        // not from the optimizer's SSE. The validator requires the last progress error to agree
        // within 1e-12.
        RecomputeRefinedMetrics(result, map, axis, ct); audit.FinalRelativeError = result.RelativeError; audit.FinalPositivePeakResidual = result.DictionaryAudit!.FullResolutionPeakResidual;
        audit.GlobalCriterionPassed = result.RelativeError <= options.TargetRelativeError; audit.PositivePeakCriterionPassed = audit.FinalPositivePeakResidual <= Math.Max(options.MinimumPeakFraction * 2, options.TargetRelativeError * .2);
        result.DictionaryAudit.Execution = RefinedExecution(result, audit); result.Status = audit.GlobalCriterionPassed && audit.PositivePeakCriterionPassed ? "target_reached" : "refinement_requires_review"; result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
        ct.ThrowIfCancellationRequested(); result.Validate(); return result;
    }

    /// <summary>
    /// Builds the execution record for a refined field. The grouped and full-resolution criteria
    /// both copy the same audit values, and coefficients count as converged only when atoms exist
    /// and their projected gradient meets GradientTolerance.
    /// </summary>
    private static DosyDictionaryExecutionAudit RefinedExecution(DosyGaussianField result, DosyFieldRefinementAudit audit) => new()
    {
        Schema = "pelbetor.dictionary-execution.v3-refined", InputSha256 = result.InputSha256, SelectedAtoms = result.ActiveAtoms, StoppingReason = audit.StoppingReason,
        ProjectedGradientRelative = audit.ProjectedGradientInfinityNorm, LastCoefficientsConverged = audit.FinalAtoms > 0 && audit.CoefficientProjectedGradientInfinityNorm <= result.Options.Refinement!.GradientTolerance,
        GroupedRelativeError = result.RelativeError, GroupedPeakResidual = audit.FinalPositivePeakResidual, GlobalRelativeErrorTarget = result.Options.TargetRelativeError,
        PositivePeakResidualTarget = Math.Max(result.Options.MinimumPeakFraction * 2, result.Options.TargetRelativeError * .2), GroupedGlobalCriterionPassed = audit.GlobalCriterionPassed,
        GroupedPeakCriterionPassed = audit.PositivePeakCriterionPassed, FullResolutionGlobalCriterionPassed = audit.GlobalCriterionPassed,
        FullResolutionPeakCriterionPassed = audit.PositivePeakCriterionPassed
    };
    private static double DotV(double[] a, double[] b) { double s = 0; for (int i = 0; i < a.Length; i++) s += a[i] * b[i]; return s; }
    /// <summary>
    /// Largest absolute gradient component after zeroing those that point outward at a bound within
    /// 1e-12. Returns 0 for an empty vector.
    /// </summary>
    private static double ProjectedInfinity(double[] p, double[] g, double[] lo, double[] hi)
    {
        double m = 0; for (int i = 0; i < p.Length; i++) { double d = g[i]; if (p[i] <= lo[i] + 1e-12 && d > 0 || p[i] >= hi[i] - 1e-12 && d < 0) d = 0; m = Math.Max(m, Math.Abs(d)); } return m;
    }
    /// <summary>
    /// Zeros direction components that would move a coordinate already within 1e-12 of a bound
    /// further outside it.
    /// </summary>
    private static void ProjectDirection(double[] d, double[] p, double[] lo, double[] hi)
    { for (int i = 0; i < d.Length; i++) if (p[i] <= lo[i] + 1e-12 && d[i] < 0 || p[i] >= hi[i] - 1e-12 && d[i] > 0) d[i] = 0; }
    /// <summary>
    /// Two-loop L-BFGS recursion returning the negated approximate inverse-Hessian product with g.
    /// The initial matrix is the inverse diagonal scaled by gamma. With empty history this reduces
    /// to −inverseDiagonal · g.
    /// </summary>
    private static double[] LbfgsDirection(double[] g, double[] inverseDiagonal, System.Collections.Generic.List<(double[] s, double[] y, double rho)> history)
    {
        var q = g.ToArray(); var alpha = new double[history.Count];
        for (int i = history.Count - 1; i >= 0; i--) { alpha[i] = history[i].rho * DotV(history[i].s, q); for (int j = 0; j < q.Length; j++) q[j] -= alpha[i] * history[i].y[j]; }
        double yy = 0; if (history.Count > 0) for (int j = 0; j < q.Length; j++) yy += history[^1].y[j] * inverseDiagonal[j] * history[^1].y[j];
        // gamma is s·y over y·D·y for the newest pair, clamped to [1e-8, 1e8], so the diagonal
        // preconditioner's scale adapts to observed curvature.
        double gamma = history.Count == 0 ? 1 : DotV(history[^1].s, history[^1].y) / yy;
        for (int j = 0; j < q.Length; j++) q[j] *= inverseDiagonal[j] * Math.Clamp(gamma, 1e-8, 1e8);
        for (int i = 0; i < history.Count; i++) { double beta = history[i].rho * DotV(history[i].y, q); for (int j = 0; j < q.Length; j++) q[j] += history[i].s[j] * (alpha[i] - beta); }
        for (int j = 0; j < q.Length; j++) q[j] = -q[j];
        return q;
    }
    /// <summary>
    /// Resamples the final field row by row and recomputes its error, area ratio, mapped fraction
    /// and peak residual from the map weights.
    /// </summary>
    private static void RecomputeRefinedMetrics(DosyGaussianField result, DosyMapResult map, double[] axis, CancellationToken ct)
    {
        var logWidth = DosyGaussianField.LogWidths(axis); var sampler = new DosyGaussianField.Sampler(result, axis); var response = new double[axis.Length];
        double sse = 0, yy = 0, num = 0, den = 0, mapped = 0, max = 0, peak = 0;
        // Stored weights divided by the column's log width give a density, and each cell is
        // weighted by ppm width × log width. Columns with nonpositive log width count toward the
        // mapped total but not the fit sums. Rows that SkipFit excludes are ignored entirely.
        for (int r = 0; r < map.Ppm.Length; r++) { ct.ThrowIfCancellationRequested(); if (DosyGaussianField.SkipFit(map, r)) continue; sampler.Row(map.Ppm[r], response); for (int c = 0; c < axis.Length; c++)
            { double observed = map.Weights[r * axis.Length + c]; mapped += observed * map.WidthPpm[r]; if (logWidth[c] <= 0) continue; double density = observed / logWidth[c]; double diff = density - response[c]; double weight = map.WidthPpm[r] * logWidth[c]; sse += diff * diff * weight; yy += density * density * weight; num += density * weight; den += response[c] * weight; max = Math.Max(max, density); peak = Math.Max(peak, diff); } }
        // peak starts at 0, so only underfit cells count, relative to the maximum observed
        // density. For example, density 10 against model 8 with a maximum of 20 gives 0.1.
        // RelativeAreaError is model-weighted sum over observed-weighted sum minus 1.
        result.MaximumDensity = max; result.RelativeError = yy > 0 ? Math.Sqrt(sse / yy) : 0; result.RelativeAreaError = num > 0 ? den / num - 1 : 0; result.MappedSignalFraction = mapped > 0 ? num / mapped : 0; result.DictionaryAudit!.FullResolutionPeakResidual = max > 0 ? peak / max : 0;
    }
    /// <summary>
    /// Rejects any refined field whose audit cannot be re-derived from the field itself. It
    /// rechecks the seed and recipe binding, fixed conventions, counts, monotonicity, the execution
    /// record, progress and per-slot bounds.
    /// </summary>
    internal static void ValidateRefined(DosyGaussianField field)
    {
        // The recipe hash must equal the field's current options, and the seed's options must hash
        // like SeedOptions of them. The seed must also share input hash, axis and mode.
        var r = field.RefinementAudit; if (r == null || r.Schema != "pelbetor.field-refinement.v1" || r.InputSha256 != field.InputSha256 || r.RecipeSha256 != JsonHash(field.Options) || r.SeedField.Algorithm != SeparableAlgorithm || r.SeedSha256 != JsonHash(r.SeedField) || r.SeedField.InputSha256 != field.InputSha256 || !r.SeedField.Axis.SequenceEqual(field.Axis) || r.SeedField.AxisMode != field.AxisMode || JsonHash(r.SeedField.Options) != JsonHash(SeedOptions(field.Options))) throw new InvalidDataException("Unbound field refinement seed/recipe.");
        r.SeedField.Validate();
        // A fresh audit's default convention fields define the only accepted values. Any other
        // stored objective, optimizer or policy is rejected.
        var defaults = new DosyFieldRefinementAudit(); if (r.Objective != defaults.Objective || r.Optimizer != defaults.Optimizer || r.Preconditioning != defaults.Preconditioning || r.SupportPolicy != defaults.SupportPolicy || r.Normalization != defaults.Normalization || r.CapacityHistory != defaults.CapacityHistory) throw new InvalidDataException("Unknown refinement objective/operator/preconditioning convention.");
        var d = field.DictionaryAudit;
        if (d == null || r.InitialAtoms != r.SeedField.Components.Length || r.FinalAtoms != field.Components.Length || r.FinalAtoms != r.InitialAtoms || r.InitialPositiveAtoms != r.SeedField.Components.Count(c => c.Amplitude > 0) || r.FinalPositiveAtoms != field.Components.Count(c => c.Amplitude > 0) || field.DictionaryAtoms != r.SeedField.DictionaryAtoms || field.DictionaryResourceLimited != r.SeedField.DictionaryResourceLimited || field.FitPpmPoints != r.SeedField.FitPpmPoints || field.FitAxisPoints != r.SeedField.FitAxisPoints || !double.IsFinite(r.InitialObjective + r.FinalObjective + r.InitialRelativeError + r.FinalRelativeError + r.FinalPositivePeakResidual + r.ProjectedGradientInfinityNorm + r.CoefficientProjectedGradientInfinityNorm) || r.InitialObjective < 0 || r.FinalObjective < 0 || r.FinalObjective > r.InitialObjective || r.FinalRelativeError > r.InitialRelativeError + 1e-12 || Math.Abs(r.InitialRelativeError - r.SeedField.RelativeError) > 1e-12 || !r.ObjectiveNonincreasing || !r.WeightedSseNonincreasing || r.Iterations < 0 || r.Iterations > field.Options.Refinement!.MaximumIterations || r.Evaluations < 0 || r.AcceptedSteps < 0 || r.AcceptedSteps > r.Iterations || r.LineSearchRejections < 0 || r.HistoryRestarts < 0 || r.ProjectedGradientInfinityNorm < 0 || r.CoefficientProjectedGradientInfinityNorm < 0 || r.FinalRelativeError != field.RelativeError || r.FinalPositivePeakResidual != d.FullResolutionPeakResidual || r.GlobalCriterionPassed != (field.RelativeError <= field.Options.TargetRelativeError) || r.PositivePeakCriterionPassed != (d.FullResolutionPeakResidual <= Math.Max(field.Options.MinimumPeakFraction * 2, field.Options.TargetRelativeError * .2))) throw new InvalidDataException("Invalid final field refinement criteria/monotonicity.");
        // Atom catalogue metadata must match the seed byte-for-byte once the execution record and
        // peak residual, the two fields refinement rewrites, are blanked.
        var dictionaryAtomMetadata = AnalysisRunner.Clone(d); dictionaryAtomMetadata.Execution = null; dictionaryAtomMetadata.FullResolutionPeakResidual = 0; var seedAtomMetadata = AnalysisRunner.Clone(r.SeedField.DictionaryAudit); seedAtomMetadata.Execution = null; seedAtomMetadata.FullResolutionPeakResidual = 0;
        if (JsonHash(dictionaryAtomMetadata) != JsonHash(seedAtomMetadata)) throw new InvalidDataException("Refinement altered preserved seed catalogue metadata.");
        ValidateRefinedExecution(field, r, d);
        // An empty refinement must have done no work and kept the seed's status.
        if (r.InitialAtoms == 0) { if (r.StoppingReason != "no_seed_atoms_requires_review" || r.Iterations != 0 || r.Evaluations != 0 || field.Status != r.SeedField.Status) throw new InvalidDataException("Invalid empty refinement."); return; }
        // Non-empty runs need per-slot width floors and at least the initial and final progress
        // records. Progress must be nonincreasing in objective and error with iterations not going
        // backward. The status must follow from both criteria.
        if (r.MinimumSigmaPpm.Length != r.InitialAtoms || r.MinimumSigmaLog10Q.Length != r.InitialAtoms || r.Progress.Length < 2 || r.Evaluations < 1 || r.StoppingReason is not ("refinement_iteration_limit" or "refinement_stationary" or "refinement_line_search_stalled") || r.Progress.Any(p => !double.IsFinite(p.Objective + p.RelativeError + p.PositivePeakResidual) || p.Objective < 0 || p.RelativeError < 0 || p.PositivePeakResidual < 0) || r.Progress[0].Iteration != 0 || r.Progress[0].Objective != r.InitialObjective || r.Progress[0].RelativeError != r.InitialRelativeError || r.Progress[^1].Iteration != r.Iterations || r.Progress[^1].Objective != r.FinalObjective || Math.Abs(r.Progress[^1].RelativeError - r.FinalRelativeError) > 1e-12 || r.Progress.Zip(r.Progress.Skip(1)).Any(p => p.Second.Iteration < p.First.Iteration || p.Second.Objective > p.First.Objective || p.Second.RelativeError > p.First.RelativeError) || (r.StoppingReason == "refinement_stationary" && r.ProjectedGradientInfinityNorm > field.Options.Refinement.GradientTolerance) || field.Status != (r.GlobalCriterionPassed && r.PositivePeakCriterionPassed ? "target_reached" : "refinement_requires_review")) throw new InvalidDataException("Invalid refinement progress/stopping status.");
        for (int i = 0; i < field.Components.Length; i++)
        { var q = field.Components[i]; var q0 = r.SeedField.Components[i]; double lo = field.Axis.Where(v => v > 0 && double.IsFinite(v)).Min(Math.Log10), hi = field.Axis.Where(v => v > 0 && double.IsFinite(v)).Max(Math.Log10);
            // Each slot keeps its seed ppm support, stays inside it and within the axis's log10
            // range. Its widths must lie between the recorded floor and the larger of that floor
            // and the option maximum, all with 1e-12 tolerance.
            if (q.MinimumPpm != q0.MinimumPpm || q.MaximumPpm != q0.MaximumPpm || q.Ppm < q.MinimumPpm || q.Ppm > q.MaximumPpm || q.Log10Q < lo - 1e-12 || q.Log10Q > hi + 1e-12 || !(r.MinimumSigmaPpm[i] > 0) || !(r.MinimumSigmaLog10Q[i] > 0) || q.SigmaPpm < r.MinimumSigmaPpm[i] * (1 - 1e-12) || q.SigmaLog10Q < r.MinimumSigmaLog10Q[i] * (1 - 1e-12) || q.SigmaPpm > Math.Max(r.MinimumSigmaPpm[i], field.Options.MaximumSigmaPpm) * (1 + 1e-12) || q.SigmaLog10Q > Math.Max(r.MinimumSigmaLog10Q[i], field.Options.MaximumSigmaLog10) * (1 + 1e-12)) throw new InvalidDataException($"Refinement changed seed support or exceeded resolution/width bounds at slot {i}: ppm={q.Ppm:R} in [{q.MinimumPpm:R},{q.MaximumPpm:R}], logQ={q.Log10Q:R} in [{lo:R},{hi:R}], sigma={q.SigmaPpm:R}/{q.SigmaLog10Q:R}.");
        }
    }
    /// <summary>
    /// The execution record must mirror the refinement audit field by field and show no coefficient
    /// sweeps. A leftover seed execution record would fail here.
    /// </summary>
    private static void ValidateRefinedExecution(DosyGaussianField field, DosyFieldRefinementAudit r, DosyDictionaryAudit d)
    {
        var e = d.Execution; if (e == null || e.Schema != "pelbetor.dictionary-execution.v3-refined" || e.InputSha256 != field.InputSha256 || e.SelectedAtoms != field.ActiveAtoms || e.StoppingReason != r.StoppingReason || e.ProjectedGradientRelative != r.ProjectedGradientInfinityNorm || e.GroupedRelativeError != field.RelativeError || e.GroupedPeakResidual != r.FinalPositivePeakResidual || e.GlobalRelativeErrorTarget != field.Options.TargetRelativeError || e.PositivePeakResidualTarget != Math.Max(field.Options.MinimumPeakFraction * 2, field.Options.TargetRelativeError * .2) || e.FullResolutionGlobalCriterionPassed != r.GlobalCriterionPassed || e.FullResolutionPeakCriterionPassed != r.PositivePeakCriterionPassed || e.GroupedGlobalCriterionPassed != r.GlobalCriterionPassed || e.GroupedPeakCriterionPassed != r.PositivePeakCriterionPassed || e.LastCoefficientsConverged != (r.FinalAtoms > 0 && r.CoefficientProjectedGradientInfinityNorm <= field.Options.Refinement!.GradientTolerance) || e.LastCoefficientSweeps != 0 || e.CoefficientSweepLimitReached) throw new InvalidDataException("Stale seed execution diagnostics attached to refined result.");
    }
}
