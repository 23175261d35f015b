/*
 * Imports processed Bruker datasets below a folder as spectra carrying acquisition metadata,
 * provenance and diagnostics. Import finds acqus files up to four directory levels down and takes
 * their folders as experiments. ProcessingFolders expands each experiment into processing folders,
 * and each one is read as a 1r spectrum, as pseudo-2D 2rr rows through the preflight service, or
 * recorded as skipped. Both readers build an AcquisitionSource through Source and finish with
 * Record, which merges acqus values into Metadata and fingerprints each file once. A read failure
 * of the listed exception types becomes an "error" entry and the loop continues.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelbeTor.Core.IO;

/// <summary>How a Bruker folder is imported: which processing numbers, which gradient channel, and the reviewed units of a pseudo-2D gradient list.</summary>
public sealed class BrukerImportOptions
{
    /// <summary>
    /// When true, ProcessingNumber is ignored and every numerically named pdata subfolder is read.
    /// </summary>
    public bool AllProcessingNumbers { get; set; }
    /// <summary>
    /// The number is used as a folder name without checking that it exists; a missing folder ends
    /// up as "skipped" because it has neither 1r nor 2rr.
    /// </summary>
    public int ProcessingNumber { get; set; } = 1;
    /// <summary>Index of the GPZ/GPNAM entry that carries the diffusion gradient.</summary>
    public int GradientArrayIndex { get; set; } = 6;
    /// <summary>Rows of processed pseudo-2D (2rr) data are imported as spectra only when asked for.</summary>
    public bool ImportPseudo2D { get; set; }
    /// <summary>Documented unit of a pseudo-2D gradient list; null keeps the original values without percentages.</summary>
    public GradientListUnit? GradientListUnit { get; set; }
    /// <summary>Calibrated gradient at 100 %, needed to turn G/cm or T/m lists into percentages.</summary>
    public double? GradientTeslaPerMeter { get; set; }
    public string GradientCalibrationEvidence { get; set; } = "";
}

/// <summary>One processed dataset the import found, and whether it was read.</summary>
public sealed record ImportedAcquisition(string AcquisitionPath, string ProcessingPath, string Status, string Error = "");

/// <summary>The spectra of one folder import with their provenance, metadata and diagnostics.</summary>
public sealed class ImportResult
{
    public List<Spectrum> Spectra { get; } = [];
    public List<SourceFile> Provenance { get; } = [];
    /// <summary>Acquisition parameters keyed "experiment:KEY", as grouping reads them.</summary>
    public Dictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ImportDiagnostic> Diagnostics { get; } = [];
    /// <summary>
    /// Receives one entry per processing folder, with the status "imported", "skipped" or "error".
    /// </summary>
    public List<ImportedAcquisition> Acquisitions { get; } = [];
}

public static partial class BrukerImporter
{
    /// <summary>
    /// Reads every processed spectrum below <paramref name="folder"/>: 1r files as one spectrum
    /// each, and, when asked for, the rows of pseudo-2D 2rr files through the 2rr preflight. A
    /// dataset that cannot be read is reported and skipped; the others are kept.
    /// </summary>
    public static ImportResult Import(string folder, BrukerImportOptions options, CancellationToken ct = default,
        IProgress<BrukerImportProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var root = Path.GetFullPath(folder);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("No existe la carpeta: " + root);
        var result = new ImportResult();
        // Ordinal sorting makes the import order, and so the order of spectra, the same on every
        // file system.
        var experiments = Directory.EnumerateFiles(root, "acqus", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4 })
            .Select(Path.GetDirectoryName).Select(d => d!).Order(StringComparer.Ordinal).ToArray();
        // An empty folder only adds a diagnostic; the result comes back without spectra instead of
        // throwing.
        if (experiments.Length == 0)
            result.Diagnostics.Add(new ImportDiagnostic { Code = "NO_ACQUISITION", Message = "La carpeta no contiene ningún acqus de Bruker.", SourcePath = root });
        // Flattening first lets progress count every processing folder rather than every
        // experiment.
        var datasets = experiments.SelectMany(e => ProcessingFolders(e, options).Select(p => (Experiment: e, Processing: p))).ToArray();
        for (int i = 0; i < datasets.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (experiment, processing) = datasets[i];
            progress?.Report(new BrukerImportProgress(i, datasets.Length, "Leyendo procesados", processing));
            try
            {
                // When both exist, 1r takes precedence over 2rr.
                if (File.Exists(Path.Combine(processing, "1r"))) ReadOneDimensional(result, root, experiment, processing, options);
                else if (File.Exists(Path.Combine(processing, "2rr")))
                {
                    if (!options.ImportPseudo2D)
                    {
                        result.Acquisitions.Add(new(experiment, processing, "skipped", "Datos 2D; active la importación pseudo-2D para leer sus filas."));
                        // continue skips the "imported" entry below; a skipped 2rr adds no
                        // diagnostic, only the acquisition entry.
                        continue;
                    }
                    ReadPseudo2D(result, root, experiment, processing, options, ct);
                }
                else
                {
                    result.Acquisitions.Add(new(experiment, processing, "skipped", "Sin 1r ni 2rr procesado."));
                    continue;
                }
                // This is reached only after a reader returns. Spectra that a reader had already
                // added before throwing, such as earlier 2rr rows, stay in Spectra.
                result.Acquisitions.Add(new(experiment, processing, "imported"));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or FormatException or ArgumentException or UnauthorizedAccessException or OverflowException)
            {
                result.Acquisitions.Add(new(experiment, processing, "error", error.Message));
                result.Diagnostics.Add(new ImportDiagnostic { Code = "UNREADABLE_PROCESSED_DATA", Message = error.Message, SourcePath = processing });
            }
        }
        progress?.Report(new BrukerImportProgress(datasets.Length, datasets.Length, "Completado", root));
        return result;
    }

    static IEnumerable<string> ProcessingFolders(string experiment, BrukerImportOptions options)
    {
        var pdata = Path.Combine(experiment, "pdata");
        // In all-numbers mode, NumberStyles.None accepts only digit-only names, with no sign or
        // whitespace. Ordering by parsed value puts "10" after "2".
        if (!options.AllProcessingNumbers) return [Path.Combine(pdata, options.ProcessingNumber.ToString(CultureInfo.InvariantCulture))];
        if (!Directory.Exists(pdata)) return [];
        return Directory.EnumerateDirectories(pdata).Where(d => int.TryParse(Path.GetFileName(d), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .OrderBy(d => int.Parse(Path.GetFileName(d), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Parses JCAMP-style parameters read as Latin-1. "##$KEY= value" starts a key, and following
    /// plain lines are appended with a space. For example, "##$GPZ= (0..31)" then "10 20" gives
    /// "(0..31) 10 20". Any other "##" or "$$" line ends the continuation, a repeated key keeps its
    /// last value, and a missing file gives an empty dictionary.
    /// </summary>
    static Dictionary<string, string> Values(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return values;
        string? key = null;
        foreach (var line in File.ReadAllText(path, Encoding.Latin1).Split('\n'))
        {
            var text = line.TrimEnd('\r');
            // An index greater than 3 requires at least one character between "##$" and '='.
            // "##$=x" fails this test and then ends the current key in the next branch.
            if (text.StartsWith("##$", StringComparison.Ordinal) && text.IndexOf('=') is > 3 and var equals)
            {
                key = text[3..equals].Trim();
                values[key] = text[(equals + 1)..].Trim();
            }
            else if (text.StartsWith("##", StringComparison.Ordinal) || text.StartsWith("$$", StringComparison.Ordinal)) key = null;
            else if (key is not null && text.Trim().Length > 0) values[key] += " " + text.Trim();
        }
        return values;
    }

    static AcquisitionSource Source(string root, string experiment, string processing, Dictionary<string, string> acqus,
        Dictionary<string, string> procs, BrukerImportOptions options, string kind)
    {
        // Text parameters lose angle brackets and spaces, and an absent one becomes "". root is
        // used only as a fallback sample root when the experiment has no parent directory.
        var parameters = JcampParameters.FromValues(acqus);
        var pulse = Path.Combine(experiment, "pulseprogram");
        var source = new AcquisitionSource
        {
            AcquisitionPath = experiment, ProcessingPath = processing, SourceKind = kind,
            ProcessingNumber = int.TryParse(Path.GetFileName(processing), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null,
            SampleRoot = Path.GetDirectoryName(experiment) ?? root,
            PulseProgram = parameters.Text("PULPROG")?.Trim('<', '>', ' ') ?? "",
            ObservedNucleus = parameters.Text("NUC1")?.Trim('<', '>', ' ') ?? "",
            Solvent = parameters.Text("SOLVENT")?.Trim('<', '>', ' ') ?? "",
            TemperatureK = parameters.Scalar("TE"),
            GradientArrayIndex = options.GradientArrayIndex,
            GradientShape = parameters.Text("GPNAM" + options.GradientArrayIndex)?.Trim('<', '>', ' ') ?? "",
            Parameters = acqus, ProcessingParameters = procs,
            PulseProgramFileSha256 = File.Exists(pulse) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pulse))) : ""
        };
        // The pulse program is read twice, as bytes for the uppercase-hex SHA-256 and as Latin-1
        // text kept as evidence.
        if (File.Exists(pulse)) source.AdditionalEvidence["pulseprogram contents"] = File.ReadAllText(pulse, Encoding.Latin1);
        return source;
    }

    /// <summary>
    /// The key prefix is the experiment folder name alone, so experiments with the same folder name
    /// in different subtrees write to the same keys, and the later one wins. Provenance is
    /// deduplicated by full path with ordinal comparison, and absent files are skipped.
    /// </summary>
    static void Record(ImportResult result, string root, string experiment, Dictionary<string, string> acqus, params string[] files)
    {
        // Keys carry the experiment folder name, the prefix that grouping reads for this source.
        var name = Path.GetFileName(experiment);
        foreach (var (key, value) in acqus) result.Metadata[name + ":" + key] = value;
        foreach (var file in files.Where(File.Exists))
            if (result.Provenance.All(p => !string.Equals(p.Path, Path.GetFullPath(file), StringComparison.Ordinal))) result.Provenance.Add(Fingerprint(file));
    }

    static void ReadOneDimensional(ImportResult result, string root, string experiment, string processing, BrukerImportOptions options)
    {
        var acqus = Values(Path.Combine(experiment, "acqus"));
        var procs = Values(Path.Combine(processing, "procs"));
        // The experiment number passed to the decoder is the parsed experiment folder name, or 1
        // when that name is not numeric.
        var data = BrukerSpectrumService.DecodeProcessed(File.ReadAllBytes(Path.Combine(processing, "procs")), File.ReadAllBytes(Path.Combine(processing, "1r")),
            int.TryParse(Path.GetFileName(experiment), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 1, Path.Combine(processing, "1r"));
        var source = Source(root, experiment, processing, acqus, procs, options, "bruker-1r");
        // The gradient of a 1D experiment is the GPZ entry of the diffusion channel, in percent.
        var percent = JcampParameters.FromValues(acqus).ArrayValue("GPZ", options.GradientArrayIndex);
        source.GradientSource = percent is null ? "none" : "acqus-gpz";
        if (percent is null)
            source.Diagnostics.Add(new ImportDiagnostic { Code = "GRADIENT_NOT_DECLARED", Message = $"acqus no declara GPZ{options.GradientArrayIndex}; indique el gradiente.", SourcePath = processing });
        var name = Path.GetRelativePath(root, experiment).Replace('\\', '/');
        // Intensities are multiplied by the decoder's processed-intensity scale.
        result.Spectra.Add(new Spectrum
        {
            Name = name + " / " + Path.GetFileName(processing), SourcePath = Path.Combine(processing, "1r"), Ppm = data.Ppm,
            Intensity = data.Intensity.Select(v => v * data.ProcessedIntensityScale).ToArray(), GradientPercent = percent ?? double.NaN, Acquisition = source
        });
        result.Diagnostics.AddRange(source.Diagnostics);
        Record(result, root, experiment, acqus, Path.Combine(experiment, "acqus"), Path.Combine(processing, "procs"), Path.Combine(processing, "1r"));
    }

    static void ReadPseudo2D(ImportResult result, string root, string experiment, string processing, BrukerImportOptions options, CancellationToken ct)
    {
        var service = new Bruker2DPreflightService();
        // A non-numeric processing folder name throws FormatException here, and Import reports the
        // dataset as unreadable.
        int processNumber = int.Parse(Path.GetFileName(processing), CultureInfo.InvariantCulture);
        var report = service.Inspect(experiment, processNumber, null, ct);
        var data = service.Load(report, ct);
        var m = data.Metadata;
        var acqus = Values(Path.Combine(experiment, "acqus"));
        var procs = Values(Path.Combine(processing, "procs"));
        var list = m.OriginalGradientValues.ToArray();
        // Percent-type units are kept as they are and fractions are multiplied by 100. G/cm is
        // divided by 100 to give T/m, then set against the calibrated 100 % gradient. For example,
        // 5 G/cm with 0.5 T/m gives 0.05 / 0.5 × 100 = 10 %. Without a unit, or without a positive
        // calibration, the list stays without percentages and every row gets NaN.
        double[]? percent = options.GradientListUnit switch
        {
            GradientListUnit.Percent or GradientListUnit.MaxPercent or GradientListUnit.PercentMilliTeslaPerMeter => list,
            GradientListUnit.Fraction or GradientListUnit.MaxFraction => list.Select(v => v * 100).ToArray(),
            GradientListUnit.GaussPerCentimeter when options.GradientTeslaPerMeter is > 0 and var g => list.Select(v => v / 100 / g * 100).ToArray(),
            GradientListUnit.TeslaPerMeter when options.GradientTeslaPerMeter is > 0 and var g => list.Select(v => v / g * 100).ToArray(),
            _ => null
        };
        // The mapping counts as valid only when the preflight supports row mapping and the
        // acquired row count equals the list length.
        var gradientList = list.Length == 0 ? null : new GradientListData
        {
            SourcePath = m.GradientListPath, RawValues = list, Unit = options.GradientListUnit, PercentValues = percent,
            GradientTeslaPerMeter = options.GradientTeslaPerMeter, MappingValid = m.RowMappingSupported && m.AcquiredRows == list.Length
        };
        var a = JcampParameters.FromValues(acqus);
        var a2 = JcampParameters.FromValues(Values(Path.Combine(experiment, "acqu2s")));
        var p2 = JcampParameters.FromValues(Values(Path.Combine(processing, "proc2s")));
        var audit = BrukerAcquisitionEvidence.ProcessingAuditEvidence(File.Exists(Path.Combine(processing, "auditp.txt")) ? File.ReadAllText(Path.Combine(processing, "auditp.txt"), Encoding.Latin1) : "");
        var name = Path.GetRelativePath(root, experiment).Replace('\\', '/');
        // Processed rows can outnumber acquired rows; the extra rows are marked
        // "processing-padding". When AcquiredRows is null, every row counts as acquired.
        for (int row = 0; row < m.ProcessedRows; row++)
        {
            ct.ThrowIfCancellationRequested();
            // Each row gets its own source, so its list index and classification are not shared
            // with other rows.
            var source = Source(root, experiment, processing, acqus, procs, options, "bruker-2rr");
            source.GradientList = gradientList;
            source.GradientListIndex = row;
            source.GradientSource = gradientList is null ? "none" : "declared-list";
            source.RowRole = m.AcquiredRows is int acquired && row >= acquired ? "processing-padding" : "acquired";
            source.PhysicalSourceFingerprint = m.SourceFingerprint;
            BrukerAcquisitionEvidence.Classify(source, a, a2, p2, m.RowMappingSupported,
                report.Issues.Any(i => i.Code == "UNSUPPORTED_DIMENSIONAL_LAYOUT"), BrukerAcquisitionEvidence.VariableLists(a), audit);
            // Rows beyond the gradient list get NaN as their gradient.
            result.Spectra.Add(new Spectrum
            {
                Name = name + " / " + Path.GetFileName(processing) + " / fila " + (row + 1).ToString(CultureInfo.InvariantCulture),
                SourcePath = Path.Combine(processing, "2rr"), Ppm = data.Ppm.ToArray(),
                Intensity = Enumerable.Range(0, m.Columns).Select(c => data.Intensities[row, c]).ToArray(),
                GradientPercent = percent is not null && row < percent.Length ? percent[row] : double.NaN, Acquisition = source
            });
            // Only the first row's diagnostics are copied, so each dataset reports them once
            // rather than once per row.
            if (row == 0) result.Diagnostics.AddRange(source.Diagnostics);
        }
        // Record runs once per dataset, after every row has been added.
        Record(result, root, experiment, acqus, Path.Combine(experiment, "acqus"), Path.Combine(experiment, "acqu2s"), Path.Combine(processing, "procs"),
            Path.Combine(processing, "proc2s"), Path.Combine(processing, "2rr"));
    }
}
