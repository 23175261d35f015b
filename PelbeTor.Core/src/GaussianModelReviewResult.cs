/*
 * Holds a saved Gaussian model review as init-only properties and renders it as English or Spanish
 * text. The System.Text.Json attributes omit two null members when the object is written. Describe
 * builds a compact summary from Field, Projection, Bands, GridSensitiveModes and the nested
 * Diagnostics. Detailed starts from Describe's output and appends full-precision lines for each
 * present section, band and grid-sensitive mode. Both methods only read properties. Null Field,
 * Projection or Diagnostics sections are skipped, and the two arrays default to empty so their
 * loops and filters can enumerate them directly.
 */
using System;
using System.Linq;

namespace PelbeTor.Core;

/// <summary>
/// Every property is init-only, so a built instance is not changed by either rendering method; they
/// can be called repeatedly with the same result.
/// </summary>
public sealed class GaussianModelReviewResult
{
    /// <summary>
    /// Fixed schema tag written with the serialized review; a reader can use it to tell which
    /// layout of fields to expect.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.gaussian-model-review.v1";
    /// <summary>
    /// The average-related strings default to empty rather than null, so serialized output always
    /// carries them.
    /// </summary>
    public string AverageRevisionId { get; init; } = "";
    public string AverageInputSha256 { get; init; } = "";
    public string AverageStatus { get; init; } = "";
    public string AxisMode { get; init; } = "";
    /// <summary>
    /// Defaults to the word "unknown"; Describe's closing sentence states unknown statistical
    /// support as fixed text rather than reading this value.
    /// </summary>
    public string StatisticalSupport { get; init; } = "unknown";
    public string ExperimentalValidation { get; init; } = "not-established";
    /// <summary>
    /// No default is set, so Field stays null unless assigned; both methods test it with a pattern
    /// and skip the whole field section when it is absent.
    /// </summary>
    public GaussianFieldReview Field { get; init; }
    /// <summary>
    /// Also null by default; when absent, Describe writes a "no saved lateral fit" sentence and
    /// skips every band-flag summary.
    /// </summary>
    public GaussianProjectionReview Projection { get; init; }
    /// <summary>
    /// Empty by default, so Describe's LINQ filters and Detailed's loop produce no band text until
    /// the array is filled.
    /// </summary>
    public GaussianBandReview[] Bands { get; init; } = System.Array.Empty<GaussianBandReview>();
    public GaussianGridModeReview[] GridSensitiveModes { get; init; } = System.Array.Empty<GaussianGridModeReview>();
    /// <summary>
    /// With WhenWritingNull, a review without residual diagnostics has no Diagnostics key in the
    /// JSON at all, rather than an explicit null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public GaussianResidualDiagnosticResult Diagnostics { get; init; }
    /// <summary>
    /// Same omission rule. Describe only checks that a reason is present and prints a fixed
    /// sentence; only Detailed quotes the reason text itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string DiagnosticsUnavailableReason { get; init; }
    /// <summary>
    /// Detailed ends with this property as its English closing paragraph; the Spanish closing is a
    /// separate literal, so changing Notice changes only the English text.
    /// </summary>
    public string Notice { get; init; } =
        "Saved-state diagnostics only; no fit, inversion, integrity-loader replay, cache write, validation or change of scientific state. Nearest maxima are geometric neighbours, not established identities or independent evidence. Unknown measurement support remains unknown.";

