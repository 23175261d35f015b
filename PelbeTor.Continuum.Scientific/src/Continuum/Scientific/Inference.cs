/*
 * Records that report a predictive method choice: held-out scores for each candidate, plus the
 * applied and preferred methods with the fitted distribution, prediction, boundary flags and
 * hashes.
 */
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Scientific;

public sealed record PredictiveCandidate(
    string Key,
    double Parameter,
    double HeldOutRmse,
    double PointwiseStandardError);

/// <summary>
/// The bagged selector fills these parameters with null for the bagged method and with 0 for nnls.
/// </summary>
public sealed record PredictiveSelection(
    string Protocol,
    string SourceHash,
    string PlanHash,
    string AppliedMethod,
    double? AppliedParameter,
    double[] DiffusionAxis,
    double[] IntegratedAmplitudes,
    double[] Prediction,
    bool BoundaryActive,
    bool ControlBoundaryActive,
    double? KktProjectedGradientNorm,
    PredictiveCandidate[] Candidates,
    string SelectionRule,
    int[] FoldAssignment,
    string PreferredMethod,
    double? PreferredParameter);
