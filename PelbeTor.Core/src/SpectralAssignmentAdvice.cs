/*
 * Turns a region scan into ranked region assignments, optionally focused on one ppm. NearestPeak
 * picks the closest observed peak within a nucleus-dependent tolerance. Matches filters scan
 * matches to runtime candidates whose nucleus and solvent agree with the scan. In focus mode it
 * keeps only regions whose padded range holds that peak and restates each with that single peak
 * and a prominence-based state. Candidates keeps the best match per region group, up to eight.
 */
namespace PelbeTor.Core;

public static class SpectralAssignmentAdvice
{
    public const string Version = "resinatonce.spectral-advice.v1";

    /// <summary>
    /// 13C peaks get a tenfold wider window (0.25 ppm) than other nuclei (0.025 ppm).
    /// </summary>
    public static double FocusTolerance(RegionScan scan)
        => scan.Nucleus == "13C" ? .25 : .025;

    public static RegionPeak? NearestPeak(RegionScan scan, double ppm)
    {
        if (scan.Error is not null || !double.IsFinite(ppm)) return null;
        // Equal distances are broken by higher prominence; a scan with an error or a non-finite
        // ppm yields null.
        return Observed(scan).Where(p => Math.Abs(p.ObservedPpm - ppm) <= FocusTolerance(scan))
            .OrderBy(p => Math.Abs(p.ObservedPpm - ppm)).ThenByDescending(p => p.Prominence).FirstOrDefault();
    }

    /// <summary>
    /// Without an explicit peak list, peaks are gathered from all matches and deduplicated by
    /// observed ppm.
    /// </summary>
    private static IEnumerable<RegionPeak> Observed(RegionScan scan)
        => scan.ObservedPeaks.Count > 0 ? scan.ObservedPeaks
            : scan.Matches.SelectMany(m => m.Peaks).DistinctBy(p => p.ObservedPpm);

    public static RegionMatch[] Matches(RegionScan scan, double? focusPpm = null)
    {
        if (scan.Error is not null) return [];
        var matches = scan.Matches.Where(m =>
            m.Region.RuntimeCandidate && !m.Region.SourceConflict &&
            m.Region.Status != "laboratory_conflict" && m.Region.Nucleus == scan.Nucleus &&
            StructuralRegions.SolventKey(m.Region.Solvent) == StructuralRegions.SolventKey(scan.Solvent) &&
            m.State is "candidate" or "weak_feature" or "not_detected");
        if (focusPpm is { } focus)
        {
            RegionPeak? peak = NearestPeak(scan, focus);
            if (peak is null) return [];
            // The offset is removed only for the region comparison; e.g. a peak at 7.30 with
            // offset 0.05 is tested as 7.25 against MinPpm and MaxPpm widened by SearchPaddingPpm.
            double compared = peak.ObservedPpm - scan.PpmOffset;
            // An explicit threshold wins; otherwise it is the largest peak height times
            // RelativeProminenceFloor.
            double threshold = scan.CandidateProminenceThreshold
                ?? Observed(scan).Select(p => p.Height).DefaultIfEmpty().Max() * scan.RelativeProminenceFloor;
            matches = matches.Where(m => compared >= m.Region.MinPpm - m.Region.SearchPaddingPpm &&
                compared <= m.Region.MaxPpm + m.Region.SearchPaddingPpm)
                .Select(m => m with { Peaks = [peak], State = peak.Prominence >= threshold ? "candidate" : "weak_feature" });
        }
        else matches = matches.Where(m => m.State is "candidate" or "weak_feature");
        // Candidates first, then more companion windows, then region Id ordinally, so output order
        // is deterministic.
        return matches
            .OrderBy(m => m.State != "candidate").ThenByDescending(m => m.CompanionWindows)
            .ThenBy(m => m.Region.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// DistinctBy keeps the first, best-ranked match of each group before Take(8).
    /// </summary>
    public static AssistantCandidate[] Candidates(RegionScan scan, string language, double? focusPpm = null)
        => Matches(scan, focusPpm).DistinctBy(m => m.Region.Group).Take(8).Select(m => new AssistantCandidate(
            m.Region.Id, m.Region.Title(language), m.State,
            m.Peaks.Select(p => p.ObservedPpm).ToArray(), m.Region.SourceId,
            m.Warnings.ToArray())).ToArray();
}
