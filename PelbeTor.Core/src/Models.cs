/*
 * Defines the run and per-peak state records that are written to JSON through System.Text.Json
 * attributes. The positional parameters are always serialized, while the optional init-only
 * members are omitted from the output whenever they are null. LoadedSpectra is never written. A
 * NativeRunState carries its peaks as an array of NativePeakState.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Whole-run mathematical state serialized at the exact upstream stage boundary.
/// </summary>
public sealed record NativeRunState(
    AnalysisJob Job,
    TemperaturePlan Temperature,
    double BaseCoefficient,
    double ReferenceFactor,
    double ReferenceCI,
    double[] Axis,
    double[] Observed,
    double[] Infinite,
    double[] Mass,
    double[] X,
    double[] Gradients,
    double[] Temperatures,
    NativePeakState[] Peaks,
    Dictionary<string, string> Calibration,
    Dictionary<string, string>[] References,
    AlphaCandidate[][] AlphaSearch,
    double[] BValues)
{
    /// <summary>
    /// Because null values are skipped on write, a JSON reader must treat an absent key as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportPreflightAudit? SupportPreflight { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DistributionSupportReview[]? DistributionSupportReviews { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionEvidence[]? ReferenceExtractions { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AdaptiveDiffusionSupportReview? AutomaticSupportReview { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AnalysisSettings? EffectiveInversionSettings { get; init; }

    /// <summary>
    /// Always excluded from JSON, so a deserialized state has null here until spectra are supplied
    /// again.
    /// </summary>
    [JsonIgnore]
    public SpectrumData[]? LoadedSpectra { get; init; }
}

/// <summary>
/// State of one peak within a run: its signal vector together with its mono
/// and inversion fits.
/// </summary>
public sealed record NativePeakState(
    AnalysisJobPeak Peak,
    string Suffix,
    double[] Signal,
    MonoFit Mono,
    InversionFit Inversion)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeMonoRevisionEvidence? MonoRevision { get; init; }

    /// <summary>
    /// Unlike its optional neighbours, this property has no ignore condition, so its key is written
    /// even when the value is null.
    /// </summary>
    public double[] FlowRowFactors { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForwardObservationModel? ForwardModel { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResidualSupportReview? ForwardDiagnostics { get; init; }
}
