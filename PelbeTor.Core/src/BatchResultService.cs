/*
 * Loads a batch's run list and turns each run into a report entry, failing loudly when a completed
 * run's saved results are missing or headerless. When any completed run's results come from a
 * directory other than the run's own output directory, or when publishing is forced, it
 * fingerprints every source file into one SHA-256 hash. An existing report revision is reused if
 * its manifest, files and fingerprint all still match. Otherwise a new revision directory is
 * written with DOCX reports, CSV summaries, a source listing and a hashed manifest, and the
 * active-revision pointer is then replaced.
 */
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace PelbeTor.Core;
/// <summary>Immutable batch result snapshot with its report locations.</summary>
public sealed record BatchResultSnapshot(
	IReadOnlyList<BatchReportEntry> Entries,
	string OutputDirectory,
	string ReportPath,
	string SummaryReportPath);

/// <summary>
/// Records the source fingerprint and a map from bare file names to their SHA-256 hashes, so a
/// stored revision can be checked before reuse.
/// </summary>
public sealed record BatchReportManifest(
	string SourceHash,
	DateTimeOffset CreatedUtc,
	string ApplicationVersion,
	Dictionary<string, string> Files);

public sealed class BatchResultService
{
	public async Task<BatchResultSnapshot?> LoadAsync(string directory, string projectName, bool publishCurrent = false)
	{
		var path = Path.Combine(directory, "batch_runs.json");
		if (!File.Exists(path)) return null;
		// A file that deserializes to null is treated as an empty run list.
		var runs = JsonSerializer.Deserialize<RunRecord[]>(await File.ReadAllTextAsync(path), JsonDefaults.Options) ?? [];
		var entries = new List<BatchReportEntry>();
		foreach (var run in runs)
		{
			if (string.IsNullOrWhiteSpace(run.OutputDirectory))
			{
				// A run without an output directory is allowed only if it is not completed; it
				// gets a placeholder project and no results.
				if (run.Status == "Completado")
					throw new InvalidDataException("Completed batch member has no output directory: " + run.RunId);
				entries.Add(new(new AnalysisProject { Name = run.ProjectName, SampleName = run.SampleName }, run, null));
				continue;
			}
			var source = ComponentRevisionService.OriginalDirectory(run.OutputDirectory);
			var snapshotPath = Path.Combine(source, "project_snapshot.resinatonce.json");
			// Falls back to a project built from the run's names when no snapshot was saved.
			var project = File.Exists(snapshotPath)
				? await new ProjectStore().LoadAsync(snapshotPath)
				: new AnalysisProject { Name = run.ProjectName, SampleName = run.SampleName };
			ResultBundle? results = null;

			if (run.Status == "Completado")
			{
				var resultDirectory = ComponentRevisionService.Resolve(source);
				var peakFile = Path.Combine(resultDirectory, "resumen_picos.csv");
				// The peak table must exist and be non-empty before loading, so a completed run
				// never reaches the report without results.
				if (!Directory.Exists(resultDirectory) || !File.Exists(peakFile) || new FileInfo(peakFile).Length == 0)
					throw new InvalidDataException("Resultados guardados del miembro completado no disponibles / Saved results for the completed batch member are unavailable: " + run.RunId + " · " + peakFile);
				results = ResultLoader.LoadExact(resultDirectory);
				if (!results.Summary.Columns.Any(c => !string.IsNullOrWhiteSpace(c)))
					throw new InvalidDataException("La tabla guardada no contiene una cabecera / The saved result table has no header: " + run.RunId + " · " + peakFile);
			}
			entries.Add(new(project, run, results));
		}
		// No separate report revision is needed when every loaded result sits in its run's own
		// output directory (compared as full paths, ignoring case) and publishing is not forced;
		// the reports are then placed directly in the batch directory.
		if (!entries.Any(e => e.Results != null && !Path.GetFullPath(e.Results.OutputDirectory).Equals(Path.GetFullPath(e.Run.OutputDirectory), StringComparison.OrdinalIgnoreCase)) && !publishCurrent)
			return Result(entries, directory);

		var sourceRows = entries.Select(e => new
		{
			e.Run.RunId,
			e.Run.Status,
			Computation = e.Run.OutputDirectory,
			Results = e.Results?.OutputDirectory,
			SnapshotSha256 = string.IsNullOrWhiteSpace(e.Run.OutputDirectory) ? null : HashIfPresent(Path.Combine(e.Run.OutputDirectory, "project_snapshot.resinatonce.json")),
			PeakTableSha256 = e.Results == null ? null : HashIfPresent(Path.Combine(e.Results.OutputDirectory, "resumen_picos.csv")),
			SampleTableSha256 = e.Results == null ? null : HashIfPresent(Path.Combine(e.Results.OutputDirectory, "resumen_muestra.csv"))
		}).ToArray();
		// The fingerprint covers the project name, application and schema versions, and each run's
		// directories and file hashes, so a change to any of these yields a new sourceHash and
		// forces a new revision.
		var sources = JsonSerializer.Serialize(new { Project = projectName, App = "0.51.71", ReportSchemaVersion = 21, Runs = sourceRows }, JsonDefaults.Options);
		var sourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sources)));
		var parent = Path.Combine(directory, "component_report_revisions");
		var pointerPath = Path.Combine(directory, "active_batch_report_revision.json");
		if (File.Exists(pointerPath))
		{
			var pointer = JsonSerializer.Deserialize<ComponentRevisionPointer>(await File.ReadAllTextAsync(pointerPath), JsonDefaults.Options)!;
			var active = Path.GetFullPath(Path.Combine(directory, pointer.Revision));
			// The separator is appended so that a sibling such as component_report_revisions_old,
			// or a pointer like ../x that resolves outside, fails the prefix test.
			if (!active.StartsWith(Path.GetFullPath(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Batch report revision outside output directory.");
			var activeManifestPath = Path.Combine(active, "report_manifest.json");
			// The pointer stores the manifest's hash, so an edited or missing manifest is rejected
			// rather than trusted.
			if (HashIfPresent(activeManifestPath) != pointer.ManifestSha256)
				throw new InvalidDataException("Batch report manifest has changed.");
			var manifest = JsonSerializer.Deserialize<BatchReportManifest>(await File.ReadAllTextAsync(activeManifestPath), JsonDefaults.Options)!;
			if (manifest.SourceHash == sourceHash)
			{
				foreach (var file in manifest.Files)
				{
					// A key with directory parts, such as sub/a.csv, is rejected, and every listed
					// file must still hash to its recorded value.
					if (Path.GetFileName(file.Key) != file.Key || HashIfPresent(Path.Combine(active, file.Key)) != file.Value)
						throw new InvalidDataException("Batch report evidence has changed: " + file.Key);
				}
				return Result(entries, active);
			}
		}
		// The name combines the UTC time to the second with eight hex characters of a new GUID, so
		// two revisions made in the same second get different directories.
		var output = Path.Combine(parent, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(output);
		var result = Result(entries, output);
		var generator = new DocxReportService("es");
		generator.GenerateResinSummary(projectName, entries, result.SummaryReportPath);
		generator.GenerateBatch(projectName, entries, result.ReportPath);
		await BatchExport.WriteCsvAsync(Path.Combine(output, "resumen_resinas.csv"), ResinSummary.Create(entries));
		await BatchExport.WriteCsvAsync(Path.Combine(output, "resumen_lote.csv"), BatchExport.Summary(entries));
		await File.WriteAllTextAsync(Path.Combine(output, "report_sources.json"), sources);
		// Files are hashed before the manifest is written, so the manifest lists every generated
		// file except itself.
		var files = Directory.GetFiles(output).ToDictionary(p => Path.GetFileName(p), p => TraceabilityService.ComputeFileSha256(p)!);
		var manifestPath = Path.Combine(output, "report_manifest.json");
		await TraceabilityService.WriteJsonAndHashAsync(manifestPath, new BatchReportManifest(sourceHash, DateTimeOffset.UtcNow, "0.51.71", files));
		var revisionPointer = new ComponentRevisionPointer(Path.GetRelativePath(directory, output), TraceabilityService.ComputeFileSha256(manifestPath)!);
		// The pointer is written to a uniquely named temporary file and then moved over the old
		// one, so a failed write leaves the previous pointer in place.
		var pending = pointerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(revisionPointer, JsonDefaults.Options));
		File.Move(pending, pointerPath, true);
		return result;
	}

	private static string? HashIfPresent(string path) => File.Exists(path) ? TraceabilityService.ComputeFileSha256(path) : null;
	/// <summary>
	/// Both report paths are derived from the chosen directory, whether that is the batch
	/// directory, a reused revision or a new one.
	/// </summary>
	private static BatchResultSnapshot Result(IReadOnlyList<BatchReportEntry> entries, string directory) => new(entries, directory,
		Path.Combine(directory, "Informe_ResinAtOnce_lote.docx"),
		Path.Combine(directory, "Resumen_ResinAtOnce_resinas.docx"));
}
