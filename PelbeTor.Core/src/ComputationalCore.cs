/*
 * Holds the settings and per-source records for averaging ramp maps: an options record whose
 * Validate method checks resource limits and fixed recipe strings, and a plain data record with
 * one source's hashes, factors and amplitude totals.
 */
using System.IO;

namespace PelbeTor.Core;

public sealed record RampMapAverageOptions
{
    /// <summary>
    /// Zero skips the 6 to 8192 range check in Validate; any other value outside that range, such
    /// as 5, is rejected.
    /// </summary>
    public int AxisBins { get; init; }
    public int MaximumPpmCells { get; init; } = 16384;
    public int MaximumCells { get; init; } = 8_000_000;
    public int MaximumSourceCells { get; init; } = 32_000_000;
    public string SupportPolicy { get; init; } = "common-intersection";
    public string Weighting { get; init; } = "equal-ramp-arithmetic";
    public string RebinCoordinate { get; init; } = "log10";

    public void Validate()
    {
        // Ranges are inclusive, and each recipe string must equal its default exactly, so setting
        // any other value only makes Validate throw.
        if ((AxisBins != 0 && AxisBins is < 6 or > 8192) || MaximumPpmCells is < 2 or > 65_536 ||
            MaximumCells is < 12 or > 32_000_000 || MaximumSourceCells is < 24 or > 128_000_000 ||
            SupportPolicy != "common-intersection" || Weighting != "equal-ramp-arithmetic" ||
            RebinCoordinate != "log10")
        {
            // One message covers every failed check, so the caller cannot tell which limit was
            // broken.
            throw new InvalidDataException("Unsupported ramp-average recipe or resource limit.");
        }
    }
}

/// <summary>
/// Has no checks of its own; unset strings stay empty and numbers stay zero.
/// </summary>
public sealed record RampMapAverageSource
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string SourceFingerprint { get; init; } = "";
    public string InputManifestSha256 { get; init; } = "";
    public string SourceFolder { get; init; } = "";
    public string SolverStatus { get; init; } = "";
    public string SolverOptionsSha256 { get; init; } = "";
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public double OutputTemperatureK { get; init; }
    public double TotalAmplitude { get; init; }
    public double RetainedAmplitude { get; init; }
    public double OmittedAmplitude { get; init; }
    public double OmittedFraction { get; init; }
    public double PpmOmittedAmplitude { get; init; }
    public double AxisOmittedAmplitude { get; init; }
    public double UnmappedAxisAmplitude { get; init; }
    public int UnmappedAxisBins { get; init; }
    public string AxisGeometry { get; init; } = "";
    public string AxisSha256 { get; init; } = "";
    public string SnapshotSha256 { get; init; } = "";
    public int DiscreteColumns { get; init; }
}
