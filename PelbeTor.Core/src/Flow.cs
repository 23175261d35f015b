/*
 * Immutable records hold a flow analysis request (data root, settings, samples, optional encoding
 * review and observation controls) and the study built from it.
 */
namespace PelbeTor.Core;

public sealed record FlowEncodingPoint(int Experiment, double BSecondsPerM2, double FirstMomentSecondsPerM);

public sealed record FlowEncodingReview(string Source, string CoherencePathway, bool ExpertReviewed,
    FlowEncodingPoint[] Points);

public sealed record FlowObservationControl(string Signal, string Ramp, FlowScaleControl Scale,
    FlowCovariance Covariance, double[] AcquisitionSeconds);

public sealed record FlowInput(string DataRoot, AnalysisSettings Settings, SampleConfiguration[] Samples,
    double HalfWidthPpm = 0.035, FlowEncodingReview? Encoding = null)
{
    /// <summary>
    /// Controls defaults to an empty array rather than null, so callers can iterate it without a
    /// null check.
    /// </summary>
    public FlowObservationControl[] Controls { get; init; } = [];

    /// <summary>
    /// System.Text.Json omits this property from output while it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? MeasuredExtractionProtocol { get; init; }
}

/// <summary>
/// Nucleus and Solvent default to empty strings, not null.
/// </summary>
public sealed record FlowStudy(
    FlowInput Request,
    FlowSignal[] Signals,
    FlowFile[] Files,
    string[] Warnings,
    string ConfigurationKey,
    string Nucleus = "",
    string Solvent = "");
