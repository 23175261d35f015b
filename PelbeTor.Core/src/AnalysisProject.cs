/*
 * A project document that round-trips through System.Text.Json. It holds one sample configuration,
 * analysis settings, batch samples and lists of runs, reviews and calibration records. Settings
 * has a flag so the code can tell a project whose JSON carried a settings object from one that did
 * not. For the latter, OnDeserialized pins two settings after loading. Captured average reports
 * are written through a nullable snapshot property, so an empty dictionary is left out of the
 * file. ProjectFilePath and FlowScreening are never written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class AnalysisProject : IJsonOnDeserialized
{
    public const string CurrentSchema = "resinatonce.project.v7";
    /// <summary>
    /// Only the Settings setter sets this flag. The field initializer on _settings bypasses the
    /// setter, so a freshly built or loaded project stays false unless Settings is assigned,
    /// including by the deserializer when the JSON has that property.
    /// </summary>
    private bool _settingsSupplied;
    public string Schema { get; set; } = CurrentSchema;
    public Guid ProjectId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Nuevo proyecto de resinas";
    public string SampleName { get; set; } = "Muestra 1";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public SampleConfiguration Sample { get; set; } = new();
    private AnalysisSettings _settings = new();
    public AnalysisSettings Settings
    {
        get => _settings;
        set { _settings = value; _settingsSupplied = true; }
    }
    public List<RunRecord> Runs { get; set; } = [];
    public List<BatchSample> Samples { get; set; } = [];
    public string LastBatchDirectory { get; set; } = string.Empty;
    public List<FlowReviewRecord> ConvectionReviews { get; set; } = [];
    public List<ScientificReviewRecord> ScientificReviews { get; set; } = [];
    public List<ScientificReviewApplication> ScientificReviewApplications { get; set; } = [];
    public List<ScientificExchangeReference> ScientificExchanges { get; set; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ReferenceInputHash>? ReferenceSourceArchives { get; set; }
    [JsonIgnore]
    public Dictionary<string, string> CapturedAverageReports { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("capturedAverageReports")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? CapturedAverageReportsSnapshot
    {
        // An empty dictionary returns null so the WhenWritingNull rule omits the key. One with
        // entries is returned as is, not copied.
        get => CapturedAverageReports.Count == 0 ? null : CapturedAverageReports;
        // A null or absent value restores an empty ordinal dictionary, so CapturedAverageReports
        // is never null after loading.
        set => CapturedAverageReports = value ?? new(StringComparer.Ordinal);
    }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FamilyMapCalibrationRevision>? FamilyMapRevisions { get; set; }
    public List<ControlDiffusionLink> ControlDiffusionResults { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProbeLibraryRevision>? ProbeLibraryRevisions { get; set; }
    public ControlMolecularOrigin? ControlMolecularOrigin { get; set; }
    public Guid? ActiveControlMolecularRunId { get; set; }
    [JsonIgnore]
    public string? ProjectFilePath { get; set; }

    [JsonIgnore]
    public FlowConclusion[] FlowScreening { get; set; } = [];

    void IJsonOnDeserialized.OnDeserialized()
    {
        // Runs only after deserialization. When the JSON supplied settings they are kept
        // untouched; otherwise the defaults from new AnalysisSettings() are overridden below.
        if (_settingsSupplied) return;
        // v1 no decidió el comportamiento de más de tres gaussianas. v2 no decidió
        // el protocolo de separación por ΔDhDH simultáneo/paso a paso.
        _settings.MaximumGaussianComponents = 3;
        _settings.ComponentSeparationProtocol = null;
    }
}

/// <summary>
/// Per-sample acquisition, preparation and peak/reference selection data. It is stored both in
/// AnalysisProject.Sample and in each BatchSample.Configuration.
/// </summary>
public sealed class SampleConfiguration
{
    public string DataRoot { get; set; } = string.Empty;
    public string ExperimentExpression { get; set; } = "10:32";
    public int ProcessNumber { get; set; } = 1;
    public int PreviewExperiment { get; set; } = 10;
    public string SelectionMappingError { get; set; } = string.Empty;
    public Dictionary<string, string> ReferenceAssignmentErrors { get; set; } = [];
    public List<SelectionTransfer> SelectionTransfers { get; set; } = [];
    public GradientInput? GradientInput { get; set; }
    public int RampNumber { get; set; }
    public int RampCount { get; set; }
    public double? D20Milliseconds { get; set; }
    public double? MinimumGradientPercent { get; set; }
    public double? MaximumGradientPercent { get; set; }

    public double SoluteMassMg { get; set; }
    public double SolventMassMg { get; set; }
    public double TotalMassMg
    {
        get => SoluteMassMg + SolventMassMg;
        // The setter derives solvent mass from the current solute mass, so solute must already be
        // set. For example, solute 5 and total 100 give solvent 95. Setting total before solute
        // leaves solvent inconsistent.
        set => SolventMassMg = value - SoluteMassMg;
    }
    public string PreparationTitle { get; set; } = string.Empty;
    public string PreparationSource { get; set; } = string.Empty;
    public string PreparationSourceKind { get; set; } = "legacy";
    public string PreparationNote { get; set; } = string.Empty;
    public bool PreparationRequiresReview { get; set; }
    public DateTimeOffset? PreparationConfirmedUtc { get; set; }
    public Guid? PreparationConfirmationBatchId { get; set; }
    public bool PreparationConflictingTitles { get; set; }
    public List<PreparationObservation> PreparationObservations { get; set; } = [];
    public List<PeakSelection> Peaks { get; set; } = [];
    public List<ReferenceSelection> References { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NoInternalReferenceDecision? NoInternalReferenceDecision { get; set; }
}
