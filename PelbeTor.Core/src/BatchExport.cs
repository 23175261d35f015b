/*
 * Builds and writes the batch outputs: a per-run summary table, a resin summary, a JSON list of
 * runs and a directory manifest. Each summary row merges the run's first sample-summary row with
 * identity and status fields. WriteAsync creates the manifest last, so it covers the files written
 * before it, and leaves out the manifest's own file.
 */
namespace PelbeTor.Core;

public sealed record BatchReportEntry(AnalysisProject Project, RunRecord Run, ResultBundle? Results);

public static class BatchExport
{
    /// <summary>
    /// Fixed fields overwrite summary keys with the same name. Columns are the four fixed names
    /// followed by every other key in first-seen order, so rows without a key get blank cells.
    /// </summary>
    public static CsvTable Summary(IReadOnlyList<BatchReportEntry> entries)
    {
        IReadOnlyDictionary<string, string>[] rows = entries.Select(e =>
        {
            var summary = e.Results?.SampleSummary.Rows.FirstOrDefault();
            var row = summary is null ? new Dictionary<string, string>() : new Dictionary<string, string>(summary);
            row["Sample"] = e.Project.SampleName;
            row["Proyecto"] = e.Project.Name;
            row["Experimentos"] = e.Project.Sample.ExperimentExpression;
            row["Estado"] = e.Run.Status;
            row["Error"] = e.Run.Error ?? "";
            row["Run ID"] = e.Run.RunId.ToString();
            // Falls back to the run's output directory when there are no results.
            row["Resultados"] = e.Results?.OutputDirectory ?? e.Run.OutputDirectory;
            return (IReadOnlyDictionary<string, string>)row;
        }).ToArray();
        string[] first = ["Sample", "Proyecto", "Experimentos", "Estado"];
        return new CsvTable([.. first.Concat(rows.SelectMany(r => r.Keys).Where(k => !first.Contains(k)).Distinct())], rows);
    }

    public static async Task WriteAsync(string folder, IReadOnlyList<BatchReportEntry> entries)
    {
        await WriteCsvAsync(Path.Combine(folder, "resumen_resinas.csv"), ResinSummary.Create(entries));
        await WriteCsvAsync(Path.Combine(folder, "resumen_lote.csv"), Summary(entries));
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "batch_runs.json"), entries.Select(e => e.Run).ToArray());
        var manifest = await new TraceabilityService().CreateDirectoryManifestAsync(folder,
            p => !p.Equals(Path.Combine(folder, "batch_manifest.json"), StringComparison.OrdinalIgnoreCase));
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "batch_manifest.json"), manifest);
    }

    public static async Task WriteCsvAsync(string path, CsvTable summary)
    {
        var lines = new System.Text.StringBuilder();
        // Headers are display labels, while cell lookup uses the raw column keys.
        lines.AppendLine(string.Join(';', summary.Columns.Select(c => Csv(ResultPresentation.Label(c)))));
        foreach (var row in summary.Rows)
            lines.AppendLine(string.Join(';', summary.Columns.Select(c => Csv(row.TryGetValue(c, out string? value) ? ResultPresentation.Format(c, value) : ""))));
        // Written as UTF-8 with a byte-order mark.
        await File.WriteAllTextAsync(path, lines.ToString(), new System.Text.UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes every field and doubles inner quotes, so a"b becomes "a""b"; semicolons inside a
    /// value therefore stay in one cell.
    /// </summary>
    internal static string Csv(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}
