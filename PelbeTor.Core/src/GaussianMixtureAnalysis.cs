/*
 * Two immutable records: one summarizes a Gaussian projection's counts, error figures and optional
 * saved-review flags, and the other describes a neighbouring mode's center, half-widths, sigma
 * estimate, distance and matching tolerance.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record GaussianProjectionReview(
    string Algorithm,
    string SavedStatus,
    string SourceRepresentation,
    int GaussianBands,
    int DiscreteSupports,
    double RelativeError,
    double TargetError,
    double UnassignedAreaFraction,
    double? ActiveVsOriginalRelativeL2,
    double? GaussianSumVsOriginalRelativeL2,
    double? ModelEnvelopeAddedAreaFraction,
    bool? SavedMorphologyReviewRequired,
    bool? SavedMeasuredEncodingReviewRequired,
    string? MeasuredKernelDiagnostic,
    bool? SavedControlModeCountsDiffer)
{
    /// <summary>
    /// These three counts sit outside the positional constructor and are set through object
    /// initializers; System.Text.Json leaves each one out of the output when it is zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MixtureLobes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int GaussianBasisCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CensoredContinuousTerms { get; init; }
}

public sealed record GaussianModeNeighbor(
    double LogCenter,
    double LeftHalf,
    double RightHalf,
    double SigmaEstimate,
    double Distance,
    double MatchingTolerance);
