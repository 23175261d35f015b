/*
 * Records that describe a resolution benchmark: an input grid of methods, diffusion ratios,
 * amplitude ratios and signal-to-noise levels, one result record per trial, and one summary record
 * per case.
 */
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

public sealed record ResolutionBenchmarkInput(
    double[] BSi,
    AnalysisSettings[] Methods,
    double SlowD,
    double[] DiffusionRatios,
    double[] FastToSlowAmplitudeRatios,
    double[] SignalToNoise,
    int Repetitions = 5,
    int Seed = 73019,
    double RelativeDMatchingTolerance = 0.15,
    double AreaFractionTolerance = 0.10);

public sealed record ResolutionTrial(
    string Method,
    double DiffusionRatio,
    double AmplitudeRatio,
    double Snr,
    int Repetition,
    bool Converged,
    bool Recovered,
    int Components,
    int Unresolved,
    double[] EstimatedD,
    double[] EstimatedAreaFractions,
    double? Residual,
    string Status)
{
    /// <summary>
    /// Stays empty unless set in an object initializer, because the positional constructor has no
    /// parameter for it.
    /// </summary>
    public string SettingsHash { get; init; } = "";
}

public sealed record ResolutionCaseSummary(
    string Method,
    double DiffusionRatio,
    double AmplitudeRatio,
    double Snr,
    int Trials,
    int Converged,
    int Recoveries,
    double RecoveryFraction,
    double WilsonLower95,
    double WilsonUpper95)
{
    /// <summary>
    /// Like the trial record's hash, this is outside the positional parameters, so it is also left
    /// out of deconstruction.
    /// </summary>
    public string SettingsHash { get; init; } = "";
}
