/*
 * Declares immutable data records for a Bruker DOSY ramp: hashed source files, per-row spectra,
 * and a ramp that gathers its rows, acquisition settings, state and diagnostics. Properties are
 * init-only with empty defaults, so unset strings read as empty and unset arrays as zero-length
 * rather than null.
 */
namespace PelbeTor.Continuum.Contracts;

/// <summary>One source file and its checked hash in a supported Bruker results tree.</summary>
public sealed record BrukerSourceFile(string Path, string Sha256, long Bytes);

/// <summary>One non-dummy row from a supported Bruker 1r-series result.</summary>
public sealed record BrukerSpectrumRow
{
    public int ExperimentNumber { get; init; }
    public int RowIndex { get; init; }
    public string RowLabel { get; init; } = "";
    public string SourcePath { get; init; } = "";
    public string DataHash { get; init; } = "";
    public double[] Ppm { get; init; } = [];
    public double[] Intensity { get; init; } = [];
    public double TemperatureK { get; init; }
    public double BValue { get; init; }
    /// <summary>
    /// The initializer runs for each instance, so every row gets its own empty dictionary.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = [];
}

/// <summary>One complete Bruker DOSY ramp reconstructed from a supported result directory.</summary>
public sealed record BrukerRamp
{
    public string Id { get; init; } = "";
    public string DatasetId { get; init; } = "";
    public string SampleName { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string ProcessingIdentity { get; init; } = "";
    public int ProcessNumber { get; init; }
    /// <summary>
    /// Defaults to the 1r-series kind described by the row record.
    /// </summary>
    public string DataKind { get; init; } = "1r-series";
    /// <summary>
    /// These per-experiment arrays are set independently of Rows, and the record does not tie their
    /// lengths together.
    /// </summary>
    public int[] ExperimentNumbers { get; init; } = [];
    public double[] BValues { get; init; } = [];
    public double[] TemperaturesK { get; init; } = [];
    public double[] GradientPercent { get; init; } = [];
    public BrukerSpectrumRow[] Rows { get; init; } = [];
    public string Title { get; init; } = "";
    public string PulseProgram { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Probe { get; init; } = "";
    public string GradientShape { get; init; } = "";
    public double BigDeltaSeconds { get; init; }
    public double PulseDurationSeconds { get; init; }
    public double RecoverySeconds { get; init; }
    public string EncodingProtocol { get; init; } = "";
    public string CalibrationId { get; init; } = "";
    /// <summary>
    /// A new ramp starts as Blocked with CanAnalyze false until a builder sets each value.
    /// </summary>
    public string State { get; init; } = "Blocked";
    public bool CanAnalyze { get; init; }
    public Diagnostic[] Diagnostics { get; init; } = [];
}
