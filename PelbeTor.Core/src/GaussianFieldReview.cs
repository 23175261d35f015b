/*
 * Holds one immutable set of fit results: error values with optional targets, candidate, atom and
 * storage counts with their maxima, flags for reached limits and passed criteria, and four
 * optional nested reviews that are set through init after construction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Nullable members let a value be absent; unlike the four properties below, serializer options
/// that keep the default ignore condition still write them as null.
/// </summary>
public sealed record GaussianFieldReview(
    string Algorithm,
    string SavedStatus,
    double RelativeError,
    double? GlobalErrorTarget,
    double? FullResolutionPositivePeakResidual,
    double? PositivePeakTarget,
    int? AdmittedCandidates,
    int? MaximumCandidates,
    int PositiveAtoms,
    int MaximumPositiveAtoms,
    int? ExaminedCandidates,
    int? UnexaminedCandidates,
    int? SelectedAtoms,
    bool? CandidateCountLimitReached,
    bool? ActiveSelectionLimitReached,
    int? StorageEntries,
    long? ExpandedCellEquivalentEntries,
    bool? StorageLimitReached,
    int? LastCoefficientSweeps,
    bool? LastCoefficientsConverged,
    bool? CoefficientSweepLimitReached,
    double? ProjectedGradientRelative,
    bool? FullGlobalCriterionPassed,
    bool? FullPeakCriterionPassed
)
{
    /// <summary>
    /// WhenWritingNull leaves out each unset nested review when writing, and a missing key leaves
    /// it null when reading.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianFieldRefinementReview? Refinement { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianFieldPeakRefinementReview? PeakRefinement { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianFieldResidualRefinementReview? ResidualRefinement { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianFieldObservedSupportReview? ObservedSupport { get; init; }
}
