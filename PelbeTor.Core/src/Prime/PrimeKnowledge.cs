namespace PelbeTor.Core;

/// <summary>
/// Prime's view of the shared structural-region corpus (<see cref="StructuralRegions"/>): the
/// region scan of a study's least attenuated spectrum, and the documented structures whose
/// windows contain a selected signal or band. Documentation, never identification.
/// </summary>
public static class PrimeKnowledge
{
    public static RegionCorpus Corpus => StructuralRegions.Corpus ?? throw new InvalidDataException(StructuralRegions.LoadError ?? "Structural-region corpus unavailable.");

    /// <summary>Scans the least attenuated spectrum; null when the study carries no nucleus/solvent to match on.</summary>
    public static RegionScan? Scan(PrimeStudy study, bool includeLaboratory)
    {
        int row = study.BSi.Length == study.Spectra.Length && study.BSi.Length > 0 ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
        var acquisition = study.Rows.Length > row ? study.Rows[row] : null;
        if (acquisition is null || string.IsNullOrWhiteSpace(acquisition.Nucleus) || string.IsNullOrWhiteSpace(acquisition.Solvent)) return null;
        var spectrum = new SpectrumData { ExperimentNumber = acquisition.Experiment, Ppm = study.Ppm.ToArray(), Intensity = study.Spectra[row].ToArray() };
        var info = new NumericExperimentInfo { Number = acquisition.Experiment, ObservedNucleus = acquisition.Nucleus, Solvent = acquisition.Solvent, TemperatureK = acquisition.TemperatureK, Title = acquisition.Title };
        return StructuralRegions.Scan(spectrum, info, study.Fingerprint, includeLaboratory);
    }

    /// <summary>Documented structures whose matched region (with its search padding) contains <paramref name="ppm"/>.</summary>
    public static PrimeCandidate[] AtPeak(RegionScan? scan, double ppm)
    {
        if (scan is null || scan.Error is not null) return [];
        var language = UiText.Language == "es" ? "es" : "en";
        var sources = StructuralRegions.Corpus?.Sources.ToDictionary(s => s.Id, StringComparer.Ordinal) ?? new Dictionary<string, RegionSource>();
        return scan.Matches.Where(m => ppm >= m.Region.MinPpm - m.Region.SearchPaddingPpm && ppm <= m.Region.MaxPpm + m.Region.SearchPaddingPpm)
            .OrderByDescending(m => m.TotalWindows == 0 ? 0 : (double)m.CompanionWindows / m.TotalWindows)
            .Select(m =>
            {
                sources.TryGetValue(m.Region.SourceId, out var source);
                return new PrimeCandidate(m.Region.Title(language), m.Region.Family, language == "es" ? m.Region.EvidenceEs : m.Region.EvidenceEn,
                    source is null ? m.Region.SourceId : $"{source.Title} ({source.Year}) {m.Region.SourceLocator}".Trim(), source?.Url,
                    language == "es" ? m.Region.CheckEs : m.Region.CheckEn)
                { DocumentedWindows = m.TotalWindows, MatchedWindows = m.CompanionWindows };
            }).ToArray();
    }

    /// <summary>Candidates at the signal <paramref name="ppm"/> of a projection band of the map; without a
    /// selected signal, at every peak of the whole band (each structure once).</summary>
    public static PrimeCandidate[] Band(PrimeStudy study, PrimeMap? map, int band, double? ppm)
    {
        if (map?.Projection is { } projection && (band < 0 || band >= projection.Bands.Length)) throw new ArgumentOutOfRangeException(nameof(band));
        var scan = Scan(study, false);
        if (ppm is double selected) return AtPeak(scan, selected);
        var peaks = map?.Projection?.Bands[band].Peaks.Select(p => p.Ppm) ?? [];
        return peaks.SelectMany(p => AtPeak(scan, p)).DistinctBy(c => c.Title).ToArray();
    }
}
