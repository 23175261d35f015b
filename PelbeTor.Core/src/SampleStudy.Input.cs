/*
 * Three init-only records describe a sample study: the domain a row may answer, the comparison
 * settings, and the versioned input holding entries, domain, options and an optional budget. The
 * input derives its fingerprint on each read, and it copies itself into a snapshot only after
 * validation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Validated chemical/study target a bit-exact 1D row is allowed to answer.
/// </summary>
public sealed record SampleStudyDomain
{
    public string Family { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Sequence { get; init; } = "";
    public string SignalId { get; init; } = "";
    public string ProtocolHash { get; init; } = "";
    /// <summary>
    /// The temperature and concentration bounds are nullable, so an unset bound is null rather than
    /// zero.
    /// </summary>
    public double? MinimumTemperatureK { get; init; }
    public double? MaximumTemperatureK { get; init; }
    public double? MinimumConcentration { get; init; }
    public double? MaximumConcentration { get; init; }
    public string ConcentrationUnit { get; init; } = "mg/mg";
    public string Evidence { get; init; } = "";
}

/// <summary>
/// Explicit, reproducible settings for sample-side comparison. The control is the
/// scientific replication unit; transplanted or reference replicates are points.
/// </summary>
public sealed record SampleComparisonOptions
{
    public string CurrentEntryId { get; init; } = "";
    public string[] ControlEntryIds { get; init; } = [];
    /// <summary>
    /// Defaults to temperature and concentration; assigning an empty array replaces both.
    /// </summary>
    public string[] ResidualCovariates { get; init; } = ["temperature", "concentration"];
    public double DescriptiveZLimit { get; init; } = 3;
}

/// <summary>
/// Versioned durable document for NMR helix-core/control replicate studies.
/// </summary>
public sealed record SampleStudyInput
{
    public const string CurrentSchema = "pelbetor.sample-study.v1";

    public string Schema { get; init; } = CurrentSchema;
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits with no hyphens, so two
    /// default-constructed inputs have different revisions.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Captured in UTC when the instance is constructed.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string ParentRevision { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string[] References { get; init; } = [];
    public SampleStudyEntry[] Entries { get; init; } = [];
    public SampleStudyDomain Domain { get; init; } = new();
    public SampleComparisonOptions Options { get; init; } = new();
    public ScientificUncertaintyBudget? Budget { get; init; }

    /// <summary>
    /// Excluded from JSON serialization and recomputed from the current contents on every access
    /// instead of being stored.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => SampleStudies.ValidateInput(this);

    public SampleStudyInput Snapshot()
    {
        // Validation comes first, so Copy is reached only once ValidateInput has returned.
        Validate();
        return SampleStudies.Copy(this);
    }
}
