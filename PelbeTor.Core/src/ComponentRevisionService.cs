/*
 * Creates and resolves component revisions of a result folder. OriginalDirectory maps any path
 * inside a component_revisions tree back to its owning result folder. Resolve then follows
 * active_component_revision.json pointers from there, checking each manifest hash and every listed
 * file hash, until it reaches the folder that holds the current data. ReviseAsync re-exports
 * component assignments from that resolved source through either the saved native state or MATLAB.
 * It checks that the untouched tables still match and writes reports, file hashes and a manifest.
 * Only after all of that does it replace the pointer, so the new revision becomes active last.
 */
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Immutable forensic revision of component decisions and scientific support.</summary>
public sealed record ComponentRevisionManifest(string ApplicationVersion, DateTimeOffset CreatedUtc, string SourceDirectory, string SourceMatSha256, int[] Choices, Dictionary<string, string> Files, Dictionary<string, string> ScientificCore, bool[]? IncludedInResinSummary = null, string? ExclusionReason = null)
{
    /// <summary>
    /// When the protocol is null the property is left out of the JSON, so manifests written without
    /// a protocol carry no such key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ComponentSeparationProtocol { get; init; }
}

public sealed class ComponentRevisionService
{
    /// <summary>
    /// Walks every ancestor below the root. When a parent is named component_revisions (in any
    /// case) and its own parent holds distribuciones.csv, that grandparent becomes the result.
    /// Later matches overwrite earlier ones, so the outermost owner wins. For example, with
    /// A/component_revisions/r1/component_revisions/r2 and the CSV in both A and r1, the result is
    /// A. A path with no such ancestor comes back only made fully qualified.
    /// </summary>
    public static string OriginalDirectory(string folder)
    {
        var full = Path.GetFullPath(folder);
        for (var current = new DirectoryInfo(full); current.Parent is not null; current = current.Parent)
        {
            if (!current.Parent.Name.Equals("component_revisions", StringComparison.OrdinalIgnoreCase))
                continue;
            var ownerpd = current.Parent.Parent;
            if (ownerpd is not null && File.Exists(Path.Combine(ownerpd.FullName, "distribuciones.csv")))
                full = ownerpd.FullName;
        }
        return full;
    }

    /// <summary>
    /// Always starts at depth 0 from the owning folder, so a path inside a revision still resolves
    /// through the top-level pointer.
    /// </summary>
    public static string Resolve(string folder) => ResolveRevision(OriginalDirectory(folder), 0);