    /// <summary>
    /// Appends sentences in a fixed order: field, observed support, limits, refinement, projection,
    /// band flags, nested diagnostics, unavailable diagnostics and a closing disclaimer. Each
    /// sentence ends with a space so the pieces join into one paragraph.
    /// </summary>
    public string Describe(string language)
    {
        // Only the exact string "es" selects Spanish; "ES", "es-ES" or null all fall through to
        // English.
        bool es = language == "es";
        // This culture is used only by P below. Other numbers in the interpolated strings, such as
        // the KKT values with G3, are formatted with the thread's current culture.
        var c = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        // Formats a fraction as a percentage with two decimals, for example 0.0123 gives "1.23%"
        // under en-US. es-ES uses a comma as the decimal separator. A null value prints as the
        // localized word for unknown.
        string P(double? p) => p is double real ? real.ToString("P2", c) : (es ? "desconocido" : "unknown");
        var s = new System.Text.StringBuilder();
        // The field block runs only when Field is set. Its observed-support, limits and refinement
        // sentences are independent checks, so several may appear together.
        if (Field is { } f)
        {
            // Shows both the whole-field relative error and the full-resolution positive peak
            // residual, each against its own target.
            s.Append(es
                ? $"Campo 2D ({f.SavedStatus}): error global {P(f.RelativeError)} / objetivo {P(f.GlobalErrorTarget)}; pico residual {P(f.FullResolutionPositivePeakResidual)} / {P(f.PositivePeakTarget)}. "
                : $"2D field ({f.SavedStatus}): global error {P(f.RelativeError)} / target {P(f.GlobalErrorTarget)}; positive residual peak {P(f.FullResolutionPositivePeakResidual)} / {P(f.PositivePeakTarget)}. ");
            // Observed support is reported in addition to any refinement sentences below, unlike
            // Detailed, which picks a single phase.
            if (f.ObservedSupport is { } observed)
                s.Append(es
                    ? $"Soporte observado explícito: {observed.AddedSlots} bases de soporte propuestas; {observed.RetainedParentSlots} formas parentales conservadas. Candidato {(observed.CandidateAdopted ? "adoptado" : "no adoptado")}; parada '{observed.StoppingReason}'. Los intervalos observados y los límites de censura no completan una cola exterior ni identifican especies. "
                    : $"Explicit observed support: {observed.AddedSlots} proposed support bases; {observed.RetainedParentSlots} retained parent shapes. Candidate {(observed.CandidateAdopted ? "adopted" : "not adopted")}; stop '{observed.StoppingReason}'. Observed intervals and censoring limits do not complete an exterior tail or identify species. ");
            // Collects the names of the limit flags that are true. These flags are nullable, and
            // "is true" treats null the same as false, so unknown limits are not listed.
            var limits = new System.Collections.Generic.List<string>();
            if (f.CandidateCountLimitReached is true) limits.Add(es ? "catálogo" : "catalogue");
            if (f.StorageLimitReached is true) limits.Add(es ? "almacenamiento" : "storage");
            if (f.ActiveSelectionLimitReached is true) limits.Add(es ? "selecciones activas" : "active selections");
            if (f.CoefficientSweepLimitReached is true) limits.Add(es ? "pasadas de coeficientes" : "coefficient sweeps");
            // The sentence is written only when at least one limit was reached, for example
            // "Separate limits reached: catalogue, storage. ".
            if (limits.Count > 0)
                s.Append(es ? "Límites distintos alcanzados: " + string.Join(", ", limits) + ". " : "Separate limits reached: " + string.Join(", ", limits) + ". ");
            // Storage has three outcomes: listed above when true, this sentence when explicitly
            // false, and no mention at all when null.
            if (f.StorageLimitReached is false) s.Append(es ? "Almacenamiento no agotado. " : "Storage limit not reached. ");
            // The positive-coefficient count comes from the field itself, while the slot count and
            // seed limits come from the refinement object. The text marks the catalogue figures as
            // belonging to the seed.
            if (f.Refinement is { } refinement) s.Append(es
                ? $"Refinamiento nuevo: {refinement.Iterations} iteraciones, parada '{refinement.StoppingReason}', error inicial/final {P(refinement.InitialRelativeError)} / {P(refinement.FinalRelativeError)}; {f.PositiveAtoms} coeficientes positivos de {refinement.FinalAtoms} ranuras de semilla. Catálogo y límites pertenecen a la semilla conservada ({refinement.SeedCandidates} candidatos; límite de catálogo={refinement.SeedCandidateLimitReached}, de selecciones={refinement.SeedActiveSelectionLimitReached}), no a una búsqueda nueva. "
                : $"New refinement: {refinement.Iterations} iterations, stop '{refinement.StoppingReason}', initial/final error {P(refinement.InitialRelativeError)} / {P(refinement.FinalRelativeError)}; {f.PositiveAtoms} positive coefficients from {refinement.FinalAtoms} seed slots. Catalogue and limits belong to the retained seed ({refinement.SeedCandidates} candidates; catalogue limit={refinement.SeedCandidateLimitReached}, selection limit={refinement.SeedActiveSelectionLimitReached}), not a new search. ");
            // ResidualRefinement takes precedence: when it is present, PeakRefinement is not
            // described here even if it is also set.
            if (f.ResidualRefinement is { } residual)
            {
                // Shows recycled slots over total slots, for example 3 recycled out of 12 reads
                // "3/12". Certification wording follows CurrentQp.QpConverged, and the KKT
                // residual is printed with three significant digits.
                s.Append(es
                    ? $"Búsqueda acotada de reciclaje: {residual.RecycledSlots.Length}/{residual.Slots} ranuras propuestas para sustitución, {residual.Trials} pruebas; candidato {(residual.CandidateAdopted ? "adoptado" : "no adoptado")}, parada '{residual.StoppingReason}'. QP {(residual.CurrentQp.QpConverged ? "certificado" : "sin certificar")} para la geometría propuesta: KKT {residual.CurrentQp.KktResidual:G3}; no es convergencia global de formas ni validación física. "
                    : $"Bounded recycling search: {residual.RecycledSlots.Length}/{residual.Slots} slots proposed for replacement, {residual.Trials} trials; candidate {(residual.CandidateAdopted ? "adopted" : "not adopted")}, stop '{residual.StoppingReason}'. {(residual.CurrentQp.QpConverged ? "Certified" : "Uncertified")} QP for the proposed geometry: KKT {residual.CurrentQp.KktResidual:G3}; not global shape convergence or physical validation. ");
            }
            else if (f.PeakRefinement is { } peakRefinement)
            {
                // Reached only when there is no residual refinement. It reports positive
                // coefficients over slots plus QP rounds, iterations and the KKT residual.
                s.Append(es
                    ? $"Continuación de pico con formas V4 fijas: {peakRefinement.PositiveAtoms}/{peakRefinement.Slots} coeficientes positivos; {peakRefinement.ConstraintRounds} rondas, {peakRefinement.QpIterations} iteraciones QP, parada '{peakRefinement.StoppingReason}', KKT {peakRefinement.KktResidual:G3}; candidato {(peakRefinement.CandidateAdopted ? "adoptado" : "no adoptado")}. No es el gradiente proyectado de NNLS ni una validación experimental. "
                    : $"Peak continuation with fixed V4 shapes: {peakRefinement.PositiveAtoms}/{peakRefinement.Slots} positive coefficients; {peakRefinement.ConstraintRounds} rounds, {peakRefinement.QpIterations} QP iterations, stop '{peakRefinement.StoppingReason}', KKT {peakRefinement.KktResidual:G3}; candidate {(peakRefinement.CandidateAdopted ? "adopted" : "not adopted")}. This is not an NNLS projected gradient or experimental validation. ");
            }
        }
        // Everything from here down to the grid-mode sentence depends on Projection. When it is
        // null, only the fallback sentence after the else is written, and the band flags are not
        // summarized.
        if (Projection is { } p)
        {
            // Censored continuous terms are mentioned only for a positive count; zero produces no
            // sentence.
            if (p.CensoredContinuousTerms > 0)
                s.Append(es
                    ? $"{p.CensoredContinuousTerms} contribución(es) continua(s) censurada(s) separadas de los lóbulos cerrados; no son depósitos discretos ni especies. "
                    : $"{p.CensoredContinuousTerms} censored continuous contribution(s), separate from closed lobes; not discrete deposits or species. ");
            // A positive MixtureLobes count switches to lobe wording, which uses
            // GaussianBasisCount. Otherwise the count shown is GaussianBands. Both forms report
            // error, target and unassigned area fraction.
            s.Append(p.MixtureLobes > 0
                ? (es
                    ? $"Lateral ({p.SavedStatus}): {p.MixtureLobes} lóbulos descriptivos con {p.GaussianBasisCount} bases gaussianas positivas y {p.DiscreteSupports} soportes discretos; no son gaussianas individuales. Error {P(p.RelativeError)} / {P(p.TargetError)}; sin asignar {P(p.UnassignedAreaFraction)}. "
                    : $"Lateral ({p.SavedStatus}): {p.MixtureLobes} descriptive lobes with {p.GaussianBasisCount} positive Gaussian bases and {p.DiscreteSupports} discrete supports; not individual Gaussians. Error {P(p.RelativeError)} / {P(p.TargetError)}; unassigned {P(p.UnassignedAreaFraction)}. ")
                : (es
                    ? $"Lateral ({p.SavedStatus}): {p.GaussianBands} gaussianas y {p.DiscreteSupports} soportes discretos; error {P(p.RelativeError)} / {P(p.TargetError)}; sin asignar {P(p.UnassignedAreaFraction)}. "
                    : $"Lateral ({p.SavedStatus}): {p.GaussianBands} Gaussians and {p.DiscreteSupports} discrete supports; error {P(p.RelativeError)} / {P(p.TargetError)}; unassigned {P(p.UnassignedAreaFraction)}. "));
            // Exact match on "model"; any other source value, including null, skips the envelope
            // sentence.
            if (p.SourceRepresentation == "model")
                s.Append(es
                    ? $"Se ajusta la envolvente máx(original, campo), no el promedio invertido original: área añadida / señal original total (incluidos discretos) {P(p.ModelEnvelopeAddedAreaFraction)}. "
                    : $"The fit uses the max(original, field) envelope, not the original inverse mean: added area / total original signal (including deposits) {P(p.ModelEnvelopeAddedAreaFraction)}. ");
            // WidthCapHit is compared with true, so bands where it is null or false are left out
            // of the list of capped band ids.
            string[] capped = Bands.Where(b => b.WidthCapHit == true).Select(b => b.BandId).ToArray();
            if (capped.Length > 0) s.Append(es ? $"Cota local de anchura alcanzada: {string.Join(", ", capped)}. " : $"Local width bound reached: {string.Join(", ", capped)}. ");
            // The morphology status strings are matched exactly and case-sensitively; a band with
            // a different spelling is not listed.
            string[] tails = Bands.Where(b => b.SavedMorphologyStatus == "axis_censored").Select(b => b.BandId).ToArray();
            if (tails.Length > 0) s.Append(es ? $"Cola censurada por el eje: {string.Join(", ", tails)}. " : $"Axis-censored tail: {string.Join(", ", tails)}. ");
            string[] grid = Bands.Where(b => b.SavedMorphologyStatus == "grid_resolution_limited").Select(b => b.BandId).ToArray();
            if (grid.Length > 0) s.Append(es ? $"Resolución de malla limitante: {string.Join(", ", grid)}. " : $"Grid-resolution limited: {string.Join(", ", grid)}. ");
            // Bands marked as outside the matching tolerance are listed by id, with a clause
            // saying this does not mean the original maximum is absent.
            string[] displaced = Bands.Where(b => b.CorrespondenceDiagnostic == "displaced_matching_tolerance").Select(b => b.BandId).ToArray();
            if (displaced.Length > 0) s.Append(es ? $"Fuera de la tolerancia de coincidencia con el máximo original más próximo: {string.Join(", ", displaced)}; no implica ausencia de un máximo original. " : $"Outside the matching tolerance of the nearest original maximum: {string.Join(", ", displaced)}; this does not mean an original maximum is absent. ");
            // Only the number of grid-sensitive modes appears here; their individual values are
            // printed by Detailed.
            if (GridSensitiveModes.Length > 0) s.Append(es ? $"{GridSensitiveModes.Length} máximo(s) original(es) sensible(s) a la representación; no se añade otra gaussiana. " : $"{GridSensitiveModes.Length} original maximum/maxima sensitive to representation; no extra Gaussian is added. ");
        }
        else
            s.Append(es ? "Sin ajuste lateral guardado. " : "No saved lateral fit. ");
        // Reuses the nested diagnostics summary with the same language and adds a space so the
        // next sentence does not run on.
        if (Diagnostics is { } residualDiagnostics)
            s.Append(residualDiagnostics.Describe(language)).Append(' ');
        // Any non-null reason, even an empty string, triggers this fixed sentence; the reason text
        // itself appears only in Detailed.
        if (DiagnosticsUnavailableReason != null)
            s.Append(es
                ? "Diagnóstico residual adicional no disponible por metadatos incompletos o incoherentes; estados guardados conservados. "
                : "Additional residual diagnostic unavailable because metadata are incomplete or inconsistent; saved states retained. ");
        // The closing disclaimer is always appended, so the summary is never empty even when every
        // section is null.
        return s.Append(es
            ? "Estados guardados conservados; apoyo estadístico desconocido. Son descriptores, no especies ni validación experimental."
            : "Saved states retained; statistical support unknown. These are descriptors, not species or experimental validation.").ToString();
    }

