namespace DiffusionInversion;

using System.Collections.Generic;

/// <summary>
/// The outcome of a fit: the diffusion and coefficient estimates
/// together with the fitted trace, its misfit and convergence diagnostics.
/// </summary>
/// <param name="Method">fitting method used</param>
/// <param name="Diffusion">estimated diffusion</param>
/// <param name="Masses">estimated coefficients</param>
/// <param name="Prediction">fitted prediction</param>
/// <param name="Residual">data - prediction</param>
/// <param name="Objective">misfit of the fit</param>
/// <param name="Converged">whether the optimiser converged</param>
/// <param name="Iterations">number of iterations used</param>
/// <param name="Diagnostics">further algorithm-specific diagnostics</param>
/// <param name="Representation">parameter representation ("atoms" by default)</param>
public sealed record FitResult(
    string Method,
    double[] Diffusion,
    double[,] Masses,
    double[,] Prediction,
    double[,] Residual,
    double Objective,
    bool Converged,
    int Iterations,
    Dictionary<string, object> Diagnostics,
    string Representation = "atoms");
