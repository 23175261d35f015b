using System.Diagnostics.CodeAnalysis;

namespace PelbeTor.Core;

/// <summary>
/// Scientific reporting of the observed V13 data term. Training is the fitted data support, selection
/// is the V13 held-out primary score, and test are audited holdout scopes.
/// </summary>
/// <param name="TrainingRelativeError">Training-support relative Euclidean residual.</param>
/// <param name="SelectionRelativeError">Held-out primary relative Euclidean residual.</param>
/// <param name="TestRelativeError">Held-out test relative Euclidean residual.</param>
/// <param name="TestAllColumnsRelativeError">Held-out all-column, not UQ-gated, residual.</param>
/// <param name="EndpointAmplitudeFraction">Endpoint amplitude fraction.</param>
/// <param name="LogDShapeWasserstein">Shape-only Wasserstein distance; null when no single mode or no positive measure exists.</param>
/// <param name="TotalAmplitudeRelativeError">Total-amplitude error; separate from distribution shape.</param>
/// <param name="MinorityAmplitudeFraction">Analyser-defined small-feature amplitude fraction; null if not admissible.</param>
/// <param name="MinorityAbsoluteFractionError">Absolute error of the reported minority amplitude fraction.</param>
/// <param name="FalseDescriptiveModes">Nonphysical/false-mode burden; null when no valid certificate exists.</param>
/// <param name="NoiseChiSquare">Whitened sample chi-square at the accepted point.</param>
/// <param name="NoiseCompatible">Noise compatibility outcome, independent of descriptive preference.</param>
public sealed record ScientificJointReconstructionMetrics(
    double TrainingRelativeError,
    double SelectionRelativeError,
    double TestRelativeError,
    double TestAllColumnsRelativeError,
    double EndpointAmplitudeFraction,
    double? LogDShapeWasserstein,
    double? TotalAmplitudeRelativeError,
    double? MinorityAmplitudeFraction,
    double? MinorityAbsoluteFractionError,
    int? FalseDescriptiveModes,
    double? NoiseChiSquare,
    bool? NoiseCompatible)
{
    /// <summary>Finite-data claims are conditional on the fixed training prediction and iid noise.</summary>
    public string NoiseCompatibilityScope { get; init; } =
        "conditional on the fixed training prediction and known independent iid cell sigma; does not propagate fitted-prediction covariance or establish full-procedure noise compatibility";
}

/// <summary>
/// One fixed-theta reconstruction trial. Failure data are preserved;
/// the weights are the same integrated response weights used by V13 discretisation.
/// </summary>
public sealed record ScientificJointReconstructionTrial(
    string Method,
    string Status,
    bool Executed,
    bool NumericalConverged,
    int? PredictiveRank,
    double[][] IntegratedBinWeights,
    double[][] Prediction,
    double[][] SignedResidual,
    double? Objective,
    double? Stationarity,
    ScientificJointReconstructionMetrics Metrics,
    ScientificJointReconstructionCost Cost,
    string[] FailedControls)
{
    /// <summary>
    /// Documented projection of y9. Only the fitted training cells have uncertainty labels, so use
    /// TrainingRelativeError rather than this vector as a finite whole-grid residual norm. Corrected
    /// VSSM values are this same fitted projection, not validation data.
    /// </summary>
    public double[] MeasuredD9 { get; init; } = [];
    /// <summary>Corrected VSSM projection at theta-MAP.</summary>
    public double[] CorrectedD9 { get; init; } = [];
    /// <summary>
    /// Unlike the array members, this property has no default, so a trial built without setting it
    /// in an initializer carries the type's default value rather than a computed measure.
    /// </summary>
    public DistributionMeasure MeasuredProjection { get; init; }
    /// <summary>
    /// This is the corrected counterpart of MeasuredProjection and likewise has no default, so both
    /// should be set together to keep the measured and corrected views comparable.
    /// </summary>
    public DistributionMeasure CorrectedProjection { get; init; }
    /// <summary>[channel][diffusionId]; not a physical spectrum per inverse metre.</summary>
    public double[][] SharedDiffusionFactors { get; init; } = [];
    /// <summary>[channel][retainedDiffusionId].</summary>
    public double[][] SharedSpectralFactors { get; init; } = [];
    /// <summary>
    /// This defaults to an empty array, never null, so readers can enumerate it directly; an empty
    /// array means no candidate factorizations were recorded for this trial.
    /// </summary>
    public ScientificJointMfCandidate[] MfCandidates { get; init; } = [];
    /// <summary>
    /// This fixed statement limits how SharedDiffusionFactors and SharedSpectralFactors may be
    /// read: their values are integrated response per bin under an unknown weighting, so they must
    /// not be reported as concentrations. Init permits replacing it, but a replacement should keep
    /// that limit.
    /// </summary>
    public string FactorInterpretation { get; init; } =
        "integrated response per diffusion bin; unknown response weighting, not concentration";
}
