/*
 * Holds one calibration revision: the source DOSY map, profile, context, projections, per-column
 * moments and provenance hashes. ContentHash serializes a copy with IntegrityHash blanked and the
 * map's notice stripped, then hashes that node through ScientificReliability.Hash. Validate hands
 * the whole record to FamilyMapCalibration.Validate. Snapshot runs that check first, then returns
 * a copy rebuilt from a JSON round trip using the same options. The factor properties read through
 * to SourceMap.
 */
#pragma warning disable CA1002, CA1031, CA1062, CA1508, CA1819, CS1591
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Complex = System.Numerics.Complex;

namespace PelbeTor.Core;

/// <summary>One frozen, sealed molecular-mass/diffusion calibration revision.</summary>
public sealed record FamilyMapCalibrationRevision
{
    public string Schema { get; init; } = "pelbetor.family-map-revision.v1";
    /// <summary>
    /// Each new instance gets a fresh GUID formatted as 32 hex digits without hyphens, unless a
    /// value is supplied at init.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? ParentRevision { get; init; }
    public string SourceMapHash { get; init; } = "";
    public string AcquisitionFingerprint { get; init; } = "";
    public string EngineFingerprint { get; init; } = "";
    public string InputHash { get; init; } = "";
    public string IntegrityHash { get; init; } = "";
    public bool SourceSynthetic { get; init; }
    public DosyMapResult SourceMap { get; init; } = new();
    public FamilyCalibrationProfile Profile { get; init; } = new();
    public MolecularFamilyContext Context { get; init; } = new();
    public bool GlobalApplicabilityReviewed { get; init; }
    public string GlobalApplicabilityEvidence { get; init; } = "";
    public string ResponseBasis { get; init; } = "unknown";
    public string ResponseEvidence { get; init; } = "";
    public double MomentRelativeThreshold { get; init; }
    public DistributionMeasure DiffusionProjection { get; init; } = new();
    public DistributionMeasure MolecularProjection { get; init; } = new();
    public DistributionMomentSummary ProjectionMoments { get; init; } = null!;
    public DistributionMomentSummary FullSupportProjectionMoments { get; init; } = null!;
    public FamilyMapColumnMoments[] Columns { get; init; } = Array.Empty<FamilyMapColumnMoments>();
    public FamilyMapCoefficientContribution CoefficientContribution { get; init; } = new();
    public string Interpretation { get; init; } = "apparent-family-equivalent-mass";
    public bool RequiresReview { get; init; } = true;
    public string ExperimentalValidation { get; init; } = "not-established";

    public double ReferenceFactor => SourceMap.ReferenceFactor;
    public double TemperatureFactor => SourceMap.TemperatureFactor;
    /// <summary>
    /// Product of the map's two factors, for example 1.2 × 0.9 gives 1.08.
    /// </summary>
    public double TotalFactor => ReferenceFactor * TemperatureFactor;

    public string ContentHash()
    {
        // Hashes cannot contain themselves. The notice is likewise excluded and, unlike a semantic
        // UI label, may differ; claims, values, and metadata bound by this content commitment do not.
        var payload = JsonSerializer.SerializeToNode(this with { IntegrityHash = "" }, JsonDefaults.Options)!;
        // This relies on JsonDefaults.Options writing the map under the key sourceMap. If that
        // node is absent, the null-forgiving access throws instead of producing a hash.
        payload["sourceMap"]!.AsObject().Remove("notice");
        return ScientificReliability.Hash(payload);
    }

    public void Validate(CancellationToken ct = default) => FamilyMapCalibration.Validate(this, ct);

    /// <summary>
    /// Validation comes first, so an invalid revision throws and no copy is made. The copy comes
    /// from serialized JSON, so it holds new objects rebuilt from that data.
    /// </summary>
    public FamilyMapCalibrationRevision Snapshot(CancellationToken ct = default) { Validate(ct); return JsonSerializer.Deserialize<FamilyMapCalibrationRevision>(
        JsonSerializer.Serialize(this, JsonDefaults.Options), JsonDefaults.Options)!; }
}

public sealed record FamilyMapColumnMoments(int Column, double Ppm, bool Excluded, DistributionMomentSummary HistoricalSupport,
    DistributionMomentSummary FullSupport, double? MassFromMeanD, string CentralMassQuantity);
