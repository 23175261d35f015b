/*
 * Builds tentative, non-exclusive assignments for a selected DOSY projection band by comparing its
 * ppm maxima with tabulated structural regions and internal reference shifts. Suggest checks the
 * band's peaks against the map's ppm axis and exclusion mask, and narrows them to one cross-peak
 * when one is given. It then proceeds only for 1H data with a recognised solvent. Each region
 * group touched by a point gets a one-to-one pairing of its windows with the band's peaks, which
 * sets the matched count and the companion labels; reference entries are matched by a search
 * radius instead.
 */
namespace PelbeTor.Core;

/// <summary>
/// MatchedWindows counts the tabulated windows or shifts that found a peak, and DocumentedWindows
/// counts all that exist for the entry, so 2 of 3 means one window had no peak.
/// </summary>
public sealed record DosyBandHypothesis(
    string Id,
    string Title,
    string Evidence,
    string Conditions,
    string Source,
    string Url,
    double[] Ppm,
    int MatchedWindows,
    int DocumentedWindows)
{
    /// <summary>
    /// Category feeds DosyPolymerContext.Priority, which is the first key in the ordering of
    /// Suggest's results.
    /// </summary>
    public string Category { get; init; } = "impurity";
    public string Group { get; init; } = "";
    public string PolymerInterpretation { get; init; } = "";
}

