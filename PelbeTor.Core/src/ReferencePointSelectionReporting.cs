/*
 * Builds operator-facing text, in Spanish or English, that reports how reference points were
 * selected. The manual-evidence overload hands formatting to the evidence object itself. The
 * automatic overload builds a list of lines in a fixed order: a header with policy version and
 * acceptance, retained counts, full versus selected fit statistics, D with its standard error,
 * span and censoring counts, grouped reasons for dropped rows, search statistics and a fixed
 * disclaimer. The lines are then joined. ExplainReason turns the reason codes used there into
 * readable phrases.
 */
using System.Globalization;
using System.Linq;

namespace PelbeTor.Core;

/// <summary>Shared operator-facing text for reusable point-selection evidence.</summary>
public static class ReferencePointSelectionReporting
{
    /// <summary>
    /// Only the language code is chosen here; the wording comes from the evidence's own Describe.
    /// </summary>
    public static string Describe(ReferenceManualPointSelectionEvidence evidence, bool english) =>
        evidence.Describe(english ? "en" : "es");

    public static string Describe(ReferencePointSelectionEvidence evidence, bool english)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The culture controls number formatting, so 0.5 prints as "0.50000" in en-GB and
        // "0,50000" in es-ES.
        var culture = CultureInfo.GetCultureInfo(english ? "en-GB" : "es-ES");
        ReferencePointFitStatistics? full = evidence.FullFit;
        ReferencePointFitStatistics? selected = evidence.SelectedFit;
        // Eligible and Used are read as parallel per-observation arrays. When their lengths
        // differ, both counts fall back to 0 rather than pairing mismatched indices. A censored
        // observation is any one that is not eligible.
        int censored = evidence.Eligible.Length == evidence.Used.Length
            ? evidence.Eligible.Count(v => !v)
            : 0;
        // An outlier is an observation that is eligible but not used. For example, Eligible
        // [T,T,F] with Used [T,F,F] gives censored = 1 and outliers = 1.
        int outliers = evidence.Eligible.Length == evidence.Used.Length
            ? evidence.Used.Where((v, i) => !v && evidence.Eligible[i]).Count()
            : 0;

