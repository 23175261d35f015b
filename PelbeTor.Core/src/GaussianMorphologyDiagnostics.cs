/*
 * Two positional records of morphology diagnostics, where the second nests an array of the first
 * beside its control reviews.
 */
namespace PelbeTor.Core;

/// <summary>
/// Record equality compares ContainingDiscoveryAnchorIds by array reference, not by contents.
/// </summary>
public sealed record GaussianRawOriginalMode(
    int AxisIndex,
    double Log10Q,
    double Q,
    double LeftHalfLog10Q,
    double RightHalfLog10Q,
    bool LeftHalfClosed,
    bool RightHalfClosed,
    double ProminenceToOriginalPeak,
    double FwhmLog10Q,
    double FwhmInFullGridBins,
    string[] ContainingDiscoveryAnchorIds);

/// <summary>
/// The nullable flags have three states, so readers must handle null apart from false.
/// </summary>
public sealed record GaussianMorphologyDiagnostics(
    bool? SavedMorphologyReviewRequired,
    bool? SavedMeasuredEncodingReviewRequired,
    bool? SavedControlCountsDiffer,
    bool? AllSavedCountsReproduced,
    bool ManualComponentCount,
    bool UnresolvedModes,
    bool RejectedCandidates,
    bool? NonStableBand,
    GaussianMorphologyControlReview[] Controls,
    GaussianRawOriginalMode[] RawOnlyOriginalModes);
