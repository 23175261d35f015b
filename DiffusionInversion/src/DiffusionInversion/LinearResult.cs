namespace DiffusionInversion;

using System.Collections.Generic;

/// <summary>
/// The outcome of a dense linear engine run over all observation windows.
/// </summary>
/// <param name="Method">engine used</param>
/// <param name="Coefficients">Coefficients[column, window] reconstructed</param>
/// <param name="Prediction">dictionary times coefficients</param>
/// <param name="Residual">prediction - data</param>
/// <param name="Objective">engine objective summed over windows</param>
/// <param name="Converged">whether every window converged</param>
/// <param name="Iterations">iterations summed over windows</param>
/// <param name="Columns">per-window diagnostics (status, iterations, objective, trace...)</param>
/// <param name="Seconds">elapsed wall-clock seconds</param>
public sealed record LinearResult(
    string Method,
    double[,] Coefficients,
    double[,] Prediction,
    double[,] Residual,
    double Objective,
    bool Converged,
    int Iterations,
    Dictionary<string, object?>[] Columns,
    double Seconds);
