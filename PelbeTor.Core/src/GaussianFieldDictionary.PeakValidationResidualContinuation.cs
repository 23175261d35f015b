/*
 * Checks stored peak-refinement results for internal consistency, and builds a residual-recycling
 * continuation of a refined field. ValidatePeakRefined rejects a field unless its peak-refinement
 * audit is tied to its parent and recipe by hashes and has consistent dimensions. It also
 * recomputes the QP objective and KKT certificate from the stored matrices and requires them to
 * agree with the recorded diagnostics, flags, status and component amplitudes.
 * ContinueResidualExisting starts from a refined parent and selects initially negligible slots
 * under removal guards. At each one it relocates that slot onto the current worst residual cell,
 * refits coefficients over eight width trials and adopts a trial only under strict global and peak
 * criteria. CompareResidualCandidates orders these trials, and ResidualOptionsMatch binds the new
 * recipe to the parent's.
 */
using System.Security.Cryptography;
namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Throws InvalidDataException on the first violated rule and returns normally only when every
    /// check passes. Later checks index arrays whose lengths are confirmed by the earlier blocks,
    /// so the order of the blocks matters.
    /// </summary>
    internal static void ValidatePeakRefined(DosyGaussianField field)
    {
        var audit = field.PeakRefinementAudit;
        // The audit must carry the exact schema string, and its input, recipe and parent hashes
        // must match the field. The parent must be a refined field on the same axis and axis mode,
        // with matching peak options.
        if (audit == null || audit.Schema != "pelbetor.field-peak-refinement.v1"
            || audit.InputSha256 != field.InputSha256
            || audit.RecipeSha256 != JsonHash(field.Options)
            || audit.ParentSha256 != JsonHash(audit.ParentField)
            || audit.ParentField.Algorithm != RefinedAlgorithm
            || audit.ParentField.InputSha256 != field.InputSha256
            || !audit.ParentField.Axis.SequenceEqual(field.Axis)
            || audit.ParentField.AxisMode != field.AxisMode
            || !PeakOptionsMatch(audit.ParentField.Options, field.Options))
            throw new InvalidDataException("Unbound fixed-shape peak continuation parent/recipe.");
        // The parent is validated in full before its metrics and components are used as references
        // below.
        audit.ParentField.Validate();
        // A freshly constructed audit provides the default objective, optimizer, scope and inward
        // margin, and a stored audit must carry these fixed values.
        var defaults = new DosyFieldPeakRefinementAudit();
        int slots = field.Components.Length;
        // Length rules: CutBounds holds 2·slots box bounds plus one bound per cut cell, and
        // CutRows holds slots values per bound. With 3 slots and 2 cut cells that gives 8 bounds
        // and 24 row values. Cut cells must be distinct, lie inside the original ppm×axis grid and
        // number exactly ConstraintRounds−1. Progress step i must have Round i+1 and Constraints
        // i, and its QP iterations must add up to the total. A review reason must be present
        // exactly when the stop reason is not kkt_optimal or no_admissible_projected_direction.
        if (audit.Objective != defaults.Objective || audit.Optimizer != defaults.Optimizer
            || audit.Scope != defaults.Scope
            || audit.ConstraintInwardMargin != defaults.ConstraintInwardMargin
            || audit.Slots != slots || slots != audit.ParentField.Components.Length
            || audit.PositiveAtoms != field.Components.Count(c => c.Amplitude > 0d)
            || audit.OriginalPpmCells < 1 || audit.OriginalAxisCells != field.Axis.Length
            || audit.OriginalPpmCells < audit.ParentField.FitPpmPoints
            || audit.InitialCoefficientsUnitL2.Length != slots
            || audit.CandidateCoefficientsUnitL2.Length != slots
            || audit.AmplitudePerUnitCoefficient.Length != slots
            || audit.Hessian.Length != slots * slots
            || audit.Correlation.Length != slots
            || audit.CutRows.Length != (2 * slots + audit.CutCellIndices.Length) * slots
            || audit.CutBounds.Length != 2 * slots + audit.CutCellIndices.Length
            || audit.DualMultipliers.Length != audit.CutBounds.Length
            || audit.ConstraintRounds < 1
            || audit.ConstraintRounds > field.Options.PeakRefinement!.MaximumConstraintRounds
            || audit.QpIterations < 0 || audit.QpIterations >
                field.Options.PeakRefinement.MaximumQpIterations * audit.ConstraintRounds
            || audit.Progress.Length != audit.ConstraintRounds
            || audit.Progress.Any(step => step.QpIterations < 0
                || step.OptimizerStopReason is not ("kkt_optimal"
                    or "no_admissible_projected_direction"
                    or "loss_tolerance" or "wallclock_budget"
                    or "iteration_budget_no_certificate")
                || ((step.OptimizerStopReason is "kkt_optimal"
                        or "no_admissible_projected_direction")
                    != string.IsNullOrWhiteSpace(step.OptimizerReviewReason))
                || step.PrimalViolation < 0
                || !double.IsFinite(step.PrimalViolation)
                || step.DualViolation < 0 || !double.IsFinite(step.DualViolation)
                || step.StationarityInfinityNorm < 0
                || !double.IsFinite(step.StationarityInfinityNorm)
                || step.ComplementarityInfinityNorm < 0
                || !double.IsFinite(step.ComplementarityInfinityNorm)
                || step.KktResidual < 0 || !double.IsFinite(step.KktResidual))
            || audit.CutCellIndices.Distinct().Count() != audit.CutCellIndices.Length
            || audit.CutCellIndices.Any(i => i < 0 || i >= audit.OriginalPpmCells * audit.OriginalAxisCells)
            || audit.CutCellIndices.Length != audit.ConstraintRounds - 1
            || audit.Progress.Select((step, i) => step.Round != i + 1 || step.Constraints != i)
                .Any(v => v)
            || audit.Progress.Sum(s => s.QpIterations) != audit.QpIterations
            || new[] { audit.PrimalViolation, audit.DualViolation, audit
                .StationarityInfinityNorm, audit.ComplementarityInfinityNorm, audit
                .KktResidual, audit.FullCellPeakViolation }
                .Any(v => !double.IsFinite(v) || v < 0)
            || audit.Hessian.Concat(audit.Correlation).Concat(
                audit.InitialCoefficientsUnitL2).Concat(audit.CandidateCoefficientsUnitL2)
                .Concat(audit.AmplitudePerUnitCoefficient).Concat(audit.CutRows)
                .Concat(audit.CutBounds).Concat(audit.DualMultipliers).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Invalid peak-constrained QP dimensions/diagnostics.");
        // Relative tolerance with an absolute floor: below magnitude 1 it allows 1e-12. For 1000
        // against 1000.0000000005 it allows 1e-9, so a difference of 5e-10 passes.
        static bool Near(double first, double second) => Math.Abs(first - second)
            <= 1e-12 * Math.Max(1d, Math.Max(Math.Abs(first), Math.Abs(second)));
        // Besides finiteness and sign, overshoot minus unassigned area must equal the relative
        // area error within 1e-10. A relative area error may be negative, but never below −1.
        static bool ValidMetrics(DosyFieldPeakMetrics value) =>
            double.IsFinite(value.RelativeError) && double.IsFinite(value.PositivePeakResidual)
            && double.IsFinite(value.RelativeAreaError)
            && double.IsFinite(value.PositiveOvershootAreaFraction)
            && double.IsFinite(value.UnassignedAreaFraction)
            && double.IsFinite(value.Objective) && value.RelativeError >= 0
            && value.PositivePeakResidual >= 0 && value.RelativeAreaError >= -1
            && value.PositiveOvershootAreaFraction >= 0
            && value.UnassignedAreaFraction >= 0 && value.Objective >= 0
            && Math.Abs(value.PositiveOvershootAreaFraction
                - value.UnassignedAreaFraction - value.RelativeAreaError) <= 1e-10;
        // Compares all six metric fields with Near, so two metric records count as equal only when
        // every component agrees.
        static bool MetricsNear(DosyFieldPeakMetrics first, DosyFieldPeakMetrics second) =>
            Near(first.RelativeError, second.RelativeError)
            && Near(first.PositivePeakResidual, second.PositivePeakResidual)
            && Near(first.RelativeAreaError, second.RelativeAreaError)
            && Near(first.PositiveOvershootAreaFraction,
                second.PositiveOvershootAreaFraction)
            && Near(first.UnassignedAreaFraction, second.UnassignedAreaFraction)
            && Near(first.Objective, second.Objective);
        // Same peak target as CompareResidualCandidates. With MinimumPeakFraction 0.01 and
        // TargetRelativeError 0.05 it is max(0.02, 0.01) = 0.02.
        double peakTarget = Math.Max(2d * field.Options.MinimumPeakFraction,
            0.2 * field.Options.TargetRelativeError);
        var dictionary = field.DictionaryAudit;
        // Before must reproduce the parent's error, peak residual, area error and final objective.
        // Final must equal Candidate if adopted and Before otherwise, and must also match the
        // field itself. FullCellPeakViolation is compared exactly: with a candidate peak of 0.03
        // and a target of 0.02 it must be 0.01, and 0 when the peak is at or below the target. The
        // last progress step must describe the candidate.
        if (!ValidMetrics(audit.Before) || !ValidMetrics(audit.Candidate)
            || !ValidMetrics(audit.Final)
            || dictionary == null || !double.IsFinite(dictionary.FullResolutionPeakResidual)
            || dictionary.FullResolutionPeakResidual < 0
            || !Near(audit.Before.RelativeError, audit.ParentField.RelativeError)
            || !Near(audit.Before.PositivePeakResidual,
                audit.ParentField.DictionaryAudit!.FullResolutionPeakResidual)
            || !Near(audit.Before.RelativeAreaError, audit.ParentField.RelativeAreaError)
            || !Near(audit.Before.Objective, audit.ParentField.RefinementAudit!.FinalObjective)
            || !MetricsNear(audit.Final, audit.CandidateAdopted
                ? audit.Candidate : audit.Before)
            || !Near(audit.Final.RelativeError, field.RelativeError)
            || !Near(audit.Final.RelativeAreaError, field.RelativeAreaError)
            || !Near(audit.Final.PositivePeakResidual, dictionary.FullResolutionPeakResidual)
            || audit.FullCellPeakViolation
                != Math.Max(0d, audit.Candidate.PositivePeakResidual - peakTarget)
            || !Near(audit.Progress[^1].RelativeError, audit.Candidate.RelativeError)
            || !Near(audit.Progress[^1].PositivePeakResidual,
                audit.Candidate.PositivePeakResidual)
            || !Near(audit.Progress[^1].KktResidual, audit.KktResidual)
            || audit.StoppingReason is not ("peak_constraints_satisfied"
                or "global_guard_rejects_candidate"
                or "qp_uncertified_requires_review"
                or "full_cell_feasibility_requires_review"
                or "peak_constraint_round_limit"
                or "original_cell_roundoff_requires_review"))
            throw new InvalidDataException("Peak QP metrics/trace are nonfinite or do not describe the bound final candidate and field.");
        // Coefficients lie in [0,1], and the initial coefficient times its per-unit amplitude must
        // reproduce the parent amplitude. The Gram diagonal must be 1, as unit-L2 atoms require.
        for (int l = 0; l < slots; l++)
        {
            if (audit.InitialCoefficientsUnitL2[l] is < 0 or > 1
                || audit.CandidateCoefficientsUnitL2[l] is < 0 or > 1
                || !Near(audit.InitialCoefficientsUnitL2[l]
                    * audit.AmplitudePerUnitCoefficient[l],
                    audit.ParentField.Components[l].Amplitude)
                || Math.Abs(audit.Hessian[l * slots + l] - 1) > 1e-10)
                throw new InvalidDataException("Peak QP coefficients or original normalization are not bound to the parent.");
            // Every Gram entry must lie in [0, 1+1e-10] and mirror its transpose within 1e-12.
            for (int m = 0; m < slots; m++)
                if (audit.Hessian[l * slots + m] < 0
                    || audit.Hessian[l * slots + m] > 1 + 1e-10
                    || Math.Abs(audit.Hessian[l * slots + m]
                        - audit.Hessian[m * slots + l]) > 1e-12)
                    throw new InvalidDataException("Invalid weighted unit-L2 Gram matrix.");
        }
        // The first 2·slots rows are fixed box rows: identity rows with bound 0, then negated
        // identity rows with bound −1. Read as row·c ≥ bound, these give 0 ≤ c ≤ 1, the same range
        // checked on the coefficients.
        for (int l = 0; l < 2 * slots; l++)
        {
            for (int m = 0; m < slots; m++)
                if (audit.CutRows[l * slots + m] != (l < slots
                    ? (l == m ? 1d : 0d) : (l - slots == m ? -1d : 0d)))
                    throw new InvalidDataException("QP box row changed.");
            if (audit.CutBounds[l] != (l < slots ? 0d : -1d))
                throw new InvalidDataException("QP box bound changed.");
        }
        // Every row after the box rows is a peak cut, and each must be nonnegative, have unit
        // Euclidean norm within 1e-10 and have a strictly positive bound.
        for (int l = 2 * slots; l < audit.CutBounds.Length; l++)
        {
            double normSq = 0;
            for (int m = 0; m < slots; m++)
            {
                double value = audit.CutRows[l * slots + m];
                if (value < 0) throw new InvalidDataException("Invalid nonnegative peak-constraint operator.");
                normSq += value * value;
            }
            if (Math.Abs(normSq - 1d) > 1e-10 || audit.CutBounds[l] <= 0)
                throw new InvalidDataException("Invalid normalized original-cell peak cut.");
        }
        // The stored positive-definite flag must equal a fresh test of the stored Gram matrix,
        // whether that test is true or false.
        if (audit.HessianPositiveDefinite != PositiveDefiniteGram(audit.Hessian, slots))
            throw new InvalidDataException("QP positive-definite Gram flag is false or forged.");
        // A converged QP additionally goes through RequirePositiveDefiniteGram on the same matrix.
        if (audit.QpConverged) RequirePositiveDefiniteGram(audit.Hessian, slots);
        // Both objectives are recomputed from the stored coefficients, Gram matrix, correlation
        // vector and regularization, and must match the recorded metrics within 1e-10.
        if (Math.Abs(Objective(audit.InitialCoefficientsUnitL2, audit.Hessian,
                audit.Correlation, field.Options.RegularizationRelative)
                - audit.Before.Objective) > 1e-10
            || Math.Abs(Objective(audit.CandidateCoefficientsUnitL2, audit.Hessian,
                audit.Correlation, field.Options.RegularizationRelative)
                - audit.Candidate.Objective) > 1e-10)
            throw new InvalidDataException("QP objective is inconsistent with its original-cell certificate.");
        // Rebuilds the primal, dual, stationarity, complementarity and KKT residuals from the
        // stored QP data, so the recorded diagnostics cannot be set independently of the data.
        var certificate = Certificate(audit.Hessian, audit.Correlation,
            field.Options.RegularizationRelative, audit.CandidateCoefficientsUnitL2,
            audit.CutRows, audit.CutBounds, audit.DualMultipliers);
        // Each certificate residual must match within 1e-12. The flags are then re-derived:
        // converged means positive definite with KKT at or below the tolerance, and adopted means
        // converged, full-cell feasible and within the global target. Each stop reason must agree
        // with these flags. Status is target_reached only when adoption and both pass criteria
        // hold.
        if (Math.Abs(certificate.Primal - audit.PrimalViolation) > 1e-12
            || Math.Abs(certificate.Dual - audit.DualViolation) > 1e-12
            || Math.Abs(certificate.Stationarity - audit.StationarityInfinityNorm)
                > 1e-12
            || Math.Abs(certificate.Complementarity - audit.ComplementarityInfinityNorm)
                > 1e-12
            || Math.Abs(certificate.Kkt - audit.KktResidual) > 1e-12
            || audit.QpConverged != (audit.HessianPositiveDefinite
                && audit.KktResidual <= field.Options.PeakRefinement.OptimalityTolerance)
            || audit.FullCellPeakFeasible != (audit.FullCellPeakViolation == 0)
            || audit.CandidateAdopted != (audit.QpConverged && audit.FullCellPeakFeasible
                && audit.Candidate.RelativeError <= field.Options.TargetRelativeError)
            || audit.GlobalCriterionPassed != (field.RelativeError
                <= field.Options.TargetRelativeError)
            || audit.PeakCriterionPassed != (field.DictionaryAudit!.FullResolutionPeakResidual
                <= Math.Max(2d * field.Options.MinimumPeakFraction,
                    0.2 * field.Options.TargetRelativeError))
            || (audit.CandidateAdopted && !audit.GlobalCriterionPassed)
            || (audit.CandidateAdopted && !audit.PeakCriterionPassed)
            || (audit.StoppingReason == "peak_constraints_satisfied" && !audit.CandidateAdopted)
            || (audit.StoppingReason == "qp_uncertified_requires_review" && audit.QpConverged)
            || (audit.StoppingReason == "global_guard_rejects_candidate"
                && (!audit.QpConverged || !audit.FullCellPeakFeasible
                    || audit.Candidate.RelativeError <= field.Options.TargetRelativeError))
            || (audit.StoppingReason == "full_cell_feasibility_requires_review"
                && audit.FullCellPeakFeasible)
            || (audit.StoppingReason == "peak_constraint_round_limit"
                && audit.ConstraintRounds != field.Options.PeakRefinement.MaximumConstraintRounds)
            || field.DictionaryAudit.Execution != null || field.RefinementAudit != null
            || field.Status != (audit.CandidateAdopted && audit.GlobalCriterionPassed
                    && audit.PeakCriterionPassed
                        ? "target_reached" : "peak_constraints_requires_review"))
            throw new InvalidDataException("Peak QP certificate or final status is inconsistent.");
        // Blanks the execution record and peak residual on copies of both dictionary audits, so
        // these are the only catalogue fields allowed to differ from the parent.
        var bound = AnalysisRunner.Clone(field.DictionaryAudit!);
        bound.Execution = null; bound.FullResolutionPeakResidual = 0;
        var parent = AnalysisRunner.Clone(audit.ParentField.DictionaryAudit!);
        parent.Execution = null; parent.FullResolutionPeakResidual = 0;
        if (JsonHash(bound) != JsonHash(parent)
            || field.DictionaryAtoms != audit.ParentField.DictionaryAtoms
            || field.DictionaryResourceLimited != audit.ParentField.DictionaryResourceLimited)
            throw new InvalidDataException("Peak continuation altered historical catalogue metadata.");
        // Each component must equal its parent component in everything except Amplitude. The
        // amplitude, compared exactly, is candidate coefficient × per-unit amplitude when adopted,
        // and otherwise the parent amplitude unchanged.
        for (int l = 0; l < slots; l++)
        {
            var current = field.Components[l]; var parentComponent = audit.ParentField.Components[l];
            double expected = audit.CandidateAdopted
                ? audit.CandidateCoefficientsUnitL2[l] * audit.AmplitudePerUnitCoefficient[l]
                : parentComponent.Amplitude;
            if (current != parentComponent with { Amplitude = current.Amplitude }
                || current.Amplitude != expected || audit.AmplitudePerUnitCoefficient[l] <= 0
                || audit.CandidateCoefficientsUnitL2[l] is < 0 or > 1)
                throw new InvalidDataException("Fixed-shape peak continuation changed a shape/support or invalidated its coefficient binding.");
        }
        // Exact, not tolerant, check that the final error is the adopted or the retained model's
        // error.
        if (audit.Final.RelativeError != (audit.CandidateAdopted
            ? audit.Candidate.RelativeError : audit.Before.RelativeError))
            throw new InvalidDataException("Peak continuation final metrics do not describe the adopted/retained model.");
    }

    /// <summary>
    /// Returns a new field built from a clone of the parent and never changes the parent.
    /// Components change only when the last adopted fit passes both strict targets, and every trial
    /// is recorded in the residual audit either way.
    /// </summary>
    public static DosyGaussianField ContinueResidualExisting(
        DosyMapResult map, double[] axis, string mode, DosyGaussianField parent,
        DosyFieldOptions options, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Options, fit grid and parent are validated before any geometry is built from them.
        options.Validate(); DosyGaussianField.ValidateFitGrid(map); parent.Validate();
        // The parent must be a nonempty refined field matching this map, axis and mode, and its
        // recipe must differ only in the fields that ResidualOptionsMatch masks.
        if (options.Protocol != "dictionary-v6-residual-recycled-peak-constrained"
            || parent.Algorithm != RefinedAlgorithm || parent.Components.Length == 0
            || !parent.Matches(map, axis, mode, null)
            || !ResidualOptionsMatch(parent.Options, options))
            throw new InvalidDataException("Residual continuation requires its bound nonempty V4 parent and unchanged scientific recipe.");
        var time = System.Diagnostics.Stopwatch.StartNew();
        var residual = options.ResidualRefinement!;
        // The problem provides the parent's coefficients in unit-L2 form; these become
        // InitialCoefficientsUnitL2 and the baseline metrics.
        var problem = new PeakProblem(map, axis, parent, options, ct);
        var initial = problem.Initial;
        var initialMetrics = MeasurePeakField(parent, map, axis, initial,
            options.RegularizationRelative, ct);
        // Only slots at or below the inactive threshold are assessed. For each, the objective
        // change from zeroing it and the slot's peak from SlotPeak must both stay within their
        // limits to make it eligible.
        var removals = new List<DosyFieldSlotRemoval>();
        for (int l = 0; l < initial.Length; l++)
        {
            if (initial[l] > residual.InactiveCoefficientThreshold) continue;
            var zeroed = initial.ToArray(); zeroed[l] = 0;
            double objectiveChange = Math.Abs(problem.Metrics(zeroed).Objective - initialMetrics.Objective);
            double career = problem.SlotPeak(l, initial[l]);
            removals.Add(new DosyFieldSlotRemoval(l, initial[l], initial[l], career,
                objectiveChange, career <= residual.MaximumRemovedDensityFraction
                    && objectiveChange <= residual.MaximumRemovedObjectiveChange));
        }
        // Mutable set: each slot is removed after one outer iteration, so no slot is relocated
        // twice.
        var eligible = removals.Where(r => r.Eligible).Select(r => r.Slot).ToHashSet();
        var recycled = new List<int>();
        var coefficients = parent.Components.ToArray();
        // Baseline fit of the unchanged parent geometry; its trace, calls and iterations seed the
        // running totals.
        var fit = FitResidualGeometry(parent, map, axis, coefficients, options, ct);
        var qpTrace = fit.Trace.ToArray(); int calls = fit.Calls, shapeTrials = 0;
        int qpIterations = fit.Iterations;
        var accepted = new List<DosyFieldResidualStep>();
        // This reason stays when the loop exits at once because the baseline fit is not certified.
        string stop = "initial_box_or_peak_qp_uncertified";
        for (int outer = 0; outer < residual.MaximumOuterIterations; outer++)
        {
            ct.ThrowIfCancellationRequested();
            if (fit.StrictPass) { stop = "strict_global_and_peak_targets_reached"; break; }
            if (!fit.Certified) break;
            // The cell index is ppm-major, index = ppm·axis.Length + q. With an axis of 50 points,
            // cell 1234 gives ppm row 24 and q column 34.
            var worst = fit.Problem.WorstCell(fit.Coefficients);
            int ppm = worst.Item1 / axis.Length, q = worst.Item1 % axis.Length;
            // Among eligible slots whose ppm range contains the worst cell's ppm, picks the
            // smallest initial coefficient, breaking ties by lower index. It yields −1 when none
            // qualify.
            int slot = eligible.Where(k => parent.Components[k].MinimumPpm <= map.Ppm[ppm]
                && map.Ppm[ppm] <= parent.Components[k].MaximumPpm)
                .OrderBy(k => initial[k]).ThenBy(k => k).DefaultIfEmpty(-1).First();
            if (slot < 0) { stop = "no_unused_initially_negligible_slot_in_residual_ppm_segment"; break; }
            var trials = new List<DosyFieldResidualTrial>();
            ResidualFit? best = null; int bestWidthPpm = 0, bestWidthLogQ = 0;
            // Eight trials per outer iteration: ppm width factors 1 and 2 crossed with log-Q
            // factors 1, 2, 4 and 8.
            foreach (int widthPpm in new[] { 1, 2 }) foreach (int widthLogQ in new[] { 1, 2, 4, 8 })
            {
                ct.ThrowIfCancellationRequested();
                var trial = coefficients.ToArray(); var current = trial[slot];
                // The centre moves to the worst cell, clamped to the slot's own ppm range and to
                // the log10 span of the finite positive axis values. Width is factor × minimum
                // sigma, capped at the larger of the minimum and the option maximum. For example,
                // a minimum of 0.01, a maximum of 0.05 and factor 2 give 0.02. If the minimum
                // exceeds the option maximum, the cap is the minimum.
                trial[slot] = current with {
                    Ppm = Math.Clamp(map.Ppm[ppm], current.MinimumPpm, current.MaximumPpm),
                    Log10Q = Math.Clamp(Math.Log10(axis[q]), axis
                        .Where(v => double.IsFinite(v) && v > 0).Min(Math.Log10),
                        axis.Where(v => double.IsFinite(v) && v > 0).Max(Math.Log10)),
                    SigmaPpm = Math.Min(Math.Max(parent.RefinementAudit!.MinimumSigmaPpm[slot],
                        options.MaximumSigmaPpm), widthPpm * parent.RefinementAudit.MinimumSigmaPpm[slot]),
                    SigmaLog10Q = Math.Min(Math.Max(parent.RefinementAudit.MinimumSigmaLog10Q[slot],
                        options.MaximumSigmaLog10), widthLogQ * parent.RefinementAudit.MinimumSigmaLog10Q[slot])
                };
                // Each trial refits all coefficients from the current accepted geometry, and its
                // calls and iterations are added to the totals.
                var candidate = FitResidualGeometry(parent, map, axis, trial, options, ct);
                calls += candidate.Calls; shapeTrials++; qpIterations += candidate.Iterations;
                // Provisional label; the chosen trial is relabelled after the sweep.
                string reason = !candidate.Certified ? "uncertified_coefficient_qp"
                    : candidate.Metrics.RelativeError > options.TargetRelativeError
                    ? "global_error_above_unchanged_guard" : "candidate_but_not_selected";
                // Only certified trials within the global target can become best, ranked by
                // CompareResidualCandidates.
                if (candidate.Certified && candidate.Metrics.RelativeError <= options.TargetRelativeError
                    && (best == null || CompareResidualCandidates(candidate.Metrics,
                        widthPpm, widthLogQ, best.Metrics, bestWidthPpm,
                        bestWidthLogQ, options) < 0))
                { best = candidate; bestWidthPpm = widthPpm; bestWidthLogQ = widthLogQ; }
                trials.Add(new DosyFieldResidualTrial {
                    SigmaPpmFactor = widthPpm, SigmaLogQFactor = widthLogQ,
                    QpConverged = candidate.Certified,
                    HessianPositiveDefinite = PositiveDefiniteGram(candidate.Problem.Hessian, coefficients.Length),
                    StrictTargetsReached = candidate.StrictPass, Metrics = candidate.Metrics,
                    KktResidual = candidate.Certificate.Kkt, Reason = reason,
                    QpStoppingReason = candidate.Stop, QpProgress = candidate.Trace });
                progress?.Report($"Dictionary-v6: outer {outer + 1}, width trial {widthPpm}x{widthLogQ}; "
                    + $"global {candidate.Metrics.RelativeError:P3}, peak {candidate.Metrics.PositivePeakResidual:P3}; "
                    + $"QP KKT {candidate.Certificate.Kkt:G4}");
            }
            // The slot is consumed even if no trial is adopted.
            eligible.Remove(slot);
            var step = new DosyFieldResidualStep { Outer = outer + 1, Slot = slot,
                ResidualCell = worst.Item1, ResidualPpm = map.Ppm[ppm], ResidualQ = axis[q], Trials = trials.ToArray() };
            // Stops when no trial is admissible, or when the best is not strict and fails to lower
            // the peak residual by more than a small fixed margin.
            if (best == null || (!best.StrictPass
                && best.Metrics.PositivePeakResidual >= fit.Metrics.PositivePeakResidual - 7.105427357601002e-15))
            { step.Decision = "no_strict_peak_improvement_with_unchanged_global_guard"; accepted.Add(step);
                stop = "no_admissible_residual_recycling_improvement"; break; }
            // Adopts the trial; later iterations perturb this geometry, not the parent's.
            fit = best; coefficients = fit.Field.Components.ToArray(); recycled.Add(slot);
            // Marks the trial whose width factors equal the selected pair.
            foreach (var trial in trials) if (trial.SigmaPpmFactor == bestWidthPpm
                && trial.SigmaLogQFactor == bestWidthLogQ)
                { trial.Selected = true; trial.Reason = "selected_by_strict_feasibility_then_declared_objective"; }
            step.Decision = "adopted_detached_shape_trial"; accepted.Add(step);
            // Holds only if the loop runs out of iterations; any later break overwrites it.
            stop = "outer_iteration_budget";
        }
        // A strict pass reached on the final adopted fit overrides whatever reason the loop left.
        if (fit.StrictPass) stop = "strict_global_and_peak_targets_reached";
        var result = AnalysisRunner.Clone(parent); result.Algorithm = ResidualRecycledAlgorithm;
        result.ProtocolVersion = options.Protocol; result.Options = AnalysisRunner.Clone(options);
        result.RefinementAudit = null; result.PeakRefinementAudit = null;
        result.RevisionId = Guid.NewGuid().ToString("N");
        result.CreatedUtc = DateTimeOffset.UtcNow;
        // Otherwise the cloned parent components are kept, even if non-strict trials were adopted
        // along the way.
        if (fit.StrictPass) result.Components = fit.Field.Components.ToArray();
        result.ActiveAtoms = result.Components.Count(c => c.Amplitude > 0);
        result.SolverIterations = qpIterations;
        // Metrics are recomputed on the result from the map, so they describe whichever components
        // were kept.
        RecomputeRefinedMetrics(result, map, axis, ct);
        result.DictionaryAudit!.Execution = null;
        // Final records the candidate's metrics only on a strict pass and the baseline metrics
        // otherwise, in line with the component choice above.
        result.ResidualRefinementAudit = new DosyFieldResidualRefinementAudit {
            InputSha256 = parent.InputSha256, RecipeSha256 = JsonHash(options),
            ParentSha256 = JsonHash(parent), ParentField = AnalysisRunner.Clone(parent),
            CandidateAdopted = fit.StrictPass, StoppingReason = stop,
            Slots = coefficients.Length, PositiveAtoms = result.ActiveAtoms,
            ShapeTrials = shapeTrials, CoefficientQpCalls = calls,
            Before = initialMetrics, Candidate = fit.Metrics,
            Final = fit.StrictPass ? fit.Metrics : initialMetrics,
            InitialCoefficientsUnitL2 = initial.ToArray(),
            InitialAmplitudePerUnitCoefficient = problem.AmplitudeScale.ToArray(),
            OriginalPpm = map.Ppm.ToArray(), RemovalAudit = removals.ToArray(),
            RecycledSlots = recycled.ToArray(), Progress = accepted.ToArray(),
            InitialQpProgress = qpTrace,
            CurrentQp = ResidualQpAudit(fit, map.Ppm.Length, axis.Length, options) };
        // Status follows the same strict-pass test that chose the components.
        result.Status = fit.StrictPass ? "target_reached" : "residual_refinement_requires_review";
        result.ElapsedSeconds = time.Elapsed.TotalSeconds;
        result.CoefficientConvention = "Original-cell weighted unit-L2 atoms, box-bounded nonnegative QP amplitudes; only originally negligible V4 slots can be recycled under frozen removal guards. Full-cell peak/global acceptance is strict.";
        result.Notice = "Explicit V6 bounded residual-slot recycling; no atom addition or new inversion. Full V4/V3 parent preserved. Every detached trial and rejected QP is audited; a failed final candidate preserves the parent field. Area/overshoot are reported, never rescaled. Numerical atoms are not chemical species; not experimental validation.";
        // The finished result must pass its own validation before it is returned.
        ct.ThrowIfCancellationRequested(); result.Validate(); return result;
    }

    /// <summary>
    /// Masks the fields a residual continuation may change. It takes the candidate recipe, sets the
    /// refined protocol, clears the residual and peak blocks and copies the parent's Refinement
    /// block. The remainder must then hash identically to the parent options.
    /// </summary>
    static bool ResidualOptionsMatch(DosyFieldOptions parent, DosyFieldOptions candidate)
    {
        var expected = AnalysisRunner.Clone(candidate);
        expected.Protocol = "dictionary-v4-refined";
        expected.ResidualRefinement = null; expected.PeakRefinement = null;
        expected.Refinement = AnalysisRunner.Clone(parent.Refinement);
        return JsonHash(expected) == JsonHash(parent);
    }

    /// <summary>
    /// Returns a negative value when a is preferred. A strict trial beats a non-strict one. Among
    /// non-strict trials the lower peak residual wins, while strict trials skip the peak
    /// comparison. Ties then go to the lower objective, the smaller ppm width factor and the
    /// smaller log-Q factor. For example, two strict trials with equal objectives at widths 1×4 and
    /// 1×2 rank 1×2 first.
    /// </summary>
    static int CompareResidualCandidates(DosyFieldPeakMetrics a, int aw, int az,
        DosyFieldPeakMetrics b, int bw, int bz, DosyFieldOptions options)
    {
        double peakTarget = Math.Max(2d * options.MinimumPeakFraction,
            0.2 * options.TargetRelativeError);
        bool aStrict = a.RelativeError <= options.TargetRelativeError
            && a.PositivePeakResidual <= peakTarget;
        bool bStrict = b.RelativeError <= options.TargetRelativeError
            && b.PositivePeakResidual <= peakTarget;
        if (aStrict != bStrict) return aStrict ? -1 : 1;
        // Between two strict trials the peak residuals are treated as equal, since both already
        // meet the target.
        int peak = aStrict ? 0 : a.PositivePeakResidual.CompareTo(b.PositivePeakResidual);
        if (peak != 0) return peak;
        int objective = a.Objective.CompareTo(b.Objective);
        if (objective != 0) return objective;
        int width = aw.CompareTo(bw); return width != 0 ? width : az.CompareTo(bz);
    }
}