    /// <summary>
    /// Returns Describe's full text first, then adds line-broken sections. Each section begins with
    /// AppendLine, so the summary paragraph stays intact as the first line.
    /// </summary>
    public string Detailed(string language)
    {
        // Uses the same exact-"es" test as Describe, so both parts of the output are always in the
        // same language.
        bool es = language == "es";
        // G17 with the invariant culture gives round-trippable digits and a dot decimal point in
        // both languages; for example 0.1 prints as 0.10000000000000001. Null prints as unknown.
        string N(double? v) => v?.ToString("G17", System.Globalization.CultureInfo.InvariantCulture) ?? (es ? "desconocido" : "unknown");
        // Three-valued rendering: true, false and null each produce distinct text. Spanish and
        // English both use "no" for false.
        string B(bool? v) => v is true ? (es ? "sí" : "yes") : v is false ? (es ? "no" : "no") : (es ? "desconocido" : "unknown");
        // Integer counterpart of N for nullable counts, formatted with the invariant culture and
        // no grouping.
        string I(long? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? (es ? "desconocido" : "unknown");
        // Seeding the builder with Describe means every summary sentence also appears in the
        // detailed text.
        var s = new System.Text.StringBuilder(Describe(language));
        if (Field is { } fd)
        {
            // Only one field phase is detailed, chosen in this order: observed support, residual
            // refinement, peak refinement, refinement, then the plain catalogue counters.
            s.AppendLine().Append(es ? "Ejecución descriptiva del campo (no convergencia de la inversión): " : "Descriptive field execution (not inverse convergence): ");
            if (fd.ObservedSupport is { } observed)
            {
                // The QP certificate of the observed-support run supplies convergence, full-cell
                // feasibility, KKT residual and the global and peak criteria.
                GaussianQpCertificateReview q = observed.CurrentQp;
                s.Append(es
                    ? $"Soporte observado nuevo: padre '{observed.ParentAlgorithm}' / '{observed.ParentStatus}'; formas parentales={observed.RetainedParentSlots}, bases propuestas={observed.AddedSlots}, candidato adoptado={B(observed.CandidateAdopted)}, parada='{observed.StoppingReason}'. Error global inicial/final={N(observed.BeforeRelativeError)}/{N(observed.FinalRelativeError)}, pico inicial/final={N(observed.BeforePositivePeakResidual)}/{N(observed.FinalPositivePeakResidual)}. QP certificado={B(q.QpConverged)}, factibilidad de todas las celdas={B(q.FullCellPeakFeasible)}, KKT={N(q.KktResidual)}; criterios global/pico del candidato={B(q.GlobalCriterionPassed)}/{B(q.PeakCriterionPassed)}. Censura y anchura exterior siguen sin resolver; no hay aceptación física. "
                    : $"New observed support: parent '{observed.ParentAlgorithm}' / '{observed.ParentStatus}'; retained parent shapes={observed.RetainedParentSlots}, proposed bases={observed.AddedSlots}, candidate adopted={B(observed.CandidateAdopted)}, stop='{observed.StoppingReason}'. Initial/final global error={N(observed.BeforeRelativeError)}/{N(observed.FinalRelativeError)}, initial/final peak={N(observed.BeforePositivePeakResidual)}/{N(observed.FinalPositivePeakResidual)}. Certified QP={B(q.QpConverged)}, full-cell feasibility={B(q.FullCellPeakFeasible)}, KKT={N(q.KktResidual)}; candidate global/peak criteria={B(q.GlobalCriterionPassed)}/{B(q.PeakCriterionPassed)}. Censoring and exterior width remain unresolved; no physical acceptance. ");
            }
            else if (fd.ResidualRefinement is { } r)
            {
                // The certificate here belongs to the proposed recycled geometry. Its violation,
                // stationarity and complementarity norms are printed in full precision.
                GaussianQpCertificateReview q = r.CurrentQp;
                // Recycled slot indices are zero-based and joined with commas; an empty array
                // renders as two quotes with nothing between them.
                s.Append(es
                    ? $"Búsqueda acotada de reciclaje desde '{r.ParentAlgorithm}' / '{r.ParentStatus}': {r.Slots} ranuras, {r.PositiveAtoms} coeficientes positivos; ranuras propuestas para sustitución (índices desde cero)='{string.Join(",", r.RecycledSlots)}', pruebas={r.Trials}, candidato adoptado={B(r.CandidateAdopted)}, parada='{r.StoppingReason}'. Error global inicial/final={N(r.BeforeRelativeError)}/{N(r.FinalRelativeError)}, pico inicial/final={N(r.BeforePositivePeakResidual)}/{N(r.FinalPositivePeakResidual)}. QP para la geometría propuesta, no para la búsqueda global de formas: rondas={q.ConstraintRounds}, iteraciones={q.QpIterations}, certificado={B(q.QpConverged)}, factibilidad de todas las celdas={B(q.FullCellPeakFeasible)}, violación primal/dual={N(q.PrimalViolation)}/{N(q.DualViolation)}, estacionariedad={N(q.StationarityInfinityNorm)}, complementariedad={N(q.ComplementarityInfinityNorm)}, KKT={N(q.KktResidual)}. No es el gradiente NNLS ni una validación física. "
                    : $"Bounded recycling search from '{r.ParentAlgorithm}' / '{r.ParentStatus}': {r.Slots} slots, {r.PositiveAtoms} positive coefficients; proposed replacement slots (zero-based)='{string.Join(",", r.RecycledSlots)}', trials={r.Trials}, candidate adopted={B(r.CandidateAdopted)}, stop='{r.StoppingReason}'. Initial/final global error={N(r.BeforeRelativeError)}/{N(r.FinalRelativeError)}, initial/final peak={N(r.BeforePositivePeakResidual)}/{N(r.FinalPositivePeakResidual)}. QP for the proposed geometry, not a global shape search: rounds={q.ConstraintRounds}, iterations={q.QpIterations}, certified={B(q.QpConverged)}, full-cell feasibility={B(q.FullCellPeakFeasible)}, primal/dual violation={N(q.PrimalViolation)}/{N(q.DualViolation)}, stationarity={N(q.StationarityInfinityNorm)}, complementarity={N(q.ComplementarityInfinityNorm)}, KKT={N(q.KktResidual)}. Not an NNLS gradient or physical validation. ");
                // Separates the certificate round from the total round count and marks box-only
                // fallback. The text states that peak feasibility is not taken from a box-only
                // certificate.
                s.Append(es
                    ? $"Las rondas listadas incluyen todos los intentos QP; el punto certificado pertenece a la ronda {q.CertificateRound}. Retorno a QP certificado sólo con caja={B(q.CertifiedBoxFallback)}; parada QP='{q.StoppingReason}'. La factibilidad de pico es un control separado y no se deduce del certificado de caja. "
                    : $"Listed rounds include every QP attempt; the certified point belongs to round {q.CertificateRound}. Certified box-only QP fallback={B(q.CertifiedBoxFallback)}; QP stop='{q.StoppingReason}'. Peak feasibility is a separate control, not inferred from a box-only certificate. ");
            }
            else if (fd.PeakRefinement is { } q)
                s.Append(es
                    ? $"Fase QP actual con formas V4 fijas: padre '{q.ParentAlgorithm}' / '{q.ParentStatus}'; ranuras={q.Slots}, coeficientes positivos={q.PositiveAtoms}, rondas={q.ConstraintRounds}, iteraciones QP={q.QpIterations}, parada='{q.StoppingReason}', candidato adoptado={B(q.CandidateAdopted)}, QP certificado={B(q.QpConverged)}, factibilidad en todas las celdas={B(q.FullCellPeakFeasible)}, criterios global/pico={B(q.GlobalCriterionPassed)}/{B(q.PeakCriterionPassed)}; violación primal={N(q.PrimalViolation)}, dual={N(q.DualViolation)}, estacionariedad={N(q.StationarityInfinityNorm)}, complementariedad={N(q.ComplementarityInfinityNorm)}, residuo KKT={N(q.KktResidual)}. Error global inicial/final={N(q.BeforeRelativeError)}/{N(q.FinalRelativeError)}; pico inicial/final={N(q.BeforePositivePeakResidual)}/{N(q.FinalPositivePeakResidual)}. No se reutiliza el gradiente NNLS ni el historial del optimizador V4 como prueba QP. "
                    : $"Current fixed-V4-shape QP phase: parent '{q.ParentAlgorithm}' / '{q.ParentStatus}'; slots={q.Slots}, positive coefficients={q.PositiveAtoms}, rounds={q.ConstraintRounds}, QP iterations={q.QpIterations}, stop='{q.StoppingReason}', candidate adopted={B(q.CandidateAdopted)}, certified QP={B(q.QpConverged)}, full-cell feasibility={B(q.FullCellPeakFeasible)}, global/peak criteria={B(q.GlobalCriterionPassed)}/{B(q.PeakCriterionPassed)}; primal violation={N(q.PrimalViolation)}, dual={N(q.DualViolation)}, stationarity={N(q.StationarityInfinityNorm)}, complementarity={N(q.ComplementarityInfinityNorm)}, KKT residual={N(q.KktResidual)}. Initial/final global error={N(q.BeforeRelativeError)}/{N(q.FinalRelativeError)}; initial/final peak={N(q.BeforePositivePeakResidual)}/{N(q.FinalPositivePeakResidual)}. NNLS gradients and V4 optimizer history are not reused as QP evidence. ");
            else if (fd.Refinement is { } refinement)
                s.Append(es
                    ? $"Fase actual de refinamiento, no catálogo/NNLS de la semilla: iteraciones={refinement.Iterations}, evaluaciones={refinement.Evaluations}, pasos aceptados={refinement.AcceptedSteps}, parada='{refinement.StoppingReason}', gradiente proyectado={N(refinement.ProjectedGradientInfinityNorm)}, gradiente de coeficientes={N(refinement.CoefficientProjectedGradientInfinityNorm)}, objetivo inicial/final={N(refinement.InitialObjective)}/{N(refinement.FinalObjective)}, objetivo no creciente={B(refinement.ObjectiveNonincreasing)}, SSE no creciente={B(refinement.WeightedSseNonincreasing)}. Semilla '{refinement.SeedAlgorithm}' / '{refinement.SeedStatus}': candidatos={refinement.SeedCandidates}; límite de catálogo={B(refinement.SeedCandidateLimitReached)}, límite de selecciones={B(refinement.SeedActiveSelectionLimitReached)}. Soporte de la nueva búsqueda: {refinement.SupportPolicy} "
                    : $"Current refinement phase, not seed catalogue/NNLS: iterations={refinement.Iterations}, evaluations={refinement.Evaluations}, accepted steps={refinement.AcceptedSteps}, stop='{refinement.StoppingReason}', projected gradient={N(refinement.ProjectedGradientInfinityNorm)}, coefficient gradient={N(refinement.CoefficientProjectedGradientInfinityNorm)}, initial/final objective={N(refinement.InitialObjective)}/{N(refinement.FinalObjective)}, objective nonincreasing={B(refinement.ObjectiveNonincreasing)}, SSE nonincreasing={B(refinement.WeightedSseNonincreasing)}. Seed '{refinement.SeedAlgorithm}' / '{refinement.SeedStatus}': candidates={refinement.SeedCandidates}; catalogue limit={B(refinement.SeedCandidateLimitReached)}, selection limit={B(refinement.SeedActiveSelectionLimitReached)}. New search support: {refinement.SupportPolicy} ");
            else
            {
                s.Append(es
                    ? $"{fd.SavedStatus}; candidatos admitidos/máximo={I(fd.AdmittedCandidates)}/{I(fd.MaximumCandidates)}, examinados={I(fd.ExaminedCandidates)}, sin examinar={I(fd.UnexaminedCandidates)}; átomos positivos={fd.PositiveAtoms}, selecciones/máximo={I(fd.SelectedAtoms)}/{fd.MaximumPositiveAtoms}; entradas almacenadas={I(fd.StorageEntries)}, equivalente expandido por celdas={I(fd.ExpandedCellEquivalentEntries)}; pasadas de coeficientes={I(fd.LastCoefficientSweeps)}, criterio de cambio de coeficientes={B(fd.LastCoefficientsConverged)}, gradiente proyectado={N(fd.ProjectedGradientRelative)}. "
                    : $"{fd.SavedStatus}; candidates admitted/max={I(fd.AdmittedCandidates)}/{I(fd.MaximumCandidates)}, examined={I(fd.ExaminedCandidates)}, unexamined={I(fd.UnexaminedCandidates)}; positive atoms={fd.PositiveAtoms}, selected/max={I(fd.SelectedAtoms)}/{fd.MaximumPositiveAtoms}; storage entries={I(fd.StorageEntries)}, expanded-cell equivalent={I(fd.ExpandedCellEquivalentEntries)}; coefficient sweeps={I(fd.LastCoefficientSweeps)}, coefficient-change criterion={B(fd.LastCoefficientsConverged)}, projected gradient={N(fd.ProjectedGradientRelative)}. ");
                // Explains that catalogue, selection, storage and coefficient-sweep criteria are
                // judged separately, so a reader does not merge them.
                s.Append(es
                    ? "Catálogo, selecciones, memoria y estacionariedad de coeficientes son criterios diferentes. "
                    : "Catalogue, selections, memory and coefficient stationarity are separate criteria. ");
            }
        }
        // A null MeasuredKernelDiagnostic is replaced with the localized word for unknown. Both
        // relative L2 values use N, so they print with full precision.
        if (Projection is { } pr)
            s.AppendLine().Append(es
                ? $"{pr.SavedStatus}; representación='{pr.SourceRepresentation}'; L2 de proyección activa frente a original={N(pr.ActiveVsOriginalRelativeL2)}; L2 de suma gaussiana guardada frente a original={N(pr.GaussianSumVsOriginalRelativeL2)}; revisión morfológica guardada={B(pr.SavedMorphologyReviewRequired)}; revisión de codificación medida={B(pr.SavedMeasuredEncodingReviewRequired)}; diagnóstico del operador medido='{pr.MeasuredKernelDiagnostic ?? "desconocido"}'. "
                : $"{pr.SavedStatus}; source='{pr.SourceRepresentation}'; active-vs-original projection L2={N(pr.ActiveVsOriginalRelativeL2)}; saved Gaussian sum-vs-original L2={N(pr.GaussianSumVsOriginalRelativeL2)}; saved morphology review={B(pr.SavedMorphologyReviewRequired)}; measured encoding review={B(pr.SavedMeasuredEncodingReviewRequired)}; measured kernel diagnostic='{pr.MeasuredKernelDiagnostic ?? "unknown"}'. ");
        // Writes one line per band. A censored shape takes precedence, then the exact kind
        // "gaussian-mixture-lobe", then the single-Gaussian form.
        foreach (var b in Bands)
        {
            // Censored contributions report a one-sided shape instead of a symmetric width; the
            // text states they are zero outside the observed interval.
            if (b.CensoredShape is { } censored)
                s.AppendLine().Append(es
                    ? $"{b.BandId}: contribución continua censurada '{censored.Side}', logQ de extremo/valle={N(censored.EndpointLog)}/{N(censored.ValleyLog)}, semialtura interior={N(censored.HalfHeightLog)}, parámetro de forma unilateral={N(censored.SigmaLog)}, semialtura en bins={N(censored.OneSidedHalfHeightBins)}. Cero fuera del intervalo observado; no es FWHM simétrico, máximo cerrado ni especie. "
                    : $"{b.BandId}: censored continuous contribution '{censored.Side}', endpoint/valley logQ={N(censored.EndpointLog)}/{N(censored.ValleyLog)}, inward half-height={N(censored.HalfHeightLog)}, one-sided shape parameter={N(censored.SigmaLog)}, half-height bins={N(censored.OneSidedHalfHeightBins)}. Zero outside the observed interval; not a symmetric FWHM, closed maximum or species. ");
            else if (b.Kind == "gaussian-mixture-lobe")
            {
                // For lobes, the equivalent sigma is the FWHM divided by 2.35482, the Gaussian
                // FWHM-to-sigma factor. The null-conditional accesses on NearestOriginal make
                // missing neighbours print as unknown instead of failing.
                s.AppendLine().Append(es
                    ? $"{b.BandId}: lóbulo como suma de {b.GaussianBasisCount} bases; sigma gaussiana única=no aplicable; FWHM/2,35482 equivalente (sólo descriptor)={N(b.EquivalentFwhmSigmaLog)}; '{b.SavedMorphologyStatus ?? "desconocido"}'; '{b.CorrespondenceDiagnostic}'; máximo del perfil logQ={N(b.LogCenter)}; vecino original distancia/tolerancia={N(b.NearestOriginal?.Distance)}/{N(b.NearestOriginal?.MatchingTolerance)}; cota de sigma por base={N(b.LocalWidthCap)}, alcanzada por alguna base={B(b.WidthCapHit)}. "
                    : $"{b.BandId}: lobe formed by {b.GaussianBasisCount} bases; single Gaussian sigma=not applicable; equivalent FWHM/2.35482 (descriptor only)={N(b.EquivalentFwhmSigmaLog)}; '{b.SavedMorphologyStatus ?? "unknown"}'; '{b.CorrespondenceDiagnostic}'; profile-peak logQ={N(b.LogCenter)}; original-neighbour distance/tolerance={N(b.NearestOriginal?.Distance)}/{N(b.NearestOriginal?.MatchingTolerance)}; per-basis sigma cap={N(b.LocalWidthCap)}, reached by any basis={B(b.WidthCapHit)}. ");
                // A null BasisComponents is replaced with an empty array, so the lobe line then
                // has no basis entries; otherwise each basis adds amplitude, centre and sigma.
                foreach (DosyProjectionGaussianBasis basis in b.BasisComponents ?? System.Array.Empty<DosyProjectionGaussianBasis>())
                    s.Append(es
                        ? $"Base: amplitud={N(basis.Amplitude)}, logQ={N(basis.LogCenter)}, sigma={N(basis.SigmaLog)}. "
                        : $"Basis: amplitude={N(basis.Amplitude)}, logQ={N(basis.LogCenter)}, sigma={N(basis.SigmaLog)}. ");
            }
            else
                s.AppendLine().Append(es
                    ? $"{b.BandId}: '{b.SavedMorphologyStatus ?? "auditoría histórica no disponible"}'; '{b.CorrespondenceDiagnostic}'; logQ ajustado={N(b.LogCenter)}, sigma={N(b.SigmaLog)}; logQ del máximo original más próximo={N(b.NearestOriginal?.LogCenter)}, distancia/tolerancia={N(b.NearestOriginal?.Distance)}/{N(b.NearestOriginal?.MatchingTolerance)}; logQ del máximo activo más próximo={N(b.NearestActive?.LogCenter)}; cota de anchura del máximo activo más próximo={N(b.LocalWidthCap)}, cota alcanzada={B(b.WidthCapHit)}, límite del centro alcanzado={B(b.CenterSupportBoundHit)}. "
                    : $"{b.BandId}: '{b.SavedMorphologyStatus ?? "historical audit unavailable"}'; '{b.CorrespondenceDiagnostic}'; fitted logQ={N(b.LogCenter)}, sigma={N(b.SigmaLog)}; nearest original logQ={N(b.NearestOriginal?.LogCenter)}, distance/tolerance={N(b.NearestOriginal?.Distance)}/{N(b.NearestOriginal?.MatchingTolerance)}; nearest active logQ={N(b.NearestActive?.LogCenter)}; nearest-active width cap={N(b.LocalWidthCap)}, cap hit={B(b.WidthCapHit)}, centre bound hit={B(b.CenterSupportBoundHit)}. ");
        }
        // Each grid-sensitive mode gets its own line with the diagnostic tag, original centre,
        // FWHM in bins and prominence fraction.
        foreach (var mode in GridSensitiveModes)
            s.AppendLine().Append(es
                ? $"'{mode.Diagnostic}': logQ original={N(mode.LogCenter)}, FWHM en bins={N(mode.FwhmInBins)}, prominencia={N(mode.ProminenceFraction)}. "
                : $"'{mode.Diagnostic}': original logQ={N(mode.LogCenter)}, FWHM bins={N(mode.FwhmInBins)}, prominence={N(mode.ProminenceFraction)}. ");
        // Nested residual diagnostics add their own detailed text on a new line, in the same
        // language.
        if (Diagnostics is { } diagnosticEvidence)
            s.AppendLine().Append(diagnosticEvidence.Detailed(language));
        // Unlike Describe, this quotes the stored reason verbatim inside single quotes.
        if (DiagnosticsUnavailableReason is { } unavailableReason)
            s.AppendLine().Append(es
                ? $"Motivo técnico del diagnóstico adicional no disponible: '{unavailableReason}'. Los estados y controles guardados se muestran sin promoverlos ni reinterpretarlos. "
                : $"Technical reason for unavailable additional diagnostics: '{unavailableReason}'. Saved states and controls are shown without promotion or reinterpretation. ");
        // Always ends with the disclaimer: the Spanish literal for "es", otherwise the Notice
        // property.
        return s.AppendLine().Append(es
            ? "Sólo diagnóstico del estado guardado: sin ajuste, inversión, replay de integridad, escritura de caché, validación ni cambio del estado científico. Los máximos más próximos son vecinos geométricos, no identidades establecidas ni evidencia independiente. El apoyo en las mediciones permanece desconocido."
            : Notice).ToString();
    }
}
