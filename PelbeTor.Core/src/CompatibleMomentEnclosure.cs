/*
 * Defines the request and result records for a simultaneous compatible distribution-moment
 * enclosure, plus the per-functional certificates and intervals the result carries. Both Snapshot
 * methods copy their arrays with ToArray, so later writes to the original arrays do not show in
 * the copy. Checking is left to ScientificUncertainty.ValidateCompatibleMoments, and the
 * fingerprint comes from ScientificReliability.Hash over the whole result.
 */
namespace PelbeTor.Core;

/// <summary>
/// Explicit UI/API request for a simultaneous compatible distribution-moment
/// enclosure.
/// </summary>
public sealed record CompatibleMomentRequest
{
    /// <summary>
    /// Left null by default; Snapshot calls Signal.Snapshot(), so a Signal must be set first.
    /// </summary>
    public WorkbenchSignal Signal { get; init; } = default!;
    public double[] MeasuredD { get; init; } = Array.Empty<double>();
    public double ConfidenceLevel { get; init; } = .95;
    public bool SupportReviewed { get; init; }
    public bool GaussianLawReviewed { get; init; }
    public string Evidence { get; init; } = "";
    public string SourceRevision { get; init; } = "";
    /// <summary>
    /// The with-expression keeps every other property as it is; only the signal and the MeasuredD
    /// array are replaced with copies.
    /// </summary>
    public CompatibleMomentRequest Snapshot()=>this with{Signal=Signal.Snapshot(),MeasuredD=MeasuredD.ToArray()};
}

/// <summary>Independent covector certificate: for any admissible output x,
/// |sum(coefficient*x)-center| is at most bound in user units.</summary>
public sealed record MomentBoundCertificate(string Functional,string Direction,double[] ObservationCoefficients,double Bound,double StandardUncertainty,double MaximumInequalityViolation,double Ridge);

/// <summary>One reliable interval guaranteed about every component of a compatible output.</summary>
public sealed record CompatibleMomentInterval(string Quantity,string Unit,double? Lower,double? Upper,string Scope);

public sealed record CompatibleMomentResult
{
    public string Schema { get; init; } = "pelbetor.compatible-moment-enclosure.v1";
    /// <summary>
    /// Each new result gets a fresh GUID as 32 hex digits without hyphens, while a with-copy such
    /// as Snapshot keeps the same value.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public CompatibleMomentRequest Input { get; init; } = default!;
    public string InputHash { get; init; } = "";
    public string EngineFingerprint { get; init; } = "";
    public string ContentHash { get; init; } = "";
    /// <summary>
    /// Computed on each read and left out of JSON, so it is never stored next to the hashes it is
    /// built from.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Fingerprint=>ScientificReliability.Hash(this);
    public double NoiseRadius { get; init; }
    public int ConservativeNoiseDegreesOfFreedom { get; init; }
    public string Status { get; init; } = "unknown";
    public bool ExperimentalValidation { get; init; }
    public string ModelBiasStatus { get; init; } = "unknown-not-covered";
    public string CoverageMeaning { get; init; } = "Conditional simultaneous Gaussian noise enclosure on declared nonnegative finite-grid support; not validated experimental coverage.";
    public CompatibleMomentInterval[] Intervals { get; init; } = Array.Empty<CompatibleMomentInterval>();
    public MomentBoundCertificate[] Certificates { get; init; } = Array.Empty<MomentBoundCertificate>();
    public string[] Limitations { get; init; } = Array.Empty<string>();
    public void Validate(CancellationToken ct=default)=>ScientificUncertainty.ValidateCompatibleMoments(this,ct);
    /// <summary>
    /// Certificates are copied one by one because a plain with-copy of a record would still share
    /// its ObservationCoefficients array.
    /// </summary>
    public CompatibleMomentResult Snapshot()=>this with{Input=Input.Snapshot(),Intervals=Intervals.ToArray(),
        Certificates=Certificates.Select(c=>c with{ObservationCoefficients=c.ObservationCoefficients.ToArray()}).ToArray(),Limitations=Limitations.ToArray()};
}
