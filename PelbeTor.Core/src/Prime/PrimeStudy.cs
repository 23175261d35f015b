using System.Globalization;

using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>How the series of a Prime study was acquired: one spectrum per gradient step of a
/// conventional DOSY, a diffusion ramp, or the classic single-peak series.</summary>
public enum AcquisitionKind { Conventional, DiffusionRamp, Classic }

/// <summary>One acquired experiment of a Prime study (one row of the gradient series).</summary>
public sealed record AcquisitionRow
{
    public int Experiment { get; init; }
    public double TemperatureK { get; init; }
    public string Nucleus { get; init; } = "1H";
    public string Solvent { get; init; } = "";
    public string Title { get; init; } = "";
    public string Sequence { get; init; } = "";
    public double GradientPercent { get; init; }
}

/// <summary>
/// A Prime study: the spectra of one gradient series on a common ppm axis, their b values (SI,
/// s/m²) and the acquisition rows they came from. The fingerprint is the SHA-256 of the scientific
/// content, so a study that changed after it was fingerprinted is refused by <see cref="Validate"/>.
/// </summary>
public sealed class PrimeStudy
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>Folder of the original data set; empty for synthetic studies.</summary>
    public string? Root { get; set; }
    public int SourceProcessNumber { get; set; } = 1;
    public AcquisitionKind Kind { get; set; } = AcquisitionKind.Conventional;
    public bool Synthetic { get; set; }
    public double[] Ppm { get; set; } = [];
    public double[][] Spectra { get; set; } = [];
    public double[] BSi { get; set; } = [];
    public AcquisitionRow[] Rows { get; set; } = [];
    public double TemperatureK { get; set; } = 298.15;
    /// <summary>Gradient pulse length δ in milliseconds.</summary>
    public double LittleDelta { get; set; }
    public int SpectralBinPoints { get; set; } = 1;
    public string EncodingEvidence { get; set; } = "";
    /// <summary>SHA-256 of the original acquisition files (empty for synthetic studies).</summary>
    public string AcquisitionFingerprint { get; set; } = "";
    /// <summary>Per-row shifts applied by an accepted alignment, in ppm; null when none was applied.</summary>
    public double[]? AlignmentShiftsPpm { get; set; }
    public AlignmentAudit? Alignment { get; set; }
    public string Fingerprint { get; set; } = "";
    /// <summary>The original files read at import with their SHA-256, so a report can check that
    /// the retained originals are still the ones the study was calculated from.</summary>
    public ReferenceInputHash[] Inputs { get; set; } = [];
    /// <summary>The reviewed probe-library calibration whose b values this study carries; null otherwise.</summary>
    public PrimeProbeLibraryCalibration? ProbeLibraryCalibration { get; set; }

    /// <summary>The detected maximum with the largest height in the least attenuated spectrum; null
    /// when nothing rises above the noise.</summary>
    public DetectedPeak? TallestPeak() => Signals.Detect(this).MaxBy(p => p.Height);

    /// <summary>The SHA-256 of the content the fingerprint covers (axis, spectra, b values, rows,
    /// temperature, kind and alignment).</summary>
    public string ComputeFingerprint() => PrimeJson.Hash(new
    {
        Kind, Synthetic, Ppm, Spectra, BSi, Rows, TemperatureK, LittleDelta, SpectralBinPoints,
        AcquisitionFingerprint, AlignmentShiftsPpm, SourceProcessNumber
    });

    /// <summary>Sets the fingerprint from the current content and returns the study.</summary>
    public PrimeStudy Seal() { Fingerprint = ComputeFingerprint(); return this; }

    /// <summary>Checks the shape of the series; with <paramref name="requireFingerprint"/> the stored
    /// fingerprint must match the content.</summary>
    public void Validate(bool requireFingerprint = true)
    {
        if (Ppm.Length < 2) throw new InvalidDataException("Prime study has no ppm axis.");
        if (Spectra.Length == 0) throw new InvalidDataException("Prime study has no spectra.");
        if (Spectra.Any(s => s is null || s.Length != Ppm.Length))
            throw new InvalidDataException("Every spectrum must have one value per ppm point.");
        // An empty b list means the encoding is still pending review (imported originals).
        if (BSi.Length != 0 && BSi.Length != Spectra.Length) throw new InvalidDataException("Prime study needs one b value per spectrum.");
        if (BSi.Any(b => !double.IsFinite(b) || b < 0)) throw new InvalidDataException("b values must be finite and non-negative.");
        if (Rows.Length != 0 && Rows.Length != Spectra.Length) throw new InvalidDataException("Acquisition rows and spectra differ in number.");
        if (!double.IsFinite(TemperatureK) || TemperatureK <= 0) throw new InvalidDataException("Prime study temperature must be positive.");
        if (requireFingerprint && !string.Equals(Fingerprint, ComputeFingerprint(), StringComparison.Ordinal))
            throw new InvalidDataException("Prime study content no longer matches its fingerprint.");
    }

    /// <summary>Checks that the original acquisition files still hash to <see cref="AcquisitionFingerprint"/>.
    /// Synthetic studies have no originals and pass.</summary>
    public void VerifyOriginals()
    {
        if (Synthetic) return;
        if (string.IsNullOrWhiteSpace(Root) || !Directory.Exists(Root))
            throw new DirectoryNotFoundException($"The original data folder of '{Name}' is not available: {Root}");
        if (AcquisitionFingerprint.Length == 0) return;
        var actual = OriginalsHash(Root, Rows.Select(r => r.Experiment), SourceProcessNumber);
        if (!string.Equals(actual, AcquisitionFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The original data of '{Name}' changed since it was imported.");
    }

    public Task VerifyOriginalsAsync(CancellationToken ct) => Task.Run(VerifyOriginals, ct);

    /// <summary>SHA-256 over the acquisition and processed files of the listed experiments (relative
    /// path and content, in ordinal order).</summary>
    public static string OriginalsHash(string root, IEnumerable<int> experiments, int processNumber)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var experiment in experiments.Distinct().Order())
        {
            foreach (var file in OriginalFiles(root, experiment, processNumber))
            {
                sha.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetRelativePath(root, file).Replace('\\', '/') + "\n"));
                sha.AppendData(File.ReadAllBytes(file));
            }
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Each original file of the listed experiments (full path) with its own SHA-256.</summary>
    public static ReferenceInputHash[] OriginalInputs(string root, IEnumerable<int> experiments, int processNumber) =>
        experiments.Distinct().Order().SelectMany(e => OriginalFiles(root, e, processNumber))
            .Select(f => new ReferenceInputHash(Path.GetFullPath(f), TraceabilityService.ComputeFileSha256(f))).ToArray();

    private static IEnumerable<string> OriginalFiles(string root, int experiment, int processNumber)
    {
        var folder = Path.Combine(root, experiment.ToString(CultureInfo.InvariantCulture));
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"Experiment {experiment} is missing under {root}.");
        var pdata = Path.Combine(folder, "pdata", processNumber.ToString(CultureInfo.InvariantCulture));
        return new[] { "acqus", "acqu2s", "fid", "ser" }.Select(f => Path.Combine(folder, f))
            .Concat(Directory.Exists(pdata) ? Directory.GetFiles(pdata) : [])
            .Where(File.Exists).Order(StringComparer.Ordinal);
    }
}
