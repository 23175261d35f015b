/*
 * Models the outcome of searching a spectrum for internal reference signals. ReferenceCandidate
 * holds per-signal evidence: position, signal/noise, width, solvent match, analyte overlap,
 * neighbouring maxima, pattern matches and a quick decay fit. From these fields it derives display
 * text, a review label and a list of warnings. ReferenceScan wraps the candidates with the sample,
 * spectrum, frames and input hashes, and builds a header message from the nucleus, solvent and
 * analyte-comparison flags.
 */
namespace PelbeTor.Core;

/// <summary>
/// Decay fit of LogSignal against G2; Slope and RSquared stay null when there is no fit, and the
/// code reads Status as "ok", "fewer-than-four-above-floor" or another raw status string.
/// </summary>
public sealed record ReferenceAttenuation(
    double? Slope,
    double? RSquared,
    int Points,
    double[] G2,
    double[] LogSignal,
    string Status);

public sealed class ReferenceCandidate
{
    public required InternalReferenceDefinition Definition { get; init; }
    public int SpectrumIndex { get; init; }
    public double Ppm { get; init; }
    public double SignalToNoise { get; init; }
    public double WidthPpm { get; init; }
    public bool SolventMatches { get; init; }
    public bool OverlapsAnalyte { get; init; }
    public int NeighbourCount { get; init; }
    public int PatternMatches { get; init; }
    public double? SlopeRatioToAnalytes { get; init; }
    /// <summary>
    /// A candidate created without an attenuation gets this default, so it never shows a clear
    /// decay and its warnings end with the inconclusive line carrying "no-fit".
    /// </summary>
    public ReferenceAttenuation Attenuation { get; init; } =
        new(null, null, 0,
            Array.Empty<double>(), Array.Empty<double>(), "no-fit");

    public string Name => Definition.DisplayName;
    public string RadiusDisplay => Definition.RadiusDisplay;
    public string PpmDisplay => Ppm.ToString("0.0000", UiText.Culture);
    public string SnrDisplay =>
        SignalToNoise.ToString("0", UiText.Culture);
    /// <summary>
    /// Example: slope 1.234 with R² 0.9876 shows "1.23 / 0.988", with culture-specific separators;
    /// if the slope is set but R² is null, the part after the slash is empty.
    /// </summary>
    public string DecayDisplay => Attenuation.Slope is { } slope
        ? $"{slope.ToString("0.##", UiText.Culture)} / " +
            $"{Attenuation.RSquared?.ToString("0.000", UiText.Culture)}"
        : "—";
    /// <summary>
    /// A missing R² counts as 0, so a fit needs status "ok" and R² of at least 0.98; a fit with R²
    /// 0.975 is not clear.
    /// </summary>
    public bool ClearDecay =>
        Attenuation.Status == "ok" && (Attenuation.RSquared ?? 0) >= .98;
    public bool HasLimitedAttenuation =>
        Attenuation.Status == "fewer-than-four-above-floor";
    /// <summary>
    /// Checks run in a fixed order: overlap, then analyte-like ratio, then limited attenuation,
    /// then clear or weak decay. A candidate with ratio 1.2 and a clear fit is therefore labelled
    /// analyte-like.
    /// </summary>
    public string ReviewDisplay
    {
        get
        {
            if (OverlapsAnalyte)
                return ReferenceText.Pick("Solapamiento", "Overlap");
            // Both bounds are inclusive, and .67 is close to 1/1.5, so this accepts decay slopes
            // within about a factor of 1.5 of the analytes; a null ratio never matches.
            if (SlopeRatioToAnalytes is >= .67 and <= 1.5)
                return ReferenceText.Pick("Similar a muestra", "Analyte-like");
            if (HasLimitedAttenuation)
                return ReferenceText.Pick("Pico localizado · pocos puntos",
                    "Peak found · few decay points");
            return ClearDecay
                ? ReferenceText.Pick("Confirmar identidad", "Confirm identity")
                : ReferenceText.Pick("Evidencia débil", "Weak evidence");
        }
    }
    /// <summary>
    /// The first and last warnings are unconditional, so the diagnostic always has at least two
    /// lines.
    /// </summary>
    public string Diagnostic => string.Join(Environment.NewLine, Warnings());

