/*
 * Holds a fitted spectral Mn regression model with its input, partition, folds, chosen candidate,
 * preprocessing, coefficients, training data and ranges, scores, evaluation, uncertainty and
 * status flags. Checking is handed to SpectralMn.ValidateModel. Snapshot validates first, then
 * deep-copies through a JSON serialize-and-deserialize round trip, so the copy shares no arrays
 * with the original.
 */
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record SpectralMnModel
{
    public string Schema { get; init; } = "pelbetor.spectral-mn.model.v1";
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" form, 32 hex digits without hyphens, unless init
    /// or deserialization sets it.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stamped at construction; a deserialized copy takes the serialized time instead.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Engine { get; init; } = "own-pls1-ridge-nested-connected-groups.v1";
    public string EngineHash { get; init; } = "";
    public string InputHash { get; init; } = "";
    public string IntegrityHash { get; init; } = "";
    public SpectralMnRequest Input { get; init; } = new();
    public SpectralMnPartitionEntry[] Partition { get; init; } = Array.Empty<SpectralMnPartitionEntry>();
    public string PartitionHash { get; init; } = "";
    public SpectralMnFold[] Folds { get; init; } = Array.Empty<SpectralMnFold>();
    public SpectralMnCandidate SelectedCandidate { get; init; } = new();
    public SpectralMnPreprocessing Preprocessing { get; init; } = new();
    public double[] Coefficients { get; init; } = Array.Empty<double>();
    public double InterceptGPerMol { get; init; }
    public int EffectivePlsComponents { get; init; }
    public string[] TrainingIds { get; init; } = Array.Empty<string>();
    public double[][] TrainingStandardizedFeatures { get; init; } = Array.Empty<double[]>();
    public double MaximumNearestTrainingDistance { get; init; }
    public double MinimumTrainingMnGPerMol { get; init; }
    public double MaximumTrainingMnGPerMol { get; init; }
    public SpectralMnScore[] Scores { get; init; } = Array.Empty<SpectralMnScore>();
    public SpectralMnEvaluationPoint[] Evaluation { get; init; } = Array.Empty<SpectralMnEvaluationPoint>();
    public SpectralMnPredictiveRegion[] PredictiveRegions { get; init; } = Array.Empty<SpectralMnPredictiveRegion>();
    public SpectralMnUncertainty Uncertainty { get; init; } = new();
    public string ExecutionStatus { get; init; } = "completed";
    public string ConvergenceStatus { get; init; } = "numerical-fit-completed";
    public string NoiseCompatibility { get; init; } = "unknown";
    public string Identifiability { get; init; } = "not-established-for-chemical-species-or-causal-regions";
    public string ExperimentalValidation { get; init; } = "not-established";
    /// <summary>
    /// Both flags default to true, so a model counts as experimental and needing review unless they
    /// are set false.
    /// </summary>
    public bool Experimental { get; init; } = true;
    public bool RequiresReview { get; init; } = true;
    public bool SyntheticQaOnly { get; init; }
    public string[] Limitations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Kept out of JSON because it only mirrors IntegrityHash, which is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => IntegrityHash;
    public void Validate() => SpectralMn.ValidateModel(this);
    public SpectralMnModel Snapshot()
    {
        // Validation runs before copying, so an invalid model throws and yields no snapshot.
        Validate();
        // Serializing a non-null record never gives JSON null, which is why the null-forgiving
        // operator is used.
        return JsonSerializer.Deserialize<SpectralMnModel>(JsonSerializer.Serialize(this))!;
    }
    public SpectralMnModel Snapshot(CancellationToken cancellationToken)
    {
        // The token reaches validation only; the copy step below cannot be cancelled.
        SpectralMn.ValidateModel(this, cancellationToken);
        return JsonSerializer.Deserialize<SpectralMnModel>(JsonSerializer.Serialize(this))!;
    }
}
