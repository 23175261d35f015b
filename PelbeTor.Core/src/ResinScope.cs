/*
 * Attaches reviewed resin roles from a saved job's peaks to summary result rows, and supplies
 * bilingual role labels and a scope note. Annotate matches each row to a peak by its 1-based
 * number and checks that the chemical shift still agrees before copying the role. A stale or
 * reordered table therefore fails instead of being mislabelled. Only a blank, unreviewed or resin
 * role can keep a signal in the resin summary.
 */
namespace PelbeTor.Core;

public static class ResinScope
{
    /// <summary>
    /// Annotate rejects any non-blank role that is not in this list.
    /// </summary>
    public static readonly string[] Roles = ["unreviewed", "resin", "reactive-diluent", "additive", "impurity", "solvent"];
    /// <summary>
    /// A blank role counts as unreviewed, so peaks that were never reviewed still contribute.
    /// </summary>
    public static bool CanContribute(string role) => role is null or "" or "unreviewed" or "resin";
    /// <summary>
    /// Any language other than "es" gets English, and a blank or unrecognised role gets the
    /// not-reviewed label.
    /// </summary>
    public static string Label(string role, string language) => role switch { "resin" => language == "es" ? "Resina · fracción soluble" : "Resin · soluble fraction", "reactive-diluent" => language == "es" ? "Diluyente reactivo" : "Reactive diluent", "additive" => language == "es" ? "Aditivo" : "Additive", "impurity" => language == "es" ? "Impureza" : "Impurity", "solvent" => language == "es" ? "Disolvente" : "Solvent", _ => language == "es" ? "Papel sin revisar" : "Role not reviewed" };
    public static string Note(string language) => language == "es" ? "ResinAtOnce caracteriza la fracción soluble y observable de la resina. No mide la masa de la red curada ni la fracción insoluble. Separe resina, diluyentes reactivos, aditivos, impurezas y disolvente; no se identifican por ppm automáticamente. Las masas y dispersidades son aparentes y dependen de la calibración y respuesta de la señal; PS/PPG y el modelo empírico no validan masas absolutas de resinas ramificadas. El promedio entre señales no es la distribución molecular de toda la formulación." : "ResinAtOnce characterizes the soluble, observable resin fraction. It does not measure the cured network mass or insoluble fraction. Separate resin, reactive diluents, additives, impurities and solvent; ppm does not assign these roles automatically. Masses and dispersities are apparent and depend on calibration and signal response; PS/PPG and the empirical model do not validate absolute masses of branched resins. Averaging signals does not give the whole formulation's molecular distribution.";
    public static CsvTable Annotate(CsvTable summary, IReadOnlyList<AnalysisJobPeak> peaks, string numberKey = "PeakNumber")
    {
        // With no peaks or no rows the table is returned unchanged. PeakNumber "2" selects
        // peaks[1]. A row shift of 3.46 against a saved 3.45 throws, because the gap exceeds
        // 0.0001. TryAdd keeps an inclusion flag the row already has, but a role that cannot
        // contribute always overwrites it with "0". Output columns keep their original order,
        // followed by each new key once.
        if (peaks.Count == 0 || !summary.HasRows) return summary; var annotatedRows = summary.Rows.Select(row => { var values = row.ToDictionary(p => p.Key, p => p.Value); if (!int.TryParse(row.GetValueOrDefault(numberKey), out var number) || number < 1 || number > peaks.Count) throw new InvalidDataException("Cannot map signal roles to result rows."); var peak = peaks[number - 1]; var shift = NativeAnalysisService.Read(row, "ChemicalShiftPpm"); if (!double.IsFinite(shift) || Math.Abs(shift - peak.Ppm) > 0.0001) throw new InvalidDataException("Signal position differs from the saved job; cannot apply a resin role."); if (peak.ResinRole is not (null or "") && !Roles.Contains(peak.ResinRole)) throw new InvalidDataException("Unknown resin signal role: " + peak.ResinRole); values["ResinSignalRole"] = peak.ResinRole ?? ""; values.TryAdd("IncludedInResinSummary", peak.IncludedInResinSummary ? "1" : "0"); if (!CanContribute(peak.ResinRole)) values["IncludedInResinSummary"] = "0"; ScientificResultPolicy.Apply(values); return (IReadOnlyDictionary<string, string>)values; }).ToArray(); return new(summary.Columns.Concat(annotatedRows.SelectMany(r => r.Keys)).Distinct().ToArray(), annotatedRows);
    }
}
