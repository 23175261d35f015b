/*
 * Holds the settings of a pilot run as an immutable record with defaults, plus three helpers: a
 * hash fingerprint, validation handed to RpropPilot.ValidateInput, and a snapshot that validates
 * and then copies through a JSON round trip. A small record for a complex number follows.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record RpropPilotInput
{
    public string Schema { get; init; } = "pelbetor.rprop-pilot.input.v1";
    /// <summary>
    /// Each new instance gets its own 32-hex-digit revision id without hyphens; deserializing
    /// replaces it whenever the JSON carries this property.
    /// </summary>
    public string ProposalRevision { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string ParentProposalRevision { get; init; } = "";
    public string Name { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string HardwareEvidence { get; init; } = "";
    public bool DeclaredLimitsReviewed { get; init; }
    public double GammaRadiansPerSecondTesla { get; init; } = 2.6752218744E8;
    public double GmaxTeslaPerMeter { get; init; } = .08;
    public double MaximumSlewTeslaPerMeterPerSecond { get; init; } = 200;
    public double MaximumGradientSquaredIntegralPerScan { get; init; } = .0001;
    public double MaximumGradientDutyFraction { get; init; } = .1;
    public double EchoTimeSeconds { get; init; } = .12;
    public double RepetitionSeconds { get; init; } = 1;
    /// <summary>
    /// With the defaults, 12 acquisitions × 8 scans × 1 s repetition comes to 96 s, the same as
    /// this budget.
    /// </summary>
    public double AcquisitionBudgetSeconds { get; init; } = 96;
    public int Acquisitions { get; init; } = 12;
    public int Scans { get; init; } = 8;
    public double LongLobeSeconds { get; init; } = .06;
    public double NarrowLobeSeconds { get; init; } = .004;
    public double NarrowStartSeparationSeconds { get; init; } = .020;
    public double LongToNarrowGapSeconds { get; init; } = .002;
    public double RampSeconds { get; init; } = .0005;
    public double FreeDiffusionM2PerSecond { get; init; } = 2E-9;
    public double RestrictedDiffusionM2PerSecond { get; init; } = 2E-9;
    public double SlabWidthMeters { get; init; } = .00001;
    public double RestrictedEchoSignalFraction { get; init; } = .25;
    public double IndependentNoiseSigmaPerSingleScan { get; init; } = .03;
    public int SpatialCells { get; init; } = 24;
    public double MaximumStepSeconds { get; init; } = .001;
    public double NumericalRefinementTolerance { get; init; } = .003;
    public int CoverageReplicates { get; init; } = 256;
    public int Seed { get; init; } = 90317;

    /// <summary>
    /// Kept out of serialized JSON, so snapshots neither write the fingerprint nor read it back.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);
    public void Validate() => RpropPilot.ValidateInput(this);
    public RpropPilotInput Snapshot()
    {
        Validate();
        // The copy is rebuilt only from the JSON form, so it keeps exactly what these options
        // write and read.
        string json = System.Text.Json.JsonSerializer.Serialize(this, JsonDefaults.Options);
        // Deserialize returns null only for a JSON null literal, and serializing this non-null
        // record never produces one.
        return System.Text.Json.JsonSerializer.Deserialize<RpropPilotInput>(json, JsonDefaults.Options)!;
    }
}

/// <summary>
/// Stores a complex value as two named doubles, and record equality compares both parts.
/// </summary>
public sealed record RpropPilotComplex(double Real, double Imaginary);
