/*
 * Loads a JSON catalog of 1H internal standards from a folder, rejecting the whole file if any
 * source or definition fails validation, and normalizes solvent names for it and for suggestion
 * code. Load reads the bytes once, so the SHA-256 it records matches exactly what was parsed.
 * Definitions may cite only source ids defined in the same file, and their solvent lists must
 * already be canonical, so lookups elsewhere can compare solvents by ordinal equality.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// One catalog entry as deserialized; its shifts, search radius and physical values are checked by
/// Load, not here.
/// </summary>
public sealed class InternalStandardDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Identity { get; init; } = "";
    public string Nucleus { get; init; } = "1H";
    public string[] Solvents { get; init; } = [];
    public double[] ShiftsPpm { get; init; } = [];
    public double SearchRadiusPpm { get; init; }
    public double? RadiusAngstrom { get; init; }
    public double? RadiusUncertaintyAngstrom { get; init; }
    public double? ReferenceDiffusion { get; init; }
    public double? ReferenceDiffusionUncertainty { get; init; }
    public double? ReferenceTemperatureKelvin { get; init; }
    public double? ReferenceViscosityMilliPascalSeconds { get; init; }
    public bool IdentityRequiresConfirmation { get; init; } = true;
    public bool LaboratoryValue { get; init; }
    /// <summary>
    /// True when a radius or a reference diffusion coefficient is given; entries with neither can
    /// only locate a peak by position.
    /// </summary>
    public bool HasQuantitativeReference => RadiusAngstrom is not null || ReferenceDiffusion is not null;
    public string Evidence { get; init; } = "";
    public string Conditions { get; init; } = "";
    public string Uncertainty { get; init; } = "No cuantificada";
    public string[] SourceIds { get; init; } = [];
}

public sealed class InternalStandardSource
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string Locator { get; init; } = "";
    public string Url { get; init; } = "";
    public string NumericalEvidence { get; init; } = "";
    public string Verification { get; init; } = "";
}

public sealed class InternalStandardCatalog
{
    public static InternalStandardCatalog Empty { get; } = new();

    public string Version { get; init; } = "";
    public string Policy { get; init; } = "";
    public IReadOnlyList<InternalStandardDefinition> Definitions { get; private set; } = [];
    public IReadOnlyDictionary<string, InternalStandardSource> Sources { get; private set; } = new Dictionary<string, InternalStandardSource>();
    public string CatalogPath { get; private set; } = "";
    /// <summary>
    /// Lowercase hex SHA-256 of the file bytes as Load read them.
    /// </summary>
    public string CatalogSha256 { get; private set; } = "";

    public static InternalStandardCatalog Load(string folder)
    {
        var path = Path.Combine(folder, "internal-standards.json");
        var bytes = File.ReadAllBytes(path);
        // Property names match case-insensitively; a JSON null literal deserializes to null and is
        // turned into an error here.
        var document = JsonSerializer.Deserialize<CatalogDocument>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("No se puede leer el catálogo de patrones internos.");
        // Only schema version 1 is accepted, and even then a blank version string is rejected.
        if (document.SchemaVersion != 1 || string.IsNullOrWhiteSpace(document.Version))
            throw new InvalidDataException("Versión de catálogo de patrones internos no compatible.");
        // Ordinal keys make ids differing only in case distinct; a blank or repeated source id
        // aborts the whole load.
        var sources = new Dictionary<string, InternalStandardSource>(StringComparer.Ordinal);
        foreach (var source in document.Sources)
            if (string.IsNullOrWhiteSpace(source.Id) || !sources.TryAdd(source.Id, source))
                throw new InvalidDataException("Fuente de patrón interno sin identificador único.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in document.Definitions)
        {
            // Rejects a blank or repeated id, a blank identity, a nucleus other than 1H, no
            // solvents or a non-canonical one (for example "c6d12" normalizes to "C6D12" and so
            // fails), no shifts or a non-finite shift, a search radius outside 0 to 0.5 ppm, or no
            // source or an unknown source id.
            if (string.IsNullOrWhiteSpace(entry.Id) || !ids.Add(entry.Id) ||
                string.IsNullOrWhiteSpace(entry.Identity) || PeakMatching.NormalizeNucleus(entry.Nucleus) != "1H" ||
                entry.Solvents.Length == 0 || entry.Solvents.Any(s => NormalizeSolvent(s) != s) ||
                entry.ShiftsPpm.Length == 0 || entry.ShiftsPpm.Any(p => !double.IsFinite(p)) ||
                !double.IsFinite(entry.SearchRadiusPpm) || entry.SearchRadiusPpm is < 0 or > .5 ||
                entry.SourceIds.Length == 0 || entry.SourceIds.Any(id => !sources.ContainsKey(id)))
                throw new InvalidDataException("Patrón interno incompatible o sin procedencia: " + entry.Id + ".");
            // Physical quantities are optional but, when given, must be finite and strictly
            // positive; their uncertainties below may be zero.
            foreach (var value in new[] { entry.RadiusAngstrom, entry.ReferenceDiffusion, entry.ReferenceTemperatureKelvin, entry.ReferenceViscosityMilliPascalSeconds })
                if (value is not null && (!double.IsFinite(value.Value) || value <= 0)) throw new InvalidDataException("Valor físico no positivo en " + entry.Id + ".");
            foreach (var value in new[] { entry.RadiusUncertaintyAngstrom, entry.ReferenceDiffusionUncertainty })
                if (value is not null && (!double.IsFinite(value.Value) || value < 0)) throw new InvalidDataException("Incertidumbre no válida en " + entry.Id + ".");
            // A reference diffusion coefficient is meaningful only together with the temperature
            // at which it holds.
            if (entry.ReferenceDiffusion is not null && entry.ReferenceTemperatureKelvin is null)
                throw new InvalidDataException("La difusión de " + entry.Id + " necesita temperatura de referencia.");
        }
        return new()
        {
            Version = document.Version,
            Policy = document.Policy,
            Definitions = document.Definitions.AsReadOnly(),
            Sources = sources,
            CatalogPath = Path.GetFullPath(path),
            CatalogSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
    }

    /// <summary>
    /// Uses the peak-matching result when it is non-empty; otherwise keeps only letters and digits,
    /// upper-cases, and maps English or Spanish spellings of two deuterated solvents, so
    /// "Cyclohexane-d12" compacts to CYCLOHEXANED12 and becomes "C6D12". Unknown names give an
    /// empty string.
    /// </summary>
    public static string NormalizeSolvent(string value)
    {
        var peakSolvent = PeakMatching.NormalizeSolvent(value);
        if (peakSolvent.Length > 0) return peakSolvent;
        var compact = new string((value ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return compact switch
        {
            "C6D12" or "CYCLOHEXANED12" or "CICLOHEXANOD12" => "C6D12",
            "DMFD7" or "DIMETHYLFORMAMIDED7" or "DIMETILFORMAMIDAD7" => "DMF-d7",
            _ => ""
        };
    }

    /// <summary>
    /// Private shape of the JSON file; its definition list is exposed read-only once validation
    /// passes.
    /// </summary>
    private sealed class CatalogDocument
    {
        public int SchemaVersion { get; init; }
        public string Version { get; init; } = "";
        public string Policy { get; init; } = "";
        public List<InternalStandardDefinition> Definitions { get; init; } = [];
        public List<InternalStandardSource> Sources { get; init; } = [];
    }
}
