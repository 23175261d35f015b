/*
 * Immutable records describe ppm regions with bilingual text, search padding, status and flags, a
 * corpus that bundles regions with their sources and a hash, and peaks pairing observed with
 * compared ppm values.
 */
namespace PelbeTor.Core;

public sealed record StructuralRegion(
    string Id,
    string Group,
    string TitleEs,
    string TitleEn,
    string Nucleus,
    string Solvent,
    double MinPpm,
    double MaxPpm,
    double SearchPaddingPpm,
    string SourceId,
    string EvidenceEs,
    string EvidenceEn,
    string CheckEs,
    string CheckEn,
    string Status,
    string Family,
    bool RuntimeCandidate,
    bool TrainingApproved)
{
    /// <summary>
    /// Only the exact, case-sensitive code "es" selects Spanish; any other value, such as "ES" or
    /// "fr", returns the English title.
    /// </summary>
    public string Title(string language) => language == "es" ? TitleEs : TitleEn;

    /// <summary>
    /// The prefix test is ordinal, so "laboratory-x" matches but "Laboratory" does not.
    /// </summary>
    public bool IsLaboratory => Status.StartsWith("laboratory", StringComparison.Ordinal);

    public bool Exchangeable { get; init; }

    public bool SourceConflict { get; init; }

    public string PublishedMultiplicity { get; init; }

    public string PublishedSite { get; init; }

    public string SourceLocator { get; init; }
}

public sealed record RegionCorpus(
    string SchemaVersion,
    string ResearchDate,
    IReadOnlyList<RegionSource> Sources,
    IReadOnlyList<StructuralRegion> Regions,
    string Sha256);

public sealed record RegionPeak(
    double ObservedPpm,
    double ComparedPpm,
    double Height,
    double Prominence,
    double SignalToNoise);
