/*
 * Loads two JSON region catalogs from a folder, checking schema, policy flags, sources and every
 * region, and records a SHA-256 fingerprint of each file. PeakMatching then filters the loaded
 * regions by normalized nucleus and solvent, either to find windows containing an observed shift
 * or to search them by text or ppm. Find ranks hits by distance and counts how many windows of the
 * same group are also hit by other observed positions. A catalog comes from Load or from Empty,
 * and every match reports that identity is not confirmed.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.ObjectModel;

namespace PelbeTor.Core.Storage;

/// <summary>Regiones documentales versionadas para recordar, nunca para clasificar una muestra.</summary>
public sealed class PeakCatalog
{
    public IReadOnlyList<StructuralRegion> Regions { get; }
    /// <summary>
    /// Keyed by source Id with ordinal comparison; Find and Search index it with region.SourceId,
    /// which Load requires to be present for every region.
    /// </summary>
    public IReadOnlyDictionary<string, RegionSource> Sources { get; }
    /// <summary>
    /// One entry per loaded file, in the fixed load order.
    /// </summary>
    public IReadOnlyList<PeakCatalogFile> SourceFiles { get; }

    private PeakCatalog(
        IReadOnlyList<StructuralRegion> regions,
        IReadOnlyDictionary<string, RegionSource> sources,
        IReadOnlyList<PeakCatalogFile> files)
    {
        Regions = regions;
        Sources = sources;
        SourceFiles = files;
    }

    /// <summary>
    /// Shared catalog with no regions, so Find and Search return empty lists for it.
    /// </summary>
    public static PeakCatalog Empty { get; } = new(
        Array.Empty<StructuralRegion>(),
        new Dictionary<string, RegionSource>(),
        Array.Empty<PeakCatalogFile>());

    /// <summary>
    /// The first broken rule throws InvalidDataException through Require; a missing file, bad JSON
    /// or missing property throws its own exception instead, and nothing is returned partially.
    /// </summary>
    public static PeakCatalog Load(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var regions = new List<StructuralRegion>();
        var sources = new Dictionary<string, RegionSource>(StringComparer.Ordinal);
        var files = new List<PeakCatalogFile>();

        // Sources go into one shared dictionary, so a region in the second file may cite a source
        // from the first but not the reverse, and a source Id repeated across files is rejected.
        foreach (var fileName in new[] { "impurity_regions.json", "structural_regions.json" })
        {
            var path = Path.GetFullPath(Path.Combine(folder, fileName));
            // The same bytes are parsed and hashed, so the recorded hash describes exactly the
            // content that was validated.
            var bytes = File.ReadAllBytes(path);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // A missing key throws from GetProperty; a JSON null becomes "".
            string String(string key) => root.GetProperty(key).GetString() ?? "";
            Require(String("SchemaVersion") == "resinatonce.structural-regions.v1", $"{fileName}: esquema del catálogo desconocido.");

            var policy = root.GetProperty("Policy");
            // The policy must allow candidate matching only and must not claim automatic
            // assignment, calibration changes, training approval or expert review; a non-boolean
            // value throws.
            Require(policy.GetProperty("CandidateMatchingOnly").GetBoolean()
                && !policy.GetProperty("AutomaticAssignmentAllowed").GetBoolean()
                && !policy.GetProperty("AutomaticCalibrationChangeAllowed").GetBoolean()
                && !policy.GetProperty("TrainingApproved").GetBoolean()
                && !policy.GetProperty("ExpertReviewed").GetBoolean(),
                $"{fileName}: política de candidatas incompatible.");

            // A JSON null here becomes an empty array, which the length check below then rejects.
            var loadedSources = JsonSerializer.Deserialize<RegionSource[]>(root.GetProperty("Sources"), JsonFileStore.SerializerOptions)
                ?? Array.Empty<RegionSource>();
            var loadedRegions = JsonSerializer.Deserialize<StructuralRegion[]>(root.GetProperty("Regions"), JsonFileStore.SerializerOptions)
                ?? Array.Empty<StructuralRegion>();
            Require(loadedSources.Length > 0 && loadedRegions.Length > 0, $"{fileName}: faltan fuentes o regiones.");

            foreach (var source in loadedSources)
            {
                Require(new[] { source.Id, source.Title, source.Kind, source.Locator, source.Access, source.Rights, source.Conditions }.All(value => !string.IsNullOrWhiteSpace(value)),
                    $"{fileName}: fuente incompleta.");
                // `is` binds tighter than `&&`, so this requires no training approval and a kind
                // of article, patent or laboratory.
                Require(!source.TrainingApproved && source.Kind is "article" or "patent" or "laboratory", $"{fileName}: tipo o política de fuente no permitido.");
                // Laboratory sources must have no URL; others need an absolute https URL without
                // user info, so an http link fails.
                Require(source.Kind == "laboratory"
                    ? source.Url is null
                    : Uri.TryCreate(source.Url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0,
                    $"{fileName}: URL de fuente no permitida.");
                // TryAdd returns false for an Id already seen; the ordinal comparer treats Ids
                // differing only in case as distinct.
                Require(sources.TryAdd(source.Id, source), $"{fileName}: identificador de fuente duplicado: {source.Id}");
            }

            foreach (var region in loadedRegions)
            {
                Require(new[] { region.Id, region.Group, region.TitleEs, region.TitleEn, region.Nucleus, region.Solvent, region.SourceId, region.EvidenceEs, region.EvidenceEn, region.CheckEs, region.CheckEn, region.Status, region.Family }.All(value => !string.IsNullOrWhiteSpace(value)),
                    $"{fileName}: región incompleta.");
                // Only the three candidate statuses are accepted, and none may be marked as
                // approved for training.
                Require(region.Status is "literature_candidate" or "laboratory_hypothesis" or "laboratory_conflict"
                    && !region.TrainingApproved,
                    $"{fileName}: una candidata no puede convertirse en identidad confirmada.");
                // Window bounds must be finite and ordered; padding must lie in 0 to 0.2 ppm, the
                // same range Find accepts for its tolerance.
                Require(double.IsFinite(region.MinPpm)
                    && double.IsFinite(region.MaxPpm)
                    && region.MinPpm <= region.MaxPpm
                    && double.IsFinite(region.SearchPaddingPpm)
                    && region.SearchPaddingPpm >= 0
                    && region.SearchPaddingPpm <= 0.2d,
                    $"{fileName}: ventana ppm inválida.");
                // Nucleus and solvent must be recognized by the normalizers, or Find could never
                // match the region.
                Require(PeakMatching.NormalizeNucleus(region.Nucleus).Length > 0
                    && PeakMatching.NormalizeSolvent(region.Solvent).Length > 0,
                    $"{fileName}: núcleo o disolvente no declarado.");
                // `==` is left-associative, so the region's IsLaboratory flag must equal whether
                // its source kind is "laboratory".
                Require(sources.TryGetValue(region.SourceId, out var source)
                        && source.Kind == "laboratory" == region.IsLaboratory,
                    $"{fileName}: falta una fuente compatible para {region.Id}");
                // A region with a source conflict may be loaded, but not as a runtime candidate.
                Require(!region.SourceConflict || !region.RuntimeCandidate,
                    $"{fileName}: conflicto de fuente habilitado como candidata.");
                regions.Add(region);
            }

            // The fingerprint is lowercase hex; the Clone calls keep the policy and provenance
            // elements usable after the document is disposed.
            files.Add(new PeakCatalogFile(
                fileName,
                path,
                bytes.LongLength,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                String("SchemaVersion"),
                String("ResearchDate"),
                policy.Clone(),
                root.TryGetProperty("Provenance", out var provenance) ? provenance.Clone() : null));
        }

        // Region Ids must be unique within and across both files.
        Require(regions.Select(region => region.Id).Distinct(StringComparer.Ordinal).Count() == regions.Count,
            "Identificador de región duplicado entre catálogos.");
        return new PeakCatalog(regions.AsReadOnly(), new ReadOnlyDictionary<string, RegionSource>(sources), files.AsReadOnly());
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }
}

/// <summary>Coincidencia candidata local; no es una probabilidad ni una identidad confirmada.</summary>
public sealed record PeakMatch(
    StructuralRegion Region,
    RegionSource Source,
    double DistancePpm,
    int MatchedCompanionCount,
    int ExpectedCompanionCount,
    IReadOnlyList<StructuralRegion> CompanionRegions,
    string Summary)
{
    /// <summary>
    /// Fixed at false for every match.
    /// </summary>
    public bool IsIdentityConfirmed => false;
    public string Meaning => "Coincidencia documental no exclusiva; el número de ventanas no es una probabilidad ni una prueba de conectividad.";
}

public static class PeakMatching
{
    /// <summary>
    /// Key strips spaces and punctuation and converts sub- and superscript digits, so " ¹H " and
    /// "13-C" become "1H" and "13C"; any other input gives "".
    /// </summary>
    public static string NormalizeNucleus(string? text) => Key(text).Replace("¹", "1").Replace("³", "3") switch
    {
        "1h" => "1H",
        "13c" => "13C",
        _ => ""
    };

    /// <summary>
    /// Input passes through Key first, so "CDCl₃" becomes "cdcl3" and "(CD3)2CO" becomes "cd32co";
    /// unrecognized names give "".
    /// </summary>
    public static string NormalizeSolvent(string? text) => Key(text) switch
    {
        "cdcl3" or "chloroformd" or "cloroformod" => "CDCl3",
        "acetoned6" or "acetonad6" or "cd32co" => "acetone-d6",
        "d2o" or "aguadeuterada" => "D2O",
        "thfd8" or "tetrahydrofurand8" or "tetrahidrofuranod8" => "THF-d8",
        "cd2cl2" or "dichloromethaned2" or "diclorometanod2" => "CD2Cl2",
        "toluened8" or "toluenod8" => "toluene-d8",
        "benzened6" or "bencenod6" or "c6d6" => "C6D6",
        "c6d5cl" or "chlorobenzened5" or "clorobencenod5" => "C6D5Cl",
        "cd32so" or "dmsod6" => "DMSO-d6",
        "cd3cn" or "acetonitriled3" or "acetonitrilod3" => "CD3CN",
        "tfed3" or "222trifluoroethanold3" or "222trifluoroetanold3" => "TFE-d3",
        "cd3od" or "metanold4" or "methanold4" or "meod" => "CD3OD",
        _ => ""
    };

    /// <summary>
    /// Returns an empty list when nucleus or solvent is unrecognized. A tolerance, when given,
    /// replaces each region's own padding for both the anchor and the companion checks.
    /// </summary>
    public static IReadOnlyList<PeakMatch> Find(
        PeakCatalog catalog,
        double ppm,
        string? nucleus,
        string? solvent,
        IReadOnlyList<double>? observedPpm = null,
        bool includeLaboratory = false,
        double? tolerancePpm = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (!double.IsFinite(ppm)) throw new ArgumentOutOfRangeException(nameof(ppm), "El desplazamiento debe ser finito.");
        if (tolerancePpm is { } tolerance && (!double.IsFinite(tolerance) || tolerance < 0 || tolerance > 0.2))
            throw new ArgumentOutOfRangeException(nameof(tolerancePpm), "El margen operativo debe estar entre 0 y 0,2 ppm.");
        if (observedPpm is not null && observedPpm.Any(value => !double.IsFinite(value)))
            throw new ArgumentException("Las posiciones observadas deben ser finitas.", nameof(observedPpm));

        var nucleusKey = NormalizeNucleus(nucleus);
        var solventKey = NormalizeSolvent(solvent);
        if (nucleusKey.Length == 0 || solventKey.Length == 0) return Array.Empty<PeakMatch>();

        // Only runtime candidates without conflict are kept, laboratory ones only on request, and
        // only those with the same normalized nucleus and solvent.
        var comparable = catalog.Regions
            .Where(region => region.RuntimeCandidate && !region.SourceConflict
                && (includeLaboratory || !region.IsLaboratory)
                && NormalizeNucleus(region.Nucleus) == nucleusKey
                && NormalizeSolvent(region.Solvent) == solventKey)
            .ToArray();
        // The queried ppm is added to the observed positions, so a matching region's own window
        // always counts, and matchedWindows is at least 1.
        var observed = (observedPpm ?? Array.Empty<double>()).Append(ppm).Distinct().ToArray();
        // Groups are built from the filtered set, so companion counts change with
        // includeLaboratory.
        var groups = comparable.GroupBy(region => region.Group, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

        return comparable
            .Where(region => Contains(region, ppm, tolerancePpm))
            .Select(region =>
            {
                // The lookup cannot miss, because each region here came from the same set the
                // groups were built from.
                var companions = groups[region.Group];
                // Regions with identical bounds count as one window; a group with 1.0–1.2, 1.0–1.2
                // and 3.5–3.7 expects 2 windows, and observing 1.1 and 3.6 gives 2 / 2.
                var expectedWindows = companions.GroupBy(companion => (companion.MinPpm, companion.MaxPpm)).ToArray();
                // A window counts as followed when any of its regions contains any observed value,
                // using the tolerance or that region's padding.
                var matchedWindows = expectedWindows.Count(window => window.Any(companion => observed.Any(value => Contains(companion, value, tolerancePpm))));
                var prefix = region.IsLaboratory ? "Hipótesis local" : "Candidata bibliográfica";
                return new PeakMatch(region, catalog.Sources[region.SourceId], Distance(region, ppm), matchedWindows, expectedWindows.Length, Array.AsReadOnly(companions), $"{prefix} · {matchedWindows} / {expectedWindows.Length} ventanas seguidas. No confirma identidad.");
            })
            .OrderBy(match => match.DistancePpm)
            .ThenByDescending(match => match.MatchedCompanionCount)
            .ThenBy(match => match.Region.TitleEs, StringComparer.Ordinal)
            .ThenBy(match => match.Region.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A blank nucleus or solvent means no filter, while a non-blank one that is not recognized
    /// returns nothing. With includeDocumentary false, only conflict-free runtime candidates
    /// remain.
    /// </summary>
    public static IReadOnlyList<StructuralRegion> Search(PeakCatalog catalog, string? query = null, string? nucleus = null, string? solvent = null, bool includeDocumentary = true, bool includeLaboratory = true)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var nucleusKey = NormalizeNucleus(nucleus);
        var solventKey = NormalizeSolvent(solvent);
        if ((!string.IsNullOrWhiteSpace(nucleus) && nucleusKey.Length == 0)
            || (!string.IsNullOrWhiteSpace(solvent) && solventKey.Length == 0))
            return Array.Empty<StructuralRegion>();
        // A numeric query with a comma decimal, such as "1,25", becomes 1.25 and is matched
        // against windows using each region's padding; other text is matched as a case- and
        // accent-insensitive substring.
        var term = (query ?? "").Trim();
        var isPpm = double.TryParse(term.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ppm)
            && double.IsFinite(ppm);
        var search = TextKey(term);
        return catalog.Regions
            .Where(region => (nucleusKey.Length == 0 || NormalizeNucleus(region.Nucleus) == nucleusKey)
                && (solventKey.Length == 0 || NormalizeSolvent(region.Solvent) == solventKey)
                && (includeLaboratory || !region.IsLaboratory)
                && (includeDocumentary || (region.RuntimeCandidate && !region.SourceConflict))
                && (term.Length == 0
                    || (isPpm ? Contains(region, ppm, null)
                        : TextKey(string.Join(" ", region.Id, region.TitleEs, region.TitleEn, region.Group, region.Family,
                            region.PublishedSite, catalog.Sources[region.SourceId].Title)).Contains(search, StringComparison.Ordinal))))
            .OrderBy(region => region.TitleEs, StringComparer.Ordinal)
            .ThenBy(region => region.Nucleus, StringComparer.Ordinal)
            .ThenBy(region => region.Solvent, StringComparer.Ordinal)
            .ThenBy(region => region.MinPpm)
            .ThenBy(region => region.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Both bounds are inclusive, with 1e-12 of slack for rounding; for 2.00–2.10 with 0.05
    /// padding, 1.95 and 2.15 are accepted.
    /// </summary>
    private static bool Contains(StructuralRegion region, double ppm, double? padding)
    {
        var extra = padding ?? region.SearchPaddingPpm;
        return ppm >= region.MinPpm - extra - 1e-12 && ppm <= region.MaxPpm + extra + 1e-12;
    }

    /// <summary>
    /// Measured from the raw window without padding, so 1.97 against 2.00–2.10 gives 0.03 even when
    /// padding already admitted it.
    /// </summary>
    private static double Distance(StructuralRegion region, double ppm)
    {
        if (ppm < region.MinPpm) return region.MinPpm - ppm;
        if (ppm > region.MaxPpm) return ppm - region.MaxPpm;
        return 0;
    }

    /// <summary>
    /// FormD splits accented letters into base and combining mark, the marks are dropped, and the
    /// result is lowercased, so "Éter" becomes "eter".
    /// </summary>
    private static string TextKey(string text) => string.Concat(text.Normalize(NormalizationForm.FormD)
        .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)).ToLowerInvariant();

    /// <summary>
    /// Keeps only letters and digits after lowercasing, maps sub- and superscript digits to ASCII,
    /// then removes accents, so "Cloroformo-d" becomes "cloroformod".
    /// </summary>
    private static string Key(string? text)
    {
        var value = (text ?? "").Trim().ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (var item in value)
        {
            var subscript = "₀₁₂₃₄₅₆₇₈₉".IndexOf(item);
            if (subscript < 0) subscript = "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(item);
            if (subscript >= 0) { sb.Append((char)('0' + subscript)); continue; }
            if (char.IsLetterOrDigit(item)) sb.Append(item);
        }
        return TextKey(sb.ToString());
    }
}
