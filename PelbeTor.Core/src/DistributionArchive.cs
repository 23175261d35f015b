/*
 * Finds folders that hold a distribution table and turns each distribution column of one folder
 * into a record with display labels, axes and the folder's full results. Load reads optional
 * project, job and run snapshots and falls back when any is missing. It then maps each column
 * whose name starts with "Distribution_" to a record numbered from one. Records and the loader use
 * the same lookup to pair a peak number with its summary row.
 */
namespace PelbeTor.Core;

public sealed record DistributionRecord(string Folder, string Resin, string Ramp, string Signal, string Suffix, int PeakNumber, string RunStatus, string Calibration, double[] Diffusion, double[] Mass, double[] Original, ResultBundle Results, string SourceHash)
{
    public string Identity => $"{Resin} · {Ramp} · {Signal}";
    /// <summary>
    /// Gives the whole-peak entry (no component number) for this peak, or null when there are no
    /// contracts or none match; SingleOrDefault throws if two entries match.
    /// </summary>
    public ResinDistributionContractEntry Contract =>
        Results.DistributionContracts?.Entries.SingleOrDefault(e => e.SourcePeakNumber == PeakNumber && e.ComponentNumber is null);

    public IReadOnlyDictionary<string, string> SourceSummaryRow() => DistributionArchive.FindSourceSummaryRow(Results, PeakNumber);
}

public static class DistributionArchive
{
    /// <summary>
    /// With a PeakNumber column the row is matched by value, which throws on duplicates; otherwise
    /// it is picked by position, so peak 1 is row 0 and a peak past the last row gives null.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> FindSourceSummaryRow(ResultBundle results, int peakNumber) =>
        results.Summary.Columns.Contains("PeakNumber")
            ? results.Summary.Rows.SingleOrDefault(row => NativeAnalysisService.Read(row, "PeakNumber") == peakNumber)
            : results.Summary.Rows.ElementAtOrDefault(peakNumber - 1);

    public static string[] DiscoverFolders(string root)
    {
        // A root that holds the file itself is returned alone, without searching subfolders.
        if (File.Exists(Path.Combine(root, "distribuciones.csv"))) return [root];
        return Directory.EnumerateFiles(root, "distribuciones.csv", SearchOption.AllDirectories)
            .Where(p => !Path.GetRelativePath(root, p).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("component_revisions", StringComparer.OrdinalIgnoreCase))
            .Select(p => Path.GetDirectoryName(p)!).ToArray();
    }

    public static IReadOnlyList<DistributionRecord> Load(string folder)
    {
        folder = ComponentRevisionService.OriginalDirectory(folder);
        var path = Path.Combine(folder, "distribuciones.csv");
        if (!File.Exists(path)) return [];

        var projectPath = Path.Combine(folder, "project_snapshot.resinatonce.json");
        var project = File.Exists(projectPath) ? System.Text.Json.JsonSerializer.Deserialize<AnalysisProject>(File.ReadAllText(projectPath), JsonDefaults.Options) : null;
        var jobPath = Path.Combine(folder, "job.json");
        var job = File.Exists(jobPath) ? System.Text.Json.JsonSerializer.Deserialize<AnalysisJob>(File.ReadAllText(jobPath), JsonDefaults.Options) : null;
        var runPath = Path.Combine(folder, "run.json");
        var run = File.Exists(runPath) ? System.Text.Json.JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(runPath), JsonDefaults.Options) : null;
        var results = ResultLoader.Load(folder);
        var resin = project is not null ? $"{project.Name} · {project.SampleName}" : (job?.SampleName ?? Path.GetFileName(folder));
        var experiments = project?.Sample.ExperimentExpression ?? (job is null ? "?" : string.Join(",", job.ExperimentNumbers));
        // Ramp 3 with experiments "1,2" gives "R3 · exp. 1,2"; a zero or missing ramp drops the
        // prefix.
        var ramp = ((project?.Sample.RampNumber is > 0 and var r ? $"R{r} · " : "") + $"exp. {experiments}");
        var calibration = project?.Settings.CustomCalibration?.Name ?? "Built-in";
        if (results.Calibration.Rows.FirstOrDefault() is { } c) calibration += $" · {c.GetValueOrDefault("ProbeType")} · fRef={c.GetValueOrDefault("InternalStandardFactor")} · fT={c.GetValueOrDefault("TemperatureFactor")}";
        // col[13..] strips the 13-character "Distribution_" prefix, so "Distribution_A" gives
        // suffix "A", which is also the label when the row has no PeakLabel. The peak number
        // counts only matching columns. The mass axis stays empty unless ResinScope.CanContribute
        // accepts the row's signal role. The CSV hash is recomputed for each column.
        return results.Distributions.Columns.Where(c => c.StartsWith("Distribution_", StringComparison.Ordinal)).ToArray()
            .Select((col,i)=>{ var row=DistributionArchive.FindSourceSummaryRow(results,i+1); return new DistributionRecord(Path.GetFullPath(folder),resin,ramp,row?.GetValueOrDefault("PeakLabel")??col[13..],col[13..],i+1,run?.Status??"Status unavailable",calibration,results.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s"),ResinScope.CanContribute(row?.GetValueOrDefault("ResinSignalRole"))?results.Distributions.GetNumericColumn("MolecularWeightDa"):Array.Empty<double>(),results.Distributions.GetNumericColumn(col),results,TraceabilityService.ComputeFileSha256(path)); }).ToArray();
    }
}
