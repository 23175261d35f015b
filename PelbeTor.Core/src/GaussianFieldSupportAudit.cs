/*
 * Holds a ready-made audit of which observed response cells the saved fixed shapes can reach at
 * all, and renders it as text; the record computes nothing, and every value arrives through init
 * setters. Describe yields a one-paragraph summary in Spanish or English, and Detailed starts from
 * that paragraph and appends totals, saved-field figures, per-row lines and a closing notice.
 * HasSavedField decides in both methods whether saved-field figures are shown, so the nullable
 * measures only matter when it is true.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record GaussianFieldSupportAudit
{
    /// <summary>
    /// Schema and Protocol default to fixed identifiers, so a consumer reading the JSON can tell
    /// which layout and review procedure produced it unless a caller overrides them.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.gaussian-field-support-audit.v1";
    public string Protocol { get; init; } = "gaussian-field-support-review-v1";
    public string AverageRevisionId { get; init; } = "";
    public string InputSha256 { get; init; } = "";
    /// <summary>
    /// Only FieldSha256, ProjectionSha256 and UnavoidablePeakCell are dropped from JSON when null;
    /// the other nullable properties below have no such attribute and are written as explicit
    /// nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FieldSha256 { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectionSha256 { get; init; }
    /// <summary>
    /// When false, Describe returns only the "coverage unknown" sentence, and Detailed skips the
    /// zero-support block and per-row lines.
    /// </summary>
    public bool HasSavedField { get; init; }
    public string AxisUnit { get; init; } = "";
    public string AmplitudeUnit { get; init; } = "";
    public int PpmRows { get; init; }
    public int MappedAxisBins { get; init; }
    public int UnmappedAxisBins { get; init; }
    public long EligibleCells { get; init; }
    public long PositiveContinuousCells { get; init; }
    public long PositiveDiscreteCells { get; init; }
    public double ContinuousObservedAmplitude { get; init; }
    public double DiscreteObservedAmplitude { get; init; }
    public double TotalObservedAmplitude { get; init; }
    public double UnmappedContinuousObservedAmplitude { get; init; }
    public double OriginalMaximumContinuousDensity { get; init; }
    /// <summary>
    /// In string interpolation a null int or long here renders as an empty string, so an unset
    /// count appears as a blank gap in the text rather than as "unknown".
    /// </summary>
    public long? ZeroSupportCells { get; init; }
    public long? ObservedZeroSupportCells { get; init; }
    public int? FullyUnsupportedRows { get; init; }
    public int? ObservedFullyUnsupportedRows { get; init; }
    public int? FullyUnsupportedSegments { get; init; }
    public int? ObservedFullyUnsupportedSegments { get; init; }
    public int? LowerAxisBoundaryObservedZeroSupportCells { get; init; }
    public int? UpperAxisBoundaryObservedZeroSupportCells { get; init; }
    public double? UnsupportedObservedAmplitude { get; init; }
    public double? UnsupportedFractionOfContinuousAmplitude { get; init; }
    public double? UnavoidablePositivePeakDensity { get; init; }
    public double? UnavoidablePositivePeakFraction { get; init; }
    public double? UnavoidableRelativeWeightedL2LowerBound { get; init; }
    public double? SavedPositivePeakTarget { get; init; }
    public bool? FixedShapesCannotMeetSavedPeakTarget { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianResidualCell? UnavoidablePeakCell { get; init; }
    /// <summary>
    /// Both arrays default to empty rather than null, so the LINQ filter in Detailed can run
    /// without a null check.
    /// </summary>
    public GaussianFieldSupportRow[] Rows { get; init; } = [];
    public GaussianFieldSupportSegment[] Segments { get; init; } = [];
    /// <summary>
    /// These three texts are stored as data on every instance, so the serialized audit carries its
    /// own definitions; only Notice is reused by Detailed, for English output.
    /// </summary>
    public string SupportDefinition { get; init; } =
        "Saved Sampler geometry independently of coefficients: each shape must pass its ppm interval and horizontal 8-sigma cutoff and have a nonzero production vertical exponential. The unit-amplitude Sampler is evaluated; subnormal multiplication underflow is conservatively treated as potentially supported whenever the vertical factor is nonzero. A zero coefficient is not absent support; no density threshold or extra vertical cutoff is introduced.";
    public string AmplitudeDefinition { get; init; } =
        "Continuous integrated observed response=sum(max(0,Weights-DiscreteWeights)*WidthPpm); discrete response=sum(DiscreteWeights*WidthPpm). Unsupported response includes mapped cells with zero unit-amplitude operator only; unmapped response is retained and reported separately. Density=continuous bin response/LogWidths(axis).";
    public string Notice { get; init; } =
        "Pure saved-state support review, not a fit, acceptance, noise estimate, new measurement or species test. Every original bin, discrete deposit and observed amplitude is preserved. The residual bound applies only to these fixed saved shapes; it is not a proof against other geometries. An observed endpoint maximum does not determine an exterior tail, symmetric width or species.";

    /// <summary>
    /// Only the exact string "es" selects Spanish; any other value, including null or "es-MX",
    /// gives English.
    /// </summary>
    public string Describe(string language)
    {
        var es = language == "es";
        // The culture affects only the percentage; the counts are interpolated with the current
        // culture's default integer formatting.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        // Returns before any count is read, so the nullable saved-field properties are never shown
        // when no field exists.
        if (!HasSavedField)
            return es
                ? "Cobertura del campo desconocida: no hay campo guardado; no se asigna un residuo cero."
                : "Field coverage unknown: no saved field; a zero residual is not assigned.";
        // P2 multiplies by 100 and keeps two decimals, e.g. 0.05 gives 5.00 % with a period in
        // en-US and a comma in es-ES; a null value falls back to a localized "unknown" word.
        var fraction = UnavoidablePositivePeakFraction?.ToString("P2", culture) ?? (es ? "desconocida" : "unknown");
        return es
            ? $"Soporte de formas fijas: {ObservedZeroSupportCells} celdas continuas observadas sin soporte; {ObservedFullyUnsupportedRows} filas y {ObservedFullyUnsupportedSegments} segmentos ppm enteros observados sin soporte. Pico residual inevitable ≥{fraction} del máximo original. La respuesta permanece sin asignar; no se completa una cola exterior ni se infiere anchura o especie."
            : $"Fixed-shape support: {ObservedZeroSupportCells} observed continuous cells lack support; {ObservedFullyUnsupportedRows} observed whole rows and {ObservedFullyUnsupportedSegments} whole ppm segments lack support. Unavoidable residual peak ≥{fraction} of the original maximum. Response remains unassigned; no exterior tail is completed and no width or species is inferred.";
    }

    public string Detailed(string language)
    {
        // G17 with the invariant culture gives round-trippable digits with a period as the decimal
        // point in both languages, e.g. 0.1 prints as 0.10000000000000001, unlike the
        // culture-formatted percentage in Describe.
        static string N(double value) => value.ToString("G17",
            System.Globalization.CultureInfo.InvariantCulture);
        var es = language == "es";
        // Unlike plain interpolation of a nullable, U prints a localized "unknown" for null
        // instead of an empty string.
        static string U(double? value, bool spanish) => value.HasValue ? N(value.Value)
            : spanish ? "desconocido" : "unknown";
        // The builder starts with the Describe paragraph, so with no saved field the detailed text
        // opens with the "coverage unknown" sentence.
        var text = new StringBuilder(Describe(language));
        // The amplitude line is written whether or not a field is saved, because these totals come
        // from the observed data rather than from the field.
        text.AppendLine().Append(es
            ? $"Respuesta integrada observada (no recuento de datos): continua={N(ContinuousObservedAmplitude)}, discreta={N(DiscreteObservedAmplitude)}, total={N(TotalObservedAmplitude)} {AmplitudeUnit} × ppm; continua sin soporte={U(UnsupportedObservedAmplitude, true)}, fracción de la continua={U(UnsupportedFractionOfContinuousAmplitude, true)}. Bins de eje mapeados/no mapeados={MappedAxisBins}/{UnmappedAxisBins}; respuesta continua no mapeada conservada={N(UnmappedContinuousObservedAmplitude)}."
            : $"Integrated observed response (not a data count): continuous={N(ContinuousObservedAmplitude)}, discrete={N(DiscreteObservedAmplitude)}, total={N(TotalObservedAmplitude)} {AmplitudeUnit} × ppm; unsupported continuous={U(UnsupportedObservedAmplitude, false)}, fraction of continuous={U(UnsupportedFractionOfContinuousAmplitude, false)}. Mapped/unmapped axis bins={MappedAxisBins}/{UnmappedAxisBins}; retained unmapped continuous response={N(UnmappedContinuousObservedAmplitude)}.");
        // This block adds the zero-support counts and bounds, which depend on a saved field, e.g.
        // the lower and upper boundary cell counts.
        if (HasSavedField)
        {
            text.AppendLine().Append(es
                ? $"Celdas de soporte cero, incluidas las de respuesta cero={ZeroSupportCells}; con respuesta continua positiva={ObservedZeroSupportCells}; en primer/último límite físico Q={LowerAxisBoundaryObservedZeroSupportCells}/{UpperAxisBoundaryObservedZeroSupportCells}. Cota inferior L2 ponderada={U(UnavoidableRelativeWeightedL2LowerBound, true)}. Objetivo de pico guardado={U(SavedPositivePeakTarget, true)}; no cambia ningún criterio."
                : $"Zero-support cells, including zero response={ZeroSupportCells}; with positive continuous response={ObservedZeroSupportCells}; at lower/upper physical Q boundary={LowerAxisBoundaryObservedZeroSupportCells}/{UpperAxisBoundaryObservedZeroSupportCells}. Weighted L2 lower bound={U(UnavoidableRelativeWeightedL2LowerBound, false)}. Saved peak target={U(SavedPositivePeakTarget, false)}; no criterion changes.");
            // Only rows with at least one observed unsupported cell get a line, in array order;
            // the index shown is the row's own PpmIndex, not its position in Rows.
            foreach (var row in Rows.Where(r => r.ObservedZeroSupportCells > 0))
                text.AppendLine().Append(es
                    ? $"Fila original {row.PpmIndex} (índice desde cero), ppm={N(row.Ppm)}: slots intervalo/soporte Sampler/amplitud positiva={row.PpmIntervalSlots}/{row.SamplerPpmSupportSlots}/{row.PositiveAmplitudePpmSupportSlots}; celdas observadas sin soporte={row.ObservedZeroSupportCells}, respuesta sin asignar={N(row.UnsupportedObservedAmplitude)}; máximo observado Q={U(row.ObservedMaximumQ, true)} {AxisUnit}, en límite inferior/superior={row.ObservedMaximumAtLowerAxisBoundary}/{row.ObservedMaximumAtUpperAxisBoundary}."
                    : $"Original row {row.PpmIndex} (zero-based), ppm={N(row.Ppm)}: interval/Sampler-support/positive-amplitude slots={row.PpmIntervalSlots}/{row.SamplerPpmSupportSlots}/{row.PositiveAmplitudePpmSupportSlots}; observed unsupported cells={row.ObservedZeroSupportCells}, unassigned response={N(row.UnsupportedObservedAmplitude)}; observed maximum Q={U(row.ObservedMaximumQ, false)} {AxisUnit}, at lower/upper boundary={row.ObservedMaximumAtLowerAxisBoundary}/{row.ObservedMaximumAtUpperAxisBoundary}.");
        }
        // English reuses the Notice property, so an overridden Notice changes the English ending,
        // while the Spanish ending is a fixed sentence and stays the same.
        return text.AppendLine().Append(es
            ? "Diagnóstico del soporte observado, sin reajuste, extrapolación, exclusión de bins ni aceptación física. Un máximo en el borde no determina una cola exterior. Los depósitos discretos se conservan separados; el límite de formas fijas no es inviabilidad de otras geometrías."
            : Notice).ToString();
    }
}
