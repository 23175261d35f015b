/*
 * Mutable result types for an automatic internal-reference alignment. Observations tie a picked
 * peak to a spectrum by index, name and path, with its position, intensity, optional noise
 * statistics, an exclusion recommendation and its tracking result. They are collected under a
 * result that records the anchor, window, search radius and thresholds used.
 */
namespace PelbeTor.Core.Analysis;

public sealed class InternalReferenceAutoObservation
{
    public int InputIndex { get; set; }
    public int SampleIndex { get; set; }
    public string SpectrumName { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public double Ppm { get; set; }
    public double Intensity { get; set; }
    public double? NoiseSigma { get; set; }
    public double? Baseline { get; set; }
    public double? SignalToNoise { get; set; }
    public double? Prominence { get; set; }
    public bool IsLocalMaximum { get; set; }
    public string ReasonCode { get; set; } = "";
    public bool RecommendedExcluded { get; set; }
    public PeakTrackingResult Tracking { get; set; } = new();
}

public sealed class InternalReferenceAutoResult
{
    public string AlgorithmVersion { get; set; } = "internal-reference-auto-v1";
    /// <summary>
    /// Starts as review-required with an empty Reason, so a result nobody updates still asks for
    /// review; MinimumSignalToNoise defaults to 5.
    /// </summary>
    public string Status { get; set; } = "review-required";
    public string Reason { get; set; } = "";
    public double AnchorPpm { get; set; }
    public double WindowMinimumPpm { get; set; }
    public double WindowMaximumPpm { get; set; }
    public double SearchRadiusPpm { get; set; }
    public double MinimumSignalToNoise { get; set; } = 5.0;
    public string NoiseMethod { get; set; } = "quiet-block-MAD-128-lower-quartile";
    public List<string> WindowSourcePaths { get; set; } = [];
    public List<InternalReferenceAutoObservation> Observations { get; set; } = [];
}
