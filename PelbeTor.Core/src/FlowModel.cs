/*
 * Records the results of fitting models to a flow signal. Each fit keeps its parameters,
 * prediction, error measures and leave-out refits. A diagnosis bundles the input, ramp findings,
 * all fits and the state strings that make up its summary.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public sealed record FlowLeaveOut(string Ramp, double D, double HeldRmse);

public sealed record FlowModelFit(
    string Model, double[] Parameters, double[] Amplitudes, double[][] Prediction,
    double Rmse, double ComplexRmse, double ResidualCorrelation, bool Converged, bool AtBoundary,
    FlowLeaveOut[] LeaveOut,
    double ExtractionSensitivity, double PhaseSensitivity, double CalibrationSensitivity)
{
    /// <summary>
    /// D is the first fitted parameter, so Parameters must not be empty.
    /// </summary>
    public double D => Parameters[0];
    /// <summary>
    /// Measures how much D varies across the leave-out refits.
    /// </summary>
    public double LeaveOutSpread => ConvectionDiagnostics.RelativeSpread(LeaveOut.Select(x => x.D));
}

public sealed record FlowDiagnosis(
    FlowSignal Input,
    FlowRampFinding[] Ramps,
    FlowModelFit[] Models,
    string MotionState,
    string DState,
    string DistributionState,
    string[] Reasons,
    double TrendRelativeRange,
    double ModelSpread,
    string PreferredModel)
{
    public FlowNullComparison? NoFlow { get; init; }
    public FlowDetectionEvidence? Detection { get; init; }
    public FlowComplexReview? ComplexReview { get; init; }
    /// <summary>
    /// True only for this exact DistributionState string.
    /// </summary>
    public bool CanReviewInversion => DistributionState == "eligible_for_conditional_inversion";
    /// <summary>
    /// Detection shows as "legacy" when unset. A null ComplexReview leaves an empty line after the
    /// newline.
    /// </summary>
    public string Summary => $"{Input.Label}: detection={Detection?.State ?? "legacy"}; motion={MotionState}; D={DState}; distribution={DistributionState}; " +
        string.Join("; ", Reasons) + "\n" + ComplexReview?.Summary;
}
