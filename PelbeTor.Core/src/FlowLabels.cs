/*
 * Turns flow-analysis codes into display text in Spanish or English. Model names a model code,
 * Reason names a reason code, and Decision builds a multi-line summary of a FlowDiagnosis. That
 * summary draws on the diagnosis's motion state, its detection, its inversion eligibility and its
 * reason codes, and it uses FlowConclusion for the title, D-status and limitations lines. Spanish
 * is chosen only by an exact match on "es"; any other language value, including null or "ES",
 * gives English.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>
/// Holds only pure string lookups, with no state, so every method can be called in any order.
/// </summary>
public static class FlowLabels
{
    /// <summary>
    /// Returns the code itself when it is not one of the seven known model codes, so a new model
    /// shows its raw identifier rather than failing.
    /// </summary>
    public static string Model(string code, string language) => code switch
    {
        "diffusion_only" => language == "es" ? "Difusión sin flujo" : "Diffusion only",
        "common_distribution" => language == "es" ? "Distribución común sin flujo (diagnóstico)" : "Common no-flow distribution (diagnostic)",
        "gaussian_velocity" => language == "es" ? "Velocidades gaussianas" : "Gaussian velocities",
        "two_velocities" => language == "es" ? "Dos velocidades simétricas" : "Two symmetric velocities",
        "uniform_velocity" => language == "es" ? "Distribución uniforme de velocidades" : "Uniform velocity distribution",
        "two_gaussian_flows" => language == "es" ? "Dos flujos gaussianos" : "Two Gaussian flows",
        "uniform_gaussian" => language == "es" ? "Uniforme + ensanchamiento gaussiano" : "Uniform + Gaussian broadening",
        _ => code
    };

    /// <summary>
    /// Returns five lines joined by newline: heading, D status, distribution status, limitations,
    /// and the reason texts joined by " · ". When Reasons is empty, the last line is empty but
    /// still present.
    /// </summary>
    public static string Decision(FlowDiagnosis d, string language)
    {
        bool es = language == "es";
        // MotionState has three branches: "insufficient_evidence", "motion_suspected", and a
        // fallback for every other value, including null. This means an unexpected state is shown
        // as "No strong evidence; not excluded".
        string head = d.MotionState == "insufficient_evidence" ? es ? "Evidencia insuficiente: no permite decidir sobre convección" : "Insufficient evidence: cannot assess convection" : d.MotionState == "motion_suspected" ? es ? "Movimiento sospechado (no identificación exclusiva de convección)" : "Motion suspected (not unique identification of convection)" : es ? "Sin evidencia fuerte; no excluido" : "No strong evidence; not excluded";
        // A non-null Detection replaces the MotionState heading entirely with the FlowConclusion
        // title, so the line above matters only when there is no detection.
        if (d.Detection is not null) head = FlowConclusion.From(d).Title(language);
        // The D line always comes from FlowConclusion, whether or not Detection is set.
        string full = "D: " + FlowConclusion.From(d).CommonDStatus(language);
        // The first choice depends only on CanReviewInversion; the next line may override it.
        string distribution = d.CanReviewInversion ? es ? "Distribución: permite comprobar inversión condicional, todavía no validada" : "Distribution: eligible for conditional inversion checks, not yet validated" : es ? "Distribución: bloqueada / requiere revisión" : "Distribution: blocked / requires review";
        // The "== true" makes a null Detection count as false, so the CanReviewInversion text
        // stays. When the flag is set, this text wins even if inversion review was allowed.
        if (d.Detection?.NoCorrectionIndicated == true) distribution = es ? "Corrección de distribución: no indicada. Mantener los controles del análisis molecular original." : "Distribution correction: not indicated. Retain original molecular-analysis checks.";
        // Each reason is translated on its own through Reason, keeping the order of d.Reasons;
        // unknown codes appear verbatim.
        return string.Join("\n", head, full, distribution, FlowConclusion.From(d).Limitations(language), string.Join(" · ", d.Reasons.Select(r => Reason(r, es))));
    }
    /// <summary>
    /// Maps reason codes to sentences, and an unmatched code is echoed back. The limits quoted in
    /// the texts (0.5 K, 1 K, 15%, 20%, five times the noise, three times, four ramps) are wording
    /// only; nothing here tests them, so changing a threshold elsewhere means editing the matching
    /// string by hand.
    /// </summary>
    public static string Reason(string code, bool es) => code switch
    {
        "heterogeneous_encoding_first_moment_unverified" => es ? "Duraciones de pulso distintas sin primeros momentos verificados: curvas medidas disponibles, convección no concluyente y sin inversión condicional" : "Different pulse durations without verified first moments: measured curves available, convection inconclusive and no conditional inversion",
        "complex_joint_review_pending" => es ? "El ajuste conjunto real/imaginario no confirma una D estable: abra Complejo y diseño." : "Joint real/imaginary fitting does not confirm stable D: open Complex and design.",
        "flow_encoding_insensitive" => es ? "Codificación compensada: esta comprobación no descarta flujo" : "Compensated encoding: this check cannot rule out flow",
        "no_flow_correction_indicated" => es ? "Corrección por flujo no indicada por este diagnóstico" : "Flow correction not indicated by this diagnosis",
        "detection_unresolved" => es ? "Diagnóstico operativo pendiente; no activar corrección" : "Operational diagnosis unresolved; do not activate correction",
        "insufficient_comparison" => es ? "Faltan tiempos, modelos o señal compleja para comparar" : "Missing times, models or complex data for comparison",
        "insufficient_attenuation" => es ? "Atenuación insuficiente para descartar movimiento" : "Insufficient attenuation to rule out motion",
        "null_model_unreliable" => es ? "Modelo sin flujo no estable, no convergente o fuera de dominio" : "No-flow model unstable, nonconvergent or outside domain",
        "extraction_grid_or_temperature_conflict" => es ? "Conflicto de extracción, malla o temperatura" : "Extraction, grid or temperature conflict",
        "competing_explanations_or_structured_residuals" => es ? "Explicaciones alternativas o residuos no resueltos" : "Competing explanations or unresolved residuals",
        "random_noise_not_verified" => es ? "Ruido aleatorio no verificado; línea base separada" : "Random noise unverified; baseline treated separately",
        "insufficient_signal_or_encoding" => es ? "Señal ≤5 veces el ruido, codificación insuficiente o Dapp no estimable" : "Signal ≤5 times noise, insufficient encoding or Dapp not estimable",
        "fewer_than_three_distinct_times" => es ? "Menos de tres d20 distintos" : "Fewer than three distinct d20 values",
        "complex_signal_missing" => es ? "Falta señal compleja" : "Complex signal missing",
        "temperature_not_stationary" => es ? "Variación térmica entre rampas >0,5 K" : "Between-ramp temperature range >0.5 K",
        "within_ramp_temperature_drift" => es ? "Deriva térmica dentro de una rampa >1 K" : "Within-ramp temperature drift >1 K",
        "joint_fit_not_requested" => es ? "Ajuste conjunto no solicitado" : "Joint fit not requested",
        "no_converged_interior_model" => es ? "Sin modelo convergente dentro de los límites" : "No converged interior model",
        "model_dependent_D" => es ? "D depende del modelo (>20%)" : "Model-dependent D (>20%)",
        "leave_one_ramp_out_unstable_possible_nonstationary_flow" => es ? "Retirada de rampa inestable; posible flujo no estacionario" : "Unstable ramp removal; possible nonstationary flow",
        "extraction_sensitive" => es ? "Sensibilidad a extracción >20%" : "Extraction sensitivity >20%",
        "phase_sensitive_or_unavailable" => es ? "Fase sensible (>15%) o no disponible" : "Phase sensitivity >15% or unavailable",
        "calibration_sensitive" => es ? "Sensibilidad a calibración >20%" : "Calibration sensitivity >20%",
        "structured_or_large_residuals" => es ? "Residuos importantes o estructurados" : "Large or structured residuals",
        "complex_residual_not_explained_by_symmetric_flow" => es ? "El flujo simétrico no explica la señal compleja" : "Symmetric flow does not explain the complex signal",
        "gradient_first_moment_not_verified_proxy_only" => es ? "Primer momento no verificado: sólo proxy diagnóstico" : "First moment unverified: diagnostic proxy only",
        "fewer_than_four_ramps_for_distribution_review" => es ? "Menos de cuatro rampas para revisar la distribución" : "Fewer than four ramps for distribution review",
        "alternative_model_confirmation_missing" => es ? "Falta concordancia entre modelos alternativos" : "Alternative-model agreement missing",
        _ => code,
    };
}
