/*
 * Stores one method's results as an immutable record: measured and corrected values, distribution
 * and moment summaries, status texts, fit metrics and failed controls.
 */
namespace PelbeTor.Core;

/// <summary>
/// Nullable numbers let a value be absent instead of zero; record equality compares FailedControls
/// by array reference, not contents.
/// </summary>
public sealed record ScientificWorkflowMethod(
    string Method, double? MeasuredMeanD, double? CorrectedMeanD,
    double? MeasuredPeakD, double? CorrectedPeakD, double? RhAngstrom,
    DistributionMeasure Distribution, DistributionMomentSummary Moments,
    DistributionMomentSummary FullSupportMoments, string Execution, string Convergence,
    string NoiseCompatibility, string Identifiability, string ExperimentalValidation,
    double? RelativeResidual, double? ReservedPredictionError, double? EdgeFraction,
    int? DescriptiveComponents, int? Unresolved, string[] FailedControls);
