/*
 * Holds the outcome of reviewing a manual mask over reference raw-window observations and renders
 * it as a bilingual text summary. All values are set through init, so a finished instance stays
 * fixed. Per-observation arrays, the full and selected fit statistics, counts, coverage, the
 * acceptance flag, status and hashes feed Describe, which also reads the Policy thresholds.
 * Describe hands the wording of guard reasons to ReferenceManualPointSelection.ExplainGuard and
 * returns one multi-line string, in English for "en" and Spanish otherwise.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace PelbeTor.Core;

/// <summary>
/// Immutable local review of an explicitly selected model-reference raw window.
/// The mask is never propagated across concentrations or diffusion ramps.
/// </summary>
public sealed record ReferenceManualPointSelectionEvidence
{
    /// <summary>
    /// Default tag printed in the header of Describe, between the title and the acceptance wording.
    /// </summary>
    public string Version { get; init; } = "reference-points-manual-v1";
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public int[] SelectedExperimentIds { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Its length is the total in the "selected/total" ratio of Describe, so SelectedRows is
    /// reported against Used.Length rather than against Eligible.
    /// </summary>
    public bool[] Used { get; init; } = Array.Empty<bool>();
    public bool[] Eligible { get; init; } = Array.Empty<bool>();
    public string[] Reasons { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Nullable; Describe prints a missing fit as n=0; b=0 with "unavailable" for D, R², SE and
    /// residual instead of throwing.
    /// </summary>
    public ReferencePointFitStatistics? FullFit { get; init; }
    public ReferencePointFitStatistics? SelectedFit { get; init; }
    public double?[] FullResidual { get; init; } = Array.Empty<double?>();
    public double?[] SelectedResidual { get; init; } = Array.Empty<double?>();
    public int EligibleRows { get; init; }
    public int EligibleDistinctB { get; init; }
    public int SelectedRows { get; init; }
    public int SelectedDistinctB { get; init; }
    public double EligibleBSpan { get; init; }
    public double SelectedBSpan { get; init; }
    /// <summary>
    /// Stored as a fraction and printed as a percentage with one decimal, e.g. 0.8234 becomes "82.3
    /// %".
    /// </summary>
    public double CoverageFraction { get; init; }
    /// <summary>
    /// Selects the header wording: true reads as passed but still awaiting confirmation, false as
    /// diagnostic only with no calibration factor.
    /// </summary>
    public bool Accepted { get; init; }
    public string Status { get; init; } = "requires_review";
    /// <summary>
    /// Raw reason codes; an empty array drops the whole reasons segment from Describe, otherwise
    /// each code is translated and the results are joined with "; ".
    /// </summary>
    public string[] GuardReasons { get; init; } = Array.Empty<string>();
    public string Note { get; init; } = "";
    public string InputSha256 { get; init; } = "";
    public string EvidenceSha256 { get; init; } = "";
    public string NoiseCompatibility { get; init; } = "unknown";
    public string Notice { get; init; } =
        "Explicit manual mask of the original signed raw-window observations. " +
        "No automatic R2-maximizing subset search. Full and selected fits and every original observation are retained; " +
        "replicate b groups move together. Acceptance requires at least six useful distinct b levels, unchanged positive-signal/SNR/floor, " +
        "count, coverage, transition, information, R2, precision and residual controls. " +
        "A rejected mask is diagnostic only and cannot supply a calibration factor. " +
        "Confirmation is local to the exact input hashes and is separate from chemical identity/Rh review. " +
        "Selected-fit SE is conditional, not full-procedure uncertainty; noise compatibility and experimental validation remain unknown.";

    public string Describe(string language)
    {
        // Exact, case-sensitive match, so "EN" or "en-GB" produce the Spanish text.
        bool en = language == "en";
        // The culture sets the decimal separator in every number printed, e.g. 0.5 renders as
        // "0.5" in en-GB and "0,5" in es-ES.
        var culture = CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES");
        // Null, NaN and infinities print as the localized "unavailable"; G7 keeps at most seven
        // significant digits, e.g. 2.123456789 becomes "2.123457".
        string finite(double? value) => value.HasValue && double.IsFinite(value.Value)
            ? value.Value.ToString("G7", culture)
            : (en ? "unavailable" : "no disponible");
        // Null-conditional access with ?? 0 lets one formatter serve both fits whether or not they
        // exist.
        string fit(ReferencePointFitStatistics? value) =>
            $"n={value?.Rows ?? 0}; b={value?.DistinctB ?? 0}; D={finite(value?.MeasuredD)}; " +
            $"R²={finite(value?.R2)}; SE={finite(value?.DStandardError)}; residual={finite(value?.RelativeResidual)}";
        // Passes the raw code, the language and this record's Policy, so the wording of each
        // reason comes from ExplainGuard.
        string guardLabel(string raw) => ReferenceManualPointSelection.ExplainGuard(raw, language, Policy);
        // Parts are concatenated in a fixed order: header, counts and coverage, full and selected
        // fit lines, the unit note, guard reasons, the policy thresholds and the closing caveats.
        // Policy fractions are multiplied by 100 to print as percentages, e.g. a
        // SignalFloorFraction of 0.05 prints as ">5%".
        return (en ? "Manual reference-point review" : "Revisión manual de puntos de referencia") +
            $" · {Version} · " + (Accepted
                ? (en ? "operational checks passed, confirmation still required" : "controles operativos superados; falta confirmar")
                : (en ? "diagnostic only, no calibration factor" : "sólo diagnóstico, sin factor de calibración")) +
            $" [{Status}].\n" +
            (en ? "Selected observations: " : "Observaciones seleccionadas: ") +
            $"{SelectedRows}/{Used.Length}; " +
            (en ? "distinct b: " : "b distintos: ") + $"{SelectedDistinctB}; " +
            (en ? "useful b-span coverage: " : "cobertura de intervalo b útil: ") +
            (100.0 * CoverageFraction).ToString("0.0", culture) + " %.\n" +
            (en ? "Full fit: " : "Ajuste completo: ") + fit(FullFit) + "\n" +
            (en ? "Selected fit: " : "Ajuste seleccionado: ") + fit(SelectedFit) + "\n" +
            (en ? "D and SE in 10⁻⁹ m²/s. SE is conditional on this mask, not total uncertainty. " :
                   "D y SE en 10⁻⁹ m²/s. SE condicionada a esta máscara, no incertidumbre total. ") +
            (GuardReasons.Length == 0 ? "" : string.Join("; ", GuardReasons.Select(guardLabel)) + ". ") +
            (en
                ? $"Unrelaxed acceptance: ≥{Policy.MinimumDistinctB} distinct b levels; positive signal >{finite(100.0 * Policy.SignalFloorFraction)}% of the initial level and S/N>{finite(Policy.MinimumSignalToNoise)}; remove ≤{finite(100.0 * Policy.MaxOutlierFraction)}% of useful groups; retain ≥{finite(100.0 * Policy.MinimumBSpanFraction)}% of useful b span; ≥3 transition levels; R²≥{finite(Policy.MinimumR2)}; relative fit SE≤{finite(100.0 * Policy.MaximumRelativeSE)}%; information and residual-structure checks. "
                : $"Aceptación sin rebajas: ≥{Policy.MinimumDistinctB} b distintos; señal positiva >{finite(100.0 * Policy.SignalFloorFraction)} % del nivel inicial y S/R>{finite(Policy.MinimumSignalToNoise)}; retirar ≤{finite(100.0 * Policy.MaxOutlierFraction)} % de grupos útiles; conservar ≥{finite(100.0 * Policy.MinimumBSpanFraction)} % del intervalo b útil; ≥3 niveles de transición; R²≥{finite(Policy.MinimumR2)}; SE relativa del ajuste ≤{finite(100.0 * Policy.MaximumRelativeSE)} %; controles de información y estructura del residuo. ") +
            (en
                ? "All signed observations are retained. The mask is local to this ramp and cannot be propagated. Noise compatibility, chemical identity and experimental validation remain unknown."
                : "Se conservan todas las observaciones firmadas. La máscara pertenece a esta rampa y no se puede propagar. La compatibilidad con ruido, identidad química y validación experimental siguen sin demostrarse.");
    }
}
