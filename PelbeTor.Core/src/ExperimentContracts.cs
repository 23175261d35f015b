/*
 * Holds a lower bound on the relative lateral error, built from a left and a right prefix bound,
 * and renders it as Spanish or English text. Optional fields are left out of JSON when null.
 * Describe gives a one-sentence summary. Detailed adds each side's figures and a fixed note on the
 * method. Both read CombinedRelativeErrorLowerBound and TargetError whenever Available is true, so
 * whatever sets Available must also set those two.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// The bound for one side. Detailed prints only PrefixBins, RelativeErrorLowerBound (as a percent)
/// and KktResidual; the other values are carried for serialization.
/// </summary>
public sealed record GaussianLateralFeasibilityBound(
    int PrefixBins,
    double BoundaryLog10,
    double MaximumSigmaLog,
    double NormalizedWeightedSseLowerBound,
    double RelativeErrorLowerBound,
    double KktResidual);

/// <summary>
/// Lower bound on the conditional lateral metric for the saved normalized
/// positive Gaussian center–width anchors. The two relaxations use disjoint prefixes,
/// so their isotonic lower bounds can be added. They do not infer hidden width channels or
/// prescribe a physical certification.
/// </summary>
public sealed record GaussianLateralFeasibilityResult
{
    public bool Available { get; init; }
    /// <summary>
    /// WhenWritingNull drops null properties from JSON. An unavailable result can therefore
    /// serialize with little more than Available, Reason, SourceSha256 and Assumptions.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianLateralFeasibilityBound? LeftBound { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianLateralFeasibilityBound? RightBound { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CombinedRelativeErrorLowerBound { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TargetExceeded { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? TargetError { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FullContinuousNormalizedSquaredNorm { get; init; }
    /// <summary>
    /// Stays empty when the producer does not set it.
    /// </summary>
    public string SourceSha256 { get; init; } = "";
    /// <summary>
    /// A fixed, semicolon-separated list of conditions that apply to the bound.
    /// </summary>
    public string Assumptions { get; init; } =
        "saved-positive-gaussian-mixture-center-width-box; " +
        "unchanged-all-bin-log10-width-weighted-continuous-L2; " +
        "not-noise-or-species-evidence";

    public string Describe(string language = "es")
    {
        // Only the exact string "es" selects Spanish; "ES", "es-ES" and any other value give
        // English.
        bool es = language == "es";
        // The culture sets the decimal separator: a bound of 0.0123 prints as "1,23000" in Spanish
        // and "1.23000" in English.
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        if (!Available)
            return es ? $"Cota geométrica no disponible («{Reason}»)." : $"Geometric lower bound unavailable ('{Reason}').";
        // With Available true and this value null, .Value throws InvalidOperationException rather
        // than printing a blank.
        string b = (100.0 * CombinedRelativeErrorLowerBound!.Value).ToString("F5", culture);
        string target = (100.0 * TargetError!.Value).ToString("F2", culture);
        return es
            ? $"Con las mismas anclas y cotas gaussianas, el error lateral no puede ser menor que {b} % (objetivo {target} %). Es una cota numérica condicionada, no un nuevo ajuste ni aceptación física; no recupera la anchura fuera del eje."
            : $"With the same Gaussian anchors and bounds, lateral error cannot be smaller than {b}% (target {target}%). This is a conditional numerical lower bound, not another fit or physical acceptance; it does not recover width outside the axis.";
    }

    public string Detailed(string language = "es")
    {
        // An unavailable result gives exactly the short Describe text, with no side lines.
        if (!Available) return Describe(language);
        bool es = language == "es";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        // Returns an empty string for an absent side, so Detailed still works when only one bound
        // is set. F8 keeps very small percentages visible.
        static string line(GaussianLateralFeasibilityBound? b, string name, bool es, CultureInfo c)
        {
            if (b is null) return "";
            return es
                ? $" {name}: {b.PrefixBins} bins, cota {(100.0 * b.RelativeErrorLowerBound).ToString("F8", c)} %, residuo KKT {b.KktResidual.ToString("G6", c)}."
                : $" {name}: {b.PrefixBins} bins, bound {(100.0 * b.RelativeErrorLowerBound).ToString("F8", c)}%, KKT residual {b.KktResidual.ToString("G6", c)}.";
        }
        // Output order is fixed: summary, then Left, then Right, then the method note.
        return Describe(language) + line(LeftBound, es ? "Izquierda" : "Left", es, culture) +
               line(RightBound, es ? "Derecha" : "Right", es, culture) +
               (es
                ? " Relajación isotónica PAVA de y/k con pesos w·k²; norma común de TODOS los bins continuos. Los prefijos son disjuntos. Se conserva la holgura numérica de anchura del validador existente (1e-12 relativa), sin cambiar ninguna base. No es una cota de ruido ni un recuento de especies; los estados y la censura guardados no cambian."
                : " Isotonic PAVA relaxation of y/k with weights w·k²; common norm of ALL continuous bins. The prefixes are disjoint. The existing validator's relative1e-12 width slack is conservatively enclosed without changing any basis. This is not a noise bound or a species count; saved statuses and censoring do not change.");
    }
}
