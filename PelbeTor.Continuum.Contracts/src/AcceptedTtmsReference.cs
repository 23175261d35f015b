/*
 * Two immutable records: one holds a confirmed reference with its identifiers, measurement
 * conditions, physical values and originating proposal, and the other holds a user's decision with
 * its mode, optional factor and hash. Every member is init-only and has a default, so strings that
 * are never set read as empty rather than null.
 */
namespace PelbeTor.Continuum.Contracts;

/// <summary>
/// A reference state created only after explicit confirmation of a bound TTMS solution.
/// </summary>
public sealed record AcceptedTtmsReference
{
    /// <summary>
    /// Records built without setting Schema carry this fixed version tag.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.continuum.local-ttms.v1";
    public string Id { get; init; } = "";
    public string RampId { get; init; } = "";
    public string SampleId { get; init; } = "";
    public string DatasetId { get; init; } = "";
    public int ProcessNumber { get; init; }
    public string Solvent { get; init; } = "";
    public string Probe { get; init; } = "";
    public string CalibrationId { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string EncodingProtocol { get; init; } = "";
    public string DataKind { get; init; } = "1r-series";
    public double TemperatureK { get; init; }
    public double RadiusAngstrom { get; init; }
    public double ViscosityPaS { get; init; }
    public double ExpectedD { get; init; }
    public double ReferenceFactor { get; init; }
    public bool IdentityConfirmed { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public string Actor { get; init; } = "";
    public DateTimeOffset ConfirmedUtc { get; init; }
    /// <summary>
    /// Defaults to a new proposal instance, so an unset Proposal is not null.
    /// </summary>
    public TtmsProposal Proposal { get; init; } = new();
    public string ArchiveHash { get; init; } = "";
}

/// <summary>Registered explicit user decision before reference creation.</summary>
public sealed record ReferenceDecision
{
    /// <summary>
    /// A new decision starts as "pending", with Confirmed false, until its properties are set.
    /// </summary>
    public string Mode { get; init; } = "pending";
    /// <summary>
    /// Declared nullable but defaulting to an empty string, so an absent source can appear as
    /// either null or empty.
    /// </summary>
    public string? SourceReferenceId { get; init; } = "";
    /// <summary>
    /// Null means no manual factor was given, which is distinct from a factor of zero.
    /// </summary>
    public double? ManualFactor { get; init; }
    public bool Confirmed { get; init; }
    public string Actor { get; init; } = "";
    public string Reason { get; init; } = "";
    public DateTimeOffset ConfirmedUtc { get; init; }
    public string DecisionHash { get; init; } = "";
}
