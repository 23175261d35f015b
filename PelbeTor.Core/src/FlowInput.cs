using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// One gradient ramp; the per-point arrays are expected to share a length.
/// </summary>
public sealed record FlowRamp(
    string Id,
    double DeltaSeconds,
    double[] BScaled,
    double[] U,
    double[] Real,
    double[] Imaginary,
    double[] ProcessedReal,
    double[] NarrowReal,
    double Noise,
    double TemperatureK,
    bool MomentVerified = false,
    string MomentSource = "")
{
    public double BaselineScale { get; init; }
    /// <summary>
    /// Zero means no temperature spread was recorded for the ramp.
    /// </summary>
    public double TemperatureRangeK { get; init; } = 0;
    public bool NoiseVerified { get; init; } = false;
    public string NoiseMethod { get; init; } = "legacy / unspecified";
    public string NoiseReview { get; init; } = "";
    /// <summary>
    /// Left null by default despite the non-nullable type; a reader must assign it before use or
    /// readers will dereference null.
    /// </summary>
    public FlowCovariance Covariance { get; init; } = null!;
    public FlowScaleControl ScaleControl { get; init; } = null!;
    /// <summary>Wall-clock start of each acquisition in seconds (SG_F1.01). Legacy packs
    /// carry no timing and run with the time bound disabled, reported as such.</summary>
    public double[] AcquisitionSeconds { get; init; } = null!;
    /// <summary>Non-null on a pack that was migrated rather than written in the format it
    /// claims (SG_F1.02): names the pre-1.0 geometry later tools would otherwise misread.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EncodingCompatibility { get; init; }

    /// <summary>
    /// Takes the modulus of each complex point when an imaginary channel exists, else the absolute
    /// real value. Zip stops at the shorter array, so unequal Real and Imaginary lengths silently
    /// truncate the result. Example: real 3, imaginary 4 gives 5.
    /// </summary>
    public double[] Magnitude =>
        Imaginary is not null
            ? Real.Zip(Imaginary, (r, i) => Math.Sqrt(r * r + i * i)).ToArray()
            : Real.Select(Math.Abs).ToArray();
}

public sealed record FlowSignal(
    string Label,
    double Ppm,
    bool IsReference,
    FlowRamp[] Ramps);

/// <summary>
/// Per-ramp findings about the physics of a flow measurement. These complement the
/// decay fit: a trustworthy exponential can still be a finite-gradient artefact
/// (Stejskal-Tanner criterion) or corrupted at early ramps.
/// </summary>
public sealed record FlowRampFinding(
    string Ramp,
    double DeltaMs,
    double DReal,
    double DMagnitude,
    double DProcessed,
    double R2Real,
    double PhaseRangeDegrees,
    int NegativeEchoes,
    double MinimumReal,
    double Noise)
{
    /// <summary>
    /// Copied per ramp so a finding keeps the scale it was judged under.
    /// </summary>
    public double BaselineScale { get; init; }
    public bool NoiseVerified { get; init; }
}
