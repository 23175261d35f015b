/*
 * Holds one benchmark's comparison metrics as an immutable record whose properties can be set only
 * through object initializers. The text fields default to fixed descriptive strings and the arrays
 * default to empty, so a result built without them still carries a schema tag and non-null
 * collections, while the nullable numbers can stay unset.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkMetricResult
{
    public string Schema { get; init; } = "pelbetor.benchmark-metrics.v1";
    public string Coordinate { get; init; } = "log10(D / (1e-9 m2/s)), measured before correction";
    public string WeightMeaning { get; init; } = "integrated signal-response amplitudes; response basis unknown, not concentration";
    public double TruthIntegratedAmplitude { get; init; }
    /// <summary>
    /// Null, rather than zero, is how a metric is left without a value; the truth amplitude, the
    /// two outside-support amplitudes and ReservedRows are non-nullable and default to zero
    /// instead.
    /// </summary>
    public double? EstimatedIntegratedAmplitude { get; init; }
    public double? TotalAmplitudeError { get; init; }
    public double? RelativeTotalAmplitudeError { get; init; }
    public double? TruthMeanD9 { get; init; }
    public double? EstimatedMeanD9 { get; init; }
    public double? MeanDBias9 { get; init; }
    public double? RelativeMeanDBias { get; init; }
    public double? ShapeWassersteinLogD9 { get; init; }
    public double? ReservedPredictionRmse { get; init; }
    public double? ReservedPredictionRelativeNorm { get; init; }
    public int ReservedRows { get; init; }
    public double? LowerEndpointAmplitude { get; init; }
    public double? UpperEndpointAmplitude { get; init; }
    public double? EndpointAmplitudeFraction { get; init; }
    public double TruthAmplitudeBelowSupport { get; init; }
    public double TruthAmplitudeAboveSupport { get; init; }
    public double? TruthOutsideSupportFraction { get; init; }
    public int? EstimatedInteriorModes { get; init; }
    public int? EstimatedBoundaryModes { get; init; }
    public int? UnresolvedModes { get; init; }
    public int? FalseInteriorModes { get; init; }
    public int? MissedTruthModes { get; init; }
    /// <summary>
    /// The empty-array defaults keep these collections non-null when no modes or windows are
    /// supplied.
    /// </summary>
    public double[] EstimatedModeCentersD9 { get; init; } = [];
    public BenchmarkWindowMetric[] Windows { get; init; } = [];
    public string NoiseCompatibility { get; init; } = "unknown-effective-fit-dof-and-prediction-uncertainty";
    public string Identifiability { get; init; } = "not-established";
    /// <summary>
    /// Defaults to false unless an initializer sets it.
    /// </summary>
    public bool ExperimentalValidation { get; init; }
    public string[] Limitations { get; init; } = [];
}
