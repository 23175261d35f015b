/*
 * Declares two immutable records: one describing a control sample with a reference D, D bounds,
 * optional T2 and ppm bounds and a relative tolerance, the other holding the outcome of comparing
 * an estimated D against that reference.
 */
namespace PelbeTor.Core;

/// <summary>
/// The D bounds and tolerance are required, while the T2 and ppm bounds may be null.
/// </summary>
public sealed record SequenceControl(
    string Label,
    string SampleId,
    string Nucleus,
    string Solvent,
    double TemperatureK,
    string ConventionalSourceHash,
    double ConventionalD,
    double? ConventionalStandardUncertainty,
    double MinimumD,
    double MaximumD,
    double? MinimumT2,
    double? MaximumT2,
    double? MinimumPpm,
    double? MaximumPpm,
    double RelativeTolerance,
    bool ConditionsAndRegionReviewed,
    string Evidence);

/// <summary>
/// WithinDeclaredTolerance is stored rather than derived from RelativeDifference and
/// RelativeTolerance, so whoever builds this record must keep the three consistent.
/// </summary>
public sealed record SequenceControlComparison(
    string Label,
    double EstimatedD,
    double ConventionalD,
    double RelativeDifference,
    double RelativeTolerance,
    bool WithinDeclaredTolerance,
    double SignalFraction,
    string ConventionalSourceHash,
    string Evidence);
