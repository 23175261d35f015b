/*
 * Loads a literature catalog of diffusion coefficients from an embedded JSON resource once and
 * validates it. It then answers lookups that either give a D value in 10⁻⁹ m²/s or explain why
 * none is given. Lookup checks confirmation, matrix and nucleus, and temperature in that order. It
 * then evaluates the record's model inside its range, or accepts its point value within 0.1 K, and
 * every answer carries a provenance string.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

public static class DiffusionReferenceCatalog
{
    /// <summary>
    /// Reading and validating are deferred to the first access of References or Sources. With
    /// Lazy's default mode the factory runs once, and an exception it throws is cached and rethrown
    /// on every later access.
    /// </summary>
    private static readonly Lazy<Catalog> Data = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "PelbeTor.DiffusionReferences.json");
        // A missing resource yields an empty catalog instead of an error, so every Lookup then
        // throws for an unknown id.
        if (stream is null) return new Catalog();
        var catalog = JsonSerializer.Deserialize<Catalog>(
            stream, ProbeProfiles.SerializerOptions) ??
            throw new InvalidDataException("Catálogo de D vacío.");
        // One bad record rejects the whole catalog; the SourceId check is what lets Lookup call
        // Single without a missing-source case.
        if (catalog.SchemaVersion != 1 ||
            catalog.References.Select(r => r.Id).Distinct().Count() != catalog.References.Length ||
            catalog.References.Any(r => r.Diffusion1e9 <= 0 ||
                !double.IsFinite(r.Diffusion1e9) || r.TemperatureKelvin <= 0 ||
                !catalog.Sources.Any(s => s.Id == r.SourceId)))
            throw new InvalidDataException("Catálogo de D no válido.");
        return catalog;
    });

    public static IReadOnlyList<DiffusionLiteratureReference> References =>
        Data.Value.References;
    public static IReadOnlyList<DiffusionLiteratureSource> Sources =>
        Data.Value.Sources;

    /// <summary>
    /// Builds a comparison key: upper-cases, drops spaces and hyphens, turns subscript digits into
    /// ASCII and maps water names to formulas, e.g. "Heavy water" → "HEAVYWATER" → "D2O", and "d₂o"
    /// → "D₂O" → "D2O".
    /// </summary>
    public static string NormalizeMatrix(string value)
    {
        var key = value.ToUpperInvariant().Replace(" ", "")
            .Replace("-", "").Replace("₂", "2").Replace("₃", "3")
            .Replace("₄", "4").Replace("₆", "6");
        return key switch
        {
            "WATER" or "AGUA" => "H2O",
            "HEAVYWATER" or "DEUTERATEDWATER" or "AGUADEUTERADA" => "D2O",
            _ => key,
        };
    }

    public static DiffusionReferenceSuggestion Lookup(
        string id,
        double temperature,
        string solvent,
        string nucleus,
        bool compositionConfirmed,
        bool isotopologueConfirmed)
    {
        var record = References.FirstOrDefault(r => r.Id == id) ??
            throw new ArgumentException("Referencia bibliográfica desconocida.");
        var literature = Sources.Single(s => s.Id == record.SourceId);
        // Built before any check so that refusals also name the record and its literature source.
        var source = $"{record.Identity} en {record.Solvent}; {record.Composition}; " +
            $"{record.Method}. {literature.Title}; {literature.Doi}; {literature.Url}. ";
        if (!compositionConfirmed || (record.RequireConfirmedIsotopologue && !isotopologueConfirmed))
            return new DiffusionReferenceSuggestion(
                null, source,
                "Confirma composición e isotopólogo; el nombre del disolvente no identifica la especie monitorizada.",
                false);
        // Solvents compare through NormalizeMatrix, so "water" matches "H₂O"; nuclei compare
        // exactly after trimming, case included.
        if (NormalizeMatrix(solvent) != NormalizeMatrix(record.Solvent) ||
            nucleus.Trim() != record.Nucleus.Trim())
            return new DiffusionReferenceSuggestion(
                null, source,
                "La matriz o el núcleo no corresponden a esta referencia. No se transfieren valores entre isotopólogos.",
                false);
        if (!double.IsFinite(temperature) || temperature <= 0)
            return new DiffusionReferenceSuggestion(null, source, "Falta la temperatura experimental.", false);
        double? value;
        if (record.Model is { } model)
        {
            if (temperature < model.MinTemperatureKelvin ||
                temperature > model.MaxTemperatureKelvin)
                return new DiffusionReferenceSuggestion(
                    null, source,
                    $"Modelo válido sólo en {model.MinTemperatureKelvin:G8}–" +
                    $"{model.MaxTemperatureKelvin:G8} K; no se extrapola.",
                    false);
            // Kind matches case-insensitively, with or without hyphens, and an unknown kind gives
            // null. Speedy-Angell gives d0SI·(T/Ts − 1)^gamma in m²/s, scaled by 1e9; the
            // Arrhenius form is exp(c1 + c2·1000/T), e.g. exp(c1 + 3.333·c2) at 300 K.
            value = model.Kind.ToLowerInvariant() switch
            {
                "speedy-angell" or "speedyangell" => model.Parameters["d0SI"] *
                    Math.Pow(temperature / model.Parameters["tsKelvin"] - 1,
                    model.Parameters["gamma"]) * 1e9,
                "arrhenius-ln-d1e9" or "arrheniuslnd1e9" =>
                    Math.Exp(model.Parameters["c1"] +
                    model.Parameters["c2"] * 1000 / temperature),
                _ => null,
            };
            if (value is null)
                return new DiffusionReferenceSuggestion(
                    null, source, "El modelo bibliográfico todavía no está implementado.", false);
            source += $"Modelo {model.Kind}, T={temperature:G17} K; D={value:G17} ×10⁻⁹ m²/s. ";
        }
        else
        {
            // The tiny excess over 0.1 absorbs rounding: a 298.15 K record and a 298.25 K input
            // differ by slightly more than 0.1 once 298.15 is stored in binary, yet still match.
            if (Math.Abs(temperature - record.TemperatureKelvin) > 0.1000000001)
                return new DiffusionReferenceSuggestion(
                    null, source,
                    $"Dato puntual a {record.TemperatureKelvin:G8} K; no hay una " +
                    $"curva validada para {temperature:G8} K. Introduce D documentado manualmente.",
                    false);
            value = record.Diffusion1e9;
            source += $"Dato puntual a {record.TemperatureKelvin:G17} K " +
                $"(temperatura experimental {temperature:G17} K, tolerancia 0,1 K). ";
        }
        // Refuses non-positive, NaN or infinite results, e.g. Math.Pow of a negative base with
        // fractional gamma when T is below Ts.
        return value is > 0 and double v && double.IsFinite(v)
            ? new DiffusionReferenceSuggestion(
                v, source + record.NotesEs,
                "Valor bibliográfico condicionado a identidad y composición confirmadas; " +
                "no es validación experimental de la sonda.", true)
            : new DiffusionReferenceSuggestion(null, source, "El modelo no devuelve un D válido.", false);
    }

    /// <summary>
    /// Properties default to empty arrays so JSON lacking either list still deserializes; a missing
    /// schemaVersion stays 0 and fails validation.
    /// </summary>
    private sealed record Catalog
    {
        public int SchemaVersion { get; init; }
        public DiffusionLiteratureSource[] Sources { get; init; } = [];
        public DiffusionLiteratureReference[] References { get; init; } = [];
    }
}
