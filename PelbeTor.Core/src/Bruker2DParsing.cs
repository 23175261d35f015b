/*
 * Immutable result types for inspecting a Bruker 2D processed dataset before it is used: the
 * metadata read from it, a receipt of the inputs, and a report that combines both with the issues
 * found and the b-values. The report copies its issues and b-values when it is built. It then
 * derives two gates from the issues: whether the data can be read, and whether a calculation may
 * follow.
 */
using System.Collections.ObjectModel;

namespace PelbeTor.Core;

public sealed record Bruker2DMetadata
{
    public string ExperimentDirectory { get; init; } = "";
    public string ProcessedDirectory { get; init; } = "";
    public int ProcessNumber { get; init; }
    public int Columns { get; init; }
    public int ProcessedRows { get; init; }
    public int StoredColumns { get; init; }
    public int StoredRows { get; init; }
    public int SubmatrixColumns { get; init; }
    public int SubmatrixRows { get; init; }
    public int? AcquiredRows { get; init; }
    /// <summary>
    /// Null while the acquired row count is unknown; otherwise processed minus acquired rows, e.g.
    /// 64 processed and 48 acquired give 16.
    /// </summary>
    public int? PaddingRows => AcquiredRows is { } acquired ? ProcessedRows - acquired : null;
    public bool RowMappingSupported { get; init; }
    public int DataType { get; init; }
    public int ByteOrder { get; init; }
    public int NcProc { get; init; }
    public double OffsetPpm { get; init; }
    public double SpectralWidthHz { get; init; }
    public double FrequencyMHz { get; init; }
    public string Title { get; init; } = "";
    public string PulseProgram { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string GradientShape { get; init; } = "";
    public double? TemperatureKelvin { get; init; }
    public string GradientListPath { get; init; } = "";
    public string GradientListSelectionEvidence { get; init; } = "";
    public BrukerGradientUnit GradientListConvention { get; init; } = BrukerGradientUnit.Unknown;
    /// <summary>
    /// Collection properties default to empty read-only wrappers, so an unset record exposes an
    /// empty collection rather than null.
    /// </summary>
    public IReadOnlyList<double> OriginalGradientValues { get; init; } = Array.AsReadOnly(Array.Empty<double>());
    public string ExpVar { get; init; } = "";
    public string SavedDosyPath { get; init; } = "";
    public double? SavedGammaHzPerGauss { get; init; }
    public double? SavedGradientLengthMilliseconds { get; init; }
    public double? SavedGradientDistanceMilliseconds { get; init; }
    public string EncodingSource { get; init; } = "";
    public string SourceFingerprint { get; init; } = "";
    public Bruker2DEncodingCoherence EncodingCoherence { get; init; } = new();
    public IReadOnlyDictionary<string, string> LiteralParameters { get; init; } =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
}

public sealed class Bruker2DInputReceipt
{
    /// <summary>
    /// Internal, so receipts can only be created inside this assembly; the pins list and review are
    /// kept as given, without a copy.
    /// </summary>
    internal Bruker2DInputReceipt(
        string root, int process, IReadOnlyList<Bruker2DInputPin> pins, Bruker2DReview review,
        string fingerprint)
    {
        ExperimentDirectory = root; ProcessNumber = process; InputPins = pins;
        Review = review; Fingerprint = fingerprint;
    }
    public string Protocol => "bruker-2rr-preflight-signed-v1";
    public string ExperimentDirectory { get; }
    public int ProcessNumber { get; }
    public IReadOnlyList<Bruker2DInputPin> InputPins { get; }
    public Bruker2DReview Review { get; }
    public string Fingerprint { get; }
    /// <summary>
    /// Fixed at false for every receipt, whatever the inputs.
    /// </summary>
    public bool AppliesTemperatureOrTtmsCorrections => false;
}

public sealed class Bruker2DPreflightReport
{
    internal Bruker2DPreflightReport(
        Bruker2DMetadata metadata, Bruker2DDataKind kind, IEnumerable<Bruker2DIssue> issues,
        Bruker2DInputReceipt receipt, double[] bSi)
    {
        // The issues sequence is enumerated once here, so the report keeps a snapshot and later
        // changes to the source do not show through.
        Metadata = metadata; DataKind = kind; Issues = Array.AsReadOnly(issues.ToArray());
        // The b-values are cloned, so later writes to the caller's array cannot alter the report.
        Receipt = receipt; BValuesSi = Array.AsReadOnly((double[])bSi.Clone());
    }
    public Bruker2DMetadata Metadata { get; }
    public Bruker2DDataKind DataKind { get; }
    public IReadOnlyList<Bruker2DIssue> Issues { get; }
    public Bruker2DInputReceipt Receipt { get; }
    public IReadOnlyList<Bruker2DInputPin> InputPins => Receipt.InputPins;
    public IReadOnlyList<double> BValuesSi { get; }
    /// <summary>
    /// Only an error in Read scope blocks reading, and its Resolved flag is not consulted; warnings
    /// never block.
    /// </summary>
    public bool CanRead => !Issues.Any(i => i.Scope == Bruker2DIssueScope.Read && i.Severity == Bruker2DIssueSeverity.Error);
    /// <summary>
    /// A Calculate-scope error marked Resolved no longer blocks, but any read error still does.
    /// </summary>
    public bool CanCalculate => CanRead && !Issues.Any(i =>
        i.Scope == Bruker2DIssueScope.Calculate && i.Severity == Bruker2DIssueSeverity.Error && !i.Resolved);
}
