/*
 * Matches one observed chemical shift against a molecular-zone catalog for a normalized nucleus
 * and solvent, and derives the chemical families those zones and optional peak references support.
 * Find normalizes the inputs and keeps the zones whose padded window contains the shift, ranked by
 * distance. It asks PeakMatching for documentary references only when both nucleus and solvent are
 * known. Each family then gets a window count: CountDistinctMatches pairs observed shifts with
 * that family's distinct published-example windows. Bands applies the same nucleus and solvent
 * filter to choose zones for display, and every analysis Find returns carries GeometryLimit as its
 * shape guidance.
 */
using System.Globalization;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Analysis;

/// <summary>Bounded orientation of an observed shift into reviewed molecular zones.</summary>
public sealed record MolecularZoneAnalysis(
    double Ppm,
    string Nucleus,
    string Solvent,
    bool ContextComplete,
    IReadOnlyList<MolecularZoneMatch> Zones,
    IReadOnlyList<MolecularFamilyMatch> Families,
    IReadOnlyList<PeakMatch> DocumentaryMatches,
    string Summary,
    string ShapeGuidance)
{
    /// <summary>A ppm level zone never confirms shape, size or molecular identity by itself.</summary>
    public bool IsIdentityConfirmed => false;
}

/// <summary>Exact, source-attributed matching. All predicates are checked, not only the nucleus.</summary>
public static class MolecularZoneMatching
{
    /// <summary>
    /// Returned as ShapeGuidance by both return paths of Find, including the early one for an
    /// undeclared nucleus.
    /// </summary>
    public const string GeometryLimit =
        "La zona espectral orienta sobre grupos químicos y familias. Para forma y tamaño, confirma estructura y aporta semiejes o autovalores; una posición ppm o un D escalar no determina una geometría única. Las cadenas flexibles requieren un modelo equivalente revisado.";

