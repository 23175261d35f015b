/*
 * Declares immutable result records for assessing gradient designs. GradientPrecision holds
 * simulation-trial counts and optional precision statistics. GradientDesignEvaluation bundles one
 * design's waveform summaries, per-measurement arrays, timing and limit checks with a nested
 * precision record, and GradientDesignComparison pairs two designs by id. They carry data only;
 * status fields default to cautious strings, and arrays default to empty rather than null.
 */
namespace PelbeTor.Core;

/// <summary>Precision under explicitly declared simulated noise.</summary>
public sealed record GradientPrecision
{
    /// <summary>
    /// Starts as unknown-noise, so a record built without setting it makes no claim about noise.
    /// </summary>
    public string Status { get; init; } = "unknown-noise";

    /// <summary>Fisher/CRLB standard uncertainty; unavailable means not evaluated, not insufficient.</summary>
    public double? FisherStandardUncertaintyDiffusionSquareMeterPerSecond { get; init; }

    /// <summary>
    /// Null leaves the bias unreported, which is distinct from a measured bias of zero.
    /// </summary>
    public double? EmpiricalBiasDiffusionSquareMeterPerSecond { get; init; }

    public double? EmpiricalStandardDeviationDiffusionSquareMeterPerSecond { get; init; }

    public double? EmpiricalRmseDiffusionSquareMeterPerSecond { get; init; }

    public int Trials { get; init; }

    public int FitsConverged { get; init; }

    public int BoundaryFits { get; init; }

    public int IntervalsAvailable { get; init; }

    public int CoveredTrials { get; init; }

    public double? Coverage { get; init; }

    /// <summary>
    /// Lower and upper bounds for the coverage proportion; like Coverage they are nullable and may
    /// be left unset.
    /// </summary>
    public double? CoverageWilsonLower { get; init; }

    public double? CoverageWilsonUpper { get; init; }

    public string IntervalScope { get; init; } =
        "conditional on declared exact waveform, known Gaussian covariance, stationary free single-component " +
        "diffusion and fixed estimator; excludes calibration, gradient/timing uncertainty, drift and model bias";

    /// <summary>
    /// Defaults to an empty array so readers can enumerate trials without a null check.
    /// </summary>
    public GradientSimulationTrial[] TrialResults { get; init; } =
        Array.Empty<GradientSimulationTrial>();
}

public sealed record GradientDesignEvaluation
{
    public string DesignId { get; init; } = "";

    public string DesignHash { get; init; } = "";

    /// <summary>Aggregate signed integrals, impulses and duty by waveform id.</summary>
    public GradientWaveformSummary[] Waveforms { get; init; } =
        Array.Empty<GradientWaveformSummary>();

    public double[] BSi { get; init; } = Array.Empty<double>();

    public double[] ExpectedSignal { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Jagged array: each inner array is one row of the covariance, and no rows are present by
    /// default.
    /// </summary>
    public double[][] NoiseCovarianceOfMeans { get; init; } = Array.Empty<double[]>();

    public double RequiredSeconds { get; init; }

    /// <summary>Integral of sum_w |G_w|^2 over the sequence.</summary>
    public double TotalGradientSquaredIntegral { get; init; }

    public double MaximumDutyFraction { get; init; }

    /// <summary>
    /// Read together with FailedControls, which defaults to empty.
    /// </summary>
    public bool WithinDeclaredLimits { get; init; }

    public string[] FailedControls { get; init; } = Array.Empty<string>();

    public GradientPrecision Precision { get; init; } = new();

    public string ExecutionStatus { get; init; } = "waveform-integrated";

    public string NoiseCompatibility { get; init; } = "unknown-for-real-data";

    public string Identifiability { get; init; } = "not-established-for-real-sample";

    public string ExperimentalValidation { get; init; } = "not-established";
}

/// <summary>Paired comparison of two designs under a declared matched acquisition.</summary>
public sealed record GradientDesignComparison(
    string FirstId,
    string SecondId,
    bool EqualBudgetAndLoad,
    string[] FailedMatchingControls,
    double? PredictedStandardUncertaintyRatioFirstOverSecond,
    string Decision);
