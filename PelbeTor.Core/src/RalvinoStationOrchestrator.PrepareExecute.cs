/*
 * Turns an analysis project into a sealed, reviewable plan and then runs that plan once, with an
 * audit trail. PrepareAsync copies the project through JSON and hashes it canonically. It checks
 * the destination, engine, input files and calibration on the copy, and turns expected failures
 * into plan issues rather than exceptions. ExecuteAsync re-checks each recorded hash against the
 * live project, the files on disk and the engine dependencies. It reserves a fresh audit
 * directory, writes the plan and manifests with sidecar hashes, appends hash-chained audit entries
 * around the engine call, and in its finally block writes a receipt whatever the outcome. The only
 * instance state is the two delegates; each execution builds its own audit chain.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Single ordered entry point for the core path. Non-mutating preparation is capability-gated;
/// execution reuses the existing local dual-inversion runner and receipts exact basis and manifests.
/// </summary>
public sealed class RalvinoStationOrchestrator
{
    /// <summary>
    /// The engine call that produces results; bound to AnalysisRunner.RunAsync in production or
    /// injected by the internal constructor.
    /// </summary>
    private readonly Func<AnalysisProject, RunRecord, IProgress<string>?, CancellationToken, Task<ResultBundle>> execute;
    /// <summary>
    /// Throws when the project is not runnable; both phases call it only after the input manifest
    /// has been captured.
    /// </summary>
    private readonly Action<AnalysisProject> validate;

    public RalvinoStationOrchestrator(AnalysisRunner? runner = null)
    {
        var engine = runner ?? new AnalysisRunner();
        execute = engine.RunAsync;
        // Wraps the static validator with its second argument fixed to false.
        validate = project => AnalysisRunner.Validate(project, false);
    }

    /// <summary>Tests may substitute the scientific engine; production always uses AnalysisRunner.</summary>
    internal RalvinoStationOrchestrator(
        Func<AnalysisProject, RunRecord, IProgress<string>?, CancellationToken, Task<ResultBundle>> engine,
        Action<AnalysisProject> validator)
    {
        execute = engine;
        validate = validator;
    }

    /// <summary>
    /// Hash of the exact project state that supplies every result-affecting setting.
    /// </summary>
    public static string ContextHash(AnalysisProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Because the hash is taken over canonical JSON, serializing the same settings with a
        // different property order still gives the same value.
        return CanonicalHash(JsonSerializer.Serialize(project, JsonDefaults.Options));
    }

    /// <summary>
    /// Prepare-only capability gate.  It deserializes a capability-gated snapshot, hashes the
    /// original inputs, reviews the molecular calibration and creates no output tree.
    /// </summary>
    public async Task<RalvinoStationPlan> PrepareAsync(
        AnalysisProject project, string outputRoot, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ct.ThrowIfCancellationRequested();
        // The serialize/deserialize round trip gives a detached snapshot, so the CreateJob call
        // below mutates only the copy and never the caller's project.
        string canonical = JsonSerializer.Serialize(project, JsonDefaults.Options);
        string contextHash = CanonicalHash(canonical);
        var snapshot = JsonSerializer.Deserialize<AnalysisProject>(canonical, JsonDefaults.Options)!;
        var planId = Guid.NewGuid();
        var created = DateTimeOffset.UtcNow;
        var issues = new List<string>();
        // These stay empty when any check below fails; the plan is then returned with an issue
        // instead of an input hash.
        string inputHash = "", auditDirectory = "", outputDirectory = "";
        // Computed outside the try, so a failure to load or read an engine dependency propagates
        // instead of becoming a plan issue.
        string engineHash = EngineHash();
        try
        {
            // Relative or blank roots are rejected, so the audit location never depends on the
            // current working directory.
            if (string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathFullyQualified(outputRoot))
                throw new InvalidOperationException(
                    "Choose an explicit absolute output root / Seleccione una salida absoluta explícita.");
            // Each plan gets its own directory under RalvinoStation, named by its Guid, so two
            // plans never share an audit tree.
            auditDirectory = Path.Combine(Path.GetFullPath(outputRoot), "RalvinoStation", planId.ToString("N"));
            outputDirectory = Path.Combine(auditDirectory, "analysis");
            ValidateDestination(auditDirectory, snapshot);
            RequireLocalEngine(snapshot);
            DatasetManifest inputs = await InputManifest(snapshot, ct).ConfigureAwait(false);
            validate(snapshot);
            // CreateJob runs on the snapshot with a throwaway run; if it changes the resolved
            // calibration or the correction flag, preparation refuses instead of sealing a
            // silently migrated calibration.
            string calibrationBefore = MolecularCalibration.Resolve(snapshot.Settings);
            bool correctionBefore = snapshot.Settings.ApplyConcentrationCorrection;
            AnalysisRunner.CreateJob(snapshot, NewRun(snapshot, planId, outputDirectory, created));
            if (calibrationBefore != MolecularCalibration.Resolve(snapshot.Settings)
                || correctionBefore != snapshot.Settings.ApplyConcentrationCorrection)
                throw new InvalidOperationException(
                    "The existing core would migrate the molecular calibration. Review and explicitly update Configuration before preparing a new plan / Revise y actualice explícitamente la calibración molecular en Configuración.");
            // An experiment selection that resolves to no files counts as an issue, not an empty
            // but valid plan.
            if (inputs.Files.Count == 0)
                throw new InvalidDataException("No original-input files were found / No se encontraron originales.");
            inputHash = TraceabilityService.ContentFingerprint(inputs);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these exception types become plan issues; anything else, including
            // cancellation, propagates to the caller.
            issues.Add(ex.Message);
        }
        ct.ThrowIfCancellationRequested();
        // Compares against the caller's live project after the awaits above, catching edits made
        // while preparation ran.
        if (contextHash != ContextHash(project))
            issues.Add("The project changed while preparing this plan. Prepare again / El proyecto cambió durante la preparación; prepare otro plan.");
        // Serialized after CreateJob, so any other change it made to the snapshot is part of the
        // sealed JSON.
        string snapshotJson = JsonSerializer.Serialize(snapshot, JsonDefaults.Options);
        string calibration;
        // A calibration that cannot be described still yields a plan; the error text appears in
        // the summary line instead.
        try { calibration = MolecularCalibration.Description(snapshot.Settings); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { calibration = ex.Message; }
        string summary =
            $"{snapshot.Name} · {snapshot.SampleName}\n" +
            $"{snapshot.Settings.InversionEngine} / {snapshot.Settings.InversionMethod} · experiments {snapshot.Sample.ExperimentExpression} · pdata {snapshot.Sample.ProcessNumber}\n" +
            $"{snapshot.Sample.Peaks.Count(p => p.Enabled)} signals / señales · {snapshot.Sample.References.Count(r => r.Enabled)} references / referencias\n" +
            $"Temperature / Temperatura: {snapshot.Settings.ReferenceTemperatureK:G8} K · enabled / activada: {snapshot.Settings.CorrectTemperature}\n" +
            calibration + "\n" +
            "Preserved originals; no scientific acceptance is granted / Originales conservados; sin aprobación científica automática.";
        // The plan is returned even when issues were collected; ExecuteAsync checks
        // plan.CanExecute before doing anything else.
        return new RalvinoStationPlan(planId, created, contextHash, snapshotJson, inputHash, engineHash,
            outputDirectory, auditDirectory, issues, summary);
    }

    /// <summary>
    /// Runs a prepared plan once. It re-verifies the live project, snapshot, engine and inputs
    /// before creating any file. It then writes the audit record, calls the engine and verifies
    /// again afterwards; a receipt is written on success, failure and cancellation alike.
    /// </summary>
    public async Task<RalvinoStationExecution> ExecuteAsync(
        RalvinoStationPlan plan, AnalysisProject currentProject,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(currentProject);
        ct.ThrowIfCancellationRequested();
        if (!plan.CanExecute)
            throw new InvalidOperationException("Plan blocked / Plan bloqueado: " + string.Join("; ", plan.ValidationIssues));
        // The live project is compared against the plan here and again before and after the slower
        // steps, since each await gives it a chance to change.
        EnsureCurrent(plan, currentProject);
        var snapshot = JsonSerializer.Deserialize<AnalysisProject>(plan.SnapshotJson, JsonDefaults.Options)!;
        // The snapshot is hashed after deserialization, so a plan whose stored JSON was edited no
        // longer matches.
        if (ContextHash(snapshot) != plan.SnapshotSha256 || EngineHash() != plan.EngineAssemblySha256)
            throw new InvalidDataException("The sealed snapshot or scientific engine changed / Cambió la instantánea sellada o el motor.");
        // Repeats the preparation checks on the sealed snapshot, because paths, links and engine
        // settings may have changed since planning.
        ValidateDestination(plan.AuditDirectory, snapshot);
        RequireLocalEngine(snapshot);
        DatasetManifest initialInputs = await InputManifest(snapshot, ct).ConfigureAwait(false);
        validate(snapshot);
        if (TraceabilityService.ContentFingerprint(initialInputs) != plan.InputContentSha256)
            throw new InvalidDataException("Original input content changed after planning. Prepare again / Cambiaron los originales; prepare otro plan.");
        EnsureCurrent(plan, currentProject);
        ct.ThrowIfCancellationRequested();
        // The audit directory name comes from the plan Guid, so this check lets each plan execute
        // at most once.
        if (Directory.Exists(plan.AuditDirectory) || File.Exists(plan.AuditDirectory))
            throw new IOException("This execution directory already exists; prepare a new plan / Esta ejecución ya existe; prepare otro plan.");
        Directory.CreateDirectory(plan.AuditDirectory);
        // CreateNew with FileShare.None means a second execution racing past the existence check
        // fails here; the handle stays open until the method returns.
        await using var reservation = new FileStream(Path.Combine(plan.AuditDirectory, "execution.lock"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None);

        // The run reuses the plan id as its RunId, so receipts and run records share one
        // identifier.
        var run = NewRun(snapshot, plan.PlanId, plan.OutputDirectory, DateTimeOffset.UtcNow);
        var audit = new StationAudit(plan.AuditDirectory, plan.PlanId);
        // Status starts as "failed" and only becomes "completed-software-run" once every post-run
        // check has passed.
        string status = "failed", error = "";
        string receiptPath = Path.Combine(plan.AuditDirectory, "execution_receipt.json");
        string receiptHash = "";
        ResultBundle? results = null;
        try
        {
            // Every artifact is written with CreateNew, so nothing in the audit directory can be
            // overwritten by a later write.
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "plan.json"), plan, ct).ConfigureAwait(false);
            await WriteNewText(Path.Combine(plan.AuditDirectory, "project_snapshot.json"), plan.SnapshotJson, ct).ConfigureAwait(false);
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "original_inputs.json"), initialInputs, ct).ConfigureAwait(false);
            // The manifest text is hashed and written from the same string, so the stored file is
            // exactly what matched the plan's engine hash.
            string dependencies = EngineDependencyManifestJson(typeof(AnalysisRunner).Assembly.Location);
            if (CanonicalHash(dependencies) != plan.EngineAssemblySha256)
                throw new InvalidDataException("Scientific engine changed before dispatch.");
            await WriteNewText(Path.Combine(plan.AuditDirectory, "engine_dependencies.json"), dependencies, ct).ConfigureAwait(false);
            await audit.AppendAsync("prepared", new { plan.SourceContextSha256, plan.SnapshotSha256,
                plan.InputContentSha256, plan.EngineAssemblySha256, ScientificAcceptance = false }).ConfigureAwait(false);
            EnsureCurrent(plan, currentProject);
            ct.ThrowIfCancellationRequested();
            await audit.AppendAsync("execution.started", new { run.RunId, run.OutputDirectory }).ConfigureAwait(false);
            // The engine receives the sealed snapshot, never the live project.
            results = await execute(snapshot, run, log, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Engine dependencies and inputs are re-hashed after the run; a change throws into the
            // catch below, so the run is recorded as failed rather than completed.
            if (EngineHash() != plan.EngineAssemblySha256)
                throw new InvalidDataException("Scientific engine dependencies changed during execution / Cambiaron dependencias del motor durante la ejecución.");
            if (TraceabilityService.ContentFingerprint(await InputManifest(snapshot, ct).ConfigureAwait(false)) != plan.InputContentSha256)
                throw new InvalidDataException("Originals changed during execution. This run cannot be certified / Los originales cambiaron durante la ejecución.");
            status = "completed-software-run";
            run.Status = "Completado";
        }
        catch (OperationCanceledException)
        {
            // Status and run record are marked before rethrowing, so the finally block still
            // writes a cancelled receipt.
            status = "cancelled"; run.Status = "Cancelado"; throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including the post-run checks, is recorded in the run and receipt
            // and then rethrown.
            error = ex.Message; run.Error = error; run.Status = "Error"; throw;
        }
        finally
        {
            run.CompletedUtc = DateTimeOffset.UtcNow;
            // Receipt writes in this block use CancellationToken.None, so a cancelled run still
            // leaves a complete record.
            await audit.AppendAsync("execution.finished", new { status, error, ScientificAcceptance = false }).ConfigureAwait(false);
            // No output manifest is written when the engine never created its output directory;
            // the receipt then records an empty output hash.
            DatasetManifest? outputs = Directory.Exists(plan.OutputDirectory)
                ? await new TraceabilityService().CreateDirectoryManifestAsync(plan.OutputDirectory).ConfigureAwait(false)
                : null;
            if (outputs != null)
                await WriteNewJson(Path.Combine(plan.AuditDirectory, "analysis_outputs.json"), outputs, CancellationToken.None).ConfigureAwait(false);
            var receipt = new
            {
                schema = "pelbetor.ralvino-station.execution.v1",
                plan.PlanId,
                plan.CreatedUtc,
                CompletedUtc = run.CompletedUtc,
                status, error,
                plan.SourceContextSha256,
                plan.SnapshotSha256,
                plan.InputContentSha256,
                plan.EngineAssemblySha256,
                AnalysisOutputContentSha256 = outputs == null ? "" : TraceabilityService.ContentFingerprint(outputs),
                plan.OutputDirectory,
                Run = run,
                AuditHeadSha256 = audit.HeadSha256,
                ScientificAcceptance = false,
                Limitations = "Local orchestration/software evidence; scientific controls and experimental validation remain separate. No original or accepted result was overwritten."
            };
            // The returned hash is the one written to the receipt's .sha256 sidecar.
            receiptHash = await WriteNewJson(receiptPath, receipt, CancellationToken.None).ConfigureAwait(false);
        }
        // Only reached on success, because both catch blocks rethrow.
        return new RalvinoStationExecution(plan.PlanId, status, run, results, receiptPath, receiptHash);
    }

    /// <summary>
    /// Throws when the live project's canonical hash differs from the one the plan was prepared
    /// from.
    /// </summary>
    private static void EnsureCurrent(RalvinoStationPlan plan, AnalysisProject current)
    {
        if (ContextHash(current) != plan.SourceContextSha256)
            throw new InvalidOperationException(
                "The live project no longer matches the reviewed plan. Prepare again / El proyecto ya no coincide con el plan revisado; prepare otro plan.");
    }

    /// <summary>
    /// Every run starts as "Preparado"; ExecuteAsync later overwrites Status and CompletedUtc.
    /// </summary>
    private static RunRecord NewRun(AnalysisProject p, Guid id, string output, DateTimeOffset started)
        => new()
        {
            RunId = id,
            ProjectName = p.Name,
            SampleName = p.SampleName,
            StartedUtc = started,
            Status = "Preparado",
            OutputDirectory = output
        };

    /// <summary>
    /// Parses the sample's experiment expression into experiment numbers and captures that set
    /// under the sample's data root.
    /// </summary>
    private static async Task<DatasetManifest> InputManifest(
        AnalysisProject p, CancellationToken ct) =>
        await CaptureOriginalInputManifestAsync(
            p.Sample.DataRoot,
            ExperimentExpression.Parse(p.Sample.ExperimentExpression),
            p.Sample.ProcessNumber,
            ct).ConfigureAwait(false);

    /// <summary>
    /// Captures the original-input manifest of the selected experiments, refusing linked paths
    /// (including every pdata title) and adding full hashes of stored FID/SER files, without
    /// rewriting the original directory.
    /// </summary>
    public static async Task<DatasetManifest> CaptureOriginalInputManifestAsync(
        string rawRoot, IReadOnlyCollection<int> experiments, int processNumber,
        CancellationToken ct = default)
    {
        // Each expected path is checked whether or not it exists; RequireUnlinkedPath skips
        // missing parts but still checks their existing ancestors.
        RequireUnlinkedPath(rawRoot);
        foreach (int experiment in experiments)
        {
            string experimentRoot = Path.Combine(rawRoot, experiment.ToString());
            foreach (string relative in new[]
            {
                "acqus", "acqu", "pulseprogram", "gpnam6", "fid", "ser",
                $"pdata/{processNumber}/procs", $"pdata/{processNumber}/proc",
                $"pdata/{processNumber}/1r", $"pdata/{processNumber}/title"
            })
                RequireUnlinkedPath(Path.Combine(experimentRoot, relative));
        }

        // Title files of every numbered experiment directory are checked, not only the selected
        // ones.
        foreach (string candidate in Directory.EnumerateDirectories(rawRoot).Where(
                     d => int.TryParse(Path.GetFileName(d), out _)))
        {
            RequireUnlinkedPath(Path.Combine(candidate, "pdata", processNumber.ToString(), "title"));
        }

        var manifest = await new TraceabilityService()
            .CreateInputManifestAsync(rawRoot, experiments, processNumber, ct)
            .ConfigureAwait(false);
        // The fid/ser evidence below is appended to the manifest's own file list, so the returned
        // manifest carries it too.
        var files = manifest.Files;
        foreach (int experiment in experiments)
            foreach (string relative in new[] { "fid", "ser" })
            {
                ct.ThrowIfCancellationRequested();
                string full = Path.Combine(rawRoot, experiment.ToString(), relative);
                // Experiments lacking fid or ser are skipped silently; a 2D experiment usually has
                // ser and no fid.
                if (!File.Exists(full)) continue;
                await using var stream = File.OpenRead(full);
                // Size and write time come from the same path just opened for hashing.
                var length = new FileInfo(full);
                var evidence = new FileEvidence
                {
                    RelativePath = Path.GetRelativePath(rawRoot, full),
                    Size = length.Length,
                    LastWriteUtc = length.LastWriteTimeUtc,
                    Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false))
                };
                files.Add(evidence);
            }
        return manifest;
    }

    private static void RequireLocalEngine(AnalysisProject project)
    {
        // Exact, case-sensitive match: only "native" or "api" pass; any other engine name blocks
        // the plan.
        if (project.Settings.InversionEngine is not "native" and not "api")
            throw new InvalidOperationException(
                "Station execution currently requires a local C# native/api engine. MATLAB scripts are not sealed by this station; use the existing reviewed MATLAB workflow or explicitly select a C# engine in Configuration / La estación requiere motor C# native/api; revise el motor en Configuración.");
    }

    /// <summary>
    /// Fingerprints the runner assembly together with the fixed dependency set added by
    /// EngineDependencyManifestJson.
    /// </summary>
    private static string EngineHash()
        => EngineDependencyFingerprint(typeof(AnalysisRunner).Assembly.Location);

    /// <summary>
    /// Canonical SHA-256 of the scientific DLL bytes plus the containing deployment/runtime dependency
    /// files that could alter loading or numerical backend behavior. The Station extension is included
    /// so changing receipt logic also changes this authority. Missing files are recorded explicitly to
    /// make the sealed environment reflect what this deployment actually loaded.
    /// </summary>
    public static string EngineDependencyFingerprint(params string[] scientificAssemblies)
        => CanonicalHash(EngineDependencyManifestJson(scientificAssemblies));

    /// <summary>
    /// Exact, auditable dependency inventory. The plan embeds this manifest so a reviewer can inspect
    /// which assembly or native library produced the fingerprint rather than only trusting an opaque hash.
    /// </summary>
    public static string EngineDependencyManifestJson(params string[] scientificAssemblies)
    {
        // Case-insensitive set, so the same file reached with different casing is listed once.
        var paths = scientificAssemblies.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The station and runner assemblies are always included, whatever the caller passes.
        paths.Add(Path.GetFullPath(typeof(RalvinoStationOrchestrator).Assembly.Location));
        paths.Add(Path.GetFullPath(typeof(AnalysisRunner).Assembly.Location));
        foreach (string assemblyName in new[] { "DiffusionInversion", "MathNet.Numerics" })
            paths.Add(Path.GetFullPath(Assembly.Load(new AssemblyName(assemblyName)).Location));
        foreach (string root in paths.Select(Path.GetDirectoryName)
                                     .Append(AppContext.BaseDirectory)
                                     .Where(d => d != null).Select(d => Path.GetFullPath(d!))
                                     .Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            string directory = root;
            foreach (string native in new[]
            {
                "MathNet.Numerics.Providers.MKL.dll", "libMathNetNumericsMKL.dll", "libiomp5md.dll"
            })
            {
                paths.Add(Path.Combine(directory, native));
                // Both the directory root and the runtimes/win-x64/native layout are probed, so an
                // MKL provider that appears in either place changes the hash.
                paths.Add(Path.Combine(directory, "runtimes", "win-x64", "native", native));
            }
        }
        // Sorting gives a stable order; absent candidates stay listed with present false and
        // sha256 "ABSENT", so adding one later changes the fingerprint.
        var entries = paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(path => new
        {
            path,
            present = File.Exists(path),
            sha256 = File.Exists(path) ? TraceabilityService.ComputeFileSha256(path) : "ABSENT"
        }).ToArray();
        // Framework description and process architecture are part of the manifest, so moving to
        // another runtime or bitness changes the hash.
        return JsonSerializer.Serialize(new
        {
            schema = "pelbetor.station-engine-dependencies.v1",
            framework = RuntimeInformation.FrameworkDescription,
            architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            entries
        }, JsonDefaults.Options);
    }

    private static void ValidateDestination(string directory, AnalysisProject project)
    {
        // The destination may not exist yet; only its full form is needed for the overlap tests.
        string held = Path.GetFullPath(directory);
        if (string.IsNullOrWhiteSpace(project.Sample.DataRoot))
            throw new InvalidOperationException(
                "Original data root is missing / Falta la carpeta de originales.");
        string raw = Path.GetFullPath(project.Sample.DataRoot);
        RequireUnlinkedPath(raw);
        // Both directions are tested: output inside originals, or originals inside output, are
        // both refused.
        if (Within(held, raw) || Within(raw, held))
            throw new InvalidOperationException(
                "Station output must be separate from original data / La salida debe estar fuera de los originales.");
        // Runs with a blank output directory are ignored; every other retained run must not
        // overlap the new destination in either direction.
        foreach (var run in project.Runs.Where(r => !string.IsNullOrWhiteSpace(r.OutputDirectory)))
        {
            RequireUnlinkedPath(run.OutputDirectory);
            if (Within(held, run.OutputDirectory) || Within(run.OutputDirectory, held))
                throw new InvalidOperationException(
                    "Station output overlaps a retained run / La salida coincide con una ejecución conservada.");
        }
        // Checks the destination's existing ancestors, since the directory itself is not created
        // until execution.
        RequireUnlinkedPath(held);
    }

    public static void RequireUnlinkedPath(string target)
    {
        // Walks from the full path up to the root, testing only parts that exist: for
        // /data/out/new where only /data/out exists, it tests /data/out, /data and /.
        for (string? current = Path.GetFullPath(target); current != null; current = Path.GetDirectoryName(current))
        {
            if (!(Directory.Exists(current) || File.Exists(current))) continue;
            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "Station original/output paths cannot traverse a junction or symbolic link / Las rutas de originales y salida no pueden atravesar junctions o enlaces.");
        }
    }

    private static bool Within(string path, string root)
    {
        // Example: root /a/b with path /a/b/c gives "c" (inside), the same path gives "."
        // (inside), and /a/bc gives "../bc" (outside); a different drive yields a rooted result,
        // also outside.
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // Checking for ".." plus a separator, not just a ".." prefix, keeps a child named "..x"
        // counted as inside.
        return relative == "." || (!Path.IsPathRooted(relative)
            && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal));
    }

    internal static string CanonicalHash(string json)
    {
        // Parsing and rewriting drops the original whitespace and property order, so logically
        // equal JSON hashes the same.
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream
        // first.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            WriteCanonical(writer, document.RootElement);
        // Convert.ToHexString yields uppercase hex, which the string comparisons elsewhere rely on
        // matching.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    public static string CanonicalJsonHash(string json) => CanonicalHash(json);

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        // Object properties are sorted by ordinal name; array order is kept because position
        // carries meaning.
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var element in value.EnumerateArray())
                WriteCanonical(writer, element);
            writer.WriteEndArray();
            return;
        }
        // Numbers and strings are written from their parsed form unchanged, so "1.0" and "1" still
        // hash differently.
        value.WriteTo(writer);
    }

    private static async Task WriteNewText(string path, string text, CancellationToken ct)
    {
        // CreateNew throws IOException if the file exists, so no audit artifact can be replaced.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // Encoding.UTF8.GetBytes emits no byte-order mark, so the hash covers only the text.
        await file.WriteAsync(Encoding.UTF8.GetBytes(text), ct).ConfigureAwait(false);
        await file.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task<string> WriteNewJson<T>(string path, T value, CancellationToken ct)
    {
        string text = JsonSerializer.Serialize(value, JsonDefaults.Options);
        await WriteNewText(path, text, ct).ConfigureAwait(false);
        // Hashes the bytes actually on disk, then writes that hash plus a newline into a sidecar
        // file beside it.
        string hash = TraceabilityService.ComputeFileSha256(path);
        await WriteNewText(path + ".sha256", hash + "\n", ct).ConfigureAwait(false);
        return hash;
    }

    /// <summary>
    /// Append-only, hash-chained log: each entry records the previous entry's hash, so removing or
    /// editing a line breaks the chain up to HeadSha256.
    /// </summary>
    private sealed class StationAudit(string directory, Guid planId)
    {
        private int sequence;
        public string HeadSha256 { get; private set; } = "";
        public async Task AppendAsync(string action, object detail)
        {
            var entry = new
            {
                schema = "pelbetor.ralvino-station.audit.v1",
                PlanId = planId,
                Sequence = ++sequence,
                TimestampUtc = DateTimeOffset.UtcNow,
                Action = action,
                Detail = detail,
                PreviousSha256 = HeadSha256
            };
            string hash = CanonicalHash(JsonSerializer.Serialize(entry, JsonDefaults.Options));
            var record = new { entry, entrySha256 = hash };
            // A copy of the shared options with indentation off keeps each record on one JSONL
            // line.
            string line = JsonSerializer.Serialize(record, new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = false });
            await File.AppendAllTextAsync(Path.Combine(directory, "audit.jsonl"), line + "\n",
                new UTF8Encoding(false)).ConfigureAwait(false);
            // The head moves only after the append succeeds, so a failed write leaves the chain
            // pointing at the last written entry.
            HeadSha256 = hash;
        }
    }

}
