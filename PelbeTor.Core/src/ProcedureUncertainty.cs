using System.Security.Cryptography;
using MathNet.Numerics.Distributions;

namespace PelbeTor.Core;

/// <summary>
/// A bounded Wishart-covariance posterior propagation for the selected,
/// delete-one analysis procedure.
///
/// This is not Bayesian model averaging and not a whole-procedure Bayes factor:
/// every valid selector target is solved under the procedure's own principle,
/// and the finite E260 tournament cannot prove downstream settings optimal
/// through rank-deficiency, boundary, or covariance decisions. The resulting
/// endpoint is a finite empirical subposterior propagation under those target
/// likelihoods; it is never a whole-procedure prior-posterior integral.
/// It is reported only with summary intervals and no posterior cloud export.
/// </summary>
public sealed record ProcedureUncertaintyRequest
{
    /// <summary>
    /// The measured signal every replicate resamples from.
    /// </summary>
    public required WorkbenchSignal Signal { get; init; }
    // Requested tournament candidates.
    public AnalysisSettings[] Candidates { get; init; } = [];
    // The only supported mode is "fixed-recipe". It is an identifier for the
    // target functional and covariance retained for every replicate.
    public string Mode { get; init; } = "fixed-recipe";
    /// <summary>
    /// Number of resampled replicates to run; each one reports its own trial and feeds the summary
    /// intervals.
    /// </summary>
    public int Samples { get; init; } = 128;
    /// <summary>
    /// A fixed default seed makes repeated requests reproduce the same replicate draws unless a
    /// caller overrides it.
    /// </summary>
    public int Seed { get; init; } = 73019;
    public string SourceRevision { get; init; } = "";
    public string Evidence { get; init; } = "";
    // A frozen response preprocessing is outside the E260 target covariance
    // block. Therefore nonidentity frozen processing is unsupported until a
    // reviewed covariance-block analysis is added.
    public bool FrozenPreprocessingReviewed { get; init; } = false;
}

/// <summary>
/// A numeric propagation interval of an unnormalized response-frame quantity.
/// Lower95/Upper95 are an equal-tail percentile interval of finite, weighted
/// empirical posterior values of that pending quantity; Mean/SD describe the
/// same finite population. Scope states that this is not a library optimum.
/// </summary>
public sealed record ProcedureInterval(
    string Quantity, string Unit, double Nominal,
    double? Mean, double? StandardDeviation,
    double? Lower95, double? Upper95,
    int Samples, string Scope);

/// <summary>One sample's key selected-procedure settings and diagnostics.</summary>
public sealed record ProcedureTrial(
    int Index, string DrawHash, int? SelectedCandidate, string SettingsHash,
    bool Converged, string Status,
    double? MeanD, double? PeakD, double? MeanRhAngstrom, double? HeldOutError)
{
    /// <summary>
    /// Null when the replicate chose no regularization strength, for example when no candidate was
    /// selected.
    /// </summary>
    public double? SelectedRegularizationAlpha { get; init; }
    public string? SelectedRegularizationParameter { get; init; }
    /// <summary>
    /// Every strength tried in this replicate's search, so the chosen value can be checked against
    /// the alternatives.
    /// </summary>
    public AlphaCandidate[]? RegularizationSearch { get; init; }
    public ReservedRegularizationSelection[]? ReservedRegularizationSelections { get; init; }
    /// <summary>
    /// Count of observations below zero in this replicate's draw, kept as a diagnostic.
    /// </summary>
    public int NegativeObservations { get; init; }
    /// <summary>
    /// Part of the fit residual that lies outside the support of the retained covariance, reported
    /// rather than absorbed into the fit.
    /// </summary>
    public double? ResidualOutsideCovarianceSupport { get; init; }
}