    private IEnumerable<string> Warnings()
    {
        yield return ReferenceText.Pick(
            "Candidata, no identificación química. Confirme composición y frasco.",
            "Candidate, not chemical identification. Confirm composition and bottle.");
        if (!SolventMatches) yield return ReferenceText.Pick(
            "El disolvente no coincide con el catálogo o no está declarado.",
            "Solvent differs from the catalogue or is undeclared.");
        if (OverlapsAnalyte) yield return ReferenceText.Pick(
            "BLOQUEADO: coincide con una señal de muestra seleccionada.",
            "BLOCKED: overlaps a selected analyte signal.");
        if (NeighbourCount > 1) yield return ReferenceText.Pick(
            "Hay varios máximos en esta ventana; no se elige el más intenso automáticamente.",
            "Several maxima occur in this window; the strongest is not selected automatically.");
        // Only definitions with more than one shift report the pattern count, for example "2/3".
        if (Definition.ShiftsPpm.Length > 1)
            yield return ReferenceText.Pick(
                $"Patrón parcial: {PatternMatches}/{Definition.ShiftsPpm.Length} regiones con señal; la multiplicidad no se ha asignado.",
                $"Partial pattern: {PatternMatches}/{Definition.ShiftsPpm.Length} regions contain signal; multiplicity has not been assigned.");
        if (WidthPpm > .04) yield return ReferenceText.Pick(
            "Señal ancha: revise mezcla, intercambio y línea base.",
            "Broad signal: review mixtures, exchange and baseline.");
        if (SlopeRatioToAnalytes is >= .67 and <= 1.5)
            yield return ReferenceText.Pick(
                "ALERTA: atenúa de forma similar a las señales de muestra. Puede ser resina, solapamiento o interacción; no prueba identidad.",
                "ALERT: decays similarly to the analyte signals. Could be resin, overlap or interaction; this is not proof of identity.");
        // This runs regardless of status, so an "ok" fit with R² 0.95 gets this warning as well.
        if (Attenuation.RSquared is { } r && r < .98)
            yield return ReferenceText.Pick(
                "Atenuación poco monoexponencial (R² < 0,98): revise antes de calibrar.",
                "Poor monoexponential attenuation (R² < 0.98): review before calibration.");
        // The limited-attenuation warning replaces the generic line; any other status that is not
        // "ok" is appended verbatim, for example "no-fit".
        if (HasLimitedAttenuation) yield return ReferenceReview
            .LimitedAttenuationWarning(Attenuation.Points, UiText.Language);
        else if (Attenuation.Status != "ok")
            yield return ReferenceText.Pick(
                "Atenuación diagnóstica no concluyente: ",
                "Inconclusive diagnostic attenuation: ") + Attenuation.Status;
        yield return ReferenceText.Pick(
            "El ajuste rápido ln(I) frente al eje de codificación mostrado es diagnóstico; no sustituye al ajuste del núcleo ni demuestra ausencia de convección.",
            "The quick ln(I) fit against the displayed encoding axis is diagnostic; it neither replaces the core fit nor proves absence of convection.");
    }
}


public sealed class ReferenceScan
{
    public string AlgorithmVersion { get; init; } = "reference-recognition.v1";
    public string CatalogueVersion { get; init; } =
        "references-2026-09-17.v1";
    public SampleConfiguration Sample { get; init; } = new();
    public SpectrumData Spectrum { get; init; } = new();
    public ReferenceFrame[] Frames { get; init; } = Array.Empty<ReferenceFrame>();
    public ReferenceCandidate[] Candidates { get; init; } =
        Array.Empty<ReferenceCandidate>();
    public ReferenceInputHash[] Inputs { get; init; } =
        Array.Empty<ReferenceInputHash>();
    public string Solvent { get; init; } = "";
    public string DeclaredSolvent { get; init; } = "";
    public bool IsProton { get; init; }
    public bool HasAnalyteComparison { get; init; }
    /// <summary>
    /// Uses b-value units when any frame carries BSecondsPerSquareMillimeter; otherwise it labels
    /// the axis as squared gradient over 100.
    /// </summary>
    public string EncodingXAxisTitle => Frames.Any(frame =>
        frame.BSecondsPerSquareMillimeter.HasValue)
            ? "b (s/mm²)"
            : "(G / 100)²";
    public string Message
    {
        get
        {
            // The non-proton text takes precedence over both solvent texts; an empty Solvent is
            // treated as unknown.
            string result = !IsProton
                ? ReferenceText.Pick(
                    "Solo se reconoce ¹H con NUC1 declarado. No se proponen referencias.",
                    "Recognition requires declared ¹H NUC1. No references proposed.")
                : Solvent == ""
                    ? ReferenceText.Pick(
                        "SOLVENT desconocido o inconsistente. Las coincidencias son exploratorias.",
                        "SOLVENT unknown or inconsistent. Matches are exploratory.")
                    : ReferenceText.Pick(
                        "Ordenado por SOLVENT, calidad de atenuación y señal/ruido; no es probabilidad de identidad.",
                        "Sorted by SOLVENT, attenuation quality and signal/noise; not identity probability.");
            if (!HasAnalyteComparison) result += " " + ReferenceText.Pick(
                "No hay atenuaciones de muestra válidas para comparar: seleccione señales de resina y repita.",
                "No valid analyte decays for comparison: select resin signals and rescan.");
            // This is added whenever Solvent is not exactly "CDCl3", including when it is empty or
            // the data is not proton, so the message can chain three sentences.
            if (Solvent != "CDCl3") result += " " + ReferenceText.Pick(
                "Solo consulta: el modelo actual de masas/viscosidad está configurado para CDCl3.",
                "Browse only: the current mass/viscosity model is configured for CDCl3.");
            return result;
        }
    }
    /// <summary>
    /// Shows DeclaredSolvent rather than Solvent, so the declared value appears even when Solvent
    /// is empty.
    /// </summary>
    public string Context =>
        $"{Sample.DataRoot} · {Sample.ExperimentExpression} · exp. {Spectrum.ExperimentNumber} · SOLVENT={DeclaredSolvent}";
}
