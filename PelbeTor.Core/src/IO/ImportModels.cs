using System.Security.Cryptography;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.IO;

/// <summary>A source file named by path with the SHA-256 of its bytes at import time.</summary>
public sealed record SourceFile
{
    public string Path { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Length { get; init; }
    public DateTimeOffset ImportedAtUtc { get; init; }
}

/// <summary>
/// A gradient shape file as read: its digest, the area factor its header declares, and its
/// shape-parameter text (for example "SmoothedSquare ...").
/// </summary>
public sealed record WaveformFileEvidence
{
    public string Path { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public double? AreaFactor { get; init; }
    public string ShapeParameters { get; init; } = "";
}

/// <summary>One import problem: a stable code, its message and the file it concerns.</summary>
public sealed record ImportDiagnostic
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public string SourcePath { get; init; } = "";
}

/// <summary>
/// A vendor gradient table (difflist or an XLIST) as written, with the row-to-spectrum mapping
/// state and, when unit and calibration are declared, its values as percent of the calibrated
/// maximum.
/// </summary>
public sealed record GradientListData
{
    public string SourcePath { get; init; } = "";
    public double[] RawValues { get; init; } = [];
    public GradientListUnit? Unit { get; init; }
    /// <summary>Percent of full scale per row; null while unit or calibration are missing.</summary>
    public double[]? PercentValues { get; init; }
    /// <summary>Calibrated maximum gradient that 100 % stands for.</summary>
    public double? GradientTeslaPerMeter { get; init; }
    /// <summary>True when the list holds exactly one value for each acquired row.</summary>
    public bool MappingValid { get; init; }
}

/// <summary>
/// Where one imported spectrum came from and what its acquisition says: classification of the
/// dataset, the gradient list row that belongs to it, and the evidence and diagnostics behind it.
/// </summary>
public sealed class AcquisitionSource
{
    // Left null when unknown: grouping then derives them from the spectrum's source path.
    public string? AcquisitionPath { get; set; }
    public string? ProcessingPath { get; set; }
    public int? ProcessingNumber { get; set; }
    public string? SampleRoot { get; set; }
    /// <summary>bruker-1r or bruker-2rr.</summary>
    public string? SourceKind { get; set; }
    /// <summary>diffusion-series-candidate, unclassified-2rr, diffusion-map or spectral-2d; null for a plain 1D spectrum.</summary>
    public string? Classification { get; set; }
    public string PulseProgram { get; set; } = "";
    public string ObservedNucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
    public double? TemperatureK { get; set; }
    public string GradientShape { get; set; } = "";
    /// <summary>declared-list, operator-declared-list, or none.</summary>
    public string GradientSource { get; set; } = "none";
    public GradientListData? GradientList { get; set; }
    public int? GradientListIndex { get; set; }
    public bool CanConfirmDiffusionAxis { get; set; }
    /// <summary>Operator confirmation, with its evidence, that the indirect axis holds the gradient rows.</summary>
    public bool IndirectAxisConfirmed { get; set; }
    public string IndirectAxisEvidence { get; set; } = "";
    /// <summary>Index of the GPZ/GPNAM entry that carries the diffusion gradient (Bruker DOSY programs use 6).</summary>
    public int GradientArrayIndex { get; set; } = 6;
    /// <summary>The gradient shape file read for this spectrum, with its SHA-256.</summary>
    public WaveformFileEvidence? WaveformEvidence { get; set; }
    /// <summary>"acquired", or "processing-padding" for a 2rr row beyond the acquired TD.</summary>
    public string RowRole { get; set; } = "acquired";
    public Dictionary<string, string>? ProcessingParameters { get; set; }
    public string PulseProgramFileSha256 { get; set; } = "";
    /// <summary>Source fingerprint of the 2rr this row was read from (all pinned input files); empty for 1D spectra.</summary>
    public string PhysicalSourceFingerprint { get; set; } = "";
    /// <summary>Prefix of this acquisition's keys in a workspace's metadata; empty when the folder name serves.</summary>
    public string MetadataPrefix { get; set; } = "";
    /// <summary>acqus values as read; null when the acquisition parameters were not read.</summary>
    public Dictionary<string, string>? Parameters { get; set; }
    public Dictionary<string, string> AdditionalEvidence { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Evidence { get; set; } = [];
    public List<ImportDiagnostic> Diagnostics { get; set; } = [];
}

/// <summary>A stored fit line of the legacy Access program with the points kept for it.</summary>
public sealed class LegacyStoredTrace
{
    public string Name { get; set; } = "";
    public double? StoredSlope { get; set; }
    public double? StoredIntercept { get; set; }
    public double? StoredCorrelation { get; set; }
    public List<DataPoint> Points { get; set; } = [];
    public double? NormalizationIntensity { get; set; }
    public double? Ppm { get; set; }
    public string Diagnostic { get; set; } = "";
}

/// <summary>One legacy Access project rebuilt from its stored traces and parameters.</summary>
public sealed class LegacyStoredProject
{
    public int LegacyId { get; set; }
    public string Name { get; set; } = "";
    public List<SourceFile> Provenance { get; set; } = [];
    public List<LegacyStoredTrace> Traces { get; set; } = [];
    public AnalysisSettings Settings { get; set; } = new();
    public bool SettingsComplete { get; set; }
    public string Diagnostic { get; set; } = "";
    public override string ToString() => Name;
}

public static partial class LegacyAccessImporter
{
    /// <summary>
    /// Reads the catalogue tables of the same export: nuclei (gamma), stored standards (D, slope,
    /// timings in seconds, temperature, sequence and shape) and solvent viscosities (Pa·s).
    /// </summary>
    public static CatalogDocument ConvertCatalog(string path)
    {
        var tables = ReadTables(path, out _);
        var catalog = new CatalogDocument();
        foreach (var row in Rows(tables, "Nucleos"))
            if (Text(row, "Nombre") is { Length: > 0 } name && (Number(row, "Gamma") ?? Number(row, "gamma")) is { } gamma)
                catalog.Entries.Add(new CatalogEntry { Kind = CatalogKind.Nucleus, Name = name, Gamma = gamma });
        foreach (var row in Rows(tables, "Patrones"))
        {
            if (Text(row, "Nombre") is not { Length: > 0 } name || Number(row, "D") is not { } diffusion) continue;
            var entry = new CatalogEntry
            {
                Kind = CatalogKind.Standard, Name = name, Diffusion = diffusion, Slope = Number(row, "m") ?? 0,
                Gamma = Number(row, "Gamma") ?? 0, SmallDelta = Number(row, "Delta_m") ?? 0, Delta = Number(row, "Delta_May") ?? 0,
                Tau = Number(row, "Delta_BPP") ?? 0, TemperatureKelvin = Number(row, "Temperatura") ?? 0, Notes = Text(row, "Notas")
            };
            if (TrySequence(Text(row, "Secuencia"), out var sequence)) entry.Sequence = sequence;
            if (TryShape(Text(row, "Forma_gradiente"), out var shape)) entry.GradientShape = shape;
            catalog.Entries.Add(entry);
        }
        foreach (var row in Rows(tables, "Disolventes"))
            if (Text(row, "Nombre") is { Length: > 0 } name && Number(row, "Viscosidad_dinamica") is { } viscosity)
                catalog.Entries.Add(new CatalogEntry { Kind = CatalogKind.Viscosity, Name = name, ViscosityPas = viscosity });
        return catalog;
    }
}

public static partial class BrukerImporter
{
    /// <summary>Path and SHA-256 of one source file, taken from its bytes now.</summary>
    public static SourceFile Fingerprint(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        using var stream = File.OpenRead(full);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return new SourceFile { Path = full, Sha256 = hash, Length = stream.Length, ImportedAtUtc = DateTimeOffset.UtcNow };
    }
}
