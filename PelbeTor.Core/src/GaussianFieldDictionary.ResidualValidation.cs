/*
 * Checks a field produced by residual recycling by recomputing each claim in its saved audit and
 * throwing InvalidDataException at the first contradiction. The audit is first tied by hashes to
 * its embedded parent field and recipe. Then come the removal audit, the budgets and the trial
 * history. Each adopted slot's geometry is replayed, and the saved coefficient QP is re-checked:
 * row layout, Gram matrix, certificate, objective, acceptance flags and final status. Last, the
 * catalogue metadata must match the parent's. The groups run in a fixed order, so later checks can
 * index arrays whose lengths earlier ones confirmed.
 */
using System;
using System.IO;
using System.Linq;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Returns normally only when every group passes; each failure throws with a message naming the
    /// group that failed.
    /// </summary>
    internal static void ValidateResidualRefined(DosyGaussianField field)
    {
        DosyFieldResidualRefinementAudit audit = field.ResidualRefinementAudit;
        // Tests short-circuit left to right, so a null audit is rejected before any member is
        // read. The recipe hash must equal the hash of the current options, and the parent hash is
        // recomputed from the embedded parent, so editing either breaks the binding.
        if (audit == null || audit.Schema != "pelbetor.field-residual-refinement.v1" ||
            audit.InputSha256 != field.InputSha256 || audit.RecipeSha256 != JsonHash(field.Options) ||
            audit.ParentSha256 != JsonHash(audit.ParentField) || audit.ParentField.Algorithm != RefinedAlgorithm ||
            audit.ParentField.InputSha256 != field.InputSha256 || !audit.ParentField.Axis.SequenceEqual(field.Axis) ||
            audit.ParentField.AxisMode != field.AxisMode || !ResidualOptionsMatch(audit.ParentField.Options, field.Options))
            throw new InvalidDataException("Unbound residual-recycling parent/recipe.");
        // The parent is validated on its own before its components, amplitudes and metrics serve
        // as the reference for every later comparison.
        audit.ParentField.Validate();
        var policy = field.Options.ResidualRefinement;
        // A freshly constructed audit supplies the only accepted Objective, Optimizer and Scope
        // values, so changing those defaults changes which saved fields still load.
        var frozen = new DosyFieldResidualRefinementAudit();
        int n = field.Components.Length;
        // Budget arithmetic, for example with 3 outer iterations: ShapeTrials must be 24,
        // CoefficientQpCalls at most 25 times MaximumConstraintRounds and exactly the initial
        // rounds plus every trial's rounds, and SolverIterations must equal all those rounds'
        // iterations summed. A removal entry is recomputed too: its coefficient lies in [0,
        // InactiveCoefficientThreshold], its removed norm equals that coefficient exactly, and
        // Eligible matches the two policy limits. n == 0 is rejected.
        if (audit.Objective != frozen.Objective || audit.Optimizer != frozen.Optimizer || audit.Scope != frozen.Scope ||
            audit.Slots != n || n != audit.ParentField.Components.Length || n == 0 || audit.PositiveAtoms != field.ActiveAtoms ||
            audit.InitialCoefficientsUnitL2.Length != n || audit.InitialAmplitudePerUnitCoefficient.Length != n ||
            audit.RecycledSlots.Distinct().Count() != audit.RecycledSlots.Length ||
            audit.RecycledSlots.Any(k => k < 0 || k >= n) || audit.Progress.Length > policy.MaximumOuterIterations ||
            audit.ShapeTrials != audit.Progress.Sum(p => p.Trials.Length) || audit.ShapeTrials != 8 * audit.Progress.Length ||
            audit.CoefficientQpCalls < 1 || audit.CoefficientQpCalls > (1 + audit.ShapeTrials) * policy.CoefficientQp.MaximumConstraintRounds ||
            audit.InitialQpProgress.Length < 1 || audit.InitialQpProgress.Length > policy.CoefficientQp.MaximumConstraintRounds ||
            audit.CoefficientQpCalls != audit.InitialQpProgress.Length + audit.Progress.Sum(p => p.Trials.Sum(t => t.QpProgress.Length)) ||
            field.SolverIterations != audit.InitialQpProgress.Sum(p => p.QpIterations) +
                audit.Progress.Sum(p => p.Trials.Sum(t => t.QpProgress.Sum(b => b.QpIterations))) ||
            audit.RemovalAudit.Select(r => r.Slot).Distinct().Count() != audit.RemovalAudit.Length ||
            audit.RemovalAudit.Any(r => r.Slot < 0 || r.Slot >= n) ||
            audit.RemovalAudit.Any(r => !double.IsFinite(r.InitialUnitL2Coefficient + r.RemovedWeightedL2RelativeNorm +
                    r.RemovedPeakOverMaximumOriginalDensity + r.RemovedObjectiveAbsoluteChange) ||
                r.InitialUnitL2Coefficient < 0 || r.InitialUnitL2Coefficient > policy.InactiveCoefficientThreshold ||
                r.RemovedWeightedL2RelativeNorm != r.InitialUnitL2Coefficient ||
                r.RemovedPeakOverMaximumOriginalDensity < 0 || r.RemovedObjectiveAbsoluteChange < 0 ||
                r.Eligible != (r.RemovedPeakOverMaximumOriginalDensity <= policy.MaximumRemovedDensityFraction &&
                    r.RemovedObjectiveAbsoluteChange <= policy.MaximumRemovedObjectiveChange)))
            throw new InvalidDataException("Invalid residual-slot removal/budget audit.");
        // Each parent amplitude must factor into a coefficient in [0, 1] times a positive
        // amplitude per unit. A slot has a removal entry exactly when its coefficient is at or
        // below the threshold; with threshold 0.01, a coefficient of 0.001 needs an entry and 0.02
        // must have none.
        for (int k = 0; k < n; k++)
        {
            if (!double.IsFinite(audit.InitialCoefficientsUnitL2[k]) || audit.InitialCoefficientsUnitL2[k] < 0 ||
                audit.InitialCoefficientsUnitL2[k] > 1 || !double.IsFinite(audit.InitialAmplitudePerUnitCoefficient[k]) ||
                audit.InitialAmplitudePerUnitCoefficient[k] <= 0 ||
                !PeakNear(audit.InitialCoefficientsUnitL2[k] * audit.InitialAmplitudePerUnitCoefficient[k],
                    audit.ParentField.Components[k].Amplitude) ||
                audit.RemovalAudit.Any(r => r.Slot == k && r.InitialUnitL2Coefficient != audit.InitialCoefficientsUnitL2[k]) ||
                (audit.InitialCoefficientsUnitL2[k] <= policy.InactiveCoefficientThreshold) !=
                audit.RemovalAudit.Any(r => r.Slot == k))
                throw new InvalidDataException("Original negligible-slot coefficients are not bound to the preserved V4 amplitudes.");
        }
        // Trial history: recycled slots must be eligible, outer steps are numbered 1, 2, ..., and
        // each step has 8 trials with distinct factor pairs from {1,2}×{1,2,4,8}, which has
        // exactly 8 members, so every pair appears once. Convergence and strict-target flags are
        // recomputed per trial. The adopted steps' slots, in order, must equal RecycledSlots, and
        // no slot is revisited.
        if (audit.RecycledSlots.Any(k => !audit.RemovalAudit.Any(r => r.Slot == k && r.Eligible)) ||
            audit.Progress.Select((p, i) => p.Outer == i + 1 && p.Slot >= 0 && p.Slot < n &&
                audit.RemovalAudit.Any(r => r.Slot == p.Slot && r.Eligible) && p.Trials.Length == 8 &&
                double.IsFinite(p.ResidualPpm) && double.IsFinite(p.ResidualQ) && p.ResidualQ > 0 &&
                p.ResidualPpm >= audit.ParentField.Components[p.Slot].MinimumPpm &&
                p.ResidualPpm <= audit.ParentField.Components[p.Slot].MaximumPpm &&
                p.Trials.Select(t => (t.SigmaPpmFactor, t.SigmaLogQFactor)).Distinct().Count() == 8 &&
                p.Trials.All(t => t.SigmaPpmFactor is 1 or 2 &&
                    t.SigmaLogQFactor is 1 or 2 or 4 or 8) &&
                p.Trials.All(t => PeakMetricsValid(t.Metrics) && double.IsFinite(t.KktResidual) && t.KktResidual >= 0 &&
                    t.QpConverged == (t.HessianPositiveDefinite && t.KktResidual <= policy.CoefficientQp.OptimalityTolerance) &&
                    t.StrictTargetsReached == (t.QpConverged && t.Metrics.RelativeError <= field.Options.TargetRelativeError &&
                        t.Metrics.PositivePeakResidual <= Math.Max(2 * field.Options.MinimumPeakFraction,
                            .2 * field.Options.TargetRelativeError)))).Any(b => !b) ||
            !audit.Progress.Where(p => p.Decision == "adopted_detached_shape_trial").Select(p => p.Slot)
                .SequenceEqual(audit.RecycledSlots) ||
            audit.Progress.Select(p => p.Slot).Distinct().Count() != audit.Progress.Length)
            throw new InvalidDataException("Invalid residual recycling trial history.");
        foreach (var step in audit.Progress)
        {
            // Only two decision strings are accepted; an adopted step needs exactly one Selected
            // trial and any other step none.
            bool selectedExists = step.Decision == "adopted_detached_shape_trial";
            if (step.Decision is not ("adopted_detached_shape_trial" or "no_strict_peak_improvement_with_unchanged_global_guard")||
                step.Trials.Count(t => t.Selected) != (selectedExists ? 1 : 0)) throw new InvalidDataException("Residual trial selection is missing or ambiguous.");
            if (selectedExists)
            {
                // Single cannot fail here because the count was just checked. No other converged
                // trial within the error target may order strictly before the selected one under
                // CompareResidualCandidates; ties are allowed.
                var selected = step.Trials.Single(t => t.Selected);
                if (!selected.QpConverged || selected.Metrics.RelativeError > field.Options.TargetRelativeError ||
                    step.Trials.Any(t => t.QpConverged && t.Metrics.RelativeError <= field.Options.TargetRelativeError &&
                        CompareResidualCandidates(t.Metrics, t.SigmaPpmFactor, t.SigmaLogQFactor,
                            selected.Metrics, selected.SigmaPpmFactor, selected.SigmaLogQFactor, field.Options) < 0))
                    throw new InvalidDataException("Residual trial selection does not minimize the frozen strict-feasibility/objective ordering.");
            }
        }
        // Same limit as in the trial check: MinimumPeakFraction 0.01 and TargetRelativeError 0.2
        // give max(0.02, 0.04) = 0.04.
        double peakLimit = Math.Max(2 * field.Options.MinimumPeakFraction, .2 * field.Options.TargetRelativeError);
        // QP rows are 2n box rows followed by one row per cut cell; n = 5 with 3 cuts gives 13
        // rows.
        var q = audit.CurrentQp; int cells = 2 * n + q.CutCellIndices.Length;
        // ResidualCell is a flattened ppm-major index into the original grid: with 10 axis
        // entries, cell 37 is ppm row 3 and axis entry 7. The product is taken as long so large
        // grids cannot overflow int.
        if (audit.OriginalPpm.Length != q.OriginalPpmCells ||
            (audit.OriginalPpm.Any(p => !double.IsFinite(p)) ||
             audit.Progress.Any(p => p.ResidualCell < 0 ||
                 p.ResidualCell >= (long)audit.OriginalPpm.Length * field.Axis.Length ||
                 p.ResidualPpm != audit.OriginalPpm[p.ResidualCell / field.Axis.Length] ||
                 p.ResidualQ != field.Axis[p.ResidualCell % field.Axis.Length])))
            throw new InvalidDataException("Residual-cell trace does not match the bound original ppm/axis coordinates.");
        // Shape rules: Hessian is n×n row-major and CutRows is cells×n, and bounds and multipliers
        // have one entry per row. Round i+1 carries i constraints, so certificate round r implies
        // r − 1 cuts. The margin must equal that exact constant. Candidate must match the QP
        // metrics, and Final must match Candidate when adopted or Before otherwise. Before and
        // Final are tied to the parent's and the field's recorded metrics.
        if (q.Schema != "pelbetor.residual-recycling-qp.v1" || q.Components.Length != n ||
            q.CoefficientsUnitL2.Length != n || q.AmplitudePerUnitCoefficient.Length != n ||
            q.Hessian.Length != n * n || q.Correlation.Length != n || q.CutRows.Length != cells * n ||
            q.CutBounds.Length != cells || q.DualMultipliers.Length != cells ||
            q.OriginalAxisCells != field.Axis.Length || q.OriginalPpmCells < audit.ParentField.FitPpmPoints ||
            q.CutCellIndices.Any(c => c < 0 || c >= (long)q.OriginalAxisCells * q.OriginalPpmCells) ||
            q.CutCellIndices.Distinct().Count() != q.CutCellIndices.Length ||
            q.ConstraintInwardMargin != 7.105427357601002e-15 ||
            q.Progress.Length < 1 || q.Progress.Length > policy.CoefficientQp.MaximumConstraintRounds ||
            q.CertificateRound < 1 || q.CertificateRound > q.Progress.Length || q.CutCellIndices.Length != q.CertificateRound - 1 ||
            q.Progress.Sum(p => p.QpIterations) != q.QpIterations ||
            q.Progress.Select((p, i) => p.Round != i + 1 || p.Constraints != i || p.QpIterations < 0 ||
                p.QpIterations > policy.CoefficientQp.MaximumQpIterations ||
                !double.IsFinite(p.RelativeError + p.PositivePeakResidual + p.KktResidual) ||
                p.RelativeError < 0 || p.PositivePeakResidual < 0 || p.KktResidual < 0).Any(b => b) ||
            q.Hessian.Concat(q.Correlation).Concat(q.CoefficientsUnitL2).Concat(q.AmplitudePerUnitCoefficient)
                .Concat(q.CutRows).Concat(q.CutBounds).Concat(q.DualMultipliers).Any(v => !double.IsFinite(v)) ||
            !PeakMetricsValid(q.Metrics) || !PeakMetricsValid(audit.Before) || !PeakMetricsValid(audit.Candidate) || !PeakMetricsValid(audit.Final) ||
            !PeakMetricsNear(audit.Candidate, q.Metrics) || !PeakMetricsNear(audit.Final, audit.CandidateAdopted ? audit.Candidate : audit.Before) ||
            !PeakNear(audit.Before.RelativeError, audit.ParentField.RelativeError) ||
            !PeakNear(audit.Before.PositivePeakResidual, audit.ParentField.DictionaryAudit.FullResolutionPeakResidual) ||
            !PeakNear(audit.Before.RelativeAreaError, audit.ParentField.RelativeAreaError) ||
            !PeakNear(audit.Before.Objective, audit.ParentField.RefinementAudit.FinalObjective) ||
            !PeakNear(audit.Final.RelativeError, field.RelativeError) || !PeakNear(audit.Final.RelativeAreaError, field.RelativeAreaError) ||
            !PeakNear(audit.Final.PositivePeakResidual, field.DictionaryAudit.FullResolutionPeakResidual))
            throw new InvalidDataException("Residual-recycling final QP dimensions or metrics are inconsistent.");
        for (int k = 0; k < n; k++)
        {
            // prior is the component as the QP solved it; source is the parent's component in the
            // same slot.
            var prior = q.Components[k]; var source = audit.ParentField.Components[k];
            bool r = audit.RecycledSlots.Contains(k);
            if (r)
            {
                // Exactly one match exists because RecycledSlots equals the adopted steps' slots
                // and slots are unique per step.
                var step = audit.Progress.Single(p => p.Slot == k && p.Decision == "adopted_detached_shape_trial");
                var tr = step.Trials.Single(t => t.Selected);
                // The log10 clamp uses only finite positive axis values: an axis spanning 1e-10 to
                // 1e-8 clamps to [-10, -8], so ResidualQ 5e-9 gives about -8.30.
                double ppm = Math.Clamp(step.ResidualPpm, source.MinimumPpm, source.MaximumPpm);
                double logq = Math.Clamp(Math.Log10(step.ResidualQ), field.Axis.Where(v => double.IsFinite(v) && v > 0).Select(v => Math.Log10(v)).Min(),
                    field.Axis.Where(v => double.IsFinite(v) && v > 0).Select(v => Math.Log10(v)).Max());
                // Width is min(max(minimum, option maximum), factor × minimum): minimum 0.01,
                // option maximum 0.015 and factor 2 give min(0.015, 0.02) = 0.015. Comparisons are
                // exact, so the proposal must be computed with these same expressions.
                double ppmWidth = Math.Min(Math.Max(audit.ParentField.RefinementAudit.MinimumSigmaPpm[k], field.Options.MaximumSigmaPpm),
                    tr.SigmaPpmFactor * audit.ParentField.RefinementAudit.MinimumSigmaPpm[k]);
                double logWidth = Math.Min(Math.Max(audit.ParentField.RefinementAudit.MinimumSigmaLog10Q[k], field.Options.MaximumSigmaLog10),
                    tr.SigmaLogQFactor * audit.ParentField.RefinementAudit.MinimumSigmaLog10Q[k]);
                if (prior.Ppm != ppm || prior.Log10Q != logq || prior.SigmaPpm != ppmWidth || prior.SigmaLog10Q != logWidth)
                    throw new InvalidDataException("Recycled geometry does not equal its uniquely selected residual cell and frozen width proposal.");
            }
            // Every slot's amplitude must be exactly coefficient times amplitude per unit, and
            // support bounds and BoundaryLimited are unchanged. A slot that was not recycled may
            // differ from its source only in amplitude, through the record with-expression. The
            // final component must be prior when the candidate was adopted and the parent's
            // otherwise.
            if (q.CoefficientsUnitL2[k] < 0 || q.CoefficientsUnitL2[k] > 1 || q.AmplitudePerUnitCoefficient[k] <= 0 ||
                prior.Amplitude != q.CoefficientsUnitL2[k] * q.AmplitudePerUnitCoefficient[k] ||
                !double.IsFinite(prior.Amplitude + prior.Ppm + prior.Log10Q + prior.SigmaPpm + prior.SigmaLog10Q) ||
                prior.MinimumPpm != source.MinimumPpm || prior.MaximumPpm != source.MaximumPpm ||
                prior.BoundaryLimited != source.BoundaryLimited ||
                (!r && prior != source with { Amplitude = prior.Amplitude }) ||
                prior.Ppm < source.MinimumPpm || prior.Ppm > source.MaximumPpm ||
                prior.Log10Q < field.Axis.Where(v => double.IsFinite(v) && v > 0).Select(v => Math.Log10(v)).Min() ||
                prior.Log10Q > field.Axis.Where(v => double.IsFinite(v) && v > 0).Select(v => Math.Log10(v)).Max() ||
                prior.SigmaPpm < audit.ParentField.RefinementAudit.MinimumSigmaPpm[k] ||
                prior.SigmaLog10Q < audit.ParentField.RefinementAudit.MinimumSigmaLog10Q[k] ||
                prior.SigmaPpm > Math.Max(field.Options.MaximumSigmaPpm, audit.ParentField.RefinementAudit.MinimumSigmaPpm[k]) ||
                prior.SigmaLog10Q > Math.Max(field.Options.MaximumSigmaLog10, audit.ParentField.RefinementAudit.MinimumSigmaLog10Q[k]) ||
                Math.Abs(q.Hessian[k * n + k] - 1) > 1e-10 ||
                field.Components[k] != (audit.CandidateAdopted ? prior : source))
                throw new InvalidDataException("Residual recycling changed an ineligible shape, floor, support or final amplitude.");
            // Gram entries must lie in [0, 1 + 1e-10] and be symmetric within 1e-12.
            for (int j = 0; j < n; j++)
                if (q.Hessian[k * n + j] < 0 || q.Hessian[k * n + j] > 1.0000000001 ||
                    Math.Abs(q.Hessian[k * n + j] - q.Hessian[j * n + k]) > 1e-12) throw new InvalidDataException("Invalid residual-QP Gram matrix.");
        }
        for (int row = 0; row < cells; row++)
        {
            // Box rows are fixed: rows below n are identity rows with bound 0, the next n are
            // negated identity rows with bound -1; for n = 2, row 3 must be [0, -1].
            if (row < 2 * n)
            {
                for (int k = 0; k < n; k++) if (q.CutRows[row * n + k] != (row < n ? (row == k ? 1 : 0) : (row - n == k ? -1 : 0)))
                        throw new InvalidDataException("Residual QP box row changed.");
                if (q.CutBounds[row] != (row < n ? 0 : -1)) throw new InvalidDataException("Residual QP box bound changed.");
            }
            else
            {
                // A cut row must be nonnegative with unit Euclidean norm within 1e-10 and a
                // positive bound.
                double norm = 0;
                for (int k = 0; k < n; k++)
                {
                    double v = q.CutRows[row * n + k];
                    if (v < 0) throw new InvalidDataException("Negative original-cell peak operator.");
                    norm += v * v;
                }
                if (Math.Abs(norm - 1) > 1e-10 || q.CutBounds[row] <= 0)
                    throw new InvalidDataException("Invalid original-cell residual cut.");
            }
        }
        // The certificate is recomputed from the saved arrays and compared with each recorded
        // violation norm and the KKT residual.
        var cert = Certificate(q.Hessian, q.Correlation, field.Options.RegularizationRelative, q.CoefficientsUnitL2,
            q.CutRows, q.CutBounds, q.DualMultipliers);
        // The convergence, feasibility, criterion and adoption flags are all recomputed rather
        // than trusted. The positive atom count must match the final components, and the other
        // refinement audits and the execution record must be absent. Status and stopping reason
        // must agree with adoption.
        if (!PeakNear(cert.Primal,
            q.PrimalViolation) || !PeakNear(cert.Dual, q.DualViolation) ||
            !PeakNear(cert.Stationarity, q.StationarityInfinityNorm) ||
            !PeakNear(cert.Complementarity, q.ComplementarityInfinityNorm) || !PeakNear(cert.Kkt, q.KktResidual) ||
            q.HessianPositiveDefinite != PositiveDefiniteGram(q.Hessian, n) ||
            q.QpConverged != (q.HessianPositiveDefinite && q.KktResidual <= policy.CoefficientQp.OptimalityTolerance) ||
            q.FullCellPeakViolation != Math.Max(0, q.Metrics.PositivePeakResidual - peakLimit) ||
            q.FullCellPeakFeasible != (q.FullCellPeakViolation == 0) ||
            q.GlobalCriterionPassed != (q.Metrics.RelativeError <= field.Options.TargetRelativeError) ||
            q.PeakCriterionPassed != (q.Metrics.PositivePeakResidual <= peakLimit) ||
            audit.CandidateAdopted != (q.QpConverged && q.GlobalCriterionPassed && q.PeakCriterionPassed) ||
            audit.PositiveAtoms != field.Components.Count(c => c.Amplitude > 0) ||
            field.RefinementAudit != null || field.PeakRefinementAudit != null ||
            field.DictionaryAudit.Execution != null ||
            field.Status != (audit.CandidateAdopted ? "target_reached" : "residual_refinement_requires_review") ||
            audit.StoppingReason is not ("strict_global_and_peak_targets_reached" or "initial_box_or_peak_qp_uncertified" or
                "no_unused_initially_negligible_slot_in_residual_ppm_segment" or "no_admissible_residual_recycling_improvement" or
                "outer_iteration_budget") || (audit.StoppingReason == "strict_global_and_peak_targets_reached") != audit.CandidateAdopted)
            throw new InvalidDataException("Residual QP certificate, strict acceptance or final status contradicts the saved model.");
        // Runs only for a converged QP, as a further requirement on the Gram matrix.
        if (q.QpConverged) RequirePositiveDefiniteGram(q.Hessian, n);
        // Objective is 0.5 + Σ(reg − corr_k)c_k + 0.5·cᵀHc; n = 1, H = 1, corr 0.8, reg 0, c = 0.8
        // gives 0.5 − 0.64 + 0.32 = 0.18.
        double objective = .5;
        for (int k = 0; k < n; k++)
        {
            objective += (field.Options.RegularizationRelative - q.Correlation[k]) * q.CoefficientsUnitL2[k];
            for (int j = 0; j < n; j++) objective += .5 * q.CoefficientsUnitL2[k] * q.Hessian[k * n + j] * q.CoefficientsUnitL2[j];
        }
        if (Math.Abs(objective - q.Metrics.Objective) > 1e-10)
            throw new InvalidDataException("Residual QP objective is not bound to its certificate.");
        // Execution and FullResolutionPeakResidual are blanked on both clones before hashing,
        // because those are the two entries allowed to differ; the peak residual was already tied
        // to Final above.
        var currentDictionary = AnalysisRunner.Clone(field.DictionaryAudit);
        currentDictionary.Execution = null; currentDictionary.FullResolutionPeakResidual = 0;
        var parentDictionary = AnalysisRunner.Clone(audit.ParentField.DictionaryAudit);
        parentDictionary.Execution = null; parentDictionary.FullResolutionPeakResidual = 0;
        if (JsonHash(currentDictionary) != JsonHash(parentDictionary) ||
            field.DictionaryAtoms != audit.ParentField.DictionaryAtoms ||
            field.DictionaryResourceLimited != audit.ParentField.DictionaryResourceLimited)
            throw new InvalidDataException("Residual continuation altered historical catalogue metadata.");
    }
}
