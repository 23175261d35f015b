namespace PelbeTor.Core;

/// <summary>
/// Finite-sample uncertainty for blocked experimental validation, not a theoretical error bound.
/// The prediction half-width is a split-conformal quantile at the requested miscoverage over
/// calibration-group maxima. Coverage can then be audited on blocked external groups.
/// </summary>
public sealed record SpectralMnUncertainty
{
    public string Status { get; init; } = "unknown";
    public double? PredictionHalfWidthGPerMol { get; init; }
    public double? PredictionStandardUncertaintyGPerMol { get; init; }
    public double Miscoverage { get; init; } = 0.1;
    public int CalibrationGroups { get; init; }
    public int CalibrationTotalGroups { get; init; }
    public int CalibrationBlockedGroups { get; init; }
    /// <summary>
    /// Rank k of the sorted calibration-group maxima used as the half-width; with n groups and
    /// miscoverage a, split conformal takes k = ceil((n+1)(1-a)), e.g. n=19, a=0.1 gives k=18.
    /// </summary>
    public int ConformalOrderStatistic { get; init; }
    public double[] CalibrationGroupMaximumAbsoluteErrors { get; init; } = [];
    public int ExternalCoveredGroups { get; init; }
    public int ExternalEvaluatedGroups { get; init; }
    public int ExternalTotalGroups { get; init; }
    public int ExternalBlockedGroups { get; init; }
    /// <summary>
    /// Covered divided by evaluated groups; stays null when no external group could be evaluated.
    /// </summary>
    public double? ExternalGroupCoverage { get; init; }
    public double? ExternalCoverageWilsonLower { get; init; }
    public double? ExternalCoverageWilsonUpper { get; init; }
    public string Evidence { get; init; } = "";
    /// <summary>
    /// The half-width is a coverage quantile, so it is not a Gaussian standard uncertainty.
    /// </summary>
    public string Scope { get; init; } = "group-max split conformal conditional on exchangeability, frozen model and admission to the training-fitted domain; blocked calibration/external groups are excluded and counted explicitly; not Gaussian standard uncertainty; unknown reference errors are not replaced by zero";
}
