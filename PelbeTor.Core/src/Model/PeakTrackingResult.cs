namespace PelbeTor.Core;

/// <summary>
/// The sampled maximum found for a requested ppm in one spectrum, with the window searched. The
/// sample is never interpolated; IsLocalMaximum is false when the window held no strict maximum.
/// </summary>
public sealed class PeakTrackingResult
{
    public string SpectrumName { get; set; } = "";
    public string SpectrumSourcePath { get; set; } = "";
    public double RequestedPpm { get; set; }
    public double Ppm { get; set; }
    public double Intensity { get; set; }
    /// <summary>Zero-based sample index of the reported maximum.</summary>
    public int SampleIndex { get; set; }
    /// <summary>Sample nearest the requested ppm, around which the window was laid.</summary>
    public int CenterSampleIndex { get; set; }
    public int HalfWindowSamples { get; set; }
    public int WindowStartSampleIndex { get; set; }
    public int WindowEndSampleIndex { get; set; }
    public double WindowMinimumPpm { get; set; }
    public double WindowMaximumPpm { get; set; }
    public int CandidateSampleCount { get; set; }
    public bool IsLocalMaximum { get; set; }
    public double? Prominence { get; set; }
    public double? NoiseSigma { get; set; }
    /// <summary>Extra ppm limit around the request; infinity when only the sample window applies.</summary>
    public double MaximumDistancePpm { get; set; } = double.PositiveInfinity;
}
