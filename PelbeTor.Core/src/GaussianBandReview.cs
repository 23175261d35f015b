namespace PelbeTor.Core;

/// <summary>
/// Review of one saved projection band against the original and active maxima. Censored and
/// mixture bands carry a zero sigma and their own shape descriptors.
/// </summary>
public sealed record GaussianBandReview(
    string BandId,
    double LogCenter,
    double SigmaLog,
    string? SavedMorphologyStatus,
    bool? SavedOriginalModeMatched,
    bool? SavedActiveModeMatched,
    GaussianModeNeighbor? NearestOriginal,
    GaussianModeNeighbor? NearestActive,
    string CorrespondenceDiagnostic,
    double? LocalWidthCap,
    bool? WidthCapHit,
    bool? CenterSupportBoundHit)
{
    public string Kind { get; init; } = "gaussian";
    public DosyProjectionCensoredShape? CensoredShape { get; init; }
    public DosyProjectionLobeShape? MixtureShape { get; init; }
    public int GaussianBasisCount { get; init; }
    public double EquivalentFwhmSigmaLog { get; init; }
    public DosyProjectionGaussianBasis[]? BasisComponents { get; init; }
}
