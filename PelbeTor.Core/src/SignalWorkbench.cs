/*
 * Records for a scientific exchange: a manifest listing original files by path, format, role,
 * length and SHA-256, with optional lineage to a parent manifest, bundled with named payload
 * bytes. The package's methods hand off to the static ScientificExchange helpers.
 */
namespace PelbeTor.Core;

public sealed record ScientificExchangeOriginal(
    string Id,
    string LogicalPath,
    string Format,
    string Role,
    long Length,
    string Sha256,
    bool RequiredForReplay = false);

public sealed record ScientificExchangeParent(string Id, string ManifestHash, string Relationship);

public sealed record ScientificExchangeManifest(
    string Schema,
    string Id,
    DateTimeOffset CreatedUtc,
    bool Synthetic,
    string ReplayLevel,
    string SignalPayloadId,
    string InputHash,
    ScientificExchangeRecipe Recipe,
    ScientificExchangeMetadata Metadata,
    ScientificExchangeCalibration Calibration,
    ScientificExchangeEngine Engine,
    ScientificExchangeOriginal[] Originals,
    ScientificReviewRecord[] RetainedReviews,
    ScientificExchangeDiagnostic[] Diagnostics,
    ScientificExchangeParent? Parent = null)
{
    public const string CurrentSchema = "pelbetor.scientific-exchange.v1";
    public const string ProcessedSchema = "pelbetor.scientific-exchange.v2";

    /// <summary>
    /// Omitted from JSON when null; as an init property outside the positional list, it is set with
    /// an initializer or a with-expression.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ScientificProcessedExtractionRecipe? ProcessedExtraction { get; init; }

    /// <summary>
    /// Neither serialized nor stored; it is recomputed on every read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);
}

/// <summary>
/// Record equality compares Payloads by reference, so packages with identical bytes are unequal
/// unless they share one dictionary.
/// </summary>
public sealed record ScientificExchangePackage(
    ScientificExchangeManifest Manifest,
    Dictionary<string, byte[]> Payloads)
{
    public ScientificExchangePackage Snapshot() => ScientificExchange.Snapshot(this);
    /// <summary>
    /// The parameterless overloads pass a default token, which never cancels.
    /// </summary>
    public void Validate() => ScientificExchange.Validate(this, default);
    public void Validate(CancellationToken ct) => ScientificExchange.Validate(this, ct);
    public WorkbenchSignal ReadSignal() => ScientificExchange.ReadSignal(this, default);
    public WorkbenchSignal ReadSignal(CancellationToken ct) => ScientificExchange.ReadSignal(this, ct);
}
