/*
 * Defines the init-only settings for attenuation-tail detection, with default thresholds, and the
 * immutable result it reports: status, candidate indices, noise figures, the prefix fit and
 * evidence text, plus two checks derived from the status.
 */
namespace PelbeTor.Core.Analysis;

public sealed class AttenuationTailOptions
{
    public bool Enabled { get; init; } = true;
    public int MinimumRetainedPoints { get; init; } = 5;

    public int MinimumTailPoints { get; init; } = 3;

    public double MaximumRelativeTailIntensity { get; init; } = 0.05;
    public double NoiseSigmaMultiplier { get; init; } = 3.0;

    public double MinimumPrefixRSquared { get; init; } = 0.96;
    public double MaximumPrefixLogRmse { get; init; } = 0.30;
    public double MinimumPrefixAttenuationRatio { get; init; } = 3.0;
    public double? RelativeFloorIntensity { get; init; }
    public double? NoiseStandardDeviation { get; init; }
}

public sealed class AttenuationTailResult
{
    public AttenuationTailStatus Status { get; init; }

    public double? CutoffX { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset result reports no candidates.
    /// </summary>
    public int[] CandidateRawIndices { get; init; } = [];

    public int[] CandidatePositions { get; init; } = [];

    /// <summary>
    /// Defaults to NaN rather than zero, so an unset value stays distinguishable and any arithmetic
    /// with it yields NaN.
    /// </summary>
    public double NormalizationIntensity { get; init; } = double.NaN;

    public double? RelativeFloorIntensity { get; init; }

    public double? NoiseStandardDeviation { get; init; }

    public double? NormalizedNoiseStandardDeviation { get; init; }

    public string NoiseSource { get; init; } = "";

    public FitResult? PrefixFit { get; init; }

    public int RetainedPointCount { get; init; }

    public int DistinctGradientCount { get; init; }

    public int TailPointCount { get; init; }

    public string Reason { get; init; } = "";

    public string[] Evidence { get; init; } = [];

    public bool IsAmbiguous => Status == AttenuationTailStatus.Ambiguous;

    /// <summary>
    /// True only for Detected with at least one candidate index, so a Detected result whose index
    /// array was left empty still reports false.
    /// </summary>
    public bool HasRecommendedExclusions =>
        Status == AttenuationTailStatus.Detected && CandidateRawIndices.Length > 0;
}