    /// <summary>Accents and case never decide membership; claimed content remains otherwise unknown.</summary>
    public static string NormalizeSolvent(string? value)
    {
        // Names PeakMatching recognizes win; otherwise the input is lowercased and stripped to
        // letters and digits, so "Cyclohexane-d12" becomes "cyclohexaned12" and maps to "C6D12".
        // Anything unrecognized, including null, yields "".
        var normalized = PeakMatching.NormalizeSolvent(value);
        if (normalized.Length > 0) return normalized;
        var compact = new string((value ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return compact is "c6d12" or "cyclohexaned12" or "ciclohexanod12" ? "C6D12"
            : compact is "dmfd7" ? "DMF-d7" : "";
    }

    /// <summary>Reviewed zones deliberately used for band rendering; other matches remain available on demand.</summary>
    public static IReadOnlyList<MolecularZone> Bands(
        MolecularZoneCatalog catalog, string nucleus, string solvent)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var n = PeakMatching.NormalizeNucleus(nucleus);
        var s = NormalizeSolvent(solvent);
        // An undeclared nucleus yields no bands. Below, a zone with no solvents applies even when
        // no solvent is declared, but a solvent-specific zone needs a declared solvent that
        // normalizes to the same value.
        if (n.Length == 0) return [];
        return catalog.Zones.Where(z => z.DisplayBand
            && PeakMatching.NormalizeNucleus(z.Nucleus) == n
            && (z.Solvents.Length == 0
                || (s.Length > 0 && z.Solvents.Any(v => NormalizeSolvent(v) == s))))
            .ToArray();
    }

    /// <summary>
    /// The returned analysis is marked complete only when both nucleus and solvent normalize to
    /// non-empty values; an unknown solvent still yields solvent-independent zones.
    /// </summary>
    public static MolecularZoneAnalysis Find(
        MolecularZoneCatalog catalog, double ppm, string nucleus, string solvent,
        IReadOnlyList<double>? observedPpm = null, PeakCatalog? peakCatalog = null,
        bool includeLaboratory = false
    )
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Non-finite input is rejected before any matching, so every later range comparison works
        // on real numbers.
        if (!double.IsFinite(ppm)) throw new ArgumentOutOfRangeException(nameof(ppm));
        if (observedPpm?.Any(p => !double.IsFinite(p)) == true) {
            throw new ArgumentException("Las posiciones observadas deben ser finitas.", nameof(observedPpm));
        }
        var n = PeakMatching.NormalizeNucleus(nucleus);
        var s = NormalizeSolvent(solvent);
        var complete = n.Length > 0 && s.Length > 0;
        // The solvent is still reported here, but no zones, families or references are computed.
        if (n.Length == 0) {
            return new MolecularZoneAnalysis(ppm, "", s, false,
                Array.Empty<MolecularZoneMatch>(), Array.Empty<MolecularFamilyMatch>(),
                Array.Empty<PeakMatch>(), "Declara ¹H o ¹³C para consultar zonas moleculares.",
                GeometryLimit);
        }

        // The padded window is widened by 1e-12 to absorb floating-point error: a 1.0–2.0 zone
        // with 0.1 padding accepts 0.9 through 2.1. Results sort by distance, then by zone id
        // ordinally, so ties have a stable order.
        var matches = catalog.Zones.Where(z => PeakMatching.NormalizeNucleus(z.Nucleus) == n
            && (z.Solvents.Length == 0 || (s.Length > 0 && z.Solvents.Any(v => NormalizeSolvent(v) == s)))
            && ppm >= z.MinPpm - z.SearchPaddingPpm - 1e-12
            && ppm <= z.MaxPpm + z.SearchPaddingPpm + 1e-12)
            .Select(z => {
                var source = catalog.Sources[z.SourceId];
                // Zero inside the unpadded range, positive only in the padding: for a 1.0–2.0
                // zone, 2.05 gives 0.05.
                var distance = Distance(z, ppm);
                var evidence = z.Kind == "published_example" ? "Ejemplo publicado"
                    : z.Kind == "operational_orientation" ? "Ventana orientativa" : "Zona orientativa";
                return new MolecularZoneMatch(z, source, distance, complete,
                    $"{evidence} · {z.Label} · {z.MinPpm.ToString("G5", CultureInfo.InvariantCulture)}–{z.MaxPpm.ToString("G5", CultureInfo.InvariantCulture)} ppm{(complete ? "" : " · disolvente pendiente")}");
            })
            .OrderBy(z => z.DistancePpm).ThenBy(z => z.Zone.Id, StringComparer.Ordinal)
            .ToArray();

        // References need a solvent, so they are skipped when the context is incomplete or no peak
        // catalog is given.
        var references = complete && peakCatalog is not null
            ? PeakMatching.Find(peakCatalog, ppm, n, s, observedPpm, includeLaboratory)
            : Array.Empty<PeakMatch>();

        var families = catalog.Families.Values
            // A manual topic is documentation, not an automatically assignable group.
            .Where(f => !f.ManualTopicOnly)
            .Select(f => {
                var zones = matches.Where(z => z.Zone.FamilyIds.Contains(f.Id, StringComparer.Ordinal))
                    .ToArray();
                // A reference supports the family when its region group is listed exactly or
                // begins with one of the family's prefixes.
                var documents = references.Where(m =>
                    f.DocumentaryGroups.Contains(m.Region.Group, StringComparer.Ordinal)
                    || f.DocumentaryGroupPrefixes.Any(prefix =>
                        m.Region.Group.StartsWith(prefix, StringComparison.Ordinal))).ToArray();
                // These windows are not limited to the current ppm; they are all of the family's
                // published examples for this nucleus and solvent. Grouping by bounds makes
                // duplicate windows count once.
                var distinct = catalog.Zones.Where(z => z.FamilyIds.Contains(f.Id, StringComparer.Ordinal)
                    && z.Kind == "published_example"
                    && PeakMatching.NormalizeNucleus(z.Nucleus) == n
                    && (z.Solvents.Length == 0
                        || (s.Length > 0 && z.Solvents.Any(v => NormalizeSolvent(v) == s))))
                    .GroupBy(z => (z.MinPpm, z.MaxPpm))
                    .ToArray();
                // The queried shift is always among the points; duplicates are removed so one
                // shift cannot fill two windows.
                var points = observedPpm?.Append(ppm).Distinct().ToArray() ?? [ppm];
                var observedWindows = CountDistinctMatches(distinct.Select(g => g.First()).ToArray(), points);
                var completeness = distinct.Length;
                // Without published windows, the count falls back to the documentary match with
                // the most matched companions, preferring fewer expected companions on a tie.
                if (documents.Length > 0 && completeness == 0) {
                    var document = documents.OrderByDescending(d => d.MatchedCompanionCount)
                        .ThenBy(d => d.ExpectedCompanionCount).First();
                    observedWindows = document.MatchedCompanionCount;
                    completeness = document.ExpectedCompanionCount;
                }
                // The summary names documentary evidence first, then a published example, then a
                // chemical-environment orientation, and adds the count only when there are windows
                // to count.
                return new MolecularFamilyMatch(f, Array.AsReadOnly(zones), Array.AsReadOnly(documents),
                    observedWindows, completeness,
                    $"{f.Label} · {(documents.Length > 0 ? "coincidencia documental" : zones.Any(z => z.Zone.Kind == "published_example") ? "compatible con ejemplo publicado" : "orientación por entorno químico")}{(completeness > 0 ? $" · {observedWindows}/{completeness} ventanas observadas" : "")}. {f.Interpretation}");
            })
            .Where(f => f.SupportingZones.Count > 0 || f.SupportingReferences.Count > 0)
            // A named, observed molecule is stronger than a broad topical family even
            // when the topic has more window-level label incidence.
            .OrderByDescending(f => f.SupportingReferences.Count > 0)
            .ThenByDescending(f => f.SupportingZones.Any(z => z.Zone.Kind == "published_example"))
            .ThenByDescending(f => f.MatchedWindowCount)
            .ThenBy(f => f.Family.Label, StringComparer.Ordinal)
            .ToArray();
        // Labels appear once each, in the distance order of the matches.
        var summary = matches.Length == 0 ? "Sin zona orientativa para esta posición y núcleo."
            : string.Join(" · ", matches.Select(m => m.Zone.Label).Distinct());
        if (!complete) summary += " · Declara disolvente para contrastar ejemplos y moléculas concretas.";
        return new MolecularZoneAnalysis(ppm, n, s, complete,
            Array.AsReadOnly(matches), Array.AsReadOnly(families), references, summary, GeometryLimit);
    }

