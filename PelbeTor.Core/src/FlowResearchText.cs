/*
 * Turns internal review codes and a complex-fit review into Spanish or English report text. Label
 * resolves a code through exact matches, then a prefix family, then a fallback to
 * FlowLabels.Reason. Summary builds a multi-line block from the preferred model, the D profile
 * range and the review state, then appends each limitation through Label. Only the exact string
 * "es" selects Spanish; any other language value, including "ES" or "es-ES", gives English.
 */
namespace PelbeTor.Core;

public static class FlowResearchText
{
    /// <summary>
    /// Codes are compared case-sensitively, and an unknown code is not rejected here but handed to
    /// FlowLabels.Reason with the same language flag.
    /// </summary>
    public static String Label(String code, String lang)
    {
        bool es = lang == "es";
        // Exact codes are tried first. Any code starting with "incomplete_grid_no_rank_test:" maps
        // to one fixed text whatever follows the colon, so that suffix never appears in the
        // output. The prefix guard must stay ahead of the catch-all discard, or such codes would
        // fall through to FlowLabels.Reason.
        return code switch
        {
            "profile_not_confidence_interval" => es ? "Perfil de sensibilidad operativo; no es un intervalo de confianza." : "Operational sensitivity profile; not a confidence interval.",
            "finite_support_1e-4_to_10" => es ? "Soporte diagnóstico D: 0,0001–10 ×10⁻⁹ m²/s." : "Diagnostic D support: 0.0001–10 ×10⁻⁹ m²/s.",
            "shape_validation_profiles_complex_amplitude" => es ? "Validación de forma: amplitud y fase constantes reajustadas en la rampa retirada." : "Shape validation: constant amplitude and phase refitted on the held-out ramp.",
            "isotropic_working_covariance_not_colored_noise_validation" => es ? "Covarianza isotrópica provisional; no valida ruido coloreado." : "Working isotropic covariance; does not validate colored noise.",
            "absolute_prediction_unavailable_no_independent_scale" => es ? "Predicción absoluta no disponible: faltan controles independientes de escala/fase." : "Absolute prediction unavailable: independent scale/phase controls are missing.",
            "independent_absolute_prediction_failed" => es ? "Falla la predicción absoluta con controles independientes; no basta el buen ajuste de forma. Revisar escala, fase y estacionariedad." : "Absolute prediction fails against independent controls; a good shape fit is insufficient. Review scale, phase and stationarity.",
            "chronology_unavailable_drift_not_separable" => es ? "Falta cronología: no puede separarse deriva de orden/tiempo de difusión." : "Chronology missing: drift cannot be separated from order/diffusion time.",
            "complex_profile_D_not_resolved" => es ? "El perfil no resuelve D dentro del soporte probado." : "The profile does not resolve D within the tested support.",
            "complex_leave_ramp_out_unstable" => es ? "D compleja inestable al retirar rampas." : "Complex D unstable on ramp removal.",
            "complex_model_residuals_require_review" => es ? "Persisten residuos complejos importantes o mala predicción." : "Large complex residuals or poor prediction remain.",
            "complex_models_disagree_on_D" => es ? "Los modelos complejos comparables discrepan en D." : "Comparable complex models disagree on D.",
            "chronology_encoding_confounded_no_drift_correction" => es ? "Orden y b muy correlacionados: no se elimina deriva ajustando esta serie." : "Order and b are highly correlated: fitting this series does not remove drift.",
            "complex_time_structured_residuals" => es ? "Residuos correlacionados con el tiempo de adquisición; revisar deriva." : "Residuals correlate with acquisition time; review drift.",
            "phase_control_missing_polarity_and_anchor_interpretation_provisional" => es ? "Fase sin control independiente: polaridades y anclas son provisionales." : "No independent phase control: polarity and anchors are provisional.",
            "independent_normalization_missing_no_distribution_bounds" => es ? "Falta normalización independiente: no se calculan límites de distribución." : "Independent normalization missing: no distribution bounds calculated.",
            "noise_not_reviewed_no_distribution_bounds" => es ? "Ruido sin revisar: no se calculan límites de distribución." : "Noise unreviewed: no distribution bounds calculated.",
            "insufficient_measured_compensated_anchors" => es ? "Se necesitan al menos seis b distintos con a=0 realmente medidos." : "At least six distinct b values with actually measured a=0 are required.",
            "second_compensated_waveform_missing" => es ? "Falta una segunda forma compensada para comprobar movimiento dinámico." : "A second compensated waveform is missing for dynamic-motion checks.",
            "chronology_incomplete_or_simultaneous_points_review" => es ? "Revisar cronología incompleta o tiempos repetidos." : "Review incomplete chronology or repeated timestamps.",
            "review_chronology_and_repeated_controls_before_stationarity_claim" => es ? "Revisar orden y controles repetidos antes de afirmar estacionariedad." : "Review ordering and repeated controls before claiming stationarity.",
            "compensated_complex_residual_exceeds_band_no_bounds" => es ? "Imaginaria en anclas fuera de banda: revisar fase/movimiento; límites bloqueados." : "Anchor imaginary signal outside band: review phase/motion; bounds blocked.",
            "anchor_feasible_set_empty_or_numerically_unresolved" => es ? "No se obtuvo un conjunto compatible verificable: revisar soporte, ruido y modelo." : "No verifiable feasible set obtained: review support, noise and model.",
            "too_many_anchors_for_bounded_LP_use_prespecified_subset" => es ? "Más de 256 anclas: límites LP no calculados; seleccione un subconjunto predefinido sin seleccionar por resultado." : "Over 256 anchors: LP bounds not calculated; use a prespecified subset without outcome-based selection.",
            _ when code.StartsWith("incomplete_grid_no_rank_test:", StringComparison.Ordinal) => es ? "Malla incompleta por bloque/forma: no se inventan celdas para probar rango 1." : "Incomplete block/waveform grid: no fabricated cells for rank-one testing.",
            _ => FlowLabels.Reason(code, es),
        };
    }
    /// <summary>
    /// r is null for a review saved without complex fitting, and that case returns one fixed line
    /// instead of failing on r.Models.
    /// </summary>
    public static String Summary(FlowComplexReview r, String lang)
    {
        bool es = lang == "es";
        if (r is null) return es
            ? "Revisión antigua: vuelva a analizar para disponer del ajuste complejo."
            : "Historical review: analyze again for complex fitting.";
        // The preferred model is looked up by name among r.Models. If none matches, the fit line
        // says no fit is available, but the profile range, state and limitation lines still print.
        var preferred = r.Models.FirstOrDefault(m => m.Model == r.PreferredModel);
        // Formats nullable numbers to five significant digits in invariant culture, so Spanish
        // text still shows a dot decimal; for example 1.23456789 becomes 1.2346 and null becomes
        // an em dash.
        String N(double? v) => v is { } x ? x.ToString("G5", System.Globalization.CultureInfo.InvariantCulture) : "—";
        // The order is header, model line, D profile range, state verdict, a blank line, then one
        // limitation per line. Only the exact state "conditional_parametric_D" gets the
        // conditional-D wording; every other state gets the review-required warning.
        // FlowLabels.Model receives the raw language string, while Label derives its own flag.
        return (es ? "AJUSTE COMPLEJO · real + imaginaria\n" : "COMPLEX FIT · real + imaginary\n") +
            (preferred is null ? es ? "Sin ajuste complejo disponible." : "No complex fit available."
            : $"{FlowLabels.Model(preferred.Model, lang)}; D={N(preferred.D)} ×10⁻⁹ m²/s; RMSE={N(preferred.Rmse)}") + "\n" +
            (es ? "Perfil D compatible (operativo, no IC): " : "Compatible D profile (operational, not CI): ") +
            $"{N(r.MinimumD)}–{N(r.MaximumD)} ×10⁻⁹ m²/s\n" +
            (r.State == "conditional_parametric_D"
            ? es ? "D paramétrica condicional; distribución y masa no aprobadas." : "Conditional parametric D; distribution and mass not approved."
            : es ? "Cuantificación pendiente de revisión. No transferir a masa." : "Quantification requires review. Do not transfer to mass.") +
            "\n\n" + String.Join("\n", r.Limitations.Select(l => Label(l, lang)));
    }
}
