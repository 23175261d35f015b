
/*
 * Holds one proposed point selection for a calibration fit: whether it improves on the current fit
 * and reaches the target R², the search limits that applied, both inclusion masks, the changed
 * indices, and the fits before and after.
 */
namespace PelbeTor.Core.Analysis;

public sealed record CalibrationR2RefinementResult
{
    public required string Method { get; init; } = "bounded-beam-64-r2-v1";
    public required double TargetRSquared { get; init; }
    public required bool Applicable { get; init; }
    public required bool TargetAchieved { get; init; }
    public required bool SearchLimited { get; init; }
    public required string Diagnostic { get; init; } = "";
    public required int FitsTried { get; init; }
    public required int EligibleCount { get; init; }
    public required int MinimumPoints { get; init; }
    public required double MinimumSpanFraction { get; init; } = 0.7;
    public required double EligibleSpan { get; init; }
    public required double ProposedSpan { get; init; }
    /// <summary>
    /// Ties the proposal to the exact points and normalization it was computed from.
    /// </summary>
    public required string InputFingerprint { get; init; } = "";
    public required bool[] OriginalMask { get; init; } = [];
    public required bool[] ProposedMask { get; init; } = [];
    /// <summary>
    /// Excluded indices were included originally but are off in ProposedMask; reinstated indices
    /// are the reverse.
    /// </summary>
    public required int[] ExcludedIndices { get; init; } = [];
    public required int[] ReinstatedIndices { get; init; } = [];
    public required FitResult BeforeFit { get; init; }
    public required FitResult AfterFit { get; init; }
}
