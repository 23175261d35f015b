using System.Collections.Concurrent;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>Progress report of a 2D fit: the current stage, iteration and residual norm.</summary>
public sealed record Train2DProgress(string Stage, int Iteration, double ResidualNorm);

/// <summary>Quantitative diagnostics kept separate from the compact public notice.</summary>
public sealed record Train2DDiagnostics(
    Train2DSettings Settings, string StopReason, double NnlsResidualNorm, double FinalRss,
    double? ResidualToNnls, int NnlsOuterIterations, int NnlsInnerIterations, double OriginalNnlsTolerance,
    double EffectiveNnlsTolerance, double NnlsKktMaximum, bool ZeroMinimumInitializationAdjusted,
    double PrunedAmplitude, long AvoidedKroneckerBytes);

/// <summary>Accepted coefficients, predictions, residuals, stopping evidence, and diagnostics.</summary>
public sealed record Train2DResult(
    string InputHash, double[] Axis1, double[] Axis2, double[][] Distribution, double[][] Prediction,
    double[][] Residual, int Iterations, bool Converged, double RelativeResidual, double RelativeKkt,
    double[] ResidualNormHistory, Train2DDiagnostics Diagnostics, string Notice);
