using System;

namespace PelbeTor.Core;

/// <summary>
/// Controls deterministic expansion-based approximation of one DOSY decay projection by
/// bounded nonnegative Gaussian mixtures.
/// </summary>
public sealed record DosyProjectionMixtureOptions
{
    /// <summary>Maximum nonlinear basis count assigned to each evidence lobe.</summary>
    public int MaximumBasisPerLobe { get; init; } = 4;

    /// <summary>Maximum deterministic expansion candidates retained.</summary>
    public int MaximumCandidates { get; init; } = 128;

    /// <summary>Starts evaluated for each candidate.</summary>
    public int StartsPerCandidate { get; init; } = 4;

    /// <summary>Maximum nonlinear optimizer iterations for each retained candidate.</summary>
    public int MaximumIterations { get; init; } = 600;

    /// <summary>Deterministic seed recorded for reproducibility.</summary>
    public int Seed { get; init; } = 20261016;

    /// <summary>Projected-gradient stop tolerance.</summary>
    public double GradientTolerance { get; init; } = 1e-8;

    /// <summary>Relative objective stagnation tolerance.</summary>
    public double RelativeObjectiveTolerance { get; init; } = 1e-11;

    /// <summary>Relative parameter step tolerance.</summary>
    public double StepTolerance { get; init; } = 1e-10;

    /// <summary>Rejects inadmissible budgets before optimization.</summary>
    public void Validate()
    {
        // NaN fails every comparison, so a NaN tolerance would slip past the range tests alone.
        // Summing the three tolerances first catches it, because one NaN or infinity makes the sum
        // non-finite. Accepted ranges, inclusive, are: basis per lobe 1 to 4, candidates 1 to 512,
        // starts 1 to 12, iterations 1 to 2000, gradient tolerance 1e-12 to 1e-3, and objective
        // and step tolerances 1e-14 to 1e-4. All the defaults lie inside these ranges. Seed is
        // never checked, so any int is accepted.
        if (MaximumBasisPerLobe < 1 || MaximumBasisPerLobe > 4 ||
            MaximumCandidates < 1 || MaximumCandidates > 512 ||
            StartsPerCandidate < 1 || StartsPerCandidate > 12 ||
            MaximumIterations < 1 || MaximumIterations > 2000 ||
            !double.IsFinite(
                GradientTolerance + RelativeObjectiveTolerance + StepTolerance) ||
            GradientTolerance < 1e-12 || GradientTolerance > 1e-3 ||
            RelativeObjectiveTolerance < 1e-14 ||
            RelativeObjectiveTolerance > 1e-4 ||
            StepTolerance < 1e-14 || StepTolerance > 1e-4)
        {
            // Every out-of-range budget or tolerance throws this same message without naming the
            // offending property. Because it is thrown before optimization starts, a rejected
            // options record never runs a partial fit.
            throw new ArgumentException(
                "Review the explicit bounded Gaussian-mixture approximation " +
                "budget and numerical tolerances.");
        }
    }
}

/// <summary>
/// One Gaussian primitive in logarithm-diffusion coordinates.
/// </summary>
public sealed record DosyProjectionGaussianBasis(
    double Amplitude,
    double LogCenter,
    double SigmaLog)
{
    /// <summary>Signed value at a finite logarithm diffusion coordinate.</summary>
    public double Value(double logQ) => Amplitude * Math.Exp(-0.5 * Math.Pow(
        (logQ - LogCenter) / SigmaLog, 2.0));
}

/// <summary>
/// One detected evidence lobe, represented by an anchor and left/right half-height
/// bounds in logarithm-diffusion coordinates.
/// </summary>
public sealed record DosyProjectionLobeShape(
    double AnchorLogCenter, double AnchorLeftHalfLog, double AnchorRightHalfLog,
    double MinimumSigmaLog, double MaximumSigmaLog,
    double LeftHalfLog, double RightHalfLog,
    bool LeftHalfClosed, bool RightHalfClosed)
{
    /// <summary>Gaussian log-diffusion sigma equivalent to the full width at half maximum.</summary>
    public double EquivalentFwhmSigmaLog =>
        (RightHalfLog - LeftHalfLog) / 2.354820045;
}

/// <summary>
/// One retained nonlinear optimization result for a candidate basis assignment.
/// </summary>
public sealed record DosyProjectionCandidateOptimization(
    int[] BasisPerLobe, double InitialObjective, double FinalObjective, double RelativeError,
    int Iterations, int Evaluations, string Termination,
    double ProjectedGradient, bool Stationary);
