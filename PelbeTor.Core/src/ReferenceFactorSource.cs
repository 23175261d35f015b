/*
 * Three immutable records carry a reference factor from a construction request, to a captured
 * source context, to an explicit transfer decision that pairs that source with a distinct target
 * context. A decision embeds the full source record, so its checks cover both levels. Each
 * checkable record hands its checks to ReferenceFactorTransfer, and changes only the
 * replayReferencePolicy flag between live and archived use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Construction request for an independently obtained source factor.</summary>
public sealed record ReferenceFactorSourceRequest
{
    /// <summary>
    /// Label defaults to "TTMS" here, but to an empty string on the transfer source, so a caller
    /// who omits it gets different values at each level.
    /// </summary>
    public string Label { get; init; } = "TTMS";
    public double RadiusAngstrom { get; init; }
    public double ExpectedD { get; init; }
    public double ReferenceFactor { get; init; }
    public double ReferenceCI95 { get; init; }
    public double ViscosityPaS { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public Guid SourceRevisionId { get; init; }
    public string SourceRevisionKind { get; init; } = "run-record-id";
    public ReferenceInputHash SourceArtifact { get; init; } = new("", "");
    public string Actor { get; init; } = "";
}

/// <summary>Exact source-context boundary propagated by transfer and V&V consumers.</summary>
public sealed record ReferenceFactorTransferSource
{
    /// <summary>
    /// The schema string has a v1 default and marks the format of the serialized source record.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.reference-factor-source.v1";
    public ReferenceFactorTransferContext Context { get; init; } = new();
    public ReferenceExtractionEvidence Evidence { get; init; } = new();
    public string Label { get; init; } = "";
    public double RadiusAngstrom { get; init; }
    public double ExpectedD { get; init; }
    public double ReferenceFactor { get; init; }
    public double ReferenceCI95 { get; init; }
    public double ViscosityPaS { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public Guid SourceRevisionId { get; init; }
    public string SourceRevisionKind { get; init; } = "run-record-id";
    public ReferenceInputHash SourceArtifact { get; init; } = new("", "");
    /// <summary>
    /// Unless it is set, CapturedUtc keeps default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset CapturedUtc { get; init; }
    public string Actor { get; init; } = "";
    /// <summary>
    /// SourceSha256 is only carried as a string; no member in these records computes it.
    /// </summary>
    public string SourceSha256 { get; init; } = "";

    /// <summary>
    /// Validate passes replayReferencePolicy true and ValidateArchive passes false; everything else
    /// goes to the same ValidateSource call.
    /// </summary>
    public void Validate() => ReferenceFactorTransfer.ValidateSource(this, replayReferencePolicy: true);
    public void ValidateArchive() => ReferenceFactorTransfer.ValidateSource(this, replayReferencePolicy: false);
}

/// <summary>Explicit transfer of a live source factor to a distinct target context.</summary>
public sealed record ReferenceFactorTransferDecision
{
    public string Schema { get; init; } = "pelbetor.reference-factor-transfer.v1";
    public ReferenceFactorTransferSource Source { get; init; } = new();
    public ReferenceFactorTransferContext Target { get; init; } = new();
    public DateTimeOffset ConfirmedUtc { get; init; }
    public string Actor { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Acknowledged starts false, so a decision is unacknowledged unless the flag is set.
    /// </summary>
    public bool Acknowledged { get; init; }
    /// <summary>
    /// AcquisitionDifferences starts as an empty array rather than null, unless null is assigned.
    /// </summary>
    public string[] AcquisitionDifferences { get; init; } = Array.Empty<string>();
    public string Notice { get; init; } = "Explicit transfer of a constant source reference factor, not a local reference fit. The source point mask is never transferred. Source conditional-fit precision is not the uncertainty of transfer. Target temperature correction is calculated separately and applied once. Acquisition differences and within-sample evolution are not experimentally validated by this decision.";
    public string DecisionSha256 { get; init; } = "";

    /// <summary>
    /// The decision checks follow the source pattern: true for live use, false for archived
    /// records.
    /// </summary>
    public void Validate() => ReferenceFactorTransfer.ValidateDecision(this, replayReferencePolicy: true);
    public void ValidateArchive() => ReferenceFactorTransfer.ValidateDecision(this, replayReferencePolicy: false);
}