    private static string ResolveRevision(string folder, int depth)
    {
        // The cap bounds the pointer chain, so a cycle of pointers ends in an exception instead of
        // endless recursion; the call at depth 65 throws.
        if (depth > 64)
            throw new InvalidDataException("Too many nested component revisions.");
        var pointerPath = Path.Combine(folder, "active_component_revision.json");
        // With no pointer file, this folder holds the active data, and the recursion stops here.
        if (!File.Exists(pointerPath)) return folder;
        var pointer = JsonSerializer.Deserialize<ComponentRevisionPointer>(File.ReadAllText(pointerPath), JsonDefaults.Options) ?? throw new InvalidDataException("Invalid component revision pointer.");
        // The trailing separator makes the prefix test require a real child of
        // component_revisions. The folder itself, or a sibling such as component_revisions_old,
        // fails the test.
        var owner = Path.GetFullPath(Path.Combine(folder, "component_revisions")) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(folder, pointer.Revision));
        if (!target.StartsWith(owner, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Component revision outside result folder.");
        var manifest = Path.Combine(target, "component_manifest.json");
        // The pointer stores the manifest hash, so any edit to the manifest after activation makes
        // the revision unusable.
        if (!File.Exists(manifest) || TraceabilityService.ComputeFileSha256(manifest) != pointer.ManifestSha256)
            throw new InvalidDataException("Component revision manifest has changed.");
        var revision = JsonSerializer.Deserialize<ComponentRevisionManifest>(File.ReadAllText(manifest), JsonDefaults.Options)!;
        foreach (var entry in revision.Files)
        {
            // Keys must be bare file names, so no entry can point outside the revision folder.
            if (Path.GetFileName(entry.Key) != entry.Key)
                throw new InvalidDataException("Invalid revision file name.");
            var file = Path.Combine(target, entry.Key);
            if (!File.Exists(file) || TraceabilityService.ComputeFileSha256(file) != entry.Value)
                throw new InvalidDataException($"Component revision evidence has changed: {entry.Key}");
        }
        // A revision folder may hold its own pointer, so the chain continues from the verified
        // target.
        return ResolveRevision(target, depth + 1);
    }

    /// <summary>Re-runs only the component distribution stage for all ramps in a set.</summary>
    public async Task<string> ReviseAsync(string folder, int[] choices, string matlabExecutable, string coreRoot, IProgress<string>? progress = null, CancellationToken cancellationToken = default, bool[]? includedInResinSummary = null, string? exclusionReason = null, string? componentProtocol = null)
    {
        // The new revision is always placed under the owning folder, while its input comes from
        // whichever revision is currently active there.
        folder = OriginalDirectory(folder);
        var source = Resolve(folder);
        var native = File.Exists(Path.Combine(source, "native_results.json"));
        // A protocol is accepted only as this exact value, and only when the source has a native
        // state file.
        if (componentProtocol is not null && (componentProtocol != "valley-basin-native-v2-censored" || !native))
            throw new InvalidOperationException("La nueva revisión de colas abiertas requiere el protocolo C# nativo reconocido. / The open-tail revision requires the recognized native C# protocol.");
        var input = Path.Combine(source, native ? "native_results.json" : "resultados.mat");
        if (!File.Exists(input)) throw new FileNotFoundException("Saved resultados.mat is required; rerun this ramp if unavailable.", input);
        var table = CsvTable.Read(Path.Combine(source, "resumen_picos.csv"));
        // Requires exactly one non-negative choice per summary row; upper bounds are not checked
        // here.
        if (choices.Length != table.Rows.Count || choices.Any(c => c < 0))
            throw new ArgumentException("One component choice is required per signal.");
        // When no membership is given, each row keeps its current inclusion in the resin summary.
        includedInResinSummary ??= [.. table.Rows.Select(ResinSummary.IsIncluded)];
        if (includedInResinSummary.Length != table.Rows.Count)
            throw new ArgumentException("One report membership is required per signal.");
        // The folder name is a UTC timestamp to the second plus eight hex characters of a new
        // GUID, so two revisions made in the same second still get distinct names.
        var destination = Path.Combine(Path.GetFullPath(folder), "component_revisions", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(destination);
        // The hash is taken before the export and compared after it, to detect the input changing
        // while the revision runs.
        var sourceHash = TraceabilityService.ComputeFileSha256(input);
        var request = Path.Combine(destination, "component_request.json");
        await TraceabilityService.WriteJsonAndHashAsync(request, new { ResultsFolder = source, OutputFolder = destination, Choices = choices, IncludedInResinSummary = includedInResinSummary, ExclusionReason = exclusionReason, ComponentProtocol = componentProtocol }, cancellationToken);
        if (native)
        {
            var raw = await File.ReadAllTextAsync(input, cancellationToken);
            var state = JsonSerializer.Deserialize<NativeRunState>(raw, NativeAnalysisService.StateOptions) ?? throw new InvalidDataException("Invalid native result state.");
            // The override is applied only to the in-memory state, not to the saved source file.
            if (componentProtocol is not null) state.Job.Settings.ComponentSeparationProtocol = componentProtocol;
            await Task.Run(() => NativeAnalysisService.ExportAsync(state, destination, choices, includedInResinSummary, exclusionReason, cancellationToken), cancellationToken);
        }
        else
        {
            // MATLAB is handed the path of the request file written above.
            var result = await new MatlabAnalysisService().RunAsync(matlabExecutable, coreRoot, request, progress, cancellationToken, true);
            if (result.ExitCode != 0 || !result.Status.Success)
                throw new InvalidOperationException($"Component revision failed. See {result.LogPath}");
        }
        if (TraceabilityService.ComputeFileSha256(input) != sourceHash)
            throw new InvalidDataException("Source changed during revision.");
        if (!native) await ResinDistributionContractArchive.CaptureNewComponentRevisionAsync(folder, destination, cancellationToken);
        var original = ResultLoader.LoadExact(source);
        var revised = ResultLoader.LoadExact(destination);
        // The export must have added the membership column and reproduced the requested inclusion
        // for every row, in order; otherwise no pointer is written.
        if (!revised.Summary.Columns.Contains("IncludedInResinSummary") || !revised.Summary.Rows.Select(ResinSummary.IsIncluded).SequenceEqual(includedInResinSummary))
            throw new InvalidDataException("The MATLAB core did not apply report membership. Select the ScientificCore supplied with ResinAtOnce 0.9.4 or newer. Revision not activated.");
        // Every row must carry the assignment version expected for its path: native-2 for native
        // and 4.0 for MATLAB.
        if (!revised.Summary.Columns.Contains("ComponentAssignmentVersion")
            || revised.Summary.Rows.Any(r => r.GetValueOrDefault("ComponentAssignmentVersion") != (native ? "native-2" : "4.0")))
            throw new InvalidDataException("Component boundary protection is missing. Select the ScientificCore supplied with ResinAtOnce 0.13.1 or newer. Revision not activated.");
        // A component revision may change only component results, so these tables must equal the
        // source's exactly.
        RequireSameTable(original.Distributions, revised.Distributions, "TRAIn distributions");
        RequireSameTable(original.Calibration, revised.Calibration, "Calibration");
        RequireSameTable(original.Attenuations, revised.Attenuations, "Attenuation");
        // Evidence files are copied from the owning folder, not from the resolved source revision.
        foreach (var evidenceFile in new[] { "project_snapshot.resinatonce.json", "job.json", "run.json", "input_manifest.json" })
            if (File.Exists(Path.Combine(folder, evidenceFile))) File.Copy(Path.Combine(folder, evidenceFile), Path.Combine(destination, evidenceFile));
        if (original.AutomaticConvection is not null)
        {
            await AutomaticConvectionResultArchive.PreserveForDerivedAsync(source, destination, cancellationToken);
            // Reloaded so that the reports below see the preserved convection results.
            revised = ResultLoader.LoadExact(destination);
        }
        var projectPath = Path.Combine(folder, "project_snapshot.resinatonce.json");
        if (File.Exists(projectPath))
        {
            var project = await new ProjectStore().LoadAsync(projectPath, default);
            // Without run.json, the reports use a record with status Completado.
            var record = File.Exists(Path.Combine(folder, "run.json")) ? JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(Path.Combine(folder, "run.json")), JsonDefaults.Options)! : new RunRecord { Status = "Completado" };
            new DocxReportService("es").Generate(project, record, revised, Path.Combine(destination, "Informe_ResinAtOnce.docx"));
            new DocxReportService("es").GenerateResinSummary(project.Name, new[] { new BatchReportEntry(project, record, revised) }, Path.Combine(destination, "Resumen_ResinAtOnce_resinas.docx"));
            await BatchExport.WriteCsvAsync(Path.Combine(destination, "resumen_resinas.csv"), ResinSummary.Create(new[] { new BatchReportEntry(project, record, revised) }));
        }
        // Only top-level files with these four extensions are hashed, keyed by file name;
        // ResolveRevision later checks each of them.
        var hashes = Directory.GetFiles(destination).Where(p => Path.GetExtension(p) is ".csv" or ".mat" or ".json" or ".docx").ToDictionary(Path.GetFileName, p => TraceabilityService.ComputeFileSha256(p))!;
        // Records the scientific code behind the revision: the hash of this assembly for native
        // runs, or of every .m file in +daltail under the core root for MATLAB.
        var scientificCore = native
            ? new Dictionary<string, string> { ["PelbeTor.Core.dll"] = TraceabilityService.ComputeFileSha256(typeof(NativeAnalysisService).Assembly.Location) }
            : Directory.GetFiles(Path.Combine(coreRoot, "+daltail"), "*.m").ToDictionary(Path.GetFileName, p => TraceabilityService.ComputeFileSha256(p))!;
        var revision = new ComponentRevisionManifest("0.51.71", DateTimeOffset.UtcNow, source, sourceHash, choices, hashes, scientificCore, includedInResinSummary, exclusionReason) { ComponentSeparationProtocol = componentProtocol };
        var manifestPath = Path.Combine(destination, "component_manifest.json");
        await TraceabilityService.WriteJsonAndHashAsync(manifestPath, revision, cancellationToken);
        // The revision path is stored relative to the owning folder, matching how ResolveRevision
        // combines it.
        var pointer = new ComponentRevisionPointer(Path.GetRelativePath(folder, destination), TraceabilityService.ComputeFileSha256(manifestPath));
        // The pointer is written to a uniquely named temporary file and then moved over the live
        // pointer with overwrite. The live file is replaced by a rename rather than rewritten in
        // place, and this happens only after every check above has passed.
        var pending = Path.Combine(folder, "active_component_revision." + Guid.NewGuid().ToString("N") + ".tmp");
        await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(pointer, JsonDefaults.Options), cancellationToken);
        File.Move(pending, Path.Combine(folder, "active_component_revision.json"), true);
        return destination;
    }

    /// <summary>
    /// Tables count as equal only when column order and row count match and every column value
    /// matches row by row at the same index.
    /// </summary>
    private static void RequireSameTable(CsvTable before, CsvTable after, string name)
    {
        if (!before.Columns.SequenceEqual(after.Columns) || before.Rows.Count != after.Rows.Count
            || before.Rows.Where((row, i) => before.Columns.Any(c => row.GetValueOrDefault(c) != after.Rows[i].GetValueOrDefault(c))).Any())
            throw new InvalidDataException(name + " changed; revision not activated.");
    }
}