public static class DosyBandAdvice
{
    public static DosyBandHypothesis[] Suggest(
        DosyMapResult map,
        DosyProjectionBand band,
        DosyCrossPeak? cross,
        string language)
    {
        // Drops non-finite ppm, columns outside the ppm axis and masked columns. A column past the
        // end of Excluded counts as not masked, and only the first peak per column is kept.
        var peaks = band.Peaks
            .Where(p => double.IsFinite(p.Ppm) && p.Column >= 0 && p.Column < map.Ppm.Length
                && (p.Column >= map.Excluded.Length || !map.Excluded[p.Column]))
            .DistinctBy(p => p.Column)
            .ToArray();
        // A cross-peak that is not among the filtered peaks yields no advice at all, rather than
        // advice for the whole band.
        if (cross is not null && !peaks.Contains(cross)) return [];
        var points = cross is null ? peaks : [cross];
        var solvent = StructuralRegions.SolventKey(map.Calibration.GetValueOrDefault("Solvent", ""));
        var nucleus = StructuralRegions.NucleusKey(map.Calibration.GetValueOrDefault("ObservedNucleus", ""));
        // Region and reference shifts are keyed by nucleus and solvent, so without 1H and a
        // solvent nothing can be compared.
        if (nucleus != "1H" || string.IsNullOrWhiteSpace(solvent)) return [];
        var runtime = new List<DosyBandHypothesis>();
        var corpus = StructuralRegions.Corpus;
        if (corpus is not null)
        {
            var allRegions = corpus.Regions.Where(r => r.RuntimeCandidate && !r.IsLaboratory && r.Nucleus == nucleus
                && StructuralRegions.SolventKey(r.Solvent) == solvent).ToArray();
            // A group qualifies when any one of its regions covers a point, but the group is then
            // scored using all of its regions.
            var matchedGroups = allRegions.Where(r => points.Any(p => DosyBandAdvice.Matches(r, p)))
                .GroupBy(r => r.Group, StringComparer.Ordinal);
            foreach (var group in matchedGroups)
            {
                // Takes every window of the group, including those with no peak, so that unmatched
                // companions can still be listed. The Id and source come from the first window.
                var all = allRegions.Where(r => r.Group == group.Key).ToArray();
                var r = all[0];
                // Single throws unless exactly one source has this Id.
                var source = corpus.Sources.Single(s => s.Id == r.SourceId);
                // Indexed by position in peaks, not by map column; each entry holds the window
                // currently holding that peak, or -1.
                int[] competition = Enumerable.Repeat(-1, peaks.Length).ToArray();
                // Searches for an augmenting path so that each peak serves at most one window.
                // Example: window A covers 1.28 and 1.33 ppm and window B covers only 1.28; A
                // first takes 1.28, then B claims 1.28 and A is moved to 1.33, so both windows
                // count.
                bool Augment(int window, bool[] visited)
                {
                    for (int column = 0; column < peaks.Length; column++)
                    {
                        if (visited[column] || !DosyBandAdvice.Matches(all[window], peaks[column])) continue;
                        visited[column] = true;
                        if (competition[column] < 0 || Augment(competition[column], visited))
                        {
                            competition[column] = window;
                            return true;
                        }
                    }
                    return false;
                }
                // Each window starts with a fresh visited set; a window that finds no free path
                // stays unmatched.
                for (int i = 0; i < all.Length; i++) Augment(i, new bool[peaks.Length]);
                // A window is marked as the compatible maximum only when the final pairing
                // assigned it a peak; the others are flagged for checking, not as absent.
                string companions = string.Join("; ", all.Select((region, window) =>
                    DosyBandAdvice.Describe(region) + (competition.Contains(window)
                        ? (language == "es" ? " [máximo compatible]" : " [compatible maximum]")
                        : (language == "es" ? " [por comprobar]" : " [check companion]"))));
                // When a polymer context exists for the group, it supplies the title, category and
                // interpretation; otherwise the entry stays an impurity.
                var polymer = DosyPolymerContext.For(group.Key, language);
                runtime.Add(new DosyBandHypothesis(
                "REGION_" + r.Id,
                polymer?.Title ?? r.Title(language),
                string.Join("\n", group.Select(g => language == "es" ? g.EvidenceEs : g.EvidenceEn).Distinct()),
                (language == "es"
                    ? "Hipótesis no exclusiva. " + string.Join(" ", group.Select(g => g.CheckEs).Distinct()) + "\n"
                      + "Señales tabuladas que comprobar en la banda: " + companions + "\n"
                      + "Por comprobar no significa ausente: la lista de máximos puede omitir señales débiles o solapadas. " + source.Conditions
                    : "Non-exclusive hypothesis. " + string.Join(" ", group.Select(g => g.CheckEn).Distinct()) + "\n"
                      + "Tabulated companion signals to check in the band: " + companions + "\n"
                      + "Check companion does not mean absent: the maxima list can miss weak or overlapping signals. " + source.Conditions),
                source.Title + " · " + source.Id + " · " + source.Doi,
                source.Url,
                points.Where(p => group.Any(g => DosyBandAdvice.Matches(g, p))).Select(p => p.Ppm).ToArray(),
                competition.Count(w => w >= 0),
                all.Length)
                {
                    Category = polymer?.Category ?? "impurity",
                    Group = group.Key,
                    PolymerInterpretation = polymer?.Interpretation ?? ""
                });
            }
        }
        // The conditional applies to the whole OR, so laboratory values are kept only for the
        // cdcl3 entry, and any kept entry must list the current solvent.
        foreach (var reference in InternalReferenceCatalogue.All.Where(r => !r.LaboratoryValue || r.Id == "cdcl3"
            ? r.Solvents.Any(s => StructuralRegions.SolventKey(s) == solvent) : false))
        {
            // Each point within SearchRadiusPpm of any tabulated shift counts, for example 7.27
            // ppm against 7.26 ppm with a 0.02 radius.
            var matched = points.Where(p => reference.ShiftsPpm.Any(s => Math.Abs(p.Ppm - s) <= reference.SearchRadiusPpm)).ToArray();
            if (matched.Length == 0) continue;
            runtime.Add(new DosyBandHypothesis(
                "REF_" + reference.Id,
                reference.Name,
                language == "es" ? reference.EvidenceEs : reference.EvidenceEn,
                (language == "es"
                    ? "Coincidencia de ppm; no confirma presencia ni autoriza calibración. "
                    : "ppm match; does not confirm presence or authorize calibration. ")
                    + (language == "es" ? reference.ConditionsEs : reference.ConditionsEn),
                string.Join(" · ", reference.Sources),
                reference.Sources.FirstOrDefault(s => s.StartsWith("https://", StringComparison.Ordinal)),
                matched.Select(p => p.Ppm).ToArray(),
                reference.ShiftsPpm.Count(s => peaks.Any(p => Math.Abs(s - p.Ppm) <= reference.SearchRadiusPpm)),
                reference.ShiftsPpm.Length)
            {
                Category = "reference",
                Group = reference.Id
            });
        }
        // Orders by category priority, then by more matched windows, then by ordinal Id so that
        // ties keep a stable order.
        return runtime.OrderBy(r => DosyPolymerContext.Priority(r.Category)).ThenByDescending(r => r.MatchedWindows)
            .ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The bounds are inclusive and padded on both sides: 1.20–1.30 ppm with 0.02 padding accepts
    /// 1.18 to 1.32.
    /// </summary>
    internal static bool Matches(StructuralRegion r, DosyCrossPeak p)
        => p.Ppm >= r.MinPpm - r.SearchPaddingPpm && p.Ppm <= r.MaxPpm + r.SearchPaddingPpm;
    /// <summary>
    /// G5 trims trailing zeros, so 1.20–1.30 with multiplicity t prints as "1.2–1.3 ppm (t)". A
    /// zero-width region prints one value.
    /// </summary>
    internal static string Describe(StructuralRegion a)
        => $"{a.MinPpm:G5}" + (a.MinPpm == a.MaxPpm ? "" : $"–{a.MaxPpm:G5}") + " ppm"
           + (string.IsNullOrEmpty(a.PublishedMultiplicity) ? "" : " (" + a.PublishedMultiplicity + ")");

    /// <summary>
    /// Returns one localized guidance document; any language other than "es" gets English.
    /// </summary>
    public static AssistantDocument[] Documents(string language)
        => [new AssistantDocument("PROJECTION_interpretation", language == "es"
            ? "Bandas y picos de cruce: hipótesis, no identificación"
            : "Bands and cross-peaks: hypotheses, not identification", language == "es"
            ? "El ajuste conjunto de gaussianas sobre la proyección original en log10(D o M) es descriptivo. Seleccionar una banda muestra su contribución estimada y máximos en ppm; los cruces no son correlaciones de enlace COSY/HSQC. Co-difusión no demuestra que las señales sean de una sola molécula. Revise residuo, solapamiento, bordes, atenuaciones y condiciones del catálogo. El número de gaussianas no es el número de especies. Las fracciones de área son de señal, no molares. En ZenteTix la masa es aparente. La salida discreta se conserva como soporte sin anchura gaussiana física."
            : "Joint Gaussian fitting of the original projection in log10(D or M) is descriptive. Selecting a band shows its estimated contribution and ppm maxima; these cross-peaks are not COSY/HSQC bond correlations. Co-diffusion does not prove a single molecule. Review residuals, overlap, boundaries, attenuations and catalogue conditions. Gaussian count is not species count. Area fractions describe signal, not mole fractions. ZenteTix mass is apparent. Discrete output remains support, without a physical Gaussian width.",
            "DOSY_PROJECTION_0.39.0.md; GNAT: https://doi.org/10.1002/mrc.4717; Evans et al.: https://doi.org/10.1021/acs.analchem.7b05032",
            "local_projection_guidance")];
}
