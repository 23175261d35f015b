namespace PelbeTor.Prime.App;

/// <summary>
/// Identifies the source capture a frozen PrimeReport was built from.
/// </summary>
public sealed record FrozenPrimeReportSource(
    string StudyFingerprint,
    string SampleKey,
    string Sample,
    string Ramp,
    string SessionPath,
    string SessionSha256,
    string ResultSha256)
{
    /// <summary>Optional packaged data folder.</summary>
    public string DataRoot { get; init; } = "";
    /// <summary>Optional process number.</summary>
    public int? ProcessNumber { get; init; }
}

/// <summary>
/// Records staged export paths, the revision they belong to and the receipt.
/// </summary>
public sealed record FrozenPrimeReportExport(
    string RevisionId,
    string SummaryDocx,
    string FullDocx,
    string SummaryHtml,
    string FullHtml,
    string Receipt);