        // Null, NaN and infinite values all print as "not available", so missing fits never show
        // as numbers. The default format gives five decimals.
        string Z(double? value, string format = "0.00000") => value is double v && double.IsFinite(v)
            ? v.ToString(format, culture)
            : (english ? "not available" : "no disponible");
        // Argument order is Spanish first, then English.
        string L(string es, string en) => english ? en : es;
        var lines = new List<string>
        {
            $"{L("Selección de puntos de referencia", "Reference-point selection")} · {evidence.Policy.Version} · {(evidence.Accepted ? L("controles operativos superados", "operational checks passed") : L("requiere revisión", "review required"))} [{evidence.Status}].",
            english
                ? $"Retained: {evidence.SelectedRows}/{evidence.Used.Length} observations; {evidence.SelectedDistinctB}/{evidence.EligibleDistinctB} eligible distinct b levels. Replicates are not extra independent b levels. The largest admissible set is preferred, not the highest R²."
                : $"Conservadas: {evidence.SelectedRows}/{evidence.Used.Length} observaciones; {evidence.SelectedDistinctB}/{evidence.EligibleDistinctB} niveles b distintos admisibles. Las réplicas no son niveles b independientes adicionales. Se prioriza el conjunto admisible más grande, no el R² máximo.",
            english
                ? $"Full fit: n={full?.Rows ?? 0}, distinct b={full?.DistinctB ?? 0}, R²={Z(full?.R2)}. Selected fit: n={selected?.Rows ?? 0}, distinct b={selected?.DistinctB ?? 0}, R²={Z(selected?.R2)}. These R² values use different supports and are not directly comparable."
                : $"Ajuste completo: n={full?.Rows ?? 0}, b distintos={full?.DistinctB ?? 0}, R²={Z(full?.R2)}. Ajuste seleccionado: n={selected?.Rows ?? 0}, b distintos={selected?.DistinctB ?? 0}, R²={Z(selected?.R2)}. Estos R² usan soportes distintos y no son directamente comparables.",
            english
                ? $"D selected={Z(selected?.MeasuredD, "G7")} ×10⁻⁹ m²/s; conditional fit SE={Z(selected?.DStandardError, "G5")} ×10⁻⁹ m²/s. This SE does not include point-selection uncertainty, calibration uncertainty or model bias."
                : $"D seleccionada={Z(selected?.MeasuredD, "G7")} ×10⁻⁹ m²/s; error estándar condicional del ajuste={Z(selected?.DStandardError, "G5")} ×10⁻⁹ m²/s. No incluye incertidumbre de selección de puntos, de calibración ni sesgo del modelo.",
        };
        // A rejected selection still reports its estimate, but this extra line marks it as
        // diagnostic only.
        if (!evidence.Accepted)
            lines.Add(L("Estimación sólo diagnóstica: no se aplica ningún factor de referencia desde esta selección rechazada.", "Diagnostic estimate only: no reference factor is applied from this rejected selection."));
        // This is the fraction of the eligible b span kept by the selection. A zero or negative
        // eligible span yields 0 instead of dividing. For example, 800 over 1000 gives 0.8,
        // printed as "80.0%".
        double relativeSpan = evidence.EligibleBSpan > 0d ? evidence.SelectedBSpan / evidence.EligibleBSpan : 0d;
        lines.Add(english
            ? $"Retained eligible b span: {Z(100d * relativeSpan, "0.0")}%. Censored observations: {censored}; removed isolated-outlier observations: {outliers}. The first failed signal/SNR level censors the whole tail; late positive points are not readmitted."
            : $"Intervalo b admisible conservado: {Z(100d * relativeSpan, "0.0")} %. Observaciones censuradas: {censored}; observaciones retiradas por anomalía aislada: {outliers}. El primer nivel que incumple señal/SNR censura toda la cola; no se readmiten positivos tardíos.");
        // Only rows with Used false contribute, and the index check skips reasons beyond Used's
        // length. Identical codes are grouped ordinally, sorted and counted. For example, two
        // "below-snr-floor" entries become "below the declared signal/noise floor (2)".
        string[] reasons = evidence.Reasons
            .Where((reason, i) => i < evidence.Used.Length && !evidence.Used[i])
            .GroupBy(reason => reason, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => ExplainReason(g.Key, english) + " (" + g.Count().ToString(culture) + ")")
            .ToArray();
        // This line is omitted entirely when no row was dropped.
        if (reasons.Length > 0)
            lines.Add(L("Motivos conservados: ", "Preserved reasons: ") + string.Join("; ", reasons) + ".");
        lines.Add(english
            ? $"Flagged b groups: {evidence.FlaggedGroups}; leave-one-b-group-out fits: {evidence.LeaveOneGroupOutFits}; candidate masks inspected: {evidence.CandidatesInspected}/{evidence.Policy.SearchBudget}; search {(evidence.SearchCompleted ? "completed" : "incomplete")}."
            : $"Grupos b señalados: {evidence.FlaggedGroups}; ajustes dejando fuera un grupo b: {evidence.LeaveOneGroupOutFits}; máscaras candidatas examinadas: {evidence.CandidatesInspected}/{evidence.Policy.SearchBudget}; búsqueda {(evidence.SearchCompleted ? "completada" : "incompleta")}.");
        lines.Add(L("Ruido: proxy operativo; compatibilidad estadística desconocida. La selección no confirma identidad química, ausencia de convección ni validación experimental. Los originales y las revisiones anteriores se conservan.", "Noise: operational proxy; statistical compatibility unknown. Selection does not confirm chemical identity, absence of convection or experimental validation. Originals and previous revisions are retained."));
        // Lines are separated by the platform newline, not a fixed "\n".
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Unknown codes are returned unchanged, so new reason strings still show up, just
    /// untranslated.
    /// </summary>
    public static string ExplainReason(string reason, bool english) => reason switch
    {
        "used" => english ? "retained" : "conservado",
        "eligible" => english ? "eligible" : "admisible",
        "eligible-requires-review" => english ? "eligible but requires review" : "admisible, pendiente de revisión",
        "anchor-not-positive" => english ? "first b level has no positive signal" : "primer nivel b sin señal positiva",
        "nonpositive-signal" => english ? "non-positive signal: tail begins" : "señal no positiva: comienza la cola",
        "below-signal-floor" => english ? "below the declared relative signal floor" : "bajo el umbral relativo de señal declarado",
        "below-snr-floor" => english ? "below the declared signal/noise floor" : "bajo el umbral de señal/ruido declarado",
        "after-first-ineligible-level" => english ? "tail after the first failed level" : "cola tras el primer nivel no admisible",
        "isolated-leave-one-group-out-outlier" => english ? "isolated anomaly flagged with its entire b group held out" : "anomalía aislada detectada reservando su grupo b completo",
        _ => reason,
    };
}
