/*
 * Checks a diffusion-ramp project, turns it into a job description, and runs that job through
 * either the external MATLAB core or the native engine, recording traceability files before and
 * after. RunCoreAsync calls Validate, hashes the raw experiments into an input manifest, writes
 * the job and a project snapshot, and then runs the chosen engine. Afterwards it rewrites the
 * engine's CSV tables, checks reference factors and required tables, and saves an automatic
 * convection assessment. It can also stage reports inside an export transaction.
 * VerifyInputUnchangedAsync rebuilds the input manifest at several points so that any change to
 * the raw data aborts the run. The finally block always audits the outcome and writes run.json and
 * a manifest of the output folder.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Instances only carry the optional report-figure providers and a precomputed convection
/// assessment. Validate, CreateJob, Clone, SafeName and VerifyInputUnchangedAsync are static and
/// need none of this state.
/// </summary>
public sealed class AnalysisRunner
{
    /// <summary>
    /// When null, no Zentetix figure is prepared. When it also implements IReportMapFigureProvider,
    /// it is used for report maps instead of PrepareAsync.
    /// </summary>
    private IZentetixReportFigureProvider? _zentetixProvider;
    /// <summary>
    /// A non-null value turns on report-map preparation even without a map-capable provider. When
    /// it is null, default ReportMapOptions are used only if the provider is map-capable.
    /// </summary>
    private ReportMapOptions? _reportMapOptions;
    /// <summary>
    /// When supplied, this assessment replaces the automatic convection analysis. It must still
    /// pass ValidateContext against the snapshot being run.
    /// </summary>
    private AutomaticConvectionAssessment? _automaticConvection;
    public AnalysisRunner(IZentetixReportFigureProvider? zentetixProvider = null, ReportMapOptions? reportMapOptions = null, AutomaticConvectionAssessment? automaticConvection = null)
    {
        _zentetixProvider = zentetixProvider;
        _reportMapOptions = reportMapOptions;
        _automaticConvection = automaticConvection;
    }
    /// <summary>
    /// Deep copy by a JSON round trip with the shared options, so only what the serializer writes
    /// survives the copy. RunCoreAsync uses it so that later steps work on copies and cannot change
    /// the snapshot or the run record.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonDefaults.Options), JsonDefaults.Options)!;
    /// <summary>
    /// Each character in the platform's invalid file-name set becomes an underscore, and the result
    /// is trimmed. For example, "A/B" becomes "A_B". If only whitespace remains, "muestra" is
    /// returned, so the report file name is never blank.
    /// </summary>
    public static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "muestra" : sanitized;
    }

    /// <summary>
    /// Throws at the first rule that fails and otherwise returns nothing. fullSpectrum relaxes the
    /// inversion, preparation, peak-selection and MATLAB-core checks. The reference,
    /// experiment-range and spectrum-index checks run in both modes.
    /// </summary>
    public static void Validate(AnalysisProject project, bool fullSpectrum = false)
    {
        var sample = project.Sample;
        if (sample.ProcessNumber < 1) throw new InvalidOperationException("El número de procesado Bruker debe ser positivo.");
        // Disabled peaks are checked too: every peak needs a role listed in ResinScope.Roles.
        if (sample.Peaks.Any(p => !ResinScope.Roles.Contains(p.ResinRole))) throw new InvalidOperationException("Revise el papel de cada señal en la resina.");
        if (!fullSpectrum)
            InversionSettings.Validate(project.Settings);
        // Runs in both modes, so a calibration that cannot be resolved blocks full-spectrum work
        // as well.
        MolecularCalibration.Resolve(project.Settings);
        if (!fullSpectrum && project.Settings.ApplyConcentrationCorrection)
            MolecularCalibration.ValidateConcentration(project.Settings);
        if (!Directory.Exists(sample.DataRoot)) throw new InvalidOperationException("Seleccione una carpeta Bruker válida.");
        // The expression is parsed before the one-dimensional-series guard checks the folders. The
        // minimum of three experiments is tested only after that guard passes.
        var expected = ExperimentExpression.Parse(sample.ExperimentExpression);
        Bruker2DImportGuard.RequireOneDimensionalSeries(sample.DataRoot, expected, sample.ProcessNumber);
        if (expected.Length < 3) throw new InvalidOperationException("Se necesitan al menos tres experimentos de difusión.");
        // The no-internal-reference decision is validated only when one is present.
        sample.NoInternalReferenceDecision?.Validate(sample, project.SampleName);
        bool explicitReferenceDecision = sample.ReferenceFactorTransfer is not null ||
                                         sample.NoInternalReferenceDecision is not null;
        // A selection mapping error is tolerated only when an explicit reference decision exists
        // (a transfer or a no-internal-reference decision) and the error is a duplicate reference
        // mapping. Any other mapping error blocks the run.
        if (sample.SelectionMappingError.Length > 0 &&
            (!explicitReferenceDecision ||
             !ReferenceRequestDiagnostics.IsDuplicateReferenceMapping(sample)))
            throw new InvalidOperationException("Revise la asignación de señales de esta rampa: " + sample.SelectionMappingError);
        // Pending reference assignments block unless one of the two explicit decisions is present.
        // The message lists every pending key as "key: value", joined by "; ".
        if (sample.ReferenceAssignmentErrors.Count > 0 && sample.ReferenceFactorTransfer is null &&
            sample.NoInternalReferenceDecision is null)
            throw new InvalidOperationException(ReferenceText.Pick("Referencias solicitadas pendientes en esta rampa: ", "Requested references pending in this ramp: ") + string.Join("; ", sample.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value)));
        if (!fullSpectrum && sample.PreparationConflictingTitles) throw new InvalidOperationException("La rampa contiene títulos con pesadas diferentes. Separe los experimentos por preparación.");
        if (!fullSpectrum && sample.PreparationRequiresReview) throw new InvalidOperationException("Revise y confirme las pesadas de esta rampa en Preparación gravimétrica; no se tomarán de otra rampa automáticamente.");
        if (!fullSpectrum && !sample.Peaks.Any(p => p.Enabled)) throw new InvalidOperationException("Seleccione señales para esta muestra o aplique las señales por ppm al lote.");
        // Solute and total mass must be finite, and solute and solvent mass must not be negative.
        // Zero masses still pass here.
        if (!double.IsFinite(sample.SoluteMassMg) || !double.IsFinite(sample.TotalMassMg) || sample.SoluteMassMg < 0 || sample.SolventMassMg < 0) throw new InvalidOperationException("La masa total debe ser mayor o igual que la masa de soluto.");
        if (!fullSpectrum && project.Settings.ApplyConcentrationCorrection && (sample.SoluteMassMg <= 0 || sample.SolventMassMg <= 0)) throw new InvalidOperationException("Para corregir concentración, indique soluto > 0 y masa total > soluto.");
        // Only enabled references count from here on.
        var activeReferences = sample.References.Where(r => r.Enabled).ToArray();
        var transfer = sample.ReferenceFactorTransfer;
        // A transferred factor excludes active local references and the MATLAB engine. Resolve is
        // called only for its exceptions; its result is discarded.
        if (transfer is not null)
        {
            if (activeReferences.Length > 0)
                throw new InvalidOperationException("An explicitly transferred reference factor cannot be combined with active local references; disable them explicitly in the new revision.");
            if (project.Settings.InversionEngine == "matlab")
                throw new InvalidOperationException("Explicit reference-factor transfer is supported only by the native C# paths; MATLAB cannot ignore the decision.");
            _ = ReferenceFactorTransfer.Resolve(
                transfer,
                ReferenceFactorTransfer.CaptureContext(sample, project.Settings, project.SampleName,
                    default),
                default);
        }
        if (!fullSpectrum && project.Settings.InversionEngine=="matlab" && activeReferences.Any(r => r.Extraction is not null))
            throw new InvalidOperationException("The explicit shared raw-reference protocol is supported by the native C# engine only; MATLAB must not silently use legacy point extraction.");
        // Only the exact, case-sensitive strings "primary" and "consensus" are accepted.
        if (project.Settings.ReferenceCombinationMode is not ("primary" or "consensus")) throw new InvalidOperationException("Unknown reference combination mode.");
        // Primary mode requires exactly one primary among the active references. With no active
        // references, the primary count is not checked.
        if (activeReferences.Length>0 && project.Settings.ReferenceCombinationMode=="primary" && activeReferences.Count(r=>r.IsPrimary)!=1)
            throw new InvalidOperationException("Seleccione exactamente una referencia primaria activa o el modo consenso.");
        // Labels are compared after trimming and upper-casing, so " h1" and "H1" count as
        // duplicates.
        if (activeReferences.Select(r => r.Label.Trim().ToUpperInvariant()).Distinct().Count() != activeReferences.Length) throw new InvalidOperationException("Las referencias deben tener etiquetas únicas.");
        if (activeReferences.Any(r => !double.IsFinite(r.KnownRadiusAngstrom) || r.KnownRadiusAngstrom <= 0)) throw new InvalidOperationException("El Rh de las referencias debe ser positivo.");
        // Every active reference must carry a Review, and that review must validate against this
        // sample.
        foreach(var reference in activeReferences) (reference.Review??throw new InvalidOperationException("Revise la evidencia de la referencia "+reference.Label+" antes de calcular; los resultados históricos no se modifican.")).Validate(sample,reference,true);
        // Enabled peak labels are compared exactly, unlike reference labels, so "H1" and "h1" are
        // two different peaks.
        if (sample.Peaks.Where(p=>p.Enabled).Select(p=>p.Label).Distinct().Count() != sample.Peaks.Count(p=>p.Enabled)) throw new InvalidOperationException("Las etiquetas de señal no pueden repetirse.");
        // The grid must have at least 64 points and the iteration limit must be at least one.
        if (!fullSpectrum && (project.Settings.GridSize < 64 || project.Settings.MaxIterations < 1)) throw new InvalidOperationException("Revise los parámetros TRAIn.");
        if (!fullSpectrum) GaussianComponentPolicy.Validate(project.Settings.MaximumGaussianComponents);
        // The MATLAB engine needs its executable and a set of script files under ProjectRoot and
        // its +daltail folder. Each missing script raises a message naming the core that provides
        // it.
        if (!fullSpectrum && project.Settings.InversionEngine=="matlab")
        {
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","applyScientificResultPolicy.m"))) throw new InvalidOperationException("Select the ScientificCore supplied with ResinAtOnce 0.27: prior cores lack convergence gates and response-specific moments.");
            if (!File.Exists(project.Settings.MatlabExecutable)) throw new FileNotFoundException("No se encuentra MATLAB.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot, "runPelbeTorJob.m"))) throw new FileNotFoundException("No se encuentra el núcleo científico.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","separateGaussianComponents.m"))) throw new InvalidOperationException("The selected scientific core predates 0.7. Select the current ScientificCore folder before calculating. Historical results remain readable.");
            if (project.Settings.ComponentsEnabled && !File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","selectComponentResults.m"))) throw new InvalidOperationException("Component selection requires the 0.9 scientific core. Select this version's ScientificCore folder in settings.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","summarizeIncludedSignals.m"))) throw new InvalidOperationException("Select the 0.9.7 ScientificCore folder: reporting decisions and Rh temperature require the updated core.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot, "+daltail", "resolveMolecularCalibration.m"))) throw new InvalidOperationException("Select the v0.10.0 ScientificCore folder: an older core can silently change the molecular-mass curve when concentration is toggled.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot, "+daltail", "molecularCalibrationProfile.m"))) throw new InvalidOperationException("Seleccione ScientificCore 0.34: PS/PPG y el exponente ν requieren el núcleo actualizado / select the updated core.");
            if (!File.Exists(Path.Combine(project.Settings.ProjectRoot, "+daltail", "configureInversion.m"))) throw new InvalidOperationException("Select the v0.19 ScientificCore folder for explicit alpha and diffusion grids; older cores would ignore these settings.");
        }
        var first = sample;
        var importer = new BrukerSpectrumService();
        // Experiments are found under the data root for this process number. The custom
        // calibration, if any, is passed as a one-element list, otherwise null. ValidateRange then
        // checks the result against the sample's declared range.
        var experiments = RampDetector.ValidateRange(first, importer.Discover(first.DataRoot, first.ProcessNumber, project.Settings.CustomCalibration == null ? null : [project.Settings.CustomCalibration]));
        // Called only so that an invalid temperature plan throws; the plan itself is not kept.
        TemperaturePlan.Create(project.Settings, experiments);
        // The molecular domain is skipped only in full-spectrum mode when there are no active
        // references.
        if (!fullSpectrum || activeReferences.Length > 0)
            MolecularDomain.Validate(experiments);
        // Full-spectrum mode needs every experiment observed on 1H. Other nuclei are rejected
        // rather than converted.
        if (fullSpectrum && experiments.Any(a => a.ObservedNucleus != "1H"))
            throw new InvalidOperationException("DOSY: this adapter requires calibrated 1H encoding; no implicit gyromagnetic-ratio conversion.");
        // References are checked against the solvent of the first discovered experiment.
        ReferenceCombination.ValidateMatrix(activeReferences, experiments[0].Solvent, true);
        if (!fullSpectrum && project.Settings.InversionEngine=="matlab" && project.Settings.ReferenceCombinationMode=="consensus" && !File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","combineReferenceFactors.m"))) throw new InvalidOperationException("Select the updated ScientificCore for multi-standard consensus.");
        if (project.Settings.CustomCalibration is { } customCalibration)
        {
            // The scientific MATLAB core may still supply defaults from its
            // built-in catalogue. Resolve custom profiles independently so a
            // forgotten sequence/pulse value cannot silently inherit defaults.
            if (!fullSpectrum && project.Settings.InversionEngine == "matlab" &&
                (customCalibration.UsesExplicitInputs || customCalibration.UsesSequenceModel) &&
                !File.Exists(Path.Combine(project.Settings.ProjectRoot,"+daltail","prepareExplicitEncoding.m")))
                throw new InvalidOperationException("Select the v0.11.0 ScientificCore folder for sequence models and explicit encoding inputs.");
            // With explicit inputs, the sample must carry a gradient input that ValidateAndGetB
            // accepts for all experiments. Otherwise the calibration coefficient is evaluated for
            // each experiment, so one that cannot be computed fails here rather than mid-run.
            if (customCalibration.UsesExplicitInputs)
                _ = (sample.GradientInput ?? throw new InvalidOperationException("Enter and confirm the gradient/b list for this ramp in Configuration."))
                    .ValidateAndGetB(customCalibration, sample, experiments);
            else
                foreach (var experiment in experiments) _ = customCalibration.Coefficient(experiment);
        }
        // Enabled peaks and active references are pooled. Each needs a SpectrumIndex of at least 1
        // and a finite ppm, and no index may repeat. For example, a peak and a reference both at
        // index 3 are rejected.
        var selectedPeaks=sample.Peaks.Where(p=>p.Enabled).Concat(activeReferences).ToArray();
        if (selectedPeaks.Any(p => p.SpectrumIndex < 1 || !double.IsFinite(p.Ppm)) || selectedPeaks.Select(p => p.SpectrumIndex).Distinct().Count() != selectedPeaks.Length) throw new InvalidOperationException("Hay índices de señal inválidos o coincidencias entre señales y referencias.");
    }

    /// <summary>
    /// Changes snapshot.Settings in place before copying: the current concentration system is
    /// applied, then the settings are frozen, in that order. Settings is assigned directly rather
    /// than cloned.
    /// </summary>
    public static AnalysisJob CreateJob(AnalysisProject snapshot, RunRecord run)
    {
        var sample = snapshot.Sample;
        // Legacy project files may carry an older interpretation than the
        // currently enforced concentration source. Resolve once and persist
        // before every native/MATLAB path consumes the project settings.
        MolecularCalibration.UseCurrentConcentrationSystem(snapshot.Settings);
        MolecularCalibration.Freeze(snapshot.Settings);
        var job = new AnalysisJob
        {
            RunId=run.RunId,
            ProjectName=snapshot.Name,
            SampleName=snapshot.SampleName,
            ProjectRoot=snapshot.Settings.ProjectRoot,
            RawDataRoot=sample.DataRoot,
            ExperimentNumbers=ExperimentExpression.Parse(sample.ExperimentExpression),
            ProcessNumber=sample.ProcessNumber,
            OutputDirectory=run.OutputDirectory,
            GradientInput=snapshot.Settings.CustomCalibration is {UsesExplicitInputs:true} && sample.GradientInput is not null?Clone(sample.GradientInput):null,
            ReferenceFactorTransfer=sample.ReferenceFactorTransfer is null?null:Clone(sample.ReferenceFactorTransfer),
            NoInternalReferenceDecision=sample.NoInternalReferenceDecision is null?null:Clone(sample.NoInternalReferenceDecision),
            Settings=snapshot.Settings,
            Mass=new AnalysisJobMass
            {
                SoluteMg=sample.SoluteMassMg,
                SolventMg=sample.SolventMassMg,
                SourceKind=sample.PreparationSourceKind,
                Source=sample.PreparationSource,
                Note=sample.PreparationNote
            },
            Peaks=sample.Peaks.Where(p => p.Enabled).Select(p => new AnalysisJobPeak
            {
                Label=p.Label,
                Index=p.SpectrumIndex,
                Ppm=p.Ppm,
                IncludedInResinSummary=p.IncludedInResinSummary,
                ResponseBasis=p.ResponseBasis,
                ResinRole=p.ResinRole
            }).ToArray(),
            References=sample.References.Where(p=>p.Enabled).Select(p=>new AnalysisJobReference
            {
                Label=p.Label,
                Index=p.SpectrumIndex,
                Ppm=p.Ppm,
                RadiusAngstrom=p.KnownRadiusAngstrom,
                IsPrimary=p.IsPrimary,
                Review=p.Review,
                Extraction=p.Extraction is null?null:p.Extraction with{}
            }).ToArray()
        };
        return job;
    }

    /// <summary>
    /// Runs the full path, including report preparation and the export transaction.
    /// </summary>
    public Task<ResultBundle> RunAsync(AnalysisProject snapshot, RunRecord run, IProgress<string> log, CancellationToken ct)
        => RunCoreAsync(snapshot, run, log, ct, true);
    /// <summary>
    /// Runs as part of a batch: it stops after the resin summary and leaves figures and reports to
    /// the batch.
    /// </summary>
    public Task<ResultBundle> RunBatchMemberAsync(AnalysisProject snapshot, RunRecord run, IProgress<string> log, CancellationToken ct)
        => RunCoreAsync(snapshot, run, log, ct, false);
    private async Task<ResultBundle> RunCoreAsync(AnalysisProject snapshot, RunRecord run, IProgress<string> log, CancellationToken ct, bool prepareReports)
    {
        // Uses the default fullSpectrum of false, so every check applies.
        Validate(snapshot);
        var sample=snapshot.Sample;
        var traceability=new TraceabilityService();
        var outputDirectory=run.OutputDirectory;
        Directory.CreateDirectory(outputDirectory);
        var experimentNumbers=ExperimentExpression.Parse(sample.ExperimentExpression);
        // The manifest taken here is the baseline that VerifyInputUnchangedAsync compares against
        // later.
        var inputManifest=await traceability.CreateInputManifestAsync(sample.DataRoot,experimentNumbers,sample.ProcessNumber,ct);
        var inputManifestPath=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(outputDirectory,"input_manifest.json"),inputManifest,ct);
        // The value returned by WriteJsonAndHashAsync is stored on the run record.
        run.InputManifestSha256=inputManifestPath;
        // CreateJob changes snapshot.Settings. Because the snapshot is saved after this call, the
        // saved copy reflects the frozen settings.
        var job=CreateJob(snapshot,run);
        // Logs the transfer description if a transfer exists, otherwise the internal-reference
        // status based on whether any references are present.
        log?.Report("[ResinAtOnce] "+(job.ReferenceFactorTransfer is {} transfer?ReferenceFactorTransfer.Describe(transfer,UiText.Language):InternalReferenceStatus.Note(job.References.Length>0,UiText.Language)));
        var jobPath=Path.Combine(outputDirectory,"job.json");
        // The MATLAB engine receives this job.json path, so it must be written before the engine
        // starts.
        var configurationPath=await TraceabilityService.WriteJsonAndHashAsync(jobPath,job,ct);
        run.ConfigurationSha256=configurationPath;
        var snapshotPath=Path.Combine(outputDirectory,"project_snapshot.resinatonce.json");
        await new ProjectStore().SaveAsync(snapshot,snapshotPath,ct);
        // The start event is appended before any engine work, so a failure leaves both a start and
        // a finish record.
        await traceability.AppendAuditAsync(Path.Combine(outputDirectory,"audit.jsonl"),new AuditEvent{ProjectId=snapshot.ProjectId,RunId=run.RunId,Action="analysis.started",Detail=snapshot.SampleName+": "+sample.ExperimentExpression},ct);
        ResultBundle bundle;
        try
        {
            // Each enabled reference whose review reports limited attenuation is logged and
            // audited. References without a review are skipped.
            foreach(var reference in sample.References.Where(r=>r.Enabled && (r.Review?.HasLimitedAttenuation ?? false)))
            {
                var warning=reference.Label+": "+reference.CalibrationWarning;
                log?.Report("[ResinAtOnce] "+warning);
                await traceability.AppendAuditAsync(Path.Combine(outputDirectory,"audit.jsonl"),new AuditEvent{ProjectId=snapshot.ProjectId,RunId=run.RunId,Action="reference.limited-attenuation",Detail=warning},ct);
            }
            if (snapshot.Settings.InversionEngine == "matlab")
            {
                var matlab = await new MatlabAnalysisService().RunAsync(
                    snapshot.Settings.MatlabExecutable,
                    snapshot.Settings.ProjectRoot,
                    jobPath,
                    log,
                    ct);
                // Needs both a successful status and exit code 0. The error message falls back to
                // the exit code when the engine gives none.
                if (!matlab.Status.Success || matlab.ExitCode != 0)
                    throw new InvalidOperationException(matlab.Status.ErrorMessage ?? $"MATLAB terminó con código {matlab.ExitCode}.");
            }
            else
            {
                await new NativeAnalysisService().RunAsync(snapshot, job, log, ct, inputManifest);
            }
            // The raw data is checked right after the engine, before any results are read.
            await VerifyInputUnchangedAsync(job, inputManifest, ct);
            // Each MATLAB table that exists is rewritten with internal-reference status stamps
            // based on the reference count. Missing tables are skipped.
            if (snapshot.Settings.InversionEngine == "matlab")
            {
                var tableFiles = new[] { "calibracion_difusion.csv", "resumen_picos.csv",
                    "resumen_picos_global.csv", "resumen_muestra.csv", "resumen_muestra_global.csv",
                    "componentes_gaussianos.csv" };
                foreach (var name in tableFiles)
                {
                    var path = Path.Combine(outputDirectory, name);
                    if (!File.Exists(path)) continue;
                    var converted=CsvTable.Read(path).Rows.Select(r=>r.ToDictionary(p=>p.Key,p=>p.Value)).ToArray();
                    foreach(var row in converted) InternalReferenceStatus.Stamp(row,job.References.Length);
                    await NativeAnalysisService.WriteCsv(outputDirectory, name,converted, ct);
                }
                // The peak and component tables are read again from disk, so they already include
                // the stamps. They are annotated with resin scope, joined on SourcePeakNumber for
                // component tables and PeakNumber for the others.
                foreach (var name in new[] { "resumen_picos.csv", "resumen_picos_global.csv",
                    "componentes_gaussianos.csv" })
                {
                    var path = Path.Combine(outputDirectory, name);
                    if (!File.Exists(path)) continue;
                    var annotated = ResinScope.Annotate(CsvTable.Read(path), job.Peaks,
                        name.StartsWith("componentes") ?
                            "SourcePeakNumber" : "PeakNumber");
                    await NativeAnalysisService.WriteCsv(outputDirectory, name,
                        annotated.Rows.Select(r => r.ToDictionary(p => p.Key, p => p.Value)).ToArray(), ct);
                }
                await ResinDistributionContractArchive.CaptureFromCsvAsync(job,outputDirectory,ct,true,true);
            }
            // Read for both engines without an existence check. The following guards depend on its
            // InternalStandardFactor column.
            var calibration=CsvTable.Read(Path.Combine(outputDirectory,"calibracion_difusion.csv")).Rows;
            // With no references and no transfer, every row's factor must be exactly 1.0. For
            // example, 0.998 aborts the run.
            if (job.References.Length == 0 && job.ReferenceFactorTransfer is null &&
                calibration.Any(r => NativeAnalysisService.Read(r, "InternalStandardFactor") != 1.0))
                throw new InvalidDataException("Sin referencia interna, fRef debe ser 1. No se publican factores incoherentes.");
            var savedTransfer=job.ReferenceFactorTransfer;
            // With a transfer, every row must carry exactly the source factor and the decision
            // hash. Factors are compared with exact double equality.
            if (savedTransfer is not null && calibration.Any(r =>
                    NativeAnalysisService.Read(r, "InternalStandardFactor") != savedTransfer.Source.ReferenceFactor ||
                    r.GetValueOrDefault("ReferenceFactorTransferDecisionSha256") != savedTransfer.DecisionSha256))
                throw new InvalidDataException("The exported transferred factor does not match its explicit source/target decision.");
            bundle=ResultLoader.Load(outputDirectory);
            // Both summary tables must contain rows, or nothing is published.
            if (!bundle.Summary.HasRows || !bundle.SampleSummary.HasRows)
                throw new InvalidDataException("The analysis engine did not produce the required result tables.");
            SummaryMembershipService.ValidateOutput(job,bundle);
            // The injected assessment is used if present. Otherwise the analysis runs on a worker
            // thread with cloned settings and a cloned sample, so it cannot alter the snapshot,
            // and the token cancels both the analysis and the task.
            var automaticConvection=_automaticConvection?? await Task.Run(() => AutomaticConvectionAssessmentService.Analyze(new FlowInput(
                    sample.DataRoot,
                    Clone(snapshot.Settings),
                    [Clone(sample)],
                    0.035,
                    null){MeasuredExtractionProtocol="measured-diagnostic-per-ramp-v1"},log,ct),ct);
            AutomaticConvectionResultArchive.ValidateContext(automaticConvection,snapshot);
            await AutomaticConvectionResultArchive.SaveAsync(automaticConvection,snapshot,job,outputDirectory,ct);
            // Saving the analytical contract can supersede legacy matrix files
            // that were present (or read) before the v2 solution shard was
            // verified. Reload the public view only after that replacement so
            // the returned model, volume-fraction checks, and "good fit" summary
            // all describe the same evidence.
            bundle=ResultLoader.Load(outputDirectory);
            log?.Report("[ResinAtOnce] "+automaticConvection.Summary(UiText.Language));
            // The run is cloned and marked Completado for the summary and reports. The real run
            // record stays unfinished until every later check passes.
            var resinSummary=Clone(run);
            resinSummary.Status="Completado";
            // resumen_resinas.csv is written for this single entry in both modes.
            await BatchExport.WriteCsvAsync(Path.Combine(outputDirectory,"resumen_resinas.csv"),
                ResinSummary.Create([new BatchReportEntry(snapshot,resinSummary,bundle)]));
            // The batch path verifies the input again, marks the run complete and returns. The
            // finally block still writes the audit and manifests.
            if (!prepareReports)
            {
                await VerifyInputUnchangedAsync(job,inputManifest,ct);
                run.Status="Completado";
                log?.Report("[ResinAtOnce] "+(UiText.Language == "es" ?
                    "Rampa calculada, guardada y verificada; figuras e informes pendientes de preparación del lote." :
                    "Ramp calculated, saved and verified; figures and reports await batch preparation."));
                return bundle;
            }
            ZentetixReportPreparation? zentetixPreparation=null;
            ReportMapPreparation[]? mapPreparations=null;
            // Report maps are used when options are given or the provider is map-capable. Mode
            // "none" gives an empty list. Without a map-capable provider, one entry with a reason
            // and no figure is recorded. Figures go to a sibling folder named by run id plus a new
            // GUID.
            if (_reportMapOptions is not null || _zentetixProvider is IReportMapFigureProvider)
            {
                var mapOptions=_reportMapOptions??new ReportMapOptions();
                mapOptions.Validate();
                if(mapOptions.Mode=="none") mapPreparations=Array.Empty<ReportMapPreparation>();
                else if(_zentetixProvider is IReportMapFigureProvider multi)
                    mapPreparations=await multi.PrepareReportMapsAsync([new BatchReportEntry(snapshot,resinSummary,bundle)],mapOptions,"es",
                        Path.Combine(Path.GetDirectoryName(outputDirectory)!,"report_map_figures",resinSummary.RunId.ToString("N")+"_"+Guid.NewGuid().ToString("N")),log,ct);
                else mapPreparations=[new ReportMapPreparation(null,"Compatible report map provider unavailable / Proveedor de figuras compatible no disponible.",snapshot.Sample.DataRoot,snapshot.SampleName,[resinSummary.RunId.ToString("N")])];
                // Once the map preparations pass validation, report_maps.json records the options
                // and each sample's figure metadata and reasons.
                ReportExportService.ValidateMapPreparations([new BatchReportEntry(snapshot,resinSummary,bundle)],mapOptions,mapPreparations);
                _=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(outputDirectory,"report_maps.json"),new{schema="resinatonce.automatic-report-maps.v1",options=mapOptions,samples=mapPreparations.Select(p=>new{p.SampleKey,p.SampleLabel,p.SourceIds,p.UnavailableReason,figure=p.Figure is null?null:new{Folder=p.Figure.Folder,p.Figure.Metadata}}).ToArray()},ct);
            }
            else if(_zentetixProvider is not null)
            {
                // Without maps, a single Zentetix figure is prepared. Its metadata and any
                // unavailability reason go to report_zentetix.json.
                zentetixPreparation=await _zentetixProvider.PrepareAsync(new BatchReportEntry(snapshot,resinSummary,bundle),"es",log,ct);
                _=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(outputDirectory,"report_zentetix.json"),new{schema="resinatonce.automatic-report-zentetix.v1",resinSummary.RunId,metadata=zentetixPreparation.Figure?.Metadata,zentetixPreparation.UnavailableReason,note="Separate global-map presentation; accepted per-signal results are unchanged."},ct);
            }
            // Cancellation is checked before any report is staged.
            ct.ThrowIfCancellationRequested();
            // Both documents are written into the transaction's stage folder. The input is
            // verified once more before the receipt, so a changed acquisition throws before
            // Commit. The report path is set only after Commit and points into outputDirectory.
            using (var exportTransaction=new ScientificExportTransaction(outputDirectory))
            {
                // SafeName keeps the sample name usable as part of the file name.
                var reportFileName="Informe_ResinAtOnce_"+SafeName(snapshot.SampleName)+".docx";
                new DocxReportService("es").Generate(snapshot,resinSummary,bundle,Path.Combine(exportTransaction.StageFolder,reportFileName),zentetixPreparation?.Figure,zentetixPreparation?.UnavailableReason,
                    mapPreparations?.Where(p=>p.Figure is not null).Select(p=>p.Figure!).ToArray(),mapPreparations?.Where(p=>p.Figure is null).ToArray());
                ct.ThrowIfCancellationRequested();
                new DocxReportService("es").GenerateResinSummary(snapshot.Name,
                    [new BatchReportEntry(snapshot,resinSummary,bundle)],
                    Path.Combine(exportTransaction.StageFolder,"Resumen_ResinAtOnce_resinas.docx"),
                    mapPreparations?.Where(p=>p.Figure is not null).Select(p=>p.Figure!).ToArray(),
                    mapPreparations?.Where(p=>p.Figure is null).ToArray());
                await VerifyInputUnchangedAsync(job,inputManifest,ct);
                await exportTransaction.WriteReceiptAsync("REPORT_COMPLETED.json","resinatonce.initial-report.v1",ct);
                exportTransaction.Commit("REPORT_COMPLETED.json",ct,log);
                run.ReportPath=Path.Combine(outputDirectory,reportFileName);
                resinSummary.ReportPath=run.ReportPath;
            }
            // The real run is marked complete only after every check and any commit have
            // succeeded.
            run.Status="Completado";
            log?.Report("[ResinAtOnce] "+UiText.T("Revisión guardada y verificada. Revise convergencia, ruido y límites antes de interpretar los resultados."));
        }
        catch (OperationCanceledException) { run.Status = "Cancelado"; throw; }
        catch (Exception e) { run.Status = "Error"; run.Error = e.Message; throw; }
        finally
        {
            // Runs after success, cancellation or error. These writes pass no cancellation token,
            // so the record is still completed after a cancel.
            run.CompletedUtc=DateTimeOffset.UtcNow;
            await traceability.AppendAuditAsync(Path.Combine(outputDirectory,"audit.jsonl"),new AuditEvent{ProjectId=snapshot.ProjectId,RunId=run.RunId,Action="analysis.finished",Detail=run.Status+": "+run.Error});
            // run.json is written after the status and error are settled.
            _=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(outputDirectory,"run.json"),run);
            // Excludes its own file by name suffix and is written last, so it covers every other
            // output, including run.json and the audit log.
            var outputManifest=await traceability.CreateDirectoryManifestAsync(outputDirectory,p=>!p.EndsWith("output_manifest.json",StringComparison.OrdinalIgnoreCase));
            _=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(outputDirectory,"output_manifest.json"),outputManifest);
        }
        // Every failure path rethrows, so bundle is always assigned when this line runs.
        return bundle;
    }

    /// <summary>
    /// Rejects a manifest with the wrong schema, no files, or a different raw-data root. Roots are
    /// compared as full paths, ignoring letter case. It then rebuilds the manifest and compares
    /// content fingerprints, throwing on any difference.
    /// </summary>
    public static async Task VerifyInputUnchangedAsync(AnalysisJob job,DatasetManifest initial,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        if(initial.Schema!="pelbetor.input-manifest.v1"||initial.Files.Count==0||
           !Path.GetFullPath(initial.RawDataRoot).Equals(Path.GetFullPath(job.RawDataRoot),StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The input manifest does not identify this acquisition.");
        // The new manifest uses the job's experiment numbers and process number, so it covers the
        // same files as the baseline.
        var final=await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot,job.ExperimentNumbers,job.ProcessNumber,ct);
        if(TraceabilityService.ContentFingerprint(initial)!=TraceabilityService.ContentFingerprint(final))
            throw new InvalidDataException("Acquisition changed during analysis. No completed revision can be certified; repeat on stable originals.");
        // Checked again, since building the manifest may take long enough for a cancel to arrive.
        ct.ThrowIfCancellationRequested();
    }
}
