namespace PelbeTor.Core;

/// <summary>One neighborhood's chemical-shift explanation.</summary>
public sealed record RegionMatch(
    StructuralRegion Region,
    string State,
    IReadOnlyList<RegionPeak> Peaks,
    int CompanionWindows,
    int TotalWindows,
    IReadOnlyList<string> Warnings);

/// <summary>Regions matched for one acquired spectrum.</summary>
public sealed record RegionScan(
    string Engine,
    string? CorpusSha256,
    string? Identity,
    int Experiment,
    string? SpectrumSha256,
    string Nucleus,
    string? Solvent,
    double? TemperatureK,
    double PpmOffset,
    bool IncludeLaboratory,
    IReadOnlyList<RegionMatch> Matches,
    string? Error)
{
    /// <summary>
    /// Null when no acquisition details were attached.
    /// </summary>
    public NumericExperimentInfo? Acquisition { get; init; }

    public string? SpectrumSourcePath { get; init; }

    /// <summary>Processed peaks found in the exact spectrum used for matching.</summary>
    public IReadOnlyList<RegionPeak> ObservedPeaks { get; init; } = Array.Empty<RegionPeak>();

    /// <summary>Largest prominence floor that found at least two processed peaks, when any existed.</summary>
    public double? CandidateProminenceThreshold { get; init; }

    /// <summary>
    /// Fixed at 0.003 for every scan, so it does not depend on this spectrum's data; as a relative
    /// floor, a tallest peak of 1000 would give a cutoff of 3.
    /// </summary>
    public double RelativeProminenceFloor => 0.003;

    /// <summary>
    /// Fixed at 6 for every scan rather than read from the acquisition.
    /// </summary>
    public double MinimumNoiseMultiple => 6;

    /// <summary>
    /// Fixed text, so any scan result that is serialized carries its own reading of these
    /// thresholds.
    /// </summary>
    public string DetectionMeaning =>
        "Exploratory amplitude/prominence filters, not concentration limits or identity confidence; weak features retained separately.";
}
