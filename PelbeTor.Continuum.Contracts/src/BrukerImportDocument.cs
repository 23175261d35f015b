namespace PelbeTor.Continuum.Contracts;

/// <summary>
/// Non-executed Bruker acquisition source. There is deliberately no root or
/// content-path field: exact file evidence is hashed and re-opened only inside
/// the existing Continuum import service.
/// </summary>
public sealed record BrukerImportDocument
{
    public string Schema { get; init; } = "pelbetor.continuum.bruker-import.v1";
    public string ReaderVersion { get; init; } = "continuum-bruker-signed-fv-v1";
    public string ImportId { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string CalibrationSha256 { get; init; } = "";
    public BrukerSourceFile[] Sources { get; init; } = [];
    public BrukerRamp[] Ramps { get; init; } = [];
    public Diagnostic[] Diagnostics { get; init; } = [];
    /// <summary>
    /// True as soon as any one ramp can be analyzed, and false when Ramps is empty, so a document
    /// may still carry ramps that cannot be analyzed.
    /// </summary>
    public bool CanAnalyze => Ramps.Any(r => r.CanAnalyze);
}

public sealed record BrukerImportOptions
{
    /// <summary>
    /// Null leaves the value unset, which is distinct from zero.
    /// </summary>
    public int? ProcessNumber { get; init; }
    public int? ObservationsPerRamp { get; init; }
    /// <summary>
    /// Per-file cap of 256 MiB (268,435,456 bytes); the long suffix keeps the product from
    /// overflowing int arithmetic.
    /// </summary>
    public long MaximumFileBytes { get; init; } = 256 * 1024L * 1024L;
    /// <summary>
    /// Total cap of 512 MiB, which is twice the per-file cap, so at most two files can reach the
    /// per-file limit.
    /// </summary>
    public long MaximumTotalBytes { get; init; } = 512 * 1024L * 1024L;
    public int MaximumFiles { get; init; } = 8000;
}

/// <summary>
/// The 2rr orientation is a reviewed experiment contract, not a Bruker
/// auto-role. Explicit means explicit: no role, axis, row-order, quantity,
/// processing or calibration value is guessed or produced by the reader.
/// Every field below is compared with the real source bytes before evidence is
/// capable of analysis. The reviewer is outside the reproducible source tree,
/// its zero-pulse-field gradient inputs are hashed from their actual files, and
/// every row identity is checked against the 2rr/2rp data model.
/// </summary>
public sealed record Bruker2DExplicitEncoding
{
    public string Schema { get; init; }
        = "pelbetor.continuum.bruker-2rr-encoding.v1";

    /// <summary>
    /// Defaults to false, so an encoding counts as reviewed only when this is explicitly set.
    /// </summary>
    public bool Reviewed { get; init; }
    public bool IsF2Processed { get; init; }
    public string Reviewer { get; init; } = "";
    public string Method { get; init; } = "";
    public string BUnit { get; init; } = "s/m2";
    public string MatrixSha256 { get; init; } = "";
    public string AcqusSha256 { get; init; } = "";
    public string Acqu2sSha256 { get; init; } = "";
    public string ProcsSha256 { get; init; } = "";
    public string Proc2sSha256 { get; init; } = "";
    public string PulseProgramSha256 { get; init; } = "";
    /// <summary>Lexicographically sorted relative path → file bytes SHA-256.</summary>
    public Dictionary<string, string> GradientInputsSha256 { get; init; } = [];
    /// <summary>
    /// BValues, TemperaturesK and RowLabels each describe one entry per row, so they are expected
    /// to line up index by index.
    /// </summary>
    public double[] BValues { get; init; } = [];
    public double[] TemperaturesK { get; init; } = [];
    public string[] RowLabels { get; init; } = [];
}
