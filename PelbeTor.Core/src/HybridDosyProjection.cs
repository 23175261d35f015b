using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>A candidate band that was left out of the projection, with the reason.</summary>
public sealed record DosyProjectionRejected(
    double LogCenter,
    double SigmaLog,
    double Amplitude,
    string Reason);

/// <summary>One supported 1H location in the joint (position, log-diffusion) map.</summary>
public sealed record DosyCrossPeak(
    int Column,
    double Ppm,
    double Q,
    double Amplitude,
    double BandShare);

/// <summary>
/// A band on the log-diffusion axis together with its 1H cross peaks.
/// Mixture lobes carry basis components, censored-continuous bands carry a
/// censored shape.
/// </summary>
public sealed record DosyProjectionBand(
    string Id,
    // "gaussian" (one-Gaussian lobe), "gaussian-mixture-lobe" or
    // "censored-continuous".
    string Kind,
    double Amplitude,
    double LogCenter,
    double SigmaLog,
    double AreaFraction,
    bool Boundary,
    bool Overlap,
    DosyCrossPeak[] Peaks)
{
    /// <summary>
    /// Left out of the JSON when null, so only mixture lobes are expected to write their basis
    /// components.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionGaussianBasis[]? BasisComponents { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionLobeShape? MixtureShape { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionCensoredShape? CensoredShape { get; init; }

    /// <summary>
    /// Computed from Kind and excluded from JSON so that Kind stays the single serialized source of
    /// the band type.
    /// </summary>
    [JsonIgnore]
    public bool IsMixture => Kind == "gaussian-mixture-lobe";
    /// <summary>A pure 1-Gaussian lobe or a mixture lobe.</summary>
    [JsonIgnore]
    public bool IsClosedLobe => Kind == "gaussian" || IsMixture;
    /// <summary>
    /// A Kind outside the three known strings matches none of these flags, and Value then returns 0
    /// for every logQ.
    /// </summary>
    [JsonIgnore]
    public bool IsCensoredContinuous => Kind == "censored-continuous";
    /// <summary>A closed lobe or a censored-continuous band.</summary>
    [JsonIgnore]
    public bool IsContinuous => IsClosedLobe || IsCensoredContinuous;

    /// <summary>
    /// LogCenter is base-10, so a LogCenter of -9.5 gives a Center of about 3.16e-10; values move
    /// by a factor of ten per log unit.
    /// </summary>
    public double Center => Math.Pow(10, LogCenter);

    /// <summary>
    /// The band's shape at a given log value: the component sum for a mixture
    /// lobe, the scaled censored shape, or the single Gaussian.
    /// </summary>
    public double Value(double logQ) =>
        IsMixture
            ? (BasisComponents?.Sum(b => b.Value(logQ)) ?? 0.0)
            : IsCensoredContinuous
                ? Amplitude * (CensoredShape?.Value(logQ) ?? 0.0)
                : Kind == "gaussian"
                    ? Amplitude * Math.Exp(-0.5 * Math.Pow((logQ - LogCenter) / SigmaLog, 2))
                    : 0.0;
}
