/*
 * Turns a fitted multi-Gaussian field into bilingual report text and defines the options that
 * steer such a fit. Review and FigureReview first ask NeedsReview whether a warning is due and
 * return an empty string when it is not. Review builds a full sentence and usually appends
 * ExecutionSummary, while FigureReview builds a one-line caption. Both pick the first audit
 * present, in a fixed order: observed support, residual recycling, peak refinement, then the older
 * kinds. DosyFieldOptions holds the budgets, and its defaults differ between objects built in code
 * and objects read from JSON. Validate checks ranges and which sub-options each protocol allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;

namespace PelbeTor.Core;

/// <summary>
/// Every member is static and reads only the field passed in, so the same field always gives the
/// same text for a given language.
/// </summary>
public static class DosyFieldGuidance
{
    /// <summary>
    /// Only the exact lowercase string "es" selects Spanish, and any other value gets English,
    /// including "ES", "es-ES" and null.
    /// </summary>
    private static bool Es(string language) => language == "es";

    /// <summary>
    /// Returns false for null fields and for the three statuses that have nothing to describe. For
    /// "target_reached" with the global error within target, it asks for review only when the
    /// full-resolution peak residual exceeds the peak target. Every other status asks for review.
    /// NotNullWhen(true) lets callers use field without a null check after a true result.
    /// </summary>
    private static bool NeedsReview(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] DosyGaussianField? field)
    {
        if (field is null ||
            field.Status is "no_signal_supported" or "empty" or "no_continuous_support")
            return false;
        // The test is a negated greater-than, so a NaN RelativeError also enters this branch and
        // is judged only by the peak residual.
        if (field.Status == "target_reached" &&
            !(field.RelativeError > field.Options.TargetRelativeError))
        {
            // When there is no DictionaryAudit, residual is null and the lifted comparison below
            // yields false, so a target_reached field with no audit needs no review.
            var residual = field.DictionaryAudit?.FullResolutionPeakResidual;
            // The peak target is the larger of twice the minimum peak fraction and a fifth of the
            // global target. With the defaults 0.003 and 0.06 this gives max(0.006, 0.012) =
            // 0.012, that is 1.2%. The same formula is repeated in ExecutionSummary, Review and
            // FigureReview, so all four must change together.
            var peakTarget = Math.Max(field.Options.MinimumPeakFraction * 2.0,
                field.Options.TargetRelativeError * 0.2);
            return residual > peakTarget;
        }
        return true;
    }

    /// <summary>
    /// The P2 format multiplies by 100 and keeps two decimals, so 0.0123 prints as 1.23% in en-US
    /// and with a decimal comma under es-ES.
    /// </summary>
    private static string Percent(double value, bool es)
        => value.ToString("P2", CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US"));
    /// <summary>
    /// The pass/fail word comes from the caller's flag and is not recomputed from value and target.
    /// Some callers pass value &lt;= target, and others pass a flag stored in an audit.
    /// </summary>
    private static string Criterion(double value, double target, bool passed, bool es)
        => $"{Percent(value, es)} / {Percent(target, es)} ({(passed ? (es ? "cumple" : "pass") : (es ? "no cumple" : "fail"))})";

    /// <summary>
    /// Maps a stored stopping-reason code to readable text. An unknown code or a null
    /// StoppingReason falls to the discard arm and reads as "not recorded".
    /// </summary>
    private static string Stop(DosyDictionaryExecutionAudit
        e, bool es)
    {
        var stop = e.StoppingReason switch
        {
            "active_atom_limit" => es
                ? "límite de selecciones activas"
                : "active-selection limit",
            "coefficient_stationary" => es
                ? "sin candidato con correlación suficiente"
                : "no candidate with sufficient correlation",
            "target_reached" => es
                ? "objetivos descriptivos agrupados alcanzados"
                : "grouped descriptive targets reached",
            "unresolved_support_retained" => es
                ? "sin átomos admisibles; soporte original conservado"
                : "no admissible atoms; original support retained",
            "censored_support_requires_review" => es
                ? "máximos en el borde; anchura exterior no identificable"
                : "boundary maxima; outside width not identifiable",
            "selection_iteration_limit" => es
                ? "límite de intentos de selección y reciclado"
                : "selection/recycling attempt limit",
            "refinement_iteration_limit" => es
                ? "límite de iteraciones del refinamiento"
                : "refinement iteration limit",
            "refinement_stationary" => es
                ? "criterio de gradiente del refinamiento"
                : "refinement gradient criterion",
            "refinement_line_search_stalled" => es
                ? "búsqueda de paso del refinamiento detenida"
                : "refinement line search stalled",
            _ => es ? "no registrada" : "not recorded"
        };
        return stop;
    }

    /// <summary>
    /// Text-report execution summary for the stored stopping calculation.
    /// It reports only its stored counters; it does not profile, refit,
    /// validate species, or convert a stopping criterion into physical
    /// evidence.
    /// </summary>
    public static string ExecutionSummary(
        DosyGaussianField field,
        string language)
    {
        // Only the first audit found is described, and the later branches are skipped even when
        // those audits are also set. Every returned string begins with a space because callers
        // append it directly after a status or prefix.
        if (field.ObservedSupportAudit is GaussianFieldObservedSupportAudit support)
        {
            var es = Es(language);
            // CurrentQp supplies both the convergence flag and the KKT residual shown in the text.
            // Its "certified" wording covers only the coefficients for the fixed shapes.
            var qp = support.CurrentQp;
            var peakTarget = Math.Max(field.Options.MinimumPeakFraction * 2.0,
                field.Options.TargetRelativeError * 0.2);
            return es
                ? $" Soporte observado explícito: {support.RetainedParentSlots} formas anteriores conservadas y {support.AddedSlots} bases fijas propuestas desde las celdas medidas. Candidato {(support.CandidateAdopted ? "adoptado por mejora numérica" : "no adoptado; modelo anterior conservado")}; parada '{support.StoppingReason}'. Criterios finales: global {Criterion(support.Final.RelativeError, field.Options.TargetRelativeError, support.Final.RelativeError <= field.Options.TargetRelativeError, true)}; pico residual positivo {Criterion(support.Final.PositivePeakResidual, peakTarget, support.Final.PositivePeakResidual <= peakTarget, true)}. QP {(qp.QpConverged ? "certificado" : "sin certificar")}, KKT {qp.KktResidual.ToString("G4")}; esto sólo certifica los coeficientes para las formas fijas propuestas, no el modelo físico ni la inversión. Fuera del soporte medido no se añade señal."
                : $" Explicit observed support: {support.RetainedParentSlots} previous shapes retained and {support.AddedSlots} fixed bases proposed from measured cells. Candidate {(support.CandidateAdopted ? "adopted for numerical improvement" : "not adopted; previous model retained")}; stop '{support.StoppingReason}'. Final criteria: global {Criterion(support.Final.RelativeError, field.Options.TargetRelativeError, support.Final.RelativeError <= field.Options.TargetRelativeError, false)}; positive peak residual {Criterion(support.Final.PositivePeakResidual, peakTarget, support.Final.PositivePeakResidual <= peakTarget, false)}. {(qp.QpConverged ? "Certified" : "Uncertified")} QP, KKT {qp.KktResidual.ToString("G4")}; this certifies coefficients for the proposed fixed shapes only, not the physical model or inversion. No signal is added outside measured support.";
        }

        if (field.ResidualRefinementAudit
            is DosyFieldResidualRefinementAudit residualRecycling)
        {
            var es = Es(language);
            var qp = residualRecycling.CurrentQp;
            // The full-resolution residual from the dictionary audit takes precedence. The
            // recycling audit's own final residual is used only when no dictionary audit exists.
            var finalPeak = field.DictionaryAudit?.FullResolutionPeakResidual
                ?? residualRecycling.Final.PositivePeakResidual;
            var peakTarget = Math.Max(field.Options.MinimumPeakFraction * 2.0,
                field.Options.TargetRelativeError * 0.2);
            return es
                ? $" Búsqueda acotada de reciclaje de ranuras: {residualRecycling.RecycledSlots.Length}/{field.Components.Length} propuestas para sustitución; {field.ActiveAtoms} coeficientes positivos. Candidato {(residualRecycling.CandidateAdopted ? "adoptado" : "no adoptado; se conserva el padre V4")}; parada '{residualRecycling.StoppingReason}'. Criterios finales en celdas originales: error global {Criterion(field.RelativeError, field.Options.TargetRelativeError, field.RelativeError <= field.Options.TargetRelativeError, true)}; pico residual positivo {Criterion(finalPeak, peakTarget, finalPeak <= peakTarget, true)}. QP {(qp.QpConverged ? "certificado" : "sin certificar")} para la geometría propuesta, KKT {qp.KktResidual.ToString("G4")}; no es convergencia global de formas ni gradiente NNLS. Los átomos numéricos no son especies."
                : $" Bounded slot-recycling search: {residualRecycling.RecycledSlots.Length}/{field.Components.Length} proposed replacements; {field.ActiveAtoms} positive coefficients. Candidate {(residualRecycling.CandidateAdopted ? "adopted" : "not adopted; V4 parent retained")}; stop '{residualRecycling.StoppingReason}'. Final original-cell criteria: global error {Criterion(field.RelativeError, field.Options.TargetRelativeError, field.RelativeError <= field.Options.TargetRelativeError, false)}; positive peak residual {Criterion(finalPeak, peakTarget, finalPeak <= peakTarget, false)}. {(qp.QpConverged ? "Certified" : "Uncertified")} QP for the proposed geometry, KKT {qp.KktResidual.ToString("G4")}; not global shape convergence or an NNLS gradient. Numerical atoms are not species.";
        }

        // Unlike the two branches above, the pass/fail labels here come from the flags stored in
        // the peak-refinement audit, not from comparing the printed value with the target.
        if (field.PeakRefinementAudit is DosyFieldPeakRefinementAudit peakRefinement)
        {
            var es = Es(language);
            var finalPeak = field.DictionaryAudit?.FullResolutionPeakResidual
                ?? peakRefinement.Final.PositivePeakResidual;
            var peakTarget = Math.Max(field.Options.MinimumPeakFraction * 2.0,
                field.Options.TargetRelativeError * 0.2);
            return es
                ? $" Continuación QP con formas V4 fijas; sólo coeficientes de {peakRefinement.Slots} ranuras. Candidato {(peakRefinement.CandidateAdopted ? "adoptado" : "no adoptado; se conserva el padre V4")}; parada '{peakRefinement.StoppingReason}'. Error global {Criterion(field.RelativeError, field.Options.TargetRelativeError, peakRefinement.GlobalCriterionPassed, true)}; pico residual positivo {Criterion(finalPeak, peakTarget, peakRefinement.PeakCriterionPassed, true)}. Rondas/iteraciones QP {peakRefinement.ConstraintRounds}/{peakRefinement.QpIterations}; KKT {peakRefinement.KktResidual.ToString("G4")}, {(peakRefinement.QpConverged ? "certificado" : "sin certificar")}. No es el gradiente proyectado NNLS ni la convergencia de la inversión."
                : $" Fixed-V4-shape QP continuation; coefficients only in {peakRefinement.Slots} slots. Candidate {(peakRefinement.CandidateAdopted ? "adopted" : "not adopted; V4 parent retained")}; stop '{peakRefinement.StoppingReason}'. Global error {Criterion(field.RelativeError, field.Options.TargetRelativeError, peakRefinement.GlobalCriterionPassed, false)}; positive peak residual {Criterion(finalPeak, peakTarget, peakRefinement.PeakCriterionPassed, false)}. QP rounds/iterations {peakRefinement.ConstraintRounds}/{peakRefinement.QpIterations}; KKT {peakRefinement.KktResidual.ToString("G4")}, {(peakRefinement.QpConverged ? "certified" : "uncertified")}. Not an NNLS projected gradient or inverse convergence.";
        }

        // The text has two parts: the current refinement's criteria and counters, then a note on
        // the retained seed field. The seed's catalogue limits are described as historical so they
        // are not read as the refinement's stop.
        if (field.RefinementAudit is DosyFieldRefinementAudit refinement)
        {
            var es = Es(language);
            var finalFullPeak = field.DictionaryAudit?.FullResolutionPeakResidual
                ?? refinement.FinalPositivePeakResidual;
            var peakTarget = Math.Max(field.Options.MinimumPeakFraction * 2.0,
                field.Options.TargetRelativeError * 0.2);
            return (es
                ? $" Fase actual: refinamiento en celdas originales, no búsqueda nueva de catálogo. Error global {Criterion(field.RelativeError, field.Options.TargetRelativeError, refinement.GlobalCriterionPassed, true)}; pico residual positivo {Criterion(finalFullPeak, peakTarget, refinement.PositivePeakCriterionPassed, true)}. Iteraciones/evaluaciones {refinement.Iterations}/{refinement.Evaluations}; parada '{refinement.StoppingReason}'; gradiente proyectado {refinement.ProjectedGradientInfinityNorm.ToString("G4")}. Coeficientes positivos finales {field.ActiveAtoms}; ranuras de semilla conservadas {refinement.FinalAtoms}. "
                : $" Current phase: original-cell refinement, not a new catalogue search. Global error {Criterion(field.RelativeError, field.Options.TargetRelativeError, refinement.GlobalCriterionPassed, false)}; positive peak residual {Criterion(finalFullPeak, peakTarget, refinement.PositivePeakCriterionPassed, false)}. Iterations/evaluations {refinement.Iterations}/{refinement.Evaluations}; stop '{refinement.StoppingReason}'; projected gradient {refinement.ProjectedGradientInfinityNorm.ToString("G4")}. Final positive coefficients {field.ActiveAtoms}; retained seed slots {refinement.FinalAtoms}. ") +
                (es
                ? $"Semilla conservada: {refinement.SeedField.DictionaryAtoms} candidatos, estado '{refinement.SeedField.Status}'. Sus límites de catálogo/selecciones son históricos, no la parada del refinamiento actual."
                : $"Retained seed: {refinement.SeedField.DictionaryAtoms} candidates, status '{refinement.SeedField.Status}'. Its catalogue/selection limits are historical, not the current refinement stop.");
        }

        // A field with no audit of any kind and no execution record gives an empty summary. Review
        // then prints only its own sentence around it.
        var execution = field.DictionaryAudit?.Execution;
        if (execution is null) return "";
        var es2 = Es(language);
        // The null-forgiving operator is justified because Execution was just read through
        // DictionaryAudit and found non-null.
        var audit = field.DictionaryAudit!;
        // This fallback compares against targets stored in the execution record rather than
        // recomputing them from Options. The text therefore reflects the targets in force when the
        // fit ran.
        var criteria = es2
            ? $" Criterios en celdas originales: error global {Criterion(field.RelativeError, execution.GlobalRelativeErrorTarget, execution.FullResolutionGlobalCriterionPassed, true)}; pico residual positivo {Criterion(audit.FullResolutionPeakResidual, execution.PositivePeakResidualTarget, execution.FullResolutionPeakCriterionPassed, true)}."
            : $" Original-cell criteria: global error {Criterion(field.RelativeError, execution.GlobalRelativeErrorTarget, execution.FullResolutionGlobalCriterionPassed, false)}; positive peak residual {Criterion(audit.FullResolutionPeakResidual, execution.PositivePeakResidualTarget, execution.FullResolutionPeakCriterionPassed, false)}.";
        var outcome = es2
            ? $" Parada: {Stop(execution, true)}; {execution.SelectedAtoms} selecciones, {field.ActiveAtoms} coeficientes positivos."
            : $" Stop: {Stop(execution, false)}; {execution.SelectedAtoms} selections, {field.ActiveAtoms} positive coefficients.";
        var coverage = es2
            ? $" Centros cubiertos {audit.CoveredCenters}/{audit.CandidateCenters}; plantillas examinadas {execution.ExaminedCandidates}/{execution.TemplateCandidates}, {execution.UnexaminedCandidates} sin examinar."
            : $" Centres covered {audit.CoveredCenters}/{audit.CandidateCenters}; templates examined {execution.ExaminedCandidates}/{execution.TemplateCandidates}, {execution.UnexaminedCandidates} unexamined.";
        // The sweep count is always printed against a fixed denominator of 300, whatever budget
        // was actually configured.
        string sweeps = es2
            ? $" Última optimización de coeficientes: {(execution.LastCoefficientsConverged ? "criterio de cambio alcanzado" : "criterio de cambio no alcanzado")} ({execution.LastCoefficientSweeps}/300 pasadas); gradiente proyectado relativo {execution.ProjectedGradientRelative.ToString("G4", CultureInfo.GetCultureInfo("es-ES"))}."
            : $" Last coefficient optimization: {(execution.LastCoefficientsConverged ? "change criterion reached" : "change criterion not reached")} ({execution.LastCoefficientSweeps}/300 sweeps); relative projected gradient {execution.ProjectedGradientRelative.ToString("G4", CultureInfo.GetCultureInfo("en-US"))}.";
        // Storage counters are printed only for the separable grouped-factor convention. Any other
        // convention contributes an empty string.
        var storage = audit.StorageConvention == "separable-original-grouped-factors-v1"
            ? es2
                ? $" Almacén separable: {audit.SparseEntries} entradas de factores ({audit.ExpandedCellEquivalentEntries} celdas expandidas equivalentes); {execution.SelectionAttempts} intentos, {execution.RecycledAtoms} selecciones nulas recicladas."
                : $" Separable storage: {audit.SparseEntries} factor entries ({audit.ExpandedCellEquivalentEntries} equivalent expanded cells); {execution.SelectionAttempts} attempts, {execution.RecycledAtoms} zero selections recycled."
            : "";
        // The parts are joined in a fixed order: criteria, stop, coverage, sweeps, storage. Each
        // part starts with its own leading space.
        return criteria + outcome + coverage + sweeps + storage;
    }

    /// <summary>
    /// Returns an empty string whenever NeedsReview says no review is due. Otherwise the text
    /// starts with a warning prefix and names the field's status.
    /// </summary>
    public static string Review(DosyGaussianField field, string language)
    {
        if (!NeedsReview(field)) return "";
        var es = Es(language);
        var prefix = es ? "⚠ Campo gaussiano: revisar. "
                        : "⚠ Gaussian field: review required. ";

        // The three continuation audits share one closing sentence. It says the original targets
        // are unchanged because these phases only adjust coefficients or geometry.
        if (field.ObservedSupportAudit is not null ||
            field.ResidualRefinementAudit is not null ||
            field.PeakRefinementAudit is not null)
        {
            return $"{prefix}[{field.Status}]{ExecutionSummary(field, language)}" +
                (es
                    ? " Los objetivos originales se mantienen; ruido, apoyo estadístico y validación experimental siguen sin establecerse."
                    : " Original targets remain unchanged; noise, statistical support and experimental validation remain unestablished.");
        }

        if (field.RefinementAudit is not null)
        {
            return $"{prefix}[{field.Status}]{ExecutionSummary(field, language)}" +
                (es
                    ? " El refinamiento descriptivo no cambia los objetivos ni la convergencia de la inversión; ruido y validación experimental siguen sin establecerse."
                    : " Descriptive refinement changes neither targets nor inverse convergence; noise and experimental validation remain unestablished.");
        }

        // Each exhausted budget flag adds one label. For example, catalogue and sweep limits
        // together give "candidate-catalogue limit; coefficient-sweep limit.", and no flags give a
        // sentence saying no budget ran out.
        if (field.DictionaryAudit?.Execution is
            DosyDictionaryExecutionAudit execution)
        {
            var limits = new List<string>();
            if (execution.CandidateCountLimitReached) limits.Add(
                es ? "límite del catálogo de candidatos" :
                "candidate-catalogue limit");
            // The label for a sparse-entry limit depends on the storage convention, so a separable
            // store reports its factor-storage limit instead.
            if (execution.SparseEntryLimitReached) limits.Add(
                field.DictionaryAudit.StorageConvention
                    == "separable-original-grouped-factors-v1"
                    ? es ? "límite de almacenamiento de factores separables" :
                      "separable-factor storage limit"
                    : es ? "límite de memoria dispersa"
                         : "sparse-storage limit");
            if (execution.ActiveSelectionLimitReached) limits.Add(
                es ? "límite de selecciones activas" :
                "active-selection limit");
            if (execution.CoefficientSweepLimitReached) limits.Add(
                es ? "límite de pasadas de coeficientes" :
                "coefficient-sweep limit");
            var cause = limits.Count == 0
                ? (es ? "No se agotó ningún presupuesto registrado."
                      : "No recorded budget was exhausted.")
                : string.Join("; ", limits) + ".";
            return $"{prefix}{cause} [{field.Status}]" +
                ExecutionSummary(field, language) +
                (es
                    ? " Es el ajuste descriptivo de un mapa ya invertido; no cambia la convergencia del solver de difusión ni valida ruido o especies."
                    : " This is a descriptive fit of an already inverted map; it does not change diffusion-solver convergence or validate noise or species.");
        }

        // With no execution record, the numbers are printed directly from the field. The peak
        // residual is added only when a dictionary audit exists, with its target rebuilt from the
        // current Options.
        var audit = field.DictionaryAudit;
        var detail = audit is null
            ? es ? $"Error global {Percent(field.RelativeError, true)} / {Percent(field.Options.TargetRelativeError, true)}. "
                 : $"Global error {Percent(field.RelativeError, false)} / {Percent(field.Options.TargetRelativeError, false)}. "
            : es ? $"Error global {Percent(field.RelativeError, true)} / {Percent(field.Options.TargetRelativeError, true)}; pico residual positivo {Percent(audit.FullResolutionPeakResidual, true)} / {Percent(Math.Max(field.Options.MinimumPeakFraction * 2.0, field.Options.TargetRelativeError * 0.2), true)}. Detalle histórico de parada no registrado; no se ha recalculado. "
                 : $"Global error {Percent(field.RelativeError, false)} / {Percent(field.Options.TargetRelativeError, false)}; positive peak residual {Percent(audit.FullResolutionPeakResidual, false)} / {Percent(Math.Max(field.Options.MinimumPeakFraction * 2.0, field.Options.TargetRelativeError * 0.2), false)}. Historical stopping details not recorded; no recalculation performed. ";
        // Here the status follows the detail text rather than appearing in brackets after the
        // prefix, as it does in the other branches.
        return $"{prefix}{detail}" +
            $"{field.Status}{(es ? ". No valida especies." : ". Does not validate species.")}";
    }

    /// <summary>
    /// Builds a compact caption joined by " · " that always carries the global error against its
    /// target. KKT values are shown with three significant digits instead of four.
    /// </summary>
    public static string FigureReview(DosyGaussianField field, string language)
    {
        if (!NeedsReview(field)) return "";
        var es = Es(language);
        var prefix = es ? "⚠ Campo gaussiano: REVISAR" : "⚠ Gaussian field: REVIEW";
        // Both languages use the same word "global", so only the percent formatting changes with
        // language here.
        var detail = $" · {(es ? "global" : "global")} {Percent(field.RelativeError, es)}/{Percent(field.Options.TargetRelativeError, es)}";
        var audit = field.DictionaryAudit;
        // The peak-residual pair is added only when a dictionary audit exists, using the same peak
        // target formula as NeedsReview.
        if (audit is not null)
            detail += $" · {(es ? "pico residual" : "peak residual")} {Percent(audit.FullResolutionPeakResidual, es)}/{Percent(Math.Max(field.Options.MinimumPeakFraction * 2.0, field.Options.TargetRelativeError * 0.2), es)}";
        // Uses the same precedence as ExecutionSummary for the three continuation audits. A field
        // carrying only RefinementAudit has no branch of its own and falls through to the
        // dictionary stop text below.
        if (field.ObservedSupportAudit is GaussianFieldObservedSupportAudit support)
            return prefix + detail + (es
                ? $" · soporte medido explícito · QP para formas fijas, KKT {support.CurrentQp.KktResidual.ToString("G3")} · parada '{support.StoppingReason}'. No valida especies."
                : $" · explicit measured support · fixed-shape QP, KKT {support.CurrentQp.KktResidual.ToString("G3")} · stop '{support.StoppingReason}'. Does not validate species.");
        if (field.ResidualRefinementAudit is DosyFieldResidualRefinementAudit
            residualRecycling)
            return prefix + detail + (es
                ? $" · reciclaje acotado · QP para geometría propuesta, KKT {residualRecycling.CurrentQp.KktResidual.ToString("G3")} · parada '{residualRecycling.StoppingReason}'. No valida especies."
                : $" · bounded recycling · QP for proposed geometry, KKT {residualRecycling.CurrentQp.KktResidual.ToString("G3")} · stop '{residualRecycling.StoppingReason}'. Does not validate species.");
        if (field.PeakRefinementAudit is DosyFieldPeakRefinementAudit
            peakRefinement)
            return prefix + detail + (es
                ? $" · QP de coeficientes con formas V4 fijas, KKT {peakRefinement.KktResidual.ToString("G3")} · parada '{peakRefinement.StoppingReason}'. No valida especies."
                : $" · fixed-V4-shape coefficient QP, KKT {peakRefinement.KktResidual.ToString("G3")} · stop '{peakRefinement.StoppingReason}'. Does not validate species.");
        // Without an execution record the caption says the stop was not recorded rather than
        // leaving the segment out.
        var stop = field.DictionaryAudit?.Execution is DosyDictionaryExecutionAudit
            execution
                ? " · " + Stop(execution, es)
                : es ? " · parada no registrada" : " · stop not recorded";
        return prefix + detail + stop +
            (es ? ". No valida especies." : ". Does not validate species.");
    }
}

/// <summary>
/// User-controlled budgets for the local multi-Gaussian estimator.
/// </summary>
public sealed class DosyFieldOptions : System.Text.Json.Serialization.IJsonOnDeserialized
{
    /// <summary>
    /// Built in code, options default to "dictionary-v3-separable". The supplied flag records
    /// whether the setter ever ran, whether from JSON or from code.
    /// </summary>
    private string _protocol = "dictionary-v3-separable";
    private bool _protocolSupplied;
    public string Protocol
    {
        get => _protocol;
        set { _protocol = value; _protocolSupplied = true; }
    }

    /// <summary>
    /// System.Text.Json calls this after it has filled the properties. A document that omits
    /// Protocol or MaximumComponents therefore gets "legacy-v1" and 48. For example, "{}" becomes
    /// legacy-v1 with 48 components, while new DosyFieldOptions() keeps dictionary-v3-separable
    /// with 128.
    /// </summary>
    void System.Text.Json.Serialization.IJsonOnDeserialized.OnDeserialized()
    {
        if (!_protocolSupplied) _protocol = "legacy-v1";
        if (!_maximumComponentsSupplied) _maximumComponents = 48;
    }
    /// <summary>
    /// Code-built default of 128, which OnDeserialized replaces with 48 when JSON does not supply a
    /// value.
    /// </summary>
    private int _maximumComponents = 128;
    private bool _maximumComponentsSupplied;
    /// <summary>
    /// The ranges for these budgets are enforced only by Validate, not by the setters, so any value
    /// can be stored until Validate runs.
    /// </summary>
    public int MaximumPpmPoints { get; set; } = 4096;
    public int MaximumAxisPoints { get; set; } = 512;
    public int MaximumDictionaryAtoms { get; set; } = 6000;
    public int MaximumComponents
    {
        get => _maximumComponents;
        set { _maximumComponents = value; _maximumComponentsSupplied = true; }
    }
    public double RegularizationRelative { get; set; } = 1e-5;
    /// <summary>
    /// TargetRelativeError and MinimumPeakFraction also feed the derived peak target used by the
    /// report text, which is max(2 × fraction, 0.2 × target).
    /// </summary>
    public double TargetRelativeError { get; set; } = 0.06;
    public double MinimumPeakFraction { get; set; } = 0.003;
    public double MaximumSigmaPpm { get; set; } = 0.4;
    public double MaximumSigmaLog10 { get; set; } = 0.6;
    /// <summary>
    /// Each optional sub-option block is left out of the JSON when null. Validate requires each
    /// block to be present exactly when its protocol is selected.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DosyFieldRefinementOptions? Refinement { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DosyFieldPeakRefinementOptions? PeakRefinement { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DosyFieldResidualRefinementOptions? ResidualRefinement { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DosyFieldObservedSupportOptions? ObservedSupport { get; set; }
    // Profile-walk rules read by the observed-support continuation.
    public DosyFieldFitOptions Fit { get; set; } = new();

    /// <summary>
    /// Throws ArgumentException on the first failed check. The general ranges come first, then each
    /// protocol is paired with its sub-options, and only then are the sub-options validated.
    /// </summary>
    public void Validate()
    {
        // The component cap is 256 under the V7 protocol and 128 otherwise, so a value of 200
        // passes only with V7. The IsFinite checks are needed because NaN fails every range
        // comparison and would otherwise slip through.
        if (Protocol is not ("dictionary-v1" or "dictionary-v2" or
            "dictionary-v3-separable" or "dictionary-v4-refined" or
            "dictionary-v5-peak-constrained" or
            "dictionary-v6-residual-recycled-peak-constrained" or
            "dictionary-v7-observed-boundary-support" or "legacy-v1") ||
            MaximumComponents < 1 || MaximumComponents > (Protocol ==
                "dictionary-v7-observed-boundary-support" ? 256 : 128) ||
            MaximumPpmPoints < 256 || MaximumPpmPoints > 16384 ||
            MaximumAxisPoints < 32 || MaximumAxisPoints > 2048 ||
            MaximumDictionaryAtoms < 16 || MaximumDictionaryAtoms > 20000 ||
            !double.IsFinite(RegularizationRelative) ||
            RegularizationRelative < 0 || RegularizationRelative > 0.1 ||
            !double.IsFinite(TargetRelativeError) || TargetRelativeError <= 0 ||
            TargetRelativeError >= 1 ||
            !double.IsFinite(MinimumPeakFraction) || MinimumPeakFraction <= 0 ||
            MinimumPeakFraction >= 1 ||
            !double.IsFinite(MaximumSigmaPpm) || MaximumSigmaPpm <= 0 ||
            !double.IsFinite(MaximumSigmaLog10) || MaximumSigmaLog10 <= 0)
            throw new ArgumentException(
                "Gaussian field: review component limit, resolution, relative error and positive widths.");
        // The continuous refinement belongs to its dedicated protocol.
        if ((Protocol == "dictionary-v4-refined") != (Refinement is not null))
            throw new ArgumentException(
                "Continuous refinement options belong only to dictionary-v4-refined.");
        // Runs only after the pairing check above, so Refinement is validated only under
        // dictionary-v4-refined.
        Refinement?.Validate();
        // Both V5 and V6 pairings are checked together before either block is validated. A stray
        // block under the wrong protocol is rejected with one shared message.
        if ((Protocol == "dictionary-v5-peak-constrained") != (PeakRefinement is not null) ||
            (Protocol == "dictionary-v6-residual-recycled-peak-constrained") != (ResidualRefinement is not null))
            throw new ArgumentException("Peak and residual continuation options belong only to their explicit protocols.");
        PeakRefinement?.Validate();
        ResidualRefinement?.Validate();
        if ((Protocol == "dictionary-v7-observed-boundary-support") !=
            (ObservedSupport is not null))
            throw new ArgumentException(
                "Observed-support options require their explicit V7 protocol.");
        // The V7 pairing check runs after the V5 and V6 checks, so a V7 field with a misplaced
        // PeakRefinement block fails on the earlier message.
        ObservedSupport?.Validate();
    }
}
