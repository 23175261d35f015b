/*
 * Holds the morphological evidence for one band of a DOSY inverse projection and turns it into a
 * one-paragraph English or Spanish summary. The positional values are the core flags and
 * measurements. Optional init properties add extra detail, and null ones are left out when written
 * to JSON. Describe joins three parts in order: a header, caveats chosen from the flags, and a
 * fixed closing sentence.
 */
namespace PelbeTor.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Morphological evidence for one band of a DOSY inverse projection. This does
/// not prove a chemical identity.
/// </summary>
public sealed record DosyProjectionBandEvidence(
    string BandId,
    bool OriginalModeMatched,
    bool ActiveModeMatched,
    bool LeftHalfHeightClosed,
    bool RightHalfHeightClosed,
    bool LeftCensored,
    bool RightCensored,
    bool GridResolutionLimited,
    double FwhmInBins,
    int MatchedControls,
    int TotalControls,
    double? OriginalProminenceFraction,
    double? OriginalFwhmLog10,
    string MorphologyStatus)
{
    /// <summary>
    /// When null, this is omitted from serialized output, and Describe adds no basis-count
    /// sentence.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GaussianBasisCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShapeDefinition { get; init; }

    /// <summary>
    /// Defaults to "unknown" when no value is given at init.
    /// </summary>
    public string StatisticalSupport { get; init; } = "unknown";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MeasuredKernelBaselineCosine { get; init; }

    /// <summary>
    /// A DC-like spectral coordinate conflation cannot be ruled out from the
    /// parallel spectrum alone. This is a conservative review flag, not diagnosis.
    /// </summary>
    public bool PersistentSignalOffsetConfounding { get; init; }

    /// <summary>
    /// Builds a single line of text with sentences joined by trailing spaces, so its output depends
    /// only on this record's values.
    /// </summary>
    public string Describe(string language)
    {
        // Only the exact string "es" selects Spanish; "ES", "es-ES" or null all give English.
        bool spanish = language == "es";
        // FwhmInBins is rounded to one decimal place, so 3.46 appears as 3.5.
        string prefix = spanish
            ? $"{BandId}: candidata morfológica · controles {MatchedControls}/{TotalControls} · FWHM {FwhmInBins:F1} bins. "
            : $"{BandId}: morphological candidate · controls {MatchedControls}/{TotalControls} · FWHM {FwhmInBins:F1} bins. ";
        if (GaussianBasisCount is int basisCount)
            prefix += spanish
                ? $"Lóbulo compuesto por {basisCount} bases gaussianas; FWHM del grupo, no sigma de una gaussiana única. "
                : $"Lobe comprising {basisCount} Gaussian bases; group FWHM, not a single Gaussian sigma. ";
        // This matched or unmatched sentence always opens the caveats, whatever the other flags
        // are.
        string bothInverseBranches = OriginalModeMatched
            ? (spanish ? "Máximo coincidente en la inversión original. " : "Matching maximum in the original inverse projection. ")
            : (spanish
                ? "Sin máximo coincidente dentro de la tolerancia geométrica del control; no implica ausencia de máximos en la inversión original. "
                : "No matching maximum within the control's geometric tolerance; this does not mean the original inverse projection has no maxima. ");
        string caveat = bothInverseBranches;
        // If either side is open, one shared sentence is added rather than one per side.
        if (!LeftHalfHeightClosed || !RightHalfHeightClosed)
            caveat += spanish ? "Semialtura no cerrada en ambos lados. " : "Half-height support is not closed on both sides. ";
        if (LeftCensored || RightCensored)
            caveat += spanish ? "Cola limitada por el eje. " : "Tail limited by the axis. ";
        if (GridResolutionLimited)
            caveat += spanish ? "Resolución de malla limitante. " : "Grid-resolution limited. ";
        // For example, 3/5 adds this sentence, while 5/5 does not.
        if (MatchedControls < TotalControls)
            caveat += spanish ? "Sensible a suavizado/submuestreo. " : "Sensitive to smoothing/subsampling. ";
        // The cosine is shown with four decimals, so 0.123456 appears as 0.1235.
        if (MeasuredKernelBaselineCosine is double kb)
            caveat += spanish
                ? $"Coseno con respuesta constante {kb:F4} (sin blanqueo). "
                : $"Cosine with constant response {kb:F4} (unwhitened). ";
        if (PersistentSignalOffsetConfounding)
            caveat += spanish
                ? "Posible confusión con señal persistente/offset; requiere revisión, no demuestra un offset. "
                : "Possible persistent-signal/offset confounding; review required, not proof of an offset. ";
        // The closing sentence is always appended after any caveats.
        return prefix + caveat + (spanish
            ? "Apoyo estadístico en las atenuaciones: desconocido; no es una especie validada."
            : "Statistical support in the attenuations: unknown; not a validated species.");
    }
}
