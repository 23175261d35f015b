/*
 * Turns a convection diagnosis into an immutable verdict record and renders it as Spanish or
 * English report text. From copies values out of a FlowDiagnosis, ordering ramps by DeltaMs and
 * choosing which fitted models define the displayed D range. Each text method checks Detection
 * first, then falls back to Reasons codes, Motion, SignedEvidence and CanInvert when Detection is
 * null or gives no answer. Text joins Title, Evidence, Impact, Recommendation, Limitations and the
 * complex summary into one block. The static Overview counts detection states across many
 * conclusions, keeping references separate.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using static PelbeTor.Core.ConvectionDiagnostics;

namespace PelbeTor.Core;

/// <summary>Evidence-graded operational verdict for a convection check. It is not an accuracy guarantee.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowConclusion(
    string Signal, double Ppm, bool Reference, bool Motion, bool SignedEvidence, string DState, bool CanInvert,
    string Model, double D, double DMinimum, double DMaximum, double FirstD, double LastD, double PercentChange,
    string[] Reasons, bool Screening = false)
{
    /// <summary>
    /// When this is null, every text method falls back to the Reasons codes and flags; From copies
    /// it straight from the diagnosis.
    /// </summary>
    public FlowDetectionEvidence? Detection { get; init; }
    /// <summary>
    /// Set by From only when the diagnosis has a ComplexReview, otherwise null; Text picks one by
    /// language, and null prints as an empty final line.
    /// </summary>
    public string? ComplexSummaryEs { get; init; }
    public string? ComplexSummaryEn { get; init; }
    // A grouped bilingual badge cannot state that ramps agree when the attenuation differences are not identifiable.
    public string CommonDStatus(string lang)
        => Detection?.NoCorrectionIndicated == true ? L(lang, "D aparente · sin corregir flujo", "Apparent D · no flow correction")
        : DState == "not_fitted" ? L(lang, "Aún no ajustada", "Not fitted yet")
        : Reasons.Contains("random_noise_not_verified") ? L(lang, "Pendiente: caracterizar ruido", "Pending: characterize noise")
        : Reasons.Contains("complex_signal_missing") ? L(lang, "Pendiente: señal compleja", "Pending: complex signal")
        : Reasons.Contains("model_dependent_D") ? L(lang, "No identificable entre modelos", "Not identifiable across models")
        : Reasons.Contains("structured_or_large_residuals") || Reasons.Contains("complex_residual_not_explained_by_symmetric_flow") ? L(lang, "Modelo insuficiente", "Model inadequate")
        : DState == "conditionally_estimable" ? D.ToString("G4", CultureInfo.GetCultureInfo(lang == "es" ? "es-ES" : "en-GB"))
        : L(lang, "Requiere revisión", "Review required");

    /// <summary>
    /// Only the exact string "es" selects Spanish, so "ES" or "es-ES" get English text.
    /// </summary>
    private static string L(string language, string es, string en) => language == "es" ? es : en;
    /// <summary>
    /// A null Detection, or a state other than these three, falls through to LegacyTitle.
    /// </summary>
    public string Title(string lang) => Detection?.State switch
    {
        "no_detectable_convection" => L(lang, "Sin convección detectable", "No detectable convection"),
        "convection_supported" => L(lang, "Convección detectada", "Convection detected"),
        "inconclusive" => L(lang, "No se puede decidir todavía", "Cannot decide yet"),
        _ => LegacyTitle(lang),
    };
    /// <summary>
    /// A null Detection and any unrecognised state share the cautious "cannot decide" wording.
    /// </summary>
    public string DecisionExplanation(string lang) => Detection?.State switch
    {
        "convection_supported" => L(lang, "Las comprobaciones respaldan movimiento compatible con convección en esta señal. No use los valores sin corregir como resultado final. La detección no demuestra que sea la única causa.",
            "Checks support motion compatible with convection in this signal. Do not use uncorrected values as final results. Detection does not establish a unique cause."),
        "no_detectable_convection" => L(lang, "Las comprobaciones no detectan convección en esta señal y estas condiciones. No necesita corrección de flujo; se mantienen los controles de calidad y calibración.",
            "Checks detect no convection in this signal under these conditions. No flow correction is needed; quality and calibration checks still apply."),
        _ => L(lang, "Los datos no permiten dar un sí o un no fiable. Revise la evidencia o utilice una medida control comprobada de la misma preparación. No se aplicará una corrección inventada.",
            "The data do not support a reliable yes or no. Review the evidence or use an assessed control of the same preparation. No invented correction will be applied."),
    };
    /// <summary>
    /// An insufficient-signal reason outranks Motion, so the flags are read only without it; with
    /// Motion true and SignedEvidence false the title reads "Possible convection: diffusion is not
    /// stable".
    /// </summary>
    private string LegacyTitle(string lang) => Reasons.Contains("insufficient_signal_or_encoding")
        ? L(lang, "Evidencia insuficiente: revisar señal y gradientes", "Insufficient evidence: review signal and gradients")
        : !Motion ? L(lang, "Sin indicios fuertes en esta comprobación", "No strong evidence in this check")
        : L(lang, SignedEvidence ? "Indicios fuertes compatibles con convección" : "Posible convección: difusión no estable",
            SignedEvidence ? "Strong evidence compatible with convection" : "Possible convection: diffusion is not stable");
    /// <summary>
    /// The first matching check returns, so the order of these tests sets priority:
    /// NoCorrectionIndicated beats the detection state, the state beats the Reasons codes, and
    /// CanInvert is consulted only after every reason check has failed.
    /// </summary>
    public string Recommendation(string lang)
    {
        if (Detection?.NoCorrectionIndicated == true)
            return L(lang, "No se recomienda corregir por convección. Continúe con el análisis sin esa corrección y mantenga los controles de calibración, ruido, distribución y masa aparente. Las alternativas con flujo no aportan una mejora relevante de predicción.",
                "Convection correction is not recommended. Continue without this correction and retain calibration, noise, distribution and apparent-mass checks. Flow alternatives provide no relevant predictive improvement.");
        // With supported detection, CanInvert alone decides between pointing to conditional
        // inversion and warning that quantification gates still block correction.
        if (Detection?.State == "convection_supported") return CanInvert
            ? L(lang, "La evidencia respalda movimiento compatible con convección. Compruebe la inversión condicional antes de usar una masa corregida; no sustituya los originales automáticamente.",
                "Evidence supports motion compatible with convection. Check conditional inversion before using a corrected mass; do not automatically replace originals.")
            : L(lang, "No use la masa sin corregir como resultado definitivo. La detección está respaldada, pero la corrección todavía no está aprobada: revise los bloqueos de cuantificación. Un mejor ajuste no valida por sí solo D ni la masa.",
                "Do not use uncorrected mass as a final result. Detection is supported, but correction is not yet approved: review quantification gates. A better fit alone validates neither D nor mass.");
        if (Detection?.State == "inconclusive") return L(lang, "No aplique una corrección automática. Revise atenuación, extracción, fase, temperatura y explicaciones alternativas. Un fallo del modelo sin flujo no identifica por sí solo convección; consulte la evidencia y los límites.", "Do not apply automatic correction. Review attenuation, extraction, phase, temperature and competing explanations. Failure of a no-flow model alone does not identify convection; consult evidence and limitations.");
        // Reached when Detection is null or its state is "no_detectable_convection" without
        // NoCorrectionIndicated, so these reason codes then drive the advice.
        if (Reasons.Contains("insufficient_signal_or_encoding")) return L(lang, "Revisar señal/ruido y gradientes distintos antes de ajustar. No se deduce convección ni masa corregida de una Dapp no estimable.", "Review signal/noise and distinct gradients before fitting. Unestimable Dapp does not establish convection or corrected mass.");
        // From always passes false here, so this branch needs a record built through the
        // constructor with Screening set.
        if (Screening) return L(lang, "Revisar las atenuaciones en Difusión y flujo antes de interpretar la masa. Es un cribado de resultados, no confirma convección ni corrige D.", "Review attenuations in Diffusion and flow before interpreting mass. This is result screening, not confirmation of convection or a D correction.");
        if (Reasons.Contains("joint_fit_not_requested")) return L(lang, "Activar Comparar modelos en Opciones de extracción y volver a analizar. Sin ajuste conjunto no se ha evaluado una D corregida.", "Enable Compare models in Extraction options and analyze again. Without a joint fit, corrected D has not been assessed.");
        if (Reasons.Contains("complex_signal_missing")) return L(lang, "Recuperar la señal compleja y revisar fase/extracción. Sin ella no puede aprobarse una corrección.", "Recover the complex signal and review phase/extraction. Correction cannot be approved without it.");
        if (Reasons.Contains("random_noise_not_verified")) return L(lang, "Abra Comprobaciones y revise la cola del FID y sus correlaciones. La línea base no equivale a ruido aleatorio; repetir sin cambiar la evidencia no resuelve el bloqueo. El modelo blanco actual no admite ruido coloreado: requiere caracterización adicional. No aplique una masa corregida.", "Open Checks and inspect the FID tail and correlations. Baseline is not random noise; rerunning unchanged evidence does not resolve the gate. The current white-noise model cannot accommodate colored noise: further characterization is required. Do not apply a corrected mass.");
        // Model disagreement and structured residuals share one message because both block a
        // corrected mass.
        if (Reasons.Contains("model_dependent_D") || Reasons.Contains("structured_or_large_residuals")) return L(lang, "No aplicar una masa corregida: los modelos no concuerdan o dejan residuos. Revisar extracción y secuencia; conservar la masa actual sólo como provisional.", "Do not apply a corrected mass: models disagree or leave residuals. Review extraction and sequence; retain the current mass as provisional only.");
        if (Reasons.Contains("leave_one_ramp_out_unstable_possible_nonstationary_flow")) return L(lang, "Revisar deriva y flujo no estacionario: el resultado cambia al retirar una rampa. No combinar estas rampas como réplicas.", "Review drift and nonstationary flow: removing one ramp changes the result. Do not pool these ramps as replicates.");
        if (Reasons.Contains("extraction_sensitive") || Reasons.Contains("phase_sensitive_or_unavailable")) return L(lang, "Revisar los límites de integración, solapamientos y fase de esta señal antes de usarla para corregir la resina.", "Review integration limits, overlap and phase of this signal before using it to correct the resin.");
        if (Reasons.Contains("gradient_first_moment_not_verified_proxy_only")) return L(lang, "Documentar el primer momento de gradiente de la secuencia. El ajuste actual es diagnóstico; g × d20 no autoriza una masa corregida.", "Document the sequence gradient first moment. The current fit is diagnostic; g × d20 does not authorize a corrected mass.");
        // Reached only when no blocking reason above matched; any other situation ends with the
        // generic review message.
        if (CanInvert) return L(lang, "Comprobar la inversión física. Si supera las pruebas, podrá usar la revisión en Resultados finales sin mezclarla con las rampas originales.", "Check the physical inversion. If it passes, use the revision in Final results without pooling it with the original ramps.");
        return L(lang, "Revisar los motivos pendientes y los residuos. No se autoriza una corrección por un R² alto.", "Review outstanding checks and residuals. High R² does not authorize a correction.");
    }
    /// <summary>
    /// A reference with Detection outranks every other case, while a reference without Detection
    /// falls through to the later checks like any sample.
    /// </summary>
    public string Impact(string lang) => Reference && Detection is not null ? L(lang, "Control diagnóstico · calibración por validar", "Diagnostic control · calibration requires validation")
        : Detection?.State == "inconclusive"
        ? L(lang, "Resultado provisional · revisar esta señal", "Provisional result · review this signal")
        : Detection?.NoCorrectionIndicated == true
        ? L(lang, "Sin corrección por flujo · masa sujeta a calidad", "No flow correction · mass requires quality checks")
        : Reasons.Contains("insufficient_signal_or_encoding")
        ? L(lang, "Sin estimación corregida fiable", "No reliable corrected estimate")
        : CanInvert ? L(lang, "D condicional; masa aún pendiente de inversión", "Conditional D; mass still requires inversion")
        : !Motion ? L(lang, "No demuestra ausencia de convección", "Does not prove absence of convection")
        : L(lang, "Masa provisional · corrección no aprobada", "Provisional mass · correction not approved");
    public string Evidence(string lang)
    {
        // The culture sets the decimal separator, so es-ES prints a comma and en-GB a point.
        var c = CultureInfo.GetCultureInfo(lang == "es" ? "es-ES" : "en-GB");
        // Non-finite values, such as the NaN that From uses for missing ramps or models, print as
        // an em dash; G4 keeps four significant digits, so 1.23456 prints "1.235" in English and
        // "1,235" in Spanish.
        string N(double d) => double.IsFinite(d) ? d.ToString("G4", c) : "—";
        // Appended only when Detection exists and its held-out no-flow RMSE is finite; FlowGain
        // and DRange are fractions turned into percentages, so a FlowGain of 0.125 prints "12.5
        // %".
        var nullHeld = Detection is { } det && double.IsFinite(det.NullHeldRmse) ? L(lang, "\nPredicción de forma, rampa retirada (amplitud ajustada): ", "\nHeld-out-ramp shape prediction (amplitude fitted): ") + FlowLabels.Model(det.NullModel, lang) + " RMSE=" + N(det.NullHeldRmse) + L(lang, "; mejor flujo=", "; best flow=") + N(det.FlowHeldRmse) + L(lang, "; mejora=", "; gain=") + N(100 * det.FlowGain) + " %. " + L(lang, "Rango completo Dapp/media: ", "Full Dapp range/mean: ") + N(100 * det.DRange) + " %." : "";
        // An empty or null Model takes the place of the whole model sentence, including the D
        // range.
        return $"Dapp: {N(FirstD)} → {N(LastD)} ×10⁻⁹ m²/s ({N(PercentChange)} %). " +
        (string.IsNullOrEmpty(Model) ? L(lang, "Sin ajuste conjunto.", "No joint fit.")
        : L(lang, "Modelo destacado por ajuste y predicción (no aprobación): ", "Model highlighted by fit and prediction (not approval): ") + FlowLabels.Model(Model, lang) + ". " +
          L(lang, "D entre modelos comparables: ", "D across comparable models: ") + N(DMinimum) + "–" + N(DMaximum) + " ×10⁻⁹ m²/s.") + nullHeld;
    }
    /// <summary>
    /// Empty when there is no Detection; the four listed codes are filtered out because the fixed
    /// opening sentence or the noise sentence already covers them, and the rest are mapped through
    /// FlowLabels.Reason.
    /// </summary>
    public string Limitations(string lang) => Detection is { } evidence
        ? L(lang, "Conclusión operativa, no prueba de ausencia absoluta ni probabilidad de acierto. Límite de detección no cuantificado. La comparación no aprueba una distribución ni una masa. ",
              "Operational conclusion, not proof of absolute absence or an accuracy probability. Detection limit not quantified. Comparison does not approve a distribution or a mass. ")
          + (evidence.Limitations.Contains("noise_precision_pending") ? L(lang, "Precisión del ruido pendiente; esto limita la cuantificación, no borra la evidencia observada. ", "Noise precision pending; this limits quantification, not the observed evidence. ") : "")
          + string.Join(" · ", evidence.Limitations.Where(x => x is not ("detection_limit_not_quantified" or "not_unique_cause" or "correction_separate" or "noise_precision_pending")).Select(x => FlowLabels.Reason(x, lang == "es")))
        : "";
    /// <summary>
    /// Ppm always uses the invariant culture with at most four decimals whatever the language, so
    /// 7.123456 prints "7.1235".
    /// </summary>
    public string Text(string lang) => $"{Signal} · {Ppm.ToString("0.####", CultureInfo.InvariantCulture)} ppm{(Reference ? L(lang, " · referencia", " · standard") : "")}\n{Title(lang)}. {Evidence(lang)}\n{Impact(lang)}. {Recommendation(lang)}\n{Limitations(lang)}\n{(lang == "es" ? ComplexSummaryEs : ComplexSummaryEn)}";
    public static string Overview(IEnumerable<FlowConclusion> conclusions, string lang)
    {
        // Materialised once because the sequence is enumerated several times below.
        var all = conclusions.ToArray();
        // Only non-reference conclusions count toward the sample tallies.
        var portions = all.Where(c => !c.Reference).ToArray();
        // When no conclusion carries Detection evidence the tallies would mean nothing, so only a
        // heading is returned.
        if (!all.Any(c => c.Detection is not null)) return L(lang, "Resumen por señal · revisión histórica", "Per-signal overview · historical review");
        int n = portions.Count(c => c.Detection?.State == "no_detectable_convection"), m = portions.Count(c => c.Detection?.State == "convection_supported");
        // The review count is the remainder, so it includes inconclusive results, null Detection
        // and any other state; with five portions, two without convection and one supported, two
        // are shown for review.
        return L(lang, "Muestra: ", "Sample: ") + n + L(lang, " sin convección detectable · ", " without detectable convection · ") + m + L(lang, " compatibles con convección · ", " compatible with convection · ") + (portions.Length - n - m) + L(lang, " por revisar. Referencias evaluadas aparte: ", " requiring review. Standards assessed separately: ") + all.Count(c => c.Reference) + ".";
    }
    /// <summary>
    /// Builds the record from a diagnosis; D comes from the preferred model, the D range from
    /// ModelsForDisplay, and the first and last Dapp from the ramps.
    /// </summary>
    public static FlowConclusion From(FlowDiagnosis d)
    {
        // Sorting by DeltaMs makes FirstD the shortest-delta ramp and LastD the longest.
        var ordered = d.Ramps.OrderBy(r => r.DeltaMs).ToArray();
        // If the preferred model name is missing from Models, best is null and D becomes NaN.
        var best = d.Models.FirstOrDefault(m => m.Model == d.PreferredModel);
        // When this list is empty, DefaultIfEmpty makes both DMinimum and DMaximum NaN instead of
        // letting Min or Max throw.
        var display = ModelsForDisplay(d);
        // With no ramps both ends are NaN, which later prints as an em dash.
        var first = ordered.FirstOrDefault()?.DMagnitude ?? double.NaN; var last = ordered.LastOrDefault()?.DMagnitude ?? double.NaN;
        // Signed evidence needs at least two ramps that each have verified noise and at least one
        // negative echo.
        bool signed = ordered.Count(r => r.NoiseVerified && r.NegativeEchoes > 0) >= 2;
        // PercentChange is computed only for a positive first value: first 2.0 and last 2.5 give
        // 100 × (1.25 − 1) = 25; otherwise it is NaN.
        return new FlowConclusion(d.Input.Label, d.Input.Ppm, d.Input.IsReference, d.MotionState == "motion_suspected", signed, d.DState, d.CanReviewInversion, d.PreferredModel, best?.D ?? double.NaN,
            display.Select(m => m.D).DefaultIfEmpty(double.NaN).Min(), display.Select(m => m.D).DefaultIfEmpty(double.NaN).Max(), first, last,
            first > 0 ? 100 * (last / first - 1) : double.NaN, d.Reasons, false)
        { Detection = d.Detection, ComplexSummaryEs = d.ComplexReview is null ? null : FlowResearchText.Summary(d.ComplexReview, "es"), ComplexSummaryEn = d.ComplexReview is null ? null : FlowResearchText.Summary(d.ComplexReview, "en") };
    }
    // Legacy display alone may hide audited competitors. New convection calculations never use this relaxed list.
    public static FlowModelFit[] ModelsForDisplay(FlowDiagnosis d)
    {
        // The relaxed selection applies only when every input ramp reports the "legacy /
        // unspecified" noise method and the random-noise gate has not been raised.
        if (d.Input.Ramps.All(r => r.NoiseMethod == "legacy / unspecified") && !d.Reasons.Contains("random_noise_not_verified"))
        {
            // The reference fit is the lowest-RMSE model among those that converged away from a
            // parameter bound.
            var best = d.Models.Where(m => m.Converged && !m.AtBoundary).OrderBy(m => m.Rmse).FirstOrDefault();
            // Keeps eligible models whose RMSE is within the looser of 25 % above the best or the
            // best plus twice the mean ramp noise; best 0.04 with mean noise 0.01 gives max(0.05,
            // 0.06) = 0.06.
            return best is null ? [] : d.Models.Where(m => m.Converged && !m.AtBoundary && m.Rmse <= Math.Max(1.25 * best.Rmse, best.Rmse + 2 * d.Input.Ramps.Average(r => r.Noise))).ToArray();
        }
        // Otherwise the choice of models is delegated to Comparable from ConvectionDiagnostics.
        return Comparable(d.Models, d.Input);
    }
}
