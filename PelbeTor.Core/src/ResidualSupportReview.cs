/*
 * Holds the outcome of a review of how well a forward model's residuals and endpoint amplitudes
 * are supported, as one immutable record whose defaults mark noise compatibility and
 * identifiability as unknown until callers set them. Describe turns a subset of these values into
 * a multi-line English or Spanish text summary; it reads the properties but never changes them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Init-only properties make each instance read-only after construction. Record equality compares
/// Warnings by array reference, not by contents.
/// </summary>
public sealed record ResidualSupportReview
{
    public string Schema { get; init; } = "pelbetor.forward-residual-support.v1";
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID with no hyphens, so two reviews built from
    /// identical inputs still compare unequal. A with expression copies the existing Revision
    /// instead of generating a new one.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string ForwardOperatorRevision { get; init; } = "";
    public string? ForwardOperatorSourceRevision { get; init; }
    public int Observations { get; init; }
    public int DistinctMeasuredB { get; init; }
    public int RepeatedObservations { get; init; }
    public double MinimumMeasuredD { get; init; }
    public double MaximumMeasuredD { get; init; }
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";
    public string BUnit { get; init; } = "s/m2";
    public string AmplitudeUnit { get; init; } = "input-response";
    public string ResidualResponseUnit { get; init; } = "input-response";
    public double IntegratedAmplitude { get; init; }
    public int EndpointNodesPerSide { get; init; }
    public double LowerEndpointAmplitude { get; init; }
    public double UpperEndpointAmplitude { get; init; }
    public double? LowerEndpointFraction { get; init; }
    public double? UpperEndpointFraction { get; init; }
    public double MaximumBObservedAmplitude { get; init; }
    public double MaximumBPredictedAmplitude { get; init; }
    public double? ActualAmplitudeOutsideSupport { get; init; }
    public int? IdentifiableComponentsOutsideSupport { get; init; }
    public double? EndpointFraction { get; init; }
    public double? MinimumPositiveSupportD { get; init; }
    public double? MaximumPositiveSupportD { get; init; }
    public double ResidualMean { get; init; }
    public double ResidualRms { get; init; }
    public double? ResidualCorrelationAcquisitionOrder { get; init; }
    public double? ResidualCorrelationByB { get; init; }
    public double? ResidualCorrelationWithB { get; init; }
    /// <summary>
    /// Records that the residual correlation values follow the current operator-row order, not the
    /// chronology of the original acquisitions.
    /// </summary>
    public string ResidualOrderConvention { get; init; } =
        "current-observation-operator-row order; original acquisition chronology/raw residual correlation is not inferred from averaged rows";
    public int NonzeroResidualRuns { get; init; }
    public double? PersistentTailFraction { get; init; }
    public double SlowEndpointAttenuationAcrossB { get; init; }
    public double FastEndpointVisibilityAtMinimumB { get; init; }
    public string NoiseModel { get; init; } = "unknown";
    public string NoiseEvidence { get; init; } = "";
    public bool CovarianceReviewed { get; init; }
    public bool NormalizationCovarianceIncluded { get; init; }
    public int? NoiseCovarianceRank { get; init; }
    public double? ResidualMahalanobisSquared { get; init; }
    public double? ResidualOutsideCovarianceSupport { get; init; }
    public bool? NoiseCompatible { get; init; }
    /// <summary>
    /// Together with IdentifiabilityStatus below, this default says nothing has been established
    /// until a caller overrides it.
    /// </summary>
    public string NoiseCompatibilityStatus { get; init; } = "unknown-no-adequate-noise-model";
    public string IdentifiabilityStatus { get; init; } = "not-established";
    public bool ExperimentalValidation { get; init; }
    public bool ExecutionCompleted { get; init; }
    public bool? NumericalConverged { get; init; }
    public bool? ForwardPredictionConsistent { get; init; }
    public double? ForwardPredictionRelativeMismatch { get; init; }
    /// <summary>
    /// Defaults to an empty array, so reading Warnings gives no entries rather than null unless a
    /// caller sets null explicitly.
    /// </summary>
    public string[] Warnings { get; init; } = Array.Empty<string>();
    public string Notice { get; init; } =
        "Endpoint-assigned amplitudes are censored descriptions within the supplied support, not quantified components outside it. Mesh extension is sensitivity analysis, not proof of identifiability. Residual diagnostics, numerical convergence and experimental validation are separate.";

    /// <summary>
    /// Only the exact string "es" selects Spanish; any other value, including "ES" or null,
    /// produces English. The closing compatibility and identifiability sentence is fixed text and
    /// does not read NoiseCompatible, NoiseCompatibilityStatus or IdentifiabilityStatus.
    /// </summary>
    public string Describe(string language)
    {
        var es = language == "es";
        // Formats an optional number with five significant digits in invariant culture, and prints
        // an em dash for null. For example, 0.123456789 becomes "0.12346".
        string N(double? x) => x?.ToString("G5", CultureInfo.InvariantCulture) ?? "—";
        return (es ? "MODELO DIRECTO / RUIDO" : "FORWARD MODEL / NOISE") +
               $" · n={Observations}; {(es ? "b distintos" : "distinct b")}={DistinctMeasuredB}; " +
               $"D=[{MinimumMeasuredD:G5},{MaximumMeasuredD:G5}] ×10⁻⁹ m²/s\n" +
               (es ? "Amplitud asignada a extremos inferior/superior (censurada): " : "Lower/upper endpoint-assigned amplitude (censored): ") +
               $"{LowerEndpointAmplitude:G5}/{UpperEndpointAmplitude:G5} {AmplitudeUnit}; " +
               (es ? "fracción " : "fraction ") + N(EndpointFraction) + "\n" +
               (es ? "ρ residuo (orden de filas observadas / por b): " : "Residual ρ (observation-row order / by b): ") +
               $"{N(ResidualCorrelationAcquisitionOrder)}/{N(ResidualCorrelationByB)}\n" +
               (es ? "Tras agrupar no se reconstruye la correlación de las adquisiciones originales ni su cronología.\n" : "Grouping does not reconstruct original-acquisition residual correlation or chronology.\n") +
               (es ? "Señal a b máximo (observada/predicha): " : "Signal at maximum b (observed/predicted): ") +
               $"{N(MaximumBObservedAmplitude)}/{N(MaximumBPredictedAmplitude)} {ResidualResponseUnit}; " +
               (es ? "fracción persistente=" : "persistent fraction=") + N(PersistentTailFraction) + "\n" +
               (DistinctMeasuredB < 9 ? (es ? "Tren corto: resolución y predicción reservada limitadas.\n" : "Short train: limited resolution and reserved prediction.\n") : "") +
               (es ? "ruido=" : "noise=") + NoiseModel + "; " +
               (es ? "compatibilidad desconocida; identificabilidad no establecida. " : "compatibility unknown; identifiability not established. ") +
               (es ? "Ampliar la malla no identifica componentes externos. No es validación experimental." : "Extending the mesh does not identify external components. Not experimental validation.");
    }
}
