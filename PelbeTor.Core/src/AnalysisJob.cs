/*
 * Defines the serialized contracts of an analysis run: the job envelope with its peaks,
 * references, sample mass and settings, the status written after a job, a manifest of hashed input
 * files, audit events and the bundle of result tables. AnalysisJob tells a settings object that
 * arrived in the JSON apart from one it created itself. After System.Text.Json fills a job, it
 * applies separate defaults only in the second case. Nullable members marked WhenWritingNull are
 * left out of written JSON, while unmarked ones are written as null.
 */
using System.Text.Json.Serialization;
using DiffusionInversion;

namespace PelbeTor.Core;

public sealed class AnalysisJob : IJsonOnDeserialized
{
    public string Schema { get; init; } = "pelbetor.job.v1";
    public Guid RunId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public string SampleName { get; init; } = string.Empty;
    public string ProjectRoot { get; init; } = string.Empty;
    public string RawDataRoot { get; init; } = string.Empty;
    public int[] ExperimentNumbers { get; init; } = [];
    public int ProcessNumber { get; init; } = 1;
    public string OutputDirectory { get; init; } = string.Empty;
    public GradientInput GradientInput { get; init; }
    public AnalysisJobPeak[] Peaks { get; init; } = [];
    public AnalysisJobReference[] References { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public NoInternalReferenceDecision? NoInternalReferenceDecision { get; init; }
    public AnalysisJobMass Mass { get; init; } = new();
    /// <summary>
    /// Starts as a fresh AnalysisSettings, so Settings is not null when the JSON has no settings
    /// property.
    /// </summary>
    private AnalysisSettings _settings = new();
    /// <summary>
    /// Set only by the Settings init accessor, which System.Text.Json calls only when the property
    /// is present, so false means the envelope carried no settings.
    /// </summary>
    private bool _settingsSupplied;
    public AnalysisSettings Settings { get => _settings; init { _settings = value; _settingsSupplied = true; } }
    /// <summary>
    /// Stamped with the current UTC time in round-trip "O" format when the object is constructed; a
    /// value read from JSON replaces it.
    /// </summary>
    public string CreatedUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O");
    public string ApplicationVersion { get; init; } = "0.51.71";

    /// <summary>
    /// Runs after System.Text.Json has filled the properties, so the flag already reflects the
    /// whole envelope; a job built in code does not pass through here and keeps the
    /// AnalysisSettings defaults.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        if (!_settingsSupplied)
        {
            // Only a job envelope without a settings object gets these values.
            _settings.MaximumGaussianComponents = 3;
            _settings.ComponentSeparationProtocol = null;
        }
    }
}

public class AnalysisJobPeak
{
    public int Index { get; init; }
    public double Ppm { get; init; }
    public string ResinRole { get; init; } = "unreviewed";
    public string ResponseBasis { get; init; } = "mass_assumed";
    public string Label { get; init; } = string.Empty;
    public bool IncludedInResinSummary { get; init; } = true;
}

public sealed class AnalysisJobReference : AnalysisJobPeak
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ReferenceExtractionSpec? Extraction { get; init; }
    public double RadiusAngstrom { get; init; }
    public bool IsPrimary { get; init; }
    /// <summary>
    /// Unlike Extraction, Review is written even when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public ReferenceReview? Review { get; init; }
}

public sealed class AnalysisJobMass
{
    public string SourceKind { get; init; } = "manual";
    public string Source { get; init; } = string.Empty;
    public double SoluteMg { get; init; }
    public double SolventMg { get; init; }
    /// <summary>
    /// Derived on every read and never stored: 12.5 mg solute and 987.5 mg solvent give 1000 mg.
    /// </summary>
    public double TotalMg => SoluteMg + SolventMg;
    public string Note { get; init; } = string.Empty;
}

public sealed class JobStatus
{
    public bool Success { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public string? ErrorIdentifier { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CompletedUtc { get; set; }
}

public sealed class DatasetManifest
{
    public string Schema { get; init; } = "pelbetor.input-manifest.v1";
    public string RawDataRoot { get; init; } = string.Empty;
    /// <summary>
    /// CreatedUtc, MachineName and UserName capture the time and environment at construction unless
    /// the JSON supplies them.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string MachineName { get; init; } = Environment.MachineName;
    public string UserName { get; init; } = Environment.UserName;
    public List<FileEvidence> Files { get; init; } = [];
}

public sealed class FileEvidence
{
    public string RelativePath { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset LastWriteUtc { get; init; }
}

public sealed class AuditEvent
{
    public Guid ProjectId { get; init; }
    public Guid? RunId { get; init; }
    /// <summary>
    /// Timestamp, machine and user default to the moment and environment in which the event object
    /// is created.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Action { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Machine { get; init; } = Environment.MachineName;
    public string User { get; init; } = Environment.UserName;
    public string ApplicationVersion { get; init; } = "0.51.71";
}

public sealed class ResultBundle
{
    /// <summary>
    /// Tables default to CsvTable.Empty, so a bundle that never sets a table still yields an object
    /// rather than null.
    /// </summary>
    public CsvTable InversionDiagnostics { get; init; } = CsvTable.Empty;
    public CsvTable AlphaSearch { get; init; } = CsvTable.Empty;
    public CsvTable Components { get; init; } = CsvTable.Empty;
    public CsvTable ComponentDistributions { get; init; } = CsvTable.Empty;
    public CsvTable ComponentDiagnostics { get; init; } = CsvTable.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AutomaticConvectionResultArchive? AutomaticConvection { get; init; }
    public CsvTable Summary { get; init; } = CsvTable.Empty;
    public CsvTable SampleSummary { get; init; } = CsvTable.Empty;
    public CsvTable Calibration { get; init; } = CsvTable.Empty;
    public CsvTable References { get; init; } = CsvTable.Empty;
    public CsvTable Temperatures { get; init; } = CsvTable.Empty;
    public CsvTable Attenuations { get; init; } = CsvTable.Empty;
    public CsvTable Distributions { get; init; } = CsvTable.Empty;
    /// <summary>
    /// These two archives have no ignore condition and are written as null when absent.
    /// </summary>
    public ResinDistributionContractArchive? DistributionContracts { get; init; }
    public ResinForwardNoiseArchive? ForwardNoiseReview { get; init; }
    public string OutputDirectory { get; init; } = string.Empty;
}
