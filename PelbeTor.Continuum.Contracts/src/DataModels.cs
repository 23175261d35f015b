/*
 * Init-only record types carry one batch member's import data, signal windows and reference
 * decision, the factors recorded when a correction is applied, and the measured and corrected
 * values for one signal. They hold no behaviour. Values come from object initializers, or from the
 * positional constructor for the descriptor, and can be changed only through with-expressions.
 */
namespace PelbeTor.Continuum.Contracts;
public sealed record BatchMember
{
    public string Id { get; init; } = "";
    public string SampleId { get; init; } = "";
    public string SampleName { get; init; } = "";
    public string DatasetId { get; init; } = "";
    public int ProcessNumber { get; init; }
    public string SourceHash { get; init; } = "";
    public string EncodingProtocol { get; init; } = "";
    public string CalibrationId { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Probe { get; init; } = "";
    /// <summary>
    /// Unless an initializer sets it, DataKind reads "1r-series".
    /// </summary>
    public string DataKind { get; init; } = "1r-series";
    /// <summary>
    /// Every array property defaults to an empty array, so an unset one reads as length zero rather
    /// than null.
    /// </summary>
    public int[] AcquisitionExperiments { get; init; } = [];
    public string[] RowLabels { get; init; } = [];
    public int[] Experiments { get; init; } = [];
    public double[] BValues { get; init; } = [];
    public double[] TemperaturesK { get; init; } = [];
    public bool CanAnalyze { get; init; }
    public Diagnostic[] ImportDiagnostics { get; init; } = [];
    public SignalWindow[] SignalWindows { get; init; } = [];
    public SignalSeries[] Signals { get; init; } = [];
    public bool SignalWindowsReviewed { get; init; }
    public TtmsProposal? TtmsProposal { get; init; }
    /// <summary>
    /// Defaults to a new instance rather than null.
    /// </summary>
    public ReferenceDecision ReferenceDecision { get; init; } = new();
}
public sealed record CorrectionReceipt
{
    public string Protocol { get; init; } = "kk2-fttms-times-293-over-T-v1";
    public string ReferenceMode { get; init; } = "";
    public string? SourceReferenceId { get; init; }
    public string? SourceArchiveHash { get; init; }
    public string DecisionHash { get; init; } = "";
    public double ReferenceFactor { get; init; }
    public double TemperatureK { get; init; }
    public double TemperatureFactor { get; init; }
    public double TotalFactor { get; init; }
    /// <summary>
    /// A receipt built without setting Protocol or ReferenceTemperatureK keeps the fixed protocol
    /// string and 293.
    /// </summary>
    public double ReferenceTemperatureK { get; init; } = 293;
}
/// <summary>
/// Each nullable value can be absent on its own, and record equality compares all six positional
/// values.
/// </summary>
public sealed record CorrectedSignalDescriptor(
    string Id,
    double? MeasuredMeanD,
    double? CorrectedMeanD,
    double? MeasuredModeD,
    double? CorrectedModeD,
    double? CorrectedRhAngstrom);
