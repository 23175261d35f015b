/*
 * Gathers, in a fixed sequence, every reason a flow-corrected distribution may not yet be
 * computed, worded in Spanish or English. Each check appends text to one list instead of returning
 * early. Exceptions thrown by validation helpers are caught and turned into entries, so one call
 * reports all gates. An empty result means no check objected, and repeated messages are collapsed
 * before returning.
 */
namespace PelbeTor.Core;

public static class FlowReviewReadiness
{
    // Read-only preflight: collects every blocking condition at once so a
    // researcher does not receive repeated refusals after confirmation.
    public static String[] Check(FlowAudit audit, FlowDiagnosis d, FlowModelFit? model, String note,
        double min, double max, int bins, bool current, String language)
    {
        bool es = language == "es";
        var issues = new List<String>();
        // A stale flag from the caller, or any schema string other than this exact version, marks
        // the review as outdated.
        if (!current || audit.Schema != "resinatonce.flow.v6")
            issues.Add(es ? "Contexto o revisión antiguos: vuelva a Analizar convección." :
                "Context or review is outdated: Analyze convection again.");
        if (d.Input.IsReference)
            issues.Add(es ? "Seleccione una señal de muestra; las referencias se comprueban como controles." :
                "Select a sample signal; standards are checked as controls.");
        // If any ramp has unverified moments, ValidateEncoding is skipped entirely. It runs only
        // when every ramp is verified, and any exception it throws becomes a message carrying that
        // exception's text.
        if (audit.Study.Request.Encoding is null || d.Input.Ramps.Any(r => !r.MomentVerified))
            issues.Add(es ? "Codificación física pendiente: importe primeros momentos SI derivados de la secuencia y coherencia RF, con revisión documentada. La plantilla vacía no es una calibración." :
                "Physical encoding pending: import SI first moments derived from the sequence and RF coherence with documented review. An empty template is not a calibration.");
        else
            try { ConvectionDataService.ValidateEncoding(audit.Study.Request); }
            catch (Exception e) { issues.Add((es ? "Revisar codificación: " : "Review encoding: ") + e.Message); }
        // Each distinct reason is listed once with its label and a hint; reasons without a
        // specific hint get the generic pointer to Checks.
        if (!d.CanReviewInversion)
            foreach (String r in d.Reasons.Distinct())
                issues.Add(FlowLabels.Reason(r, es) + ". " + r switch
                {
                    "random_noise_not_verified" => es
                        ? "Abra Inspeccionar ruido; si hay correlación, importar momentos no resuelve este bloqueo."
                        : "Open Inspect noise; if noise is correlated, importing moments does not resolve this gate.",
                    "structured_or_large_residuals" or "complex_residual_not_explained_by_symmetric_flow" =>
                        es
                        ? "Revise curvas, fase y extracción; no fuerce el modelo simétrico ni cambie alfa para ocultarlo."
                        : "Review curves, phase and extraction; do not force the symmetric model or change alpha to hide this.",
                    "no_flow_correction_indicated" =>
                        es
                        ? "Continúe con el análisis molecular sin corrección por flujo."
                        : "Continue molecular analysis without flow correction.",
                    _ => es
                        ? "Consulte Comprobaciones antes de repetir el análisis."
                        : "Review Checks before repeating the analysis.",
                });
        if (!d.CanReviewInversion && d.Reasons.Length == 0)
            // The diagnosis failed its review gate without an itemised reason;
            // never leave the panel claiming readiness.
            issues.Add(es ? "La distribución aún no supera la revisión científica." :
                "Distribution has not passed scientific review.");
        // A null model gets its own message and skips both checks. ModelPassesChecks runs only
        // when the model is among the comparable ones.
        if (model is null)
            issues.Add(es ? "Seleccione un modelo físico. La distribución común sin flujo es sólo diagnóstica." :
                "Select a physical model. The common no-flow distribution is diagnostic only.");
        else if (!ConvectionDiagnostics.Comparable(d.Models, d.Input).Contains(model) || !ConvectionInversionService.ModelPassesChecks(model, d.Input))
            issues.Add(es ? "El modelo seleccionado no supera estabilidad, predicción o residuos. Consulte Modelos y sensibilidad." :
                "Selected model fails stability, prediction or residual checks. See Models and sensitivity.");
        AnalysisSettings s = audit.Study.Request.Settings;
        // All three settings must match at once; a single message covers any mismatch, and nothing
        // is changed here.
        if (s.InversionEngine != "native" || !InversionSettings.UsesTrain(s) || s.AlphaMode != "manual")
            issues.Add(es ? "Para esta inversión física seleccione nativo TRAIn y termFac manual, y vuelva a diagnosticar; no se cambiarán automáticamente." :
                "For this physical inversion select native TRAIn and manual termFac, then diagnose again; settings will not change automatically.");
        // The solvent is normalised before comparison, so any alias the catalogue maps to CDCl3
        // passes; the nucleus must be exactly "1H".
        if (audit.Study.Nucleus != "1H" || InternalReferenceCatalogue.NormalizeSolvent(audit.Study.Solvent) != "CDCl3")
            issues.Add(es ? "El modelo molecular disponible requiere 1H/CDCl3; esta matriz sólo permite diagnóstico." :
                "Available molecular model requires 1H/CDCl3; this matrix permits diagnosis only.");
        // Independent checks over the current selection of standards.
        try
        {
            // The first failing standard throws and ends this block, so at most one reference
            // problem is reported per call. The per-diagnosis loop below sits outside the try and
            // still runs.
            ReferenceCombination.ValidateAcrossRamps(audit.Study.Request.Samples, audit.Study.Solvent, s.ReferenceCombinationMode, true);
            foreach (SampleConfiguration sample in audit.Study.Request.Samples)
                foreach (ReferenceSelection standard in sample.References.Where(r => r.Enabled))
                {
                    // A missing review is thrown rather than added directly, so it shares the
                    // prefix and the handler used for Validate's own failures.
                    if (standard.Review is null)
                        throw new InvalidOperationException(standard.Label + ": " + (es ? "falta evidencia de referencia" : "reference evidence missing"));
                    standard.Review.Validate(sample, standard);
                }
        }
        catch (Exception e) { issues.Add((es ? "Referencias seleccionadas: " : "Selected standards: ") + e.Message); }
        // Every reference diagnosis not in the conditionally_estimable state is named by label,
        // independent of what the try block above reported.
        foreach (var own in audit.Diagnoses.Where(r => r.Input.IsReference && r.DState != "conditionally_estimable"))
            issues.Add((es ? "Referencia no cuantificable: " : "Standard not quantifiable: ") + own.Input.Label +
                (es ? ". Revise sus propios controles; no se elimina automáticamente." : ". Review its own checks; it is not removed automatically."));
        // Surrounding whitespace is trimmed first, so padding cannot reach the 30-character
        // minimum; note must not be null.
        if (note.Trim().Length < 30)
            issues.Add(es
                ? "Justificación insuficiente: documente codificación, extracción, estacionariedad y modelo (mínimo 30 caracteres). Escribir «Comprobación» no valida la corrección."
                : "Insufficient review note: document encoding, extraction, stationarity and model (at least 30 characters). A short label does not validate correction.");
        // IsFinite rejects NaN and infinities. For example, min 0.01, max 10 and 256 bins pass,
        // while min 0 or 600 bins fail.
        if (!double.IsFinite(min) || !double.IsFinite(max) || min <= 0 || max <= min || bins is < 64 or > 512)
            issues.Add(es ? "Revise Dmin > 0, Dmax > Dmin y 64–512 bins." : "Check Dmin > 0, Dmax > Dmin and 64–512 bins.");
        return [.. issues.Distinct()];
    }
}
