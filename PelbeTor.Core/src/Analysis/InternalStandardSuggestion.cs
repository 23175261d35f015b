/*
 * Proposes which observed 1H peaks could belong to catalog internal standards in a given solvent,
 * attaching warnings that tell the user what still needs confirming. Find keeps definitions
 * listing the canonical solvent, pairs each with every peak within its search radius of any listed
 * shift, and ranks the candidates; MatchesLabel supplies the label-agreement flag that ranks
 * first.
 */
using PelbeTor.Core.Storage;
using System.Text.RegularExpressions;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// A measured peak; Diffusion, RSquared and AcquisitionId are optional, and the default
/// IncludedPointCount of zero triggers the few-points warning.
/// </summary>
public sealed record InternalStandardObservedPeak(
    int Index,
    double Ppm,
    string Label = "",
    double? Diffusion = null,
    double? RSquared = null,
    int IncludedPointCount = 0,
    string AcquisitionId = "");

public sealed record InternalStandardCandidate(
    InternalStandardDefinition Definition,
    InternalStandardObservedPeak Peak,
    bool LabelMatches,
    bool HasQuantitativeReference,
    string Status,
    string[] Warnings);

public static class InternalStandardSuggestion
{
    public static IReadOnlyList<InternalStandardCandidate> Find(InternalStandardCatalog catalog, string nucleus, string solvent,
        IReadOnlyList<InternalStandardObservedPeak> peaks)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(peaks);
        // Returns an empty list rather than throwing for a non-1H nucleus or a solvent that does
        // not normalize to a known name.
        if (PeakMatching.NormalizeNucleus(nucleus) != "1H") return [];
        var canonicalSolvent = InternalStandardCatalog.NormalizeSolvent(solvent);
        if (canonicalSolvent.Length == 0) return [];
        var candidates = new List<InternalStandardCandidate>();
        foreach (var entry in catalog.Definitions.Where(d => d.Solvents.Contains(canonicalSolvent, StringComparer.Ordinal)))
            foreach (var peak in peaks.Where(p => double.IsFinite(p.Ppm) && entry.ShiftsPpm.Any(shift => Math.Abs(p.Ppm - shift) <= entry.SearchRadiusPpm + 1e-12)))
            {
                var label = MatchesLabel(entry, peak.Label);
                var warnings = new List<string> { "Candidata por posición y contexto; confirme la identidad y la composición de la muestra." };
                if (entry.Id == "ttms-lab") warnings.Add("TTMS es una etiqueta de laboratorio ambigua: confirme el frasco o CAS; no es automáticamente TTMS-Si ni TTMS-O.");
                if (Math.Abs(peak.Ppm) <= .05) warnings.Add("La señal de 0 ppm no distingue por sí sola TMS, TSP, DSS o siliconas.");
                if (!entry.HasQuantitativeReference) warnings.Add("Solo referencia de desplazamiento: introduzca D o Rh calibrado en la matriz antes de corregir.");
                if (entry.LaboratoryValue) warnings.Add("Valor operativo del laboratorio, sin incertidumbre validada universal.");
                // R² is checked only when the fit supplied one.
                if (peak.RSquared is { } r && r < .98) warnings.Add("R² menor de 0,98: revise ruido, solapamiento y ajuste del patrón.");
                if (peak.IncludedPointCount < 4) warnings.Add("Menos de cuatro puntos útiles; la atenuación del patrón necesita revisión.");
                if (String.IsNullOrWhiteSpace(peak.AcquisitionId)) warnings.Add("Falta asociación a una rampa: no permite una corrección interna entre experimentos distintos.");
                candidates.Add(new(entry, peak, label, entry.HasQuantitativeReference,
                    entry.HasQuantitativeReference ? "Candidata · confirmar y revisar" : "Candidata · D/Rh por calibrar", warnings.ToArray()));
            }
        // Label matches come first, then the ttms-lab entry, then entries with a quantitative
        // reference, with id and shift as tie-breakers.
        return candidates.OrderByDescending(c => c.LabelMatches).ThenByDescending(c => c.Definition.Id == "ttms-lab").ThenByDescending(c => c.HasQuantitativeReference)
            .ThenBy(c => c.Definition.Id, StringComparer.Ordinal).ThenBy(c => c.Peak.Ppm).ToArray();
    }

    private static bool MatchesLabel(InternalStandardDefinition definition, string label)
    {
        if (String.IsNullOrWhiteSpace(label)) return false;
        var value = label.Trim();
        // Case-insensitive whole-term match not bordered by ASCII letters or digits, so "TMS" is
        // found in "TMS peak" but not inside "TTMS".
        bool WholeText(string expected) => Regex.IsMatch(value, "(?<![A-Za-z0-9])" + Regex.Escape(expected) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        if (WholeText(definition.Identity) || WholeText(definition.Name)) return true;
        // Fallback acronyms exist for only four fixed ids.
        var acronym = definition.Id switch { "ttms-lab" => "TTMS", "tms" => "TMS", "tsp" => "TSP", "dss" => "DSS", _ => "" };
        return acronym.Length > 0 && Regex.IsMatch(value, "(?<![A-Za-z0-9])" + Regex.Escape(acronym) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
    }
}
