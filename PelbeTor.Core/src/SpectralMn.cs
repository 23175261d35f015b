using System.Numerics;

namespace PelbeTor.Core;

/// <summary>Controls an exact-coverage SpectralMN covariate experiment.</summary>
public sealed record SpectralMnOptions
{
    /// <summary>Outer grouped cross-validation folds.</summary>
    public int OuterFolds { get; init; } = 3;

    /// <summary>Nested grouped folds used only for calibration.</summary>
    public int InnerFolds { get; init; } = 3;

    /// <summary>Deterministic fold shuffle seed.</summary>
    public int Seed { get; init; } = 20261005;

    /// <summary>Target miscoverage for pre-registered conformal intervals.</summary>
    public double IntervalMiscoverage { get; init; } = .1;

    /// <summary>Scientific domain and sampling evidence that calibration and validation intervals are exchangeable.</summary>
    public bool CalibrationExchangeabilityReviewed { get; init; }

    /// <summary>Review evidence for the exchangeability condition.</summary>
    public string CalibrationExchangeabilityEvidence { get; init; } = "";

    /// <summary>Pre-registered candidates. Fit/calibration fingerprint identities are required.</summary>
    public SpectralMnCandidate[] Candidates { get; init; } =
    [
        new() { Id = "mean", Method = "mean", Components = 0 },
        new() { Id = "pls-1", Components = 1 },
        new() { Id = "pls-2", Components = 2 },
        new() { Id = "ridge-0.1", Method = "ridge", Components = 0 },
        new() { Id = "pls-2-l2", Components = 2, Normalization = "l2" },
        new() { Id = "ridge-0.1-l2", Method = "ridge", Components = 0, Normalization = "l2" }
    ];
}

/// <summary>A raw SpectralMN request with its sample-to-molecule mapping and connected-group evidence.</summary>
public sealed record SpectralMnRequest
{
    /// <summary>Contract identifier.</summary>
    public string Schema { get; init; } = "pelbetor.spectral-mn.request.v1";

    /// <summary>Dataset and validation policy.</summary>
    public SpectralMnMetadata Metadata { get; init; } = new();

    /// <summary>Axis and valid measurement range.</summary>
    public SpectralMnDomain Domain { get; init; } = new();

    /// <summary>Sample-level raw spectra.</summary>
    public SpectralMnSample[] Samples { get; init; } = [];

    /// <summary>Experiment controls.</summary>
    public SpectralMnOptions Options { get; init; } = new();

    /// <summary>Independent review evidence that `connectedGroup` is MoleculeName; not inferred by this library.</summary>
    public string PartitionEvidence { get; init; } = "";

    /// <summary>True only for synthetic generator checks, never for a SpectralMN+2D release decision.</summary>
    public bool SyntheticQaOnly { get; init; }

    /// <summary>Deterministic request identity used by candidate fingerprints.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    /// <summary>Checks schema, raw values and group metadata. Candidate fitting remains separate from validation.</summary>
    public void Validate() => SpectralMn.ValidateRequest(this);
    /// <summary>Returns a validated deep copy.</summary>
    public SpectralMnRequest Snapshot()
    {
        // Validation runs before the copy, so an invalid request throws and no snapshot is
        // produced.
        Validate();
        // A JSON round trip gives the deep copy: the copy shares no arrays or nested records with
        // this request, so later changes to either side leave the other alone. Only members that
        // System.Text.Json serializes are carried over; the ignored Fingerprint is recomputed from
        // the copy on each read.
        return System.Text.Json.JsonSerializer.Deserialize<SpectralMnRequest>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
    }
}

/// <summary>One evaluation-only row from grouped spectral prediction.</summary>
public sealed record SpectralMnPartitionEntry(
    string SampleId, string ConnectedGroup, string Role, int OuterFold);
/// <summary>One dataset-specific, counted train/validation split. Empty <paramref name="Scope"/> is global QA.</summary>
public sealed record SpectralMnFold(
    string Scope,
    int OuterFold,
    int InnerFold,
    string[] TrainingIds,
    string[] ValidationIds);

/// <summary>A group-balanced score for one scope and pre-registered candidate.</summary>
public sealed record SpectralMnScore(
    string CandidateId, string Scope, int Groups, int Samples,
    double? RmseGPerMol, double? BiasGPerMol, string Status);
