namespace PelbeTor.Core;

/// <summary>
/// Sparse/grouping/coverage audit of a dictionary Gaussian field. The fixed values (4 sigma
/// rectangle, grouping operator and the omitted-tail bounds) are the ones DosyGaussianField.Validate
/// requires of every dictionary-v2/v3 field; the counters are filled while the dictionary is built.
/// </summary>
public sealed class DosyDictionaryAudit
{
    public int EligiblePpmPoints { get; set; }
    public int CandidateCenters { get; set; }
    public int CoveredCenters { get; set; }
    public int SkippedCandidates { get; set; }
    public int SparseEntries { get; set; }
    public int SparseCutoffSigma { get; set; } = 4;
    public string GroupingOperator { get; set; } = "weighted-mean-original-cell-Gaussians";
    /// <summary>Upper bounds of what a 4-sigma rectangle omits from a unit Gaussian atom.</summary>
    public double OmittedGaussianAreaUpperBound { get; set; } = 0.000127;
    public double OmittedGaussianSquaredNormUpperBound { get; set; } = 3.1e-08;
    public double FullResolutionPeakResidual { get; set; }
    /// <summary>Null for dictionary-v2; "separable-original-grouped-factors-v1" for the separable protocol.</summary>
    public string? StorageConvention { get; set; }
    public long ExpandedCellEquivalentEntries { get; set; }
    public int BoundaryOnlyPpmPoints { get; set; }
    public DosyDictionaryExecutionAudit? Execution { get; set; }
}
