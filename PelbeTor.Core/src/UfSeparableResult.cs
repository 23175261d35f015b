/*
 * Immutable result of a separable diffusion–T2 fit: axes, amplitude grid, per-position prediction
 * and residual, projections, fit metrics, convergence history and notice, plus optional Train2D
 * diagnostics.
 */
using static System.Math;

namespace PelbeTor.Core;

public sealed record UfSeparableResult(
    string InputHash,
    string Method,
    double[] DSi,
    double[] EffectiveT2Seconds,
    double[][] AmplitudesDByT2,
    double[][] PredictionByPosition,
    double[][] ResidualByPosition,
    double[] DProjection,
    double[] T2Projection,
    double RelativeResidual,
    double BoundaryFraction,
    double NormalizedObjective,
    double RelativeKkt,
    int Iterations,
    bool Converged,
    double[] ObjectiveHistory,
    string Notice)
{
    public Train2DDiagnostics Train2D { get; init; }
}
