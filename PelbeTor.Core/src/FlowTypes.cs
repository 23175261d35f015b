/*
 * Immutable records describe complex-valued flow fits: scale controls and covariances tagged with
 * a source and a review flag, per-ramp fold results, and a fitted model whose first parameter is
 * D.
 */
namespace PelbeTor.Core;

public sealed record FlowScaleControl(
    double Real,
    double Imaginary,
    string Source,
    bool Reviewed);

public sealed record FlowCovariance(double[][] Matrix, string Source, bool Reviewed);

public sealed record ComplexFlowFold(
    string Ramp,
    double D,
    double ShapeRmse,
    double? AbsoluteRmse,
    bool Converged);

public sealed record ComplexFlowFit(
    string Model,
    double[] Parameters,
    double[] ScaleReal,
    double[] ScaleImaginary,
    double[][] RealPrediction,
    double[][] ImaginaryPrediction,
    double Rmse,
    double Objective,
    bool Converged,
    bool AtBoundary,
    ComplexFlowFold[] Folds)
{
    public double D => Parameters[0];
    /// <summary>
    /// The diffusion_only model has a zero phase slope; other models store the slope as the last
    /// parameter.
    /// </summary>
    public double MeanPhaseSlope => Model == "diffusion_only"
        ? 0.0
        : Parameters[^1];
}
