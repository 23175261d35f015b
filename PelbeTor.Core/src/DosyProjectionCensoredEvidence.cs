/*
 * Bundles a censored support shape with its endpoint controls and the SHA-256 strings of the
 * original and active sources, and keeps a caveat notice alongside them.
 */
namespace PelbeTor.Core;

/// <summary>Observed-domain fixed inverse-half-height Gaussian support. It does not infer a closed finite lobe or exterior width.</summary>
public sealed record DosyProjectionCensoredEvidence(DosyProjectionCensoredShape Shape, DosyProjectionCensoredControl[] Controls, string OriginalSourceSha256, string ActiveSourceSha256)
{
    /// <summary>
    /// Each instance carries this default caveat text unless an object initializer replaces it at
    /// construction.
    /// </summary>
    public string Notice { get; init; } = "Observed-domain censored continuous support, not a closed lobe, discrete deposit or species. Endpoint and inward half-height sigma are fixed by the untouched active projection and observed valley. The basis is evaluated only between those observed coordinates; no exterior centre, full width or missing tail is inferred. Original/active controls use the same inverse observations and are not independent measurements. Censoring requires morphology review even when the approximation target is met.";
}
