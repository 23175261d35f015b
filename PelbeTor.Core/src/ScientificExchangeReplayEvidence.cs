using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Supplies only explicitly replaceable engine parameters and a disjoint cache.</summary>
public sealed record ScientificExchangeReplayOptions(
    string? CacheDirectory = null,
    bool AllowEngineChange = false,
    WorkbenchSignal? ReplacementSignal = null,
    ScientificExchangeCalibration? ReplacementCalibration = null);

/// <summary>Canonical evidence attached to a replay-derived exchange manifest and the review transition.</summary>
public sealed record ScientificExchangeReplayEvidence(
    string Schema,
    string ParentId,
    string ParentManifestHash,
    string InputHash,
    string RecipeHash,
    string CalibrationHash,
    string OriginalEngineHash,
    string ExecutedEngineHash,
    string CacheKey,
    bool CacheHit,
    DateTimeOffset ExecutedUtc,
    ReliabilityReview Review,
    ScientificExchangeDiagnostic[] Diagnostics)
{
    /// <summary>
    /// Version tag for this evidence layout; expected as the Schema value of evidence written in
    /// this shape.
    /// </summary>
    public const string CurrentSchema = "pelbetor.scientific-exchange-replay.v1";
    public bool SourceSynthetic { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so evidence written without an original extraction
    /// serializes with no OriginalExtraction property at all rather than an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScientificProcessedExtractionEvidence? OriginalExtraction { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScientificExchangeNumericalEnvironment? OriginalEnvironment { get; init; }

    /// <summary>
    /// Also omitted when null, so an absent executed environment leaves no property in the
    /// serialized evidence.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScientificExchangeNumericalEnvironment? ExecutedEnvironment { get; init; }

    /// <summary>
    /// Validation lives in ScientificExchangeReplay, so checks on evidence stay in one place
    /// instead of being spread across this record.
    /// </summary>
    public void Validate() => ScientificExchangeReplay.ValidateEvidence(this);
}

/// <summary>A derived mutable package, its review record, and replay evidence (parent and cache stay immutable).</summary>
public sealed record ScientificExchangeReplayResult(
    ScientificExchangePackage DerivedPackage,
    ScientificReviewRecord Review,
    ScientificExchangeReplayEvidence Evidence);
