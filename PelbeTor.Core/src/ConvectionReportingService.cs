/*
 * Keeps convection review records, picks the status line and report text that describe a project's
 * convection state, flags signals whose measured diffusion coefficient drifts across repeated
 * runs, and loads a run's CSV outputs into a result bundle. A FlowReviewRecord ties a review to a
 * data root and a set of sample keys. ConvectionReporting uses the newest record that still
 * matches the project when building its text, and Verify re-hashes the audit file named when the
 * record was made. ResultLoader reads every output file through CsvTable, and a missing file
 * becomes an empty table.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace PelbeTor.Core;

public sealed record FlowReviewRecord(
    DateTimeOffset CreatedUtc, string Root, string[] SampleKeys, FlowConclusion[] Conclusions, FlowFile[] Sources, string AuditPath, string AuditSha256)
{
    /// <summary>
    /// The key comes from a frozen snapshot of the settings, not the live settings. From and
    /// Matches both go through here, so a record only matches while sample and settings still give
    /// the same key.
    /// </summary>
    public static string SampleKey(SampleConfiguration sample, AnalysisSettings settings)
    {
        var snapshot = ScientificHelpEngine.Snapshot(settings);
        MolecularCalibration.Freeze(snapshot);
        return ScientificHelpEngine.ConfigurationKey(sample, snapshot);
    }
    /// <summary>
    /// The root is compared case-insensitively. Any edit to the sample or settings that changes the
    /// key makes the record stop matching, and Review then ignores it.
    /// </summary>
    public bool Matches(AnalysisProject p) => Root.Equals(p.Sample.DataRoot, StringComparison.OrdinalIgnoreCase) && SampleKeys.Contains(SampleKey(p.Sample, p.Settings));
    public static FlowReviewRecord From(FlowAudit audit, string folder = "")
    {
        // A blank folder gives an empty audit path and an empty hash. Otherwise
        // convection_audit.json is preferred, and flow_review.json is used only when the first is
        // missing and the second exists.
        var path = string.IsNullOrWhiteSpace(folder) ? "" : Path.Combine(folder, "convection_audit.json");
        if (path.Length > 0 && !File.Exists(path) && File.Exists(Path.Combine(folder, "flow_review.json"))) path = Path.Combine(folder, "flow_review.json");
        return new(audit.CreatedUtc, audit.Study.Request.DataRoot, audit.Study.Request.Samples.Select(s => SampleKey(s, audit.Study.Request.Settings)).ToArray(), audit.Diagnoses.Select(FlowConclusion.From).ToArray(), audit.Study.Files, path, File.Exists(path) ? TraceabilityService.ComputeFileSha256(path) : "");
    }
}
public static class ConvectionReporting
{
    /// <summary>
    /// Returns the newest matching record by CreatedUtc, or null when none matches.
    /// </summary>
    public static FlowReviewRecord? Review(AnalysisProject p) => p.ConvectionReviews.Where(r => r.Matches(p)).OrderByDescending(r => r.CreatedUtc).FirstOrDefault();
    /// <summary>
    /// The checks run in priority order: control recalculation, then an applied correction (a
    /// ConvectionState column), then no correction needed, then correction pending, then review
    /// pending. Only "es" gives Spanish; any other language gives English.
    /// </summary>
    public static string FinalStatus(AnalysisProject p, ResultBundle? results, string lang) { var es = lang == "es";
        if (p.ControlMolecularOrigin is not null) return es ? "RECALCULADO DESDE CONTROL · D, Rh, distribución y masas aparentes" : "RECALCULATED FROM CONTROL · D, Rh, distribution and apparent masses";
        if (results?.Calibration.Columns.Contains("ConvectionState") == true) return es ? "CORRECCIÓN FÍSICA APLICADA · inversión conjunta difusión–flujo" : "PHYSICAL CORRECTION APPLIED · joint diffusion–flow inversion";
        // The Length check is required because All is true on an empty array. Without it, a
        // project with no review would be reported as needing no correction.
        var f = Review(p)?.Conclusions.Where(c => !c.Reference).ToArray() ?? []; if (f.Length > 0 && f.All(c => c.Detection?.NoCorrectionIndicated == true)) return es ? "SIN CORRECCIÓN DE FLUJO NECESARIA · sin convección detectable" : "NO FLOW CORRECTION NEEDED · no detectable convection";
        if (f.Any(c => c.Detection?.State == "convection_supported")) return es ? "CORRECCIÓN PENDIENTE · valores originales no corregidos" : "CORRECTION PENDING · uncorrected original values";
        return es ? "REVISIÓN PENDIENTE · no hay una corrección aplicada" : "REVIEW PENDING · no correction has been applied"; }
    public static string Text(AnalysisProject p, ResultBundle? results, string language)
    {
        // The automatic assessment, when present, heads both branches. The control branch returns
        // early and skips the review and screening text.
        var auto = results?.AutomaticConvection?.Assessment.Text(language) ?? "";
        var head = auto.Length > 0 ? auto + "\n\n" : "";
        if (p.ControlMolecularOrigin is not null) return head + (language == "es"
            ? "RESULTADOS RECALCULADOS DESDE EL CONTROL MEDIDO. Esta tabla procede de una nueva inversión de las atenuaciones del control, con referencias y temperatura aplicadas según la configuración. No se han desplazado las distribuciones originales. D, Rh, masas aparentes y momentos pertenecen a la señal equivalente del control. Origen: "
            : "RESULTS RECALCULATED FROM THE MEASURED CONTROL. This table comes from a fresh inversion of control attenuations with configured standards and temperature corrections. Original distributions were not shifted. D, Rh, apparent masses and moments belong to the corresponding control signal. Source: ")
            + p.ControlMolecularOrigin.ControlRoot + "\n" + (language == "es" ? "Diagnóstico original: " : "Original diagnosis: ") + string.Join("; ", p.ControlMolecularOrigin.SourceConclusions.Where(c => !c.Reference).Select(c => c.Signal + " · " + c.Title(language)));
        return head + (ControlDiffusionService.ProjectText(p, language) is { Length: > 0 } c ? c + "\n\n" : "") + OriginalText(p, results, language);
    }
    static string OriginalText(AnalysisProject p, ResultBundle? results, string language)
    {
        // This checks the first calibration row for the key, while FinalStatus checks the column
        // list. With no rows, row is null and the correction branch is skipped.
        var es = language == "es"; var row = results?.Calibration.Rows.FirstOrDefault();
        if (row?.ContainsKey("ConvectionState") == true) return (es ? "CORRECCIÓN CONDICIONAL DIFUSIÓN–FLUJO APLICADA. Modelo: " : "CONDITIONAL DIFFUSION–FLOW CORRECTION APPLIED. Model: ") + FlowLabels.Model(row.GetValueOrDefault("FlowModel", ""), language) + ". " + (es
            ? "D, Rh, masas aparentes, componentes y momentos proceden de la inversión física conjunta. No es una validación de masa absoluta ni una confirmación exclusiva de convección. Sólo contiene la señal corregida indicada; no se promedia con las rampas sin corregir."
            : "D, Rh, apparent masses, components and moments derive from joint physical inversion. This is neither absolute-mass validation nor unique confirmation of convection. It contains only the stated corrected signal; it is not pooled with uncorrected ramps.");
        // The newest matching review wins over screening results. Screening text is used only when
        // no record matches.
        if (Review(p) is { } r) return (es ? "EVALUACIÓN DE CONVECCIÓN · sin corrección aplicada\n" : "CONVECTION ASSESSMENT · no correction applied\n") + FlowConclusion.Overview(r.Conclusions, language) + "\n\n" + string.Join("\n\n", r.Conclusions.Select(c => c.Text(language))) + "\n" + (es ? "Las masas de este informe conservan el cálculo original. Las señales afectadas no deben interpretarse como medidas corregidas de convección. Diagnóstico: " : "Masses in this report retain the original calculation. Affected signals must not be interpreted as convection-corrected measurements. Audit: ") + r.AuditPath;
        return string.Join("\n\n", p.FlowScreening.Select(c => c.Text(language)));
    }
    public static void Verify(FlowReviewRecord r)
    {
        ConvectionDataService.VerifyFiles(r.Sources);
        // Source files are checked first. The audit check is skipped when no audit path was
        // recorded, and it throws if the file was deleted or its hash differs from the stored one.
        if (r.AuditPath.Length > 0 && (!File.Exists(r.AuditPath) || TraceabilityService.ComputeFileSha256(r.AuditPath) != r.AuditSha256)) throw new InvalidDataException("Convection audit changed or unavailable. Review before exporting it as current evidence.");
    }
    public static FlowConclusion[] Screen(IReadOnlyList<BatchReportEntry> entries)
    {
        var results = new List<FlowConclusion>();
        // Only completed, uncorrected runs are used. Runs are grouped by a JSON image of root,
        // process number, masses and settings, so only runs that differ in other fields, such as
        // the experiment expression, fall together.
        foreach (var study in entries.Where(e => e.Results is not null && e.Run.Status == "Completado" && e.Results.Calibration.Columns.Contains("ConvectionState") != true)
            .GroupBy(e => System.Text.Json.JsonSerializer.Serialize(new { e.Project.Sample.DataRoot, e.Project.Sample.ProcessNumber, e.Project.Sample.SoluteMassMg, e.Project.Sample.SolventMassMg, e.Project.Settings }, ScientificHelpEngine.SnapshotOptions)))
        {
            // Keeps the latest run for each experiment expression. At least three distinct
            // expressions are needed.
            var ordered = study.GroupBy(e => e.Project.Sample.ExperimentExpression).Select(g => g.OrderByDescending(e => e.Run.StartedUtc).First()).ToArray(); if (ordered.Length < 3) continue;
            foreach (var first in ordered[0].Results!.Summary.Rows)
            {
                var ppm = NativeAnalysisService.Read(first, "ChemicalShiftPpm"); var points = new List<(double T, double D)>();
                foreach (var run in ordered)
                {
                    // A signal is matched across runs by chemical shift within 0.03 ppm. A run
                    // with no match, or with more than one, contributes no point.
                    var rows = run.Results!.Summary.Rows.Where(row => Math.Abs(NativeAnalysisService.Read(row, "ChemicalShiftPpm") - ppm) < .03).ToArray(); if (rows.Length != 1) continue;
                    var D = ScientificResultPolicy.WholeSignalMeasuredD(rows[0], run.Results.Calibration); var T = Time(run);
                    if (double.IsFinite(D) && D > 0 && double.IsFinite(T) && T > 0) points.Add((T, D));
                }
                // At least three points are needed, and every time must be distinct. Repeated
                // times would make the shortest-to-longest comparison ambiguous.
                if (points.Count < 3 || points.Select(p => p.T).Distinct().Count() != points.Count) continue;
                var ordered2 = points.OrderBy(p => p.T).ToArray(); if (ConvectionDiagnostics.RelativeSpread(ordered2.Select(p => p.D)) <= .1) continue;
                // The percentage compares D at the longest time with D at the shortest. For
                // example, 2.0 rising to 2.3 gives 100*(2.3/2.0-1) = 15.
                results.Add(new(first.GetValueOrDefault("PeakLabel", ""), ppm, false, true, false, "screening_only", false, "", double.NaN, double.NaN, double.NaN, ordered2[0].D, ordered2[^1].D, 100 * (ordered2[^1].D / ordered2[0].D - 1), ["screening_requires_attenuations"], true));
            }
        }
        return [.. results];
        // D20Milliseconds is preferred. Otherwise ExperimentalBigDeltaMs is read from the first
        // calibration row, or from an empty row when there is none.
        double Time(BatchReportEntry e) => e.Project.Sample.D20Milliseconds ?? NativeAnalysisService.Read(e.Results!.Calibration.Rows.FirstOrDefault() ?? new Dictionary<string, string>(), "ExperimentalBigDeltaMs");
    }
}
public sealed class CsvTable
{
    public static CsvTable Empty { get; } = new([], []);
    public CsvTable(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows) { Columns = columns; Rows = rows; }
    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; }
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// The first parsed record becomes the header row. Each row is keyed case-insensitively. Short
    /// rows are padded with empty strings, and fields beyond the header count are dropped.
    /// </summary>
    public static CsvTable Read(string path)
    {
        if (!File.Exists(path)) return Empty;
        var table = Parse(File.ReadAllText(path, Encoding.UTF8));
        if (table.Count == 0) return Empty;
        var headers = table[0];
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var source in table.Skip(1))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With duplicate header names, the later field overwrites the earlier one in the row,
            // but Columns still lists both.
            for (var i = 0; i < headers.Count; i++) row[headers[i]] = i < source.Count ? source[i] : string.Empty;
            rows.Add(row);
        }
        return new CsvTable(headers, rows);
    }
    /// <summary>
    /// Returns one value per row, so indices line up with Rows. A missing or unparsable cell gives
    /// NaN. The invariant culture means "1.5" parses the same in every locale.
    /// </summary>
    public double[] GetNumericColumn(string column) => Rows
        .Select(row => row.TryGetValue(column, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN)
        .ToArray();
    /// <summary>
    /// Returns the first column in header order whose name starts with the prefix, or null if none
    /// does.
    /// </summary>
    public string? FindColumn(string prefix) => Columns.FirstOrDefault(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits text into records and fields with quote handling. Inside quotes, a doubled quote
    /// gives one literal quote, while commas and line breaks are kept. For example, a,"b""c" gives
    /// the fields a and b"c.
    /// </summary>
    internal static List<List<string>> Parse(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
                continue;
            }
            // A quote in the middle of an unquoted field also starts quoting, and the quote
            // characters themselves are not kept.
            if (c == '"') quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\n' or '\r')
            {
                // CRLF counts as one break, and a lone CR also ends a record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString()); field.Clear();
                // Records whose fields are all empty, such as blank lines, are dropped.
                if (record.Any(value => value.Length > 0)) records.Add(record);
                record = [];
            }
            else field.Append(c);
        }
        // Flushes a last record that has no trailing line break. This record skips the all-empty
        // filter.
        if (field.Length > 0 || record.Count > 0) { record.Add(field.ToString()); records.Add(record); }
        return records;
    }
}
public static class ResultLoader
{
    /// <summary>
    /// Resolves the directory through ComponentRevisionService first, while LoadExact reads the
    /// given directory as is.
    /// </summary>
    public static ResultBundle Load(string outputDirectory) => LoadExact(ComponentRevisionService.Resolve(outputDirectory));

    public static ResultBundle LoadExact(string outputDirectory)
    {
        // Diagnostics are read first because normalizing both the summary and the components needs
        // them. The summary is built before the bundle because SampleView needs it.
        var diagnostics = CsvTable.Read(Path.Combine(outputDirectory, "inversion_diagnostics.csv"));
        var summary = ScientificResultPolicy.Normalize(CsvTable.Read(Path.Combine(outputDirectory, "resumen_picos.csv")), diagnostics);
        return new ResultBundle
        {
            AutomaticConvection = AutomaticConvectionResultArchive.Load(outputDirectory),
            DistributionContracts = ResinDistributionContractArchive.Load(outputDirectory),
            ForwardNoiseReview = ResinForwardNoiseArchive.Load(outputDirectory),
            InversionDiagnostics = CsvTable.Read(Path.Combine(outputDirectory, "inversion_diagnostics.csv")), AlphaSearch = CsvTable.Read(Path.Combine(outputDirectory, "alpha_search.csv")),
            OutputDirectory = outputDirectory,
            Components = ScientificResultPolicy.Normalize(CsvTable.Read(Path.Combine(outputDirectory, "componentes_gaussianos.csv")), diagnostics),
            ComponentDistributions = CsvTable.Read(Path.Combine(outputDirectory, "distribuciones_componentes.csv")),
            ComponentDiagnostics = CsvTable.Read(Path.Combine(outputDirectory, "diagnostico_componentes.csv")),
            Summary = summary,
            SampleSummary = ScientificResultPolicy.SampleView(CsvTable.Read(Path.Combine(outputDirectory, "resumen_muestra.csv")), summary),
            Calibration = CsvTable.Read(Path.Combine(outputDirectory, "calibracion_difusion.csv")),
            References = CsvTable.Read(Path.Combine(outputDirectory, "patrones_internos.csv")),
            Temperatures = CsvTable.Read(Path.Combine(outputDirectory, "temperaturas.csv")),
            Attenuations = CsvTable.Read(Path.Combine(outputDirectory, "atenuaciones.csv")),
            Distributions = CsvTable.Read(Path.Combine(outputDirectory, "distribuciones.csv"))
        }; }
}
