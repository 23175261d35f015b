using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>
/// Immutable fit record; Distribution holds the pruned coefficients and Prediction is the kernel
/// applied to them, so they stay consistent with ResidualNorm.
/// </summary>
public sealed record InversionFit(
    double[] Distribution,
    double[] Prediction,
    double ResidualNorm,
    double PenaltyNorm,
    double Alpha,
    int Iterations,
    string ExitReason,
    bool Converged,
    double NoiseLevel,
    double[] ResidualHistory)
{
    public JsonElement? ApiDiagnostics { get; init; }
    public double? ApiObjective { get; init; }
    /// <summary>Output semantics: signal mass/bin for DNMR, D*F(D) for TRAIn.</summary>
    public string Representation { get; init; } = "signal mass per bin";
    /// <summary>
    /// Names what Alpha means for the solver that produced this fit; the Solve paths here set it to
    /// the termination factor.
    /// </summary>
    public string ParameterName { get; init; } = "legacy alpha (see saved protocol)";
    /// <summary>
    /// Null unless the solver ran an NNLS stage whose diagnostics it keeps.
    /// </summary>
    public NnlsResult? NnlsDiagnostics { get; init; }
    /// <summary>Returned coefficients are multiplied by this to undo TRAIn's internal
    /// max(signal) scaling. It is 1 for DNMR and NativeTrain.</summary>
    public double InputNormalizationScale { get; init; } = 1d;
}
