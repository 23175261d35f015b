/*
 * Turns settings objects into flat, sorted snapshots and reports how two snapshots differ, so that
 * scientific setting changes can be shown in Spanish or English. Capture and CaptureLocal
 * serialize their input with PrimeJson options, and CaptureObject flattens the JSON into
 * dotted-path keys mapped to raw JSON text. Changes compares two snapshots key by key, using Label
 * and Display to render each difference. SelectMethod returns a copy of map options adjusted for a
 * method id, and Recipe builds a one-line localized summary of the active options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

/// <summary>
/// Captures scientific settings as flat key/value snapshots and describes their changes
/// in the requested language.
/// </summary>
public static class PrimeScientificConfigurationGuard
{
    /// <summary>Flattened JSON snapshot of the map options.</summary>
    public static IReadOnlyDictionary<string, string> Capture(PrimeMapOptions options)
        => CaptureObject(options);

    /// <summary>Exact scientific settings that can alter one Local Fit.</summary>
    public static IReadOnlyDictionary<string, string> CaptureLocal(
        AnalysisSettings inversion, MassSettings mass, CalibrationSettings calibration, double halfWidth)
        => CaptureObject(new { inversion, mass, calibration, halfWidth });

    /// <summary>
    /// The value is serialized and then parsed so that nesting comes from the JSON shape rather
    /// than from the CLR type. For example, {"Mass":{"Model":"empirical"}} yields the key
    /// "Mass.Model" with the value "\"empirical\"", quotes included.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CaptureObject<T>(T value)
    {
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(value, PrimeJson.Options));
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The root path is empty, so a scalar root produces a single entry under the key "".
        Flatten(document.RootElement, "", result);
        return result;
    }

    /// <summary>
    /// Keys present on either side are compared as raw JSON text, in ordinal key order. A key that
    /// exists on only one side shows "—" on the other, so a removed Mass.Model reads "Molecular
    /// model [Mass.Model]: empirical → —".
    /// </summary>
    public static string[] Changes(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after, string language)
        => before.Keys.Concat(after.Keys).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal)
            .Where(k => before.GetValueOrDefault(k) != after.GetValueOrDefault(k))
            .Select(k => Label(k, language) + ": " + Display(before.GetValueOrDefault(k), language) + " → "
                + Display(after.GetValueOrDefault(k), language))
            .ToArray();

    /// <summary>
    /// Method ids are handled in three ways. "api" turns on the library flag and uses
    /// train-per-bin. A "grid:" prefix is resolved by the catalogue. Any other id is used directly
    /// as the algorithm name.
    /// </summary>
    public static PrimeMapOptions SelectMethod(PrimeMapOptions current, string method)
    {
        var value = PrimeJson.Clone(current);
        // Every id other than "api" clears the flag.
        value.UseDiffusionInversionLibrary = method == "api";
        if (method.StartsWith("grid:", StringComparison.Ordinal))
            value.Solver = DiffusionAlgorithmCatalogue.Apply(value.Solver, method);
        else
            value.Solver.Algorithm = method == "api" ? "train-per-bin" : method;
        // The train protocol is set only for the literal id "train-per-bin", and not when "api"
        // selects that same algorithm.
        if (method == "train-per-bin")
            value.Solver.TrainProtocol = "shared-signed-maxabs-v1";
        return value;
    }

    /// <summary>
    /// Parts are joined with " · ", and concentration appears only for the empirical model.
    /// </summary>
    public static string Recipe(PrimeMapOptions options, string language)
    {
        string L(string es, string en) => language == "es" ? es : en;
        // The culture follows the language, so 0.65 prints as "0,65" in Spanish.
        string N(double v) => v.ToString("G8", CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB"));
        var c = options.Solver;
        return $"{options.Mass.Model} · {L("concentración ", "concentration ")}"
            + $"{(options.Mass.Model == "empirical" ? "C=" + N(options.Mass.ConcentrationMassRatio) + " mg/mg" : L("no aplicada", "not applied"))}"
            + $" · {(options.UseDiffusionInversionLibrary ? "api" : DiffusionAlgorithmCatalogue.SelectionId(c))} · {c.Bins} bins"
            + $" · D {N(c.MinimumD)}…{N(c.MaximumD)} ×10⁻⁹ m²/s · {L("referencia interna ", "internal standard ")}"
            + $"{(options.Calibration.UseInternalReferences ? "ON" : "OFF")}"
            + $" · {L("espacio D ", "D support ")}"
            + $"{(c.AutomaticSupport == null ? L("manual", "manual") : L("automático por rampa", "automatic per ramp"))}"
            + $" · {L("soporte previo ", "support preflight ")}{(c.SupportPolicy == null ? "OFF" : "ON")}";
    }

    /// <summary>
    /// The value null marks a key missing on one side. Values over 180 characters are cut to 177
    /// plus an ellipsis, and that branch skips the quote trimming.
    /// </summary>
    private static string Display(string? v, string language) => v switch
    {
        null => "—",
        "true" => language == "es" ? "sí" : "yes",
        "false" => "no",
        _ => v.Length > 180 ? v[..177] + "…" : v.Trim('"')
    };

    /// <summary>
    /// Only the last dotted segment is matched, so "References[0].Model" and "Mass.Model" get the
    /// same label.
    /// </summary>
    private static string Label(string key, string language)
    {
        var last = key.Split('.').Last();
        var text = last switch
        {
            "Model" => language == "es" ? "Modelo molecular" : "Molecular model",
            "ConcentrationMassRatio" => language == "es" ? "Concentración (mg/mg)" : "Concentration (mg/mg)",
            "ResponseBasis" => language == "es" ? "Ponderación de señal" : "Signal weighting",
            "UseInternalReferences" => language == "es" ? "Aplicar referencias internas" : "Apply internal standards",
            "References" => language == "es" ? "Referencias internas y extracción" : "Internal standards and extraction",
            "Algorithm" => language == "es" ? "Algoritmo" : "Algorithm",
            "ContinuousMinimumDecay" => language == "es"
                ? "Caída mínima para inversión continua (fracción; histórico 0,65)"
                : "Minimum decay for continuous inversion (fraction; historical 0.65)",
            "MinimumDecay" => language == "es" ? "Caída mínima general (fracción)" : "General minimum decay (fraction)",
            "SupportPolicy" => language == "es" ? "Comprobación de soporte" : "Support preflight",
            "AutomaticSupport" => language == "es" ? "Espacio D automático" : "Automatic D support",
            _ => key
        };
        // Known labels keep the full key in brackets to tell apart paths that share a last
        // segment; unknown keys appear as they are.
        return text == key ? key : text + " [" + key + "]";
    }

    /// <summary>
    /// An empty object adds no entry, while an empty array or an array of scalars is stored as one
    /// raw value such as "[]".
    /// </summary>
    private static void Flatten(JsonElement element, string path, SortedDictionary<string,string> result)
    {
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var p in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                Flatten(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name, result);
        else if (element.ValueKind == JsonValueKind.Array
            && element.EnumerateArray().Any(item => item.ValueKind is JsonValueKind.Object
                or JsonValueKind.Array))
        {
            // Arrays holding nested structures are walked by index; arrays of plain values
            // are compared as one raw value.
            var i = 0;
            // Once any item is nested, every item gets its own "[i]" path, including scalar items.
            foreach (var item in element.EnumerateArray()) Flatten(item, path + "[" + i++ + "]", result);
        }
        else result[path] = element.GetRawText();
    }
}
