/*
 * Holds the outcome of comparing local probe evidence with a gradient-calibration profile. It
 * covers probe identity, effective and nominal gradients in tesla per metre, waveform support, a
 * match status, and whether the calibration may be applied automatically or after review. Every
 * property is init-only. Strings default to empty, except ProbeFamily and Status.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>
/// Offline compatibility assessment between local probe evidence and
/// a manufacturer gradient-calibration profile.
/// </summary>
public sealed class ProbeCalibrationAssessment
{
    public string ProbeFamily { get; init; } = "Unknown";
    public string ProbeHeader { get; init; } = "";
    public string ProbeSerial { get; init; } = "";
    public string Instrument { get; init; } = "";
    public string ProbeSource { get; init; } = "";
    public double? EffectiveGradientTeslaPerMeter { get; init; }
    public double? NominalGradientTeslaPerMeter { get; init; }
    public string GradientWaveformName { get; init; } = "";
    public bool WaveformSupported { get; init; }
    public string WaveformSource { get; init; } = "";
    /// <summary>
    /// Defaults to "no-matching-calibration", so an assessment built without a status reads as
    /// unmatched.
    /// </summary>
    public string Status { get; init; } = "no-matching-calibration";
    public string CalibrationId { get; init; } = "";
    public string ProfileSha256 { get; init; } = "";
    public string Equation { get; init; } = "";
    public bool CanApplyAutomatically { get; init; }
    public bool CanApplyAfterReview { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
