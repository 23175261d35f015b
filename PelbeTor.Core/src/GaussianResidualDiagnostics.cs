/*
 * Immutable records carry diagnostic results: relative errors before and after a candidate with
 * the adoption decision, the positive residual of an original continuous density against a saved
 * field, and saved versus recomputed mode counts.
 */
namespace PelbeTor.Core;

public sealed record GaussianObservedLateralDiagnostics(
    double PreviousRelativeError,
    double CandidateRelativeError,
    double FinalRelativeError,
    bool CandidateAdopted,
    string Decision,
    double TargetError,
    int RetainedCensoredTerms,
    DosyProjectionCensoredEvidence[] ProposedSupports);

public sealed record GaussianOriginalFieldResidual(
    double OriginalMaximumDensity,
    double MaximumPositiveResidualDensity,
    double RelativePositivePeakResidual,
    long EligibleCells,
    GaussianResidualCell MaximumPositiveResidualCell,
    double? SavedPositivePeakResidual,
    double? SavedPeakTarget,
    bool? SavedPeakAgreesWithinRoundoff)
{
    public string SourceRepresentation { get; init; } = "original-continuous-inverse-mean";

    /// <summary>
    /// The stated ratio divides the largest positive shortfall of the saved field by the largest
    /// original density, so a value of 0.5 means the worst shortfall is half the original peak.
    /// </summary>
    public string Definition { get; init; } =
        "max_cells(max(0, original continuous density - saved field density)) / max_cells(original continuous density); " +
        "continuous density=max(0,Weights-DiscreteWeights)/LogWidths(axis)";
}

/// <summary>
/// Saved mode counts may be null, while recomputed counts are always present.
/// </summary>
public sealed record GaussianMorphologyControlReview(
    string Id,
    int? SavedActiveModes,
    int? SavedOriginalModes,
    int RecomputedActiveModes,
    int RecomputedOriginalModes);