    private static double Distance(MolecularZone z, double ppm)
        => ppm < z.MinPpm ? z.MinPpm - ppm : ppm > z.MaxPpm ? ppm - z.MaxPpm : 0;

    /// <summary>Number of distinct reviewed windows covered by exact observed shifts.</summary>
    private static int CountDistinctMatches(MolecularZone[] windows, double[] observations)
    {
        // A maximum bipartite matching by augmenting paths: assigned holds the window index each
        // point serves, or -1. With windows A 1–2 and B 1.5–3 and points 1.8 and 2.5, A takes 1.8.
        // B then tries 1.8, fails to move A elsewhere, and takes 2.5, giving 2.
        var assigned = new int[observations.Length];
        Array.Fill(assigned, -1);
        bool Assign(int window, bool[] visited)
        {
            for (var point = 0; point < observations.Length; point++) {
                // Points already tried on this path and points outside the padded window are
                // skipped.
                if (visited[point] || observations[point] < windows[window].MinPpm
                    - windows[window].SearchPaddingPpm - 1e-12
                    || observations[point] > windows[window].MaxPpm
                    + windows[window].SearchPaddingPpm + 1e-12) continue;
                visited[point] = true;
                // A taken point is claimed only if its current window can be moved to another
                // point. Otherwise the search tries the next point.
                if (assigned[point] >= 0 && !Assign(assigned[point], visited)) continue;
                assigned[point] = window;
                return true;
            }
            return false;
        }
        var count = 0;
        for (var window = 0; window < windows.Length; window++) {
            // Each window starts a fresh search, so earlier assignments can be rearranged but are
            // never lost.
            var visited = new bool[observations.Length];
            if (Assign(window, visited)) count++;
        }
        return count;
    }
}
