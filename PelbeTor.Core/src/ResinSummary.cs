/*
 * Builds the Spanish resin summary table from batch report entries, one row per group of entries
 * that share project, sample, data root, process number, protocol, internal-reference status,
 * measurement condition, convection output, selection mode and assignment version. For each group
 * it pools the summary rows of completed runs and splits them with IsIncluded and the eligibility
 * checks into counted subsets. Those subsets feed mean ± sample SD cells, counts and a prioritised
 * status text. After all groups are built, rows with clashing display names get a disambiguating
 * suffix, and unreviewed-role counts are appended to the status. Numbers are parsed with the
 * invariant culture and printed with Spanish decimal commas.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Applies the single scientific policy used by summary and export.</summary>
public static class ResinSummary
{
    /// <summary>
    /// Public notes describing the averaging and σ rules; Create itself never references them.
    /// </summary>
    public const string MethodNote = "Media ± desviación típica muestral de las señales incluidas en el resumen de las rampas completadas, con igual peso por señal. Las señales independientes conservan sus resultados, pero no entran en estas medias, desviaciones ni extremos. El rango es mínimo–máximo de MWav, no un intervalo de confianza. Se conserva el detalle por rampa; el resumen no demuestra ausencia de convección.";
    public const string SigmaNote = "σ usa el método log10 sobre el mismo soporte que Đ (umbral del 1 % del máximo por defecto). El criterio efectivo figura en la cobertura. Se conservan σ sin umbral, σ relativa, momentos y fracción de señal retenida por señal. Los resultados históricos sin umbral se identifican y no se mezclan con los filtrados. Este filtro no valida el rango molecular; σ sigue siendo un indicador empírico, no la desviación molecular convencional.";

    /// <summary>
    /// Rows that carry the filtered σ column use it, and older rows fall back to the unfiltered
    /// one; SigmaCriterion tests the same key, so label and value always come from the same column.
    /// </summary>
    public static string SigmaKey(IReadOnlyDictionary<string, string> row) =>
        row.ContainsKey("SigmaLogFilteredDa") ? "SigmaLogFilteredDa" : "SigmaLogDa";

    public static bool IsIncluded(IReadOnlyDictionary<string, string> row)
    {
        // The role check runs before the membership flag, so a row whose role cannot contribute is
        // excluded even when its flag says "1".
        if (row is not null && !ResinScope.CanContribute(row.GetValueOrDefault("ResinSignalRole"))) return false;
        // A null row or a missing flag counts as included.
        if (row is null || !row.TryGetValue("IncludedInResinSummary", out var value)) return true;
        // The flag is trimmed and compared case-insensitively; any other text throws, which aborts
        // the whole Create call.
        return value.Trim().ToLowerInvariant() switch { "1" or "true" => true, "0" or "false" => false, _ => throw new InvalidDataException($"Invalid report membership: {value}") };
    }

    public static string SigmaCriterion(IReadOnlyDictionary<string, string> row)
    {
        // Rows without the filtered column are labelled historical, whatever threshold they carry.
        if (!row.ContainsKey("SigmaLogFilteredDa")) return "Sin umbral (histórico)";
        var threshold = Number(row, "SigmaLogRelativeThreshold");
        if (!double.IsFinite(threshold) || threshold < 0 || threshold > 1) return "Umbral no documentado";
        // The threshold is a fraction: 0.01 formats as "1,0000", loses trailing zeros and the
        // comma, and becomes "Umbral 1 %"; 0.025 becomes "Umbral 2,5 %".
        return $"Umbral {Format(threshold * 100, 4).TrimEnd('0').TrimEnd(',')} %";
    }

    private static string AssignmentKey(BatchReportEntry entry)
    {
        // Each summary row without a version counts as "historical"; an entry with no results
        // yields just "historical", and results with no summary rows yield an empty key.
        var versions = entry.Results?.Summary.Rows.Select(r => r.GetValueOrDefault("ComponentAssignmentVersion", "historical")).Distinct() ?? ["historical"];
        var key = string.Join("/", versions);
        // Censored valley-basin assignments get their own marker, so such runs never share a group
        // with other runs of the same version.
        return entry.Results?.Components.Rows.Any(r => r.GetValueOrDefault("ComponentAssignmentMethod") == "valley-basin-native-v2-censored") == true
            ? $"{key}/valley-basin-native-v2-censored"
            : key;
    }

    /// <summary>Distinguishes projects on the same resin when one root has several processed datasets.</summary>
    internal static string ProcessingSuffix(BatchReportEntry entry, IReadOnlyList<BatchReportEntry> entries)
    {
        // Siblings are entries with a different process number under the same source root,
        // compared case-insensitively; when such entries exist, each entry on that root gets a " ·
        // pdata/N" suffix.
        var root = SourceRoot(entry.Project);
        var siblings = entries.Any(other => other.Project.Sample.ProcessNumber != entry.Project.Sample.ProcessNumber
            && SourceRoot(other.Project).Equals(root, StringComparison.OrdinalIgnoreCase));
        return siblings ? $" · pdata/{entry.Project.Sample.ProcessNumber.ToString(CultureInfo.InvariantCulture)}" : "";
    }

    public static CsvTable Create(IReadOnlyList<BatchReportEntry> entries)
    {
        var rows = new List<IReadOnlyDictionary<string, string>>();
        // Tuple items are read by position below: 1 project name, 2 sample name, 5 protocol, 6
        // internal-reference status, 7 condition, 8 output directory (set only when calibration
        // has ConvectionState, so each such run stays separate), 9 "component" or "global", 10
        // assignment key.
        foreach (var group in entries.GroupBy(e => (e.Project.Name, e.Project.SampleName, Path.GetFullPath(string.IsNullOrWhiteSpace(e.Project.Sample.DataRoot) ? "." : e.Project.Sample.DataRoot).ToUpperInvariant(), e.Project.Sample.ProcessNumber, MolecularCalibration.ProtocolKey(e.Project), InternalReferenceStatus.Applied(e.Results?.Calibration.Rows.FirstOrDefault(), e.Project.Sample), ResinSummary.ConditionKey(e), e.Results is not null && e.Results.Calibration.Columns.Contains("ConvectionState") ? e.Results.OutputDirectory : "", e.Results is not null && e.Results.Summary.Columns.Contains("SelectedComponentNumber") ? "component" : "global", AssignmentKey(e))))
        {
            // Only runs whose status is exactly "Completado" and that have results contribute
            // values.
            var completed = group.Where(e => e.Results is not null && e.Run.Status == "Completado").ToArray();
            // The unfiltered pool is kept so that independent signals can still be counted.
            var signalsAll = completed.SelectMany(e => e.Results!.Summary.Rows).ToArray();
            // Eligible included signals feed MWav, range, Đ and σ, while the descriptor subset on
            // the next line feeds D, Rh and MWpico.
            var signals = signalsAll.Where(IsIncluded).Where(ScientificResultPolicy.Eligible).ToArray();
            var descriptors = signalsAll.Where(IsIncluded).Where(ScientificResultPolicy.DescriptorEligible).ToArray();
            // Included signals that fail result eligibility; the quality count below does the same
            // against descriptor eligibility.
            var blocked = signalsAll.Where(IsIncluded).Count() - signals.Length;
            var unknownResponse = signalsAll.Where(IsIncluded).Count(r => r.GetValueOrDefault("SignalResponseBasis") == "unknown");
            var qualityBlocked = signalsAll.Where(IsIncluded).Count() - descriptors.Length;
            // A row with no role counts as unreviewed.
            var unreviewed = signalsAll.Where(IsIncluded).Count(r => r.GetValueOrDefault("ResinSignalRole", "unreviewed") == "unreviewed");
            // A NaN or zero selected component number counts as unselected, so a multi-Gaussian
            // signal without a selected component marks the whole group as a mixture.
            var mixture = signals.Any(r => Number(r, "GaussianComponentCount") > 1 && !(Number(r, "SelectedComponentNumber") > 0)
                || r.GetValueOrDefault("ComponentSelectionPolicy") == "global-unresolved");
            var boundarySignals = signals.Count(r => Number(r, "BoundarySignalFraction") > 0);
            // Non-finite or unparsable values are dropped, so a column's cell may summarise fewer
            // values than the signal count.
            double[] Values(string key) => [.. signals.Select(r => Number(r, key)).Where(double.IsFinite)];
            double[] Descriptors(string key) => [.. descriptors.Select(r => Number(r, key)).Where(double.IsFinite)];
            var mw = Values("AverageMolecularWeightDa");
            var bases = signals.Select(SigmaCriterion).Distinct().ToArray();
            var basis = bases.Length == 0 ? "Sin resultados" : bases.Length == 1 ? bases[0] : "Métodos distintos: recalcular";
            // σ is summarised only when every eligible signal shares one documented criterion;
            // mixed criteria leave σ empty, so its cell shows "—".
            var sigma = bases.Length == 1 && basis != "Umbral no documentado"
                ? [.. signals.Select(r => Number(r, SigmaKey(r))).Where(double.IsFinite)] : Array.Empty<double>();
            var resin = string.IsNullOrWhiteSpace(group.Key.Item1) ? group.Key.Item2 : $"{group.Key.Item1} · {group.Key.Item2}";
            // The suffix is decided from the group's first entry, checked against all entries
            // rather than only those in the group.
            resin += ProcessingSuffix(group.First(), entries);
            // The mixture tag replaces the component tag.
            if (mixture) resin += " [MEZCLA: global]";
            else if (group.Key.Item9 == "component") resin += " [componente]";
            if (group.Key.Item8.Length > 0) resin += " [flujo: condicional]";
            if (group.First().Project.ControlMolecularOrigin is not null) resin += " [control medido]";
            // Only a false status adds the tag.
            if (group.Key.Item6 is false) resin += " [sin ref. interna]";
            var calibration = group.First().Project.Settings.CustomCalibration;
            // Comparison-only takes precedence over absolute in the calibration tag.
            if (calibration is not null) resin += $" · {calibration.Name}{(calibration.ComparisonOnly ? " [COMPARACIÓN]" : calibration.IsAbsolute ? " [G absoluto]" : "")}";
            // Estado checks its cases in order: unknown molecular response, quality-blocked
            // signals, historical convergence, no included signals, mixture, complete (possibly
            // with boundary signals), and otherwise partial.
            rows.Add(new Dictionary<string, string> { [DisplayColumns[0]] = resin,
                [DisplayColumns[1]] = Describe(Descriptors("AverageObservedDiffusion_1e9m2s"), 2),
                [DisplayColumns[2]] = Describe(Descriptors("AverageHydrodynamicRadiusAngstrom"), 1),
                [DisplayColumns[3]] = Describe(mw, 0),
                [DisplayColumns[4]] = Describe(Descriptors("PrimaryMolecularWeightDa"), 0),
                [DisplayColumns[5]] = mw.Length == 0 ? "—" : $"{Format(mw.Min(), 0)}–{Format(mw.Max(), 0)}",
                [DisplayColumns[6]] = Describe(Values("PDI"), 2),
                [DisplayColumns[7]] = Describe(sigma, 0),
                ["Rampas"] = $"{completed.Length}/{group.Count()}",
                ["Señales"] = signals.Length.ToString(CultureInfo.InvariantCulture),
                ["Señales independientes"] = (signalsAll.Length - signalsAll.Where(IsIncluded).Count()).ToString(CultureInfo.InvariantCulture),
                ["Señales bloqueadas"] = blocked.ToString(CultureInfo.InvariantCulture),
                ["Señales descriptivas"] = descriptors.Length.ToString(CultureInfo.InvariantCulture),
                ["Señales D válidas"] = Descriptors("AverageObservedDiffusion_1e9m2s").Length.ToString(CultureInfo.InvariantCulture),
                ["Señales Rh válidas"] = Descriptors("AverageHydrodynamicRadiusAngstrom").Length.ToString(CultureInfo.InvariantCulture),
                ["Señales sin respuesta molecular"] = unknownResponse.ToString(CultureInfo.InvariantCulture),
                ["Señales bloqueadas por calidad"] = qualityBlocked.ToString(CultureInfo.InvariantCulture),
                ["Papel sin revisar"] = unreviewed.ToString(CultureInfo.InvariantCulture),
                ["Condiciones"] = group.Key.Item7,
                ["Referencia interna"] = InternalReferenceStatus.Label(group.Key.Item6, "es"),
                ["σ válidas"] = sigma.Length.ToString(CultureInfo.InvariantCulture),
                ["Criterio σ"] = basis,
                ["Estado"] = unknownResponse > 0 ? $"Respuesta molecular desconocida: {unknownResponse}; momentos no disponibles{(qualityBlocked > 0 ? $" · Requiere revisión: {qualityBlocked} señales excluidas por calidad" : "")}" : blocked > 0 ? $"Requiere revisión: {blocked} señales excluidas por calidad" : signals.Any(r => r.GetValueOrDefault("ScientificResultState") == "historical-convergence-unverified") ? "Histórico: convergencia sin verificar" : signalsAll.Length > 0 && signals.Length == 0 ? "Sin señales incluidas" : mixture ? "Mezcla: consultar componentes por señal" : completed.Length == group.Count() && signals.Length != 0 ? (boundarySignals > 0 ? "Completo; señal de borde no resuelta" : "Completo") : "Parcial o sin resultados",
                ["Señales con borde"] = boundarySignals.ToString(CultureInfo.InvariantCulture),
                ["Asignación"] = group.Key.Item10, ["Origen"] = group.First().Project.Sample.DataRoot,
                ["Protocolo"] = group.Key.Item5, ["Curva molecular"] = MolecularCalibration.Label(MolecularCalibration.Resolve(group.First().Project.Settings)),
                ["Concentración"] = group.First().Project.Settings.ApplyConcentrationCorrection ? "ON" : "OFF",
                ["Sistema molecular"] = MolecularCalibration.Description(group.First().Project.Settings) });
        }
        // Rows whose display names collide get the first eight characters of the protocol key plus
        // the assignment and conditions. The cast holds because every row was created as a
        // Dictionary.
        foreach (var duplicate in rows.GroupBy(r => r[DisplayColumns[0]]).Where(g => g.Count() > 1).SelectMany(g => g).Cast<Dictionary<string, string>>())
            duplicate[DisplayColumns[0]] += $" · {duplicate["Protocolo"][..8]} · {duplicate["Asignación"]} · {duplicate["Condiciones"]}";
        // This runs after the name fix, so the appended note never changes name matching.
        foreach (var row in rows.Cast<Dictionary<string, string>>().Where(r => r["Papel sin revisar"] != "0")) row["Estado"] += $" · Papel sin revisar: {row["Papel sin revisar"]}";
        // Columns are the display columns followed by the fixed list, and this order sets the CSV
        // layout.
        return new CsvTable([
            .. DisplayColumns,
            "Rampas", "Señales", "Señales independientes", "Señales bloqueadas", "Señales descriptivas", "Señales D válidas", "Señales Rh válidas", "Señales sin respuesta molecular", "Señales bloqueadas por calidad", "Papel sin revisar", "Condiciones", "σ válidas", "Criterio σ", "Estado", "Señales con borde", "Asignación", "Origen", "Protocolo", "Curva molecular", "Concentración", "Sistema molecular"], rows);
    }

    /// <summary>Canonical resin condition: exact solution temperature, solvent, nucleus and C.</summary>
    public static string ConditionKey(BatchReportEntry entry)
    {
        // Twelve significant digits absorb floating noise, so 298.15000000000003 prints as
        // "298.15" and matches 298.15.
        string N(double value) => value.ToString("G12", CultureInfo.InvariantCulture);
        var calibration = entry.Results?.Calibration.Rows.FirstOrDefault();
        string Field(string name) => calibration?.GetValueOrDefault(name)?.Trim() ?? "";
        // Temperature comes from the first calibration row; a missing, non-finite or non-positive
        // value falls back to settings.
        var temperature = calibration is null ? double.NaN : Number(calibration, "OutputTemperatureK");
        if (!double.IsFinite(temperature) || temperature <= 0)
        {
            // With acquisition temperature in use and no correction, the value stays unknown.
            if (entry.Project.Settings.CorrectTemperature) temperature = entry.Project.Settings.ReferenceTemperatureK;
            else if (!entry.Project.Settings.UseAcquisitionTemperature) temperature = entry.Project.Settings.ManualTemperatureK;
        }
        // An unknown temperature adds the run id, so such runs never merge with other runs into
        // one condition.
        var t = double.IsFinite(temperature) && temperature > 0 ? N(temperature) + " K" : "T desconocida / " + entry.Run.RunId;
        var sample = entry.Project.Sample;
        // C is the solute-to-solvent mass ratio: 5 mg in 600 mg gives "0.00833333333333".
        var concentration = sample.SolventMassMg > 0 && double.IsFinite(sample.SoluteMassMg)
            ? N(sample.SoluteMassMg / sample.SolventMassMg) : "sin documentar";
        // Solvent and nucleus are trimmed and become empty when absent.
        return $"{t}; {Field("Solvent")}; {Field("ObservedNucleus")}; C={concentration}";
    }

    /// <summary>
    /// A missing key or text that does not parse with the invariant culture yields NaN, which the
    /// callers then filter or compare away.
    /// </summary>
    private static double Number(IReadOnlyDictionary<string, string> row, string key) =>
        row.TryGetValue(key, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN;
    /// <summary>
    /// Fixed-point output with a comma decimal separator, e.g. 1234.5 at one decimal gives
    /// "1234,5".
    /// </summary>
    private static string Format(double value, int decimals) => value.ToString($"F{decimals}", CultureInfo.GetCultureInfo("es-ES"));

    private static string Describe(double[] values, int decimals)
    {
        if (values.Length == 0) return "—";
        var mean = values.Average();
        // A single value has no spread and prints without "±".
        if (values.Length == 1) return Format(mean, decimals);
        // Sample standard deviation with n−1: values 10 and 12 give mean 11 and SD √2 ≈ 1.41,
        // printed "11 ± 1".
        var sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Length - 1));
        // Decimals are widened when a non-zero SD would round to zero, capped at six: 1.001 and
        // 1.003 at two decimals give SD ≈ 0.0014, widen to three and print "1,002 ± 0,001".
        if (sd > 0 && Math.Round(sd, decimals) == 0) decimals = Math.Min(6, Math.Max(decimals, (int)Math.Ceiling(-Math.Log10(sd))));
        return $"{Format(mean, decimals)} ± {Format(sd, decimals)}";
    }
    /// <summary>
    /// Create fills these columns by index, so reordering them moves values under different
    /// headers.
    /// </summary>
    public static readonly string[] DisplayColumns = ["Resina", "Dav (10⁻⁹ m²/s)", "Rh (Å)", "MWav (Da)", "MWpico (Da)", "Rango MWav (Da)", "Đ", "σ (Da)"];

    /// <summary>
    /// Trailing separators are trimmed so "data\" and "data" match; a blank root resolves to the
    /// current directory.
    /// </summary>
    internal static string SourceRoot(AnalysisProject project) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(project.Sample.DataRoot) ? "." : project.Sample.DataRoot).TrimEnd('\\', '/');
}
