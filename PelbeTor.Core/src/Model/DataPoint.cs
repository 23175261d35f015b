namespace PelbeTor.Core;

/// <summary>
/// One attenuation point of a resonance: the gradient level (or a reviewed SI b value) and the
/// intensity taken from one spectrum of the ramp.
/// </summary>
public sealed class DataPoint
{
    /// <summary>Position of the spectrum in the ramp.</summary>
    public int Index { get; set; }
    public double GradientPercent { get; set; }
    /// <summary>Reviewed physical b in s/m²; null when the gradient percentage is the coordinate.</summary>
    public double? BValueSi { get; set; }
    /// <summary>Fingerprint of the physical review that supplied BValueSi.</summary>
    public string BReviewFingerprint { get; set; } = "";
    public double Intensity { get; set; }
    public bool Included { get; set; } = true;
    /// <summary>The sampled maximum this intensity was taken from, when it came from a spectrum.</summary>
    public PeakTrackingResult? Tracking { get; set; }
}
