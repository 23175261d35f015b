using System.Globalization;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Signed diagnosis of endpoint closure for the retained diffusivity mesh. Raw
/// amplitudes at the lowest/highest D are deliberately retained, including negative spline
/// overshoot; no negative value is silently clamped. "Closed" means that no
/// operationally significant amplitude remains at the endpoints,
/// not that a positive-valued inverse-Laplace spectrum was reconstructed.
/// </summary>
public sealed record DistributionSupportReview
{
    /// <summary>
    /// Schema and Protocol identify the serialised layout and decision rule; changing fields or
    /// criteria without bumping them leaves old and new records indistinguishable.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.distribution-support-review.v1";

    public string Protocol { get; init; } = "observed-mesh-closure-v1";

    /// <summary>
    /// Complete fit input; always serialised.
    /// </summary>
    public string InputSha256 { get; init; } = "";

    /// <summary>
    /// Public optional diagnostics.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AcquisitionFingerprint { get; init; }

    /// <summary>
    /// Omitted from JSON when null, like AcquisitionFingerprint.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalContentSha256 { get; init; }

    /// <summary>
    /// Every D value in this record is expressed in this unit; changing it without rescaling
    /// misreports them.
    /// </summary>
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";

    /// <summary>
    /// Both bounds are in DiffusionUnit.
    /// </summary>
    public double MinimumMeasuredD { get; init; }

    public double MaximumMeasuredD { get; init; }

    /// <summary>
    /// Either censored flag alone makes ReviewRequired true and CompleteObservedSupport false.
    /// </summary>
    public bool LowerCensored { get; init; }

    public bool UpperCensored { get; init; }

    /// <summary>
    /// Lower endpoint amplitude relative to the global peak. This ratio may be negative.
    /// </summary>
    public double LowerEndpointToPeakRatio { get; init; }

    /// <summary>
    /// Upper endpoint amplitude relative to the global peak. This ratio may be negative.
    /// </summary>
    public double UpperEndpointToPeakRatio { get; init; }

    /// <summary>
    /// Lower endpoint amplitude relative to the local peak. This ratio may be negative.
    /// </summary>
    public double LowerEndpointToLocalPeakRatio { get; init; }

    /// <summary>
    /// Upper endpoint amplitude relative to the local peak. This ratio may be negative.
    /// </summary>
    public double UpperEndpointToLocalPeakRatio { get; init; }

    /// <summary>
    /// Fraction of the global maximum from which endpoints are examined.
    /// </summary>
    public double EndpointSignificanceRelativeThreshold { get; init; } = 0.005;

    /// <summary>
    /// Kept beside the signed ratios so both can be read in serialised output; how it differs from
    /// the ratio is set where the review is built.
    /// </summary>
    public double LowerEndpointAmplitudeFraction { get; init; }

    public double UpperEndpointAmplitudeFraction { get; init; }

    /// <summary>
    /// Maximum endpoint amplitude in each tail, relative to the global peak.
    /// </summary>
    public double EndpointClosureRelativeThreshold { get; init; } = 0.01;

    /// <summary>
    /// Left null when no mass mapping was made; Describe then omits the mapped-mass sentence.
    /// </summary>
    public double? MappedAmplitudeFraction { get; init; }

    /// <summary>
    /// Any strictly positive value makes ReviewRequired true; null and zero do not.
    /// </summary>
    public double? UnmappedAmplitudeFraction { get; init; }

    /// <summary>
    /// Status is compared as a string in ReviewRequired, CompleteObservedSupport and Describe, so a
    /// renamed value silently changes all three.
    /// </summary>
    public string Status { get; init; } = "unassessed";

    /// <summary>
    /// True for censored results, results with unmapped amplitude and results without
    /// positive signal.
    /// </summary>
    public bool ReviewRequired =>
        LowerCensored || UpperCensored || UnmappedAmplitudeFraction is > 0.0 ||
        Status == "no-signal";

    /// <summary>
    /// True when neither endpoint is censored and the distribution carries positive signal.
    /// </summary>
    public bool CompleteObservedSupport =>
        !LowerCensored && !UpperCensored && Status != "no-signal";

    /// <summary>
    /// Concise bilingual explanation of the signed endpoint diagnosis.
    /// </summary>
    public string Describe(string language = "es")
    {
        // Any language other than exactly "es" falls back to English, including "ES" or "es-ES".
        var es = language == "es";
        // Percent formatting follows the chosen culture, so the Spanish text uses Spanish
        // separators and the English text uses British ones. With P1, a ratio of 0.0123 prints as
        // 1.2 % or 1.2%.
        string Percent(double value) => value.ToString("P1",
            CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"));
        // An unrecognised Status, including the default "unassessed", falls through to the "not
        // assessed" title.
        var title = Status switch
        {
            "closed-support" => es
                ? "Colas observadas por debajo del umbral operativo"
                : "Observed tails below the operational threshold",
            "lower-censored" => es
                ? "Distribución censurada en D mínimo"
                : "Distribution censored at minimum D",
            "upper-censored" => es
                ? "Distribución censurada en D máximo"
                : "Distribution censored at maximum D",
            "both-endpoints-censored" => es
                ? "Distribución censurada en ambos extremos"
                : "Distribution censored at both endpoints",
            "no-signal" => es
                ? "Sin amplitud positiva"
                : "No positive amplitude",
            _ => es
                ? "Soporte no evaluado"
                : "Support not assessed"
        };
        // Only the closure threshold is printed beside the ratios; the significance threshold
        // follows separately because it gates which endpoints are examined, not whether they
        // close. Signed ratios print as negative percentages, so spline overshoot stays visible in
        // the summary.
        return title + ". " +
               (es
                   ? "Amplitud del extremo / máximo inferior–superior: "
                   : "Lower–upper endpoint / peak amplitude: ") +
               Percent(LowerEndpointToPeakRatio) + " / " +
               Percent(UpperEndpointToPeakRatio) + "; " +
               (es ? "respecto al máximo local " : "relative to the local peak ") +
               Percent(LowerEndpointToLocalPeakRatio) + " / " +
               Percent(UpperEndpointToLocalPeakRatio) + "; " +
               (es ? "umbral de cierre " : "closure threshold ") +
               Percent(EndpointClosureRelativeThreshold) + ". " +
               (es ? "Se evalúan extremos ≥ " : "Endpoints are examined at ≥ ") +
               Percent(EndpointSignificanceRelativeThreshold) +
               (es
                   ? " del máximo global; criterio operativo, no prueba de señal/ruido. "
                   : " of the global maximum; an operational criterion, not a signal/noise test. ") +
               (MappedAmplitudeFraction is { } mapped
                   ? (es ? "Señal transformable a masa: " : "Signal mapped to mass: ") +
                     Percent(mapped) + ". "
                   : "") +
               (es
                   ? "Diagnóstico de la malla conservada, no estimación de la cola exterior. " +
                     "Un cierre operativo no demuestra resolución, identidad química ni validación experimental."
                   : "Diagnosis of the retained mesh, not an estimate of the exterior tail. " +
                     "Operational closure does not establish resolution, chemical identity or experimental validation.");
    }
}
