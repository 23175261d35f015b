/*
 * Builds, reloads and exports DOSY diffusion maps from NMR acquisitions, recording hashed JSON
 * manifests for every step. A fresh run hashes the raw input and computes the native analysis
 * state. It then bins the spectra over the ppm range, copies the engine core into an
 * engine_snapshot folder and inverts against that copy. Finally it confirms the raw data did not
 * change meanwhile. Reprocessing reuses a saved map's binned spectra and masks with new method
 * options. RunBlockAsync averages rows per b group, writes input.bin plus a job file, dispatches
 * to the native, Python or MATLAB engine and reads back solver.json. Output manifests are written
 * last and exclude themselves, so LoadAsync can check dosy_map.json against them.
 */
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Reproducible DOSY/ZenteTix calculation from the exact normalized peak support.</summary>
public sealed partial class DosyService
{
    /// <summary>Recalculates a saved acquisition into a new version using only stored observations/masks.</summary>
    public async Task<DosyMapResult> ReprocessAsync(DosyMapResult source, DosyOptions options, string core, string outputRoot,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Options are cloned before validation, so nothing done to them here reaches the caller's
        // instance.
        source.Validate(); options = AnalysisRunner.Clone(options); options.Validate();
        // The saved Spectra, Ppm and masks were binned with these extraction settings, so they
        // must match exactly. Exclusions are compared as serialized JSON, which means the same
        // ranges in a different order also count as a change.
        if (options.SpectralBinPoints != source.Options.SpectralBinPoints || options.MinimumPpm != source.Options.MinimumPpm || options.MaximumPpm != source.Options.MaximumPpm
            || JsonSerializer.Serialize(options.Exclusions) != JsonSerializer.Serialize(source.Options.Exclusions))
            throw new InvalidOperationException("Reprocessing uses saved ppm extraction/masks. Calculate a new acquisition map to change them.");
        // The run folder is a UTC timestamp, "_quality_" and the first 8 hex digits of a new GUID.
        // The GUID part keeps two revisions started in the same second apart.
        string folder = Path.Combine(outputRoot, "DOSY_ZenteTix", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_quality_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        // Compatible reprocessing uses the same saved masked basis with the current method options.
        var result = new DosyMapResult { Folder=folder, Project=AnalysisRunner.Clone(source.Project), AssignmentEvidenceBinding=source.AssignmentEvidenceBinding, Options=options, SourceSpectralBinPoints=source.SourceSpectralBinPoints, Ppm=source.Ppm, WidthPpm=source.WidthPpm,
            Spectra=source.Spectra, BValuesSi=source.BValuesSi, Excluded=Enumerable.Range(0,source.Ppm.Length).Select(j=>DosyAttenuationScreen.UserMasked(source,j)).ToArray(),
            ReferenceFactor=source.ReferenceFactor, TemperatureFactor=source.TemperatureFactor, OutputTemperatureK=source.OutputTemperatureK, Calibration=new(source.Calibration), ReferenceDiagnostics=source.ReferenceDiagnostics, ReferenceExtractions=source.ReferenceExtractions, InputManifestSha256 = source.InputManifestSha256,
            ForwardModel=source.ForwardModel?.Regrid(options.DiffusionAxis().Select(d=>d*1e-9).ToArray(),ct) ?? ForwardObservationModel.FromMeasured(source.BValuesSi, options.DiffusionAxis().Select(d=>d*1e-9).ToArray(),
                null,null,null,"New revision from archived observations; original acquisition/waveform audit unavailable.",ct) };
        // The parent fingerprint of the source map and its measured D axis goes into
        // revision_source.json and later onto Attenuation.ParentMapSha256.
        string parent=DosyGaussianField.Fingerprint(source,source.MeasuredD);
        // source_map.json must exist before the next line, because revision_source.json stores the
        // SHA-256 of that file as written on disk.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"source_map.json"),source,ct);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"revision_source.json"),new{attempt_dir=source.Folder,parent_fingerprint=parent,parent_sha256=TraceabilityService.ComputeFileSha256(Path.Combine(folder,"source_map.json")),caveat="Re-inverted saved signed attenuations; original map and raw acquisitions unchanged."},ct);
        string snapshot=Path.Combine(folder,"engine_snapshot"); Directory.CreateDirectory(snapshot);
        // Every file under core is copied with its relative layout, except paths containing
        // "__pycache__". File.Copy does not overwrite, which works because the folder is newly
        // created for this run.
        foreach(var file in Directory.EnumerateFiles(core,"*",SearchOption.AllDirectories).Where(p=>!p.Contains("__pycache__"))){ct.ThrowIfCancellationRequested();var target=Path.Combine(snapshot,Path.GetRelativePath(core,file));Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(file,target);}
        FreezeSharedTrain(core,snapshot,options);
        // The algorithm manifest hashes every snapshot file before inversion runs, so the exact
        // engine used is recorded.
        string manifest=Path.Combine(folder,"algorithm_manifest.json");await TraceabilityService.WriteJsonAndHashAsync(manifest,await new TraceabilityService().CreateDirectoryManifestAsync(snapshot,_=>true,ct),ct);
        // Inversion is given the snapshot path, not core, so it runs the frozen copy.
        await InvertScreenedAsync(result,snapshot,progress,ct);
        result.ProjectionDistribution=result.DescribeDistribution("DOSY",false,true,null,ct);
        // Attenuation is expected to be set by the inversion. Its files are exported into the
        // folder before the result is validated and saved.
        result.Attenuation!.ParentMapSha256=parent;await result.Attenuation.ExportAsync(folder,ct);result.Validate();
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"dosy_map.json"),result,ct);
        // Writing the output manifest last, with itself filtered out, lets it cover every other
        // file in the folder, dosy_map.json included.
        string output=Path.Combine(folder,"output_manifest.json");await TraceabilityService.WriteJsonAndHashAsync(output,await new TraceabilityService().CreateDirectoryManifestAsync(folder,p=>!p.EndsWith("output_manifest.json"),ct),ct);return result;
    }

    /// <summary>
    /// Writes one engine job for the given active ppm columns, runs the selected engine in folder
    /// and returns a detached copy of the root of the solver.json it leaves there.
    /// </summary>
    private static async Task<JsonElement> RunBlockAsync(DosyMapResult map,int[] active,DosyOptions options,string folder,string core,IProgress<string>? progress,CancellationToken ct)
    {
        Directory.CreateDirectory(folder);options.Validate();
        // Rows with the same b value are grouped and averaged unless the options select API grid,
        // signed v22 MF, or independent train with "shared-signed-maxabs-v1". In those cases each
        // row index is its own key. Example: b = [1,1,2] gives groups {0,1} and {2}, so 2 rows;
        // groups are ordered by key.
        var groups=Enumerable.Range(0,map.BValuesSi.Length).GroupBy(i=>!options.IsApiGrid&&!options.IsSignedV22Mf&&(!options.IsIndependentTrain||options.TrainProtocol!="shared-signed-maxabs-v1")?map.BValuesSi[i]:i).OrderBy(g=>g.Key).ToArray();
        using(var writer=new BinaryWriter(File.Create(Path.Combine(folder,"input.bin")))){
            // input.bin holds rows × columns doubles, active column by active column. For each
            // column j there is one value per group, in group order: the mean of that group's
            // spectra at j.
            foreach(int j in active)foreach(var g in groups){ct.ThrowIfCancellationRequested();writer.Write(g.Average(r=>map.Spectra[r][j]));}
        }
        // Only for signed v22 MF on the reference engine is MfV22 replaced by the effective
        // options. Every other job is a plain clone.
        var job=AnalysisRunner.Clone(options);if(options.IsSignedV22Mf&&options.Engine=="reference")job.MfV22=DosySignedV22.EffectiveOptions(options);
        // Each group's b is taken from its first member. The D axis is multiplied by 1e-9 to go
        // from 1e-9 m²/s to m²/s.
        var request=new{options=job,rows=groups.Length,columns=active.Length,ppm=active.Select(i=>map.Ppm[i]).ToArray(),b=groups.Select(g=>map.BValuesSi[g.First()]).ToArray(),d=options.DiffusionAxis().Select(v=>v*1e-9).ToArray()};
        // The forward model is aggregated with the same groups as input.bin, so its rows line up
        // with the data rows sent to the engine.
        var forward=(map.ForwardModel?.Regrid(request.d,ct)??ForwardObservationModel.FromMeasured(map.BValuesSi,request.d,null,null,null,"Archived measured b SI; acquisition audit unavailable.",ct)).AggregateMeans(groups.Select(g=>g.ToArray()).ToArray(),ct);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"forward_observation_model.json"),forward,ct);
        string jobPath=Path.Combine(folder,"dosy_job.json");await TraceabilityService.WriteJsonAndHashAsync(jobPath,request,ct);
        // "native" runs the built-in runner and IsSupport runs Python. Anything else goes to
        // MATLAB, which throws unless both the exit code is zero and the status reports success.
        if(options.Engine=="native")await DosyNativeRunner.RunAsync(jobPath,progress,ct);else if(options.IsSupport)await DosyPythonRunner.RunAsync(options.PythonExecutable,core,jobPath,progress,ct);
        else{progress?.Report($"MATLAB · {options.Algorithm} · {active.Length} bins con cobertura útil / screened bins…");var run=await new MatlabAnalysisService().RunAsync(map.Project.Settings.MatlabExecutable,core,jobPath,progress,ct,false,false,true);if(run.ExitCode!=0||!run.Status.Success)throw new InvalidOperationException(run.Status.ErrorMessage??"DOSY MATLAB failed: "+run.LogPath);}
        // The root element is cloned because the JsonDocument is disposed when the method returns.
        using var solver=JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder,"solver.json"),ct));
        return solver.RootElement.Clone();
    }

    /// <summary>
    /// Only independent-train runs need trainInvert.m. An existing copy in the snapshot is kept.
    /// Otherwise the first existing candidate is copied: inside core, a sibling ScientificCore,
    /// three levels above core, then the packaged ScientificCore beside the executable.
    /// </summary>
    private static void FreezeSharedTrain(string core,string snapshot,DosyOptions options)
    {
        if(!options.IsIndependentTrain)return;string relative=Path.Combine("+daltail","trainInvert.m");string target=Path.Combine(snapshot,relative);if(File.Exists(target))return;
        string packaged=Path.Combine(AppContext.BaseDirectory,"ScientificCore");
        string? source=new[]{
            Path.Combine(core,relative),
            Path.Combine(core,"..","ScientificCore",relative),
            Path.Combine(core,"..","..","..",relative),
            Path.Combine(packaged,relative)
        }.FirstOrDefault(File.Exists);
        if(source==null)throw new FileNotFoundException("Shared single-signal TRAIn source missing; cannot freeze a reproducible DOSY revision.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(source,target);
    }

    /// <summary>
    /// The release layout is tried before the development layout. A root qualifies only if it
    /// contains runResinDosyJob.m.
    /// </summary>
    public static string LocateCore(string projectRoot) => new[]
    {
        Path.Combine(AppContext.BaseDirectory, "DosyCore"), // release layout
        Path.Combine(projectRoot, "desktop", "vendor", "train-dosy")      // development layout (train-dosy itself)
    }.FirstOrDefault(r=>File.Exists(Path.Combine(r,"runResinDosyJob.m")))
        ?? throw new FileNotFoundException("DOSY core missing. Use the complete ResinAtOnce distribution.");
    /// <summary>
    /// Plain run, with no report entry and no report calibration.
    /// </summary>
    public Task<DosyMapResult> RunAsync(AnalysisProject input,DosyOptions options,string core,IProgress<string>? progress,CancellationToken ct)
        => RunCoreAsync(input,options,core,progress,ct,null,null);

    /// <summary>Runs the ordinary DOSY calculation from a trusted report entry without creating an automatic D axis.</summary>
    public async Task<DosyMapResult> RunForAutomaticReportAsync(BatchReportEntry entry,DosyOptions options,string core,
        IProgress<string>? progress,CancellationToken ct)
    {
        // Report-driven runs must use a fixed D axis, so automatic support selection is refused
        // before any work starts.
        if(options.AutomaticSupport!=null)
            throw new InvalidOperationException("El informe no puede iniciar una selección automática del eje D. Seleccione el mapa calculado. / Reports cannot start automatic D selection. Select an already calculated map.");
        // Calibration is captured from the entry before computing. It is checked against the
        // manifest before the run and against both entry and manifest after it.
        var calibration=AutomaticZentetixReportCalibration.Capture(entry);
        return await RunCoreAsync(entry.Project,options,core,progress,ct,entry,calibration);
    }

    private async Task<DosyMapResult> RunCoreAsync(AnalysisProject input,DosyOptions options,string core,IProgress<string>? progress,CancellationToken ct,
        BatchReportEntry? reportEntry,AutomaticZentetixReportCalibration? reportCalibration)
    {
        // Working on clones keeps the caller's options and project unchanged.
        options=AnalysisRunner.Clone(options);options.Validate();
        // The evidence context is read before peaks are cleared, and the map is computed with no
        // peak selection. Both contexts later go into AssignmentEvidenceBinding.
        var project=AnalysisRunner.Clone(input);string sourceEvidenceContext=ScientificReviewReporting.ResinContext(project);project.Sample.Peaks=new List<PeakSelection>();project.Sample.SelectionMappingError="";AnalysisRunner.Validate(project,true);
        string folder=Path.Combine(project.Settings.OutputRoot,"DOSY_ZenteTix",DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")[..8]);Directory.CreateDirectory(folder);
        var trace=new TraceabilityService();var numbers=ExperimentExpression.Parse(project.Sample.ExperimentExpression);
        progress?.Report("Reading acquisition / leyendo adquisición…");var manifest=await trace.CreateInputManifestAsync(project.Sample.DataRoot,numbers,project.Sample.ProcessNumber,ct);
        // A report calibration rejects a raw input that differs from the one it was captured for
        // before any computation.
        reportCalibration?.VerifyManifest(manifest);
        string hash=await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"input_manifest.json"),manifest,ct);
        // With a report calibration, references are removed only from a loading clone, and the
        // calibration is applied after Compute instead. Extract still receives the project with
        // its references.
        var loadingProject=reportCalibration==null?project:AnalysisRunner.Clone(project);
        if(reportCalibration!=null)loadingProject.Sample.References=new List<ReferenceSelection>();
        var state=await Task.Run(()=>new NativeAnalysisService().Compute(loadingProject,AnalysisRunner.CreateJob(loadingProject,new RunRecord{OutputDirectory=folder}),progress,ct,true,null),ct);
        // The audit is taken from the uncalibrated state, before Apply replaces it.
        var reportAudit=reportCalibration?.Audit(state,false);if(reportCalibration!=null)state=reportCalibration.Apply(reportEntry!,state,ct);
        var result=await Task.Run(()=>Extract(project,options,state,ct),ct);result.Folder=folder;result.InputManifestSha256=hash;
        var metadata=new BrukerSpectrumService().Discover(project.Sample.DataRoot,project.Sample.ProcessNumber,null);
        // Single throws if an experiment number is missing from, or repeated in, the discovered
        // metadata.
        var info=numbers.Select(n=>metadata.Single(e=>e.Number==n)).ToArray();
        // Maps each acqus file's full path to its SHA-256 with case-insensitive keys. Two acqus
        // entries that resolve to the same path would make ToDictionary throw.
        var rawByAbsolutePath=manifest.Files.Where(f=>Path.GetFileName(f.RelativePath).Equals("acqus",StringComparison.OrdinalIgnoreCase))
            .ToDictionary(f=>Path.GetFullPath(Path.Combine(manifest.RawDataRoot,f.RelativePath)),f=>f.Sha256,StringComparer.OrdinalIgnoreCase);
        // Without a CalibrationProfileId in the state, the audit records "shared recorded
        // calibration".
        var audit=DiffusionAcquisitionAudit.Capture(info,result.BValuesSi,state.Calibration.GetValueOrDefault("CalibrationProfileId","shared recorded calibration"),
            hash,project.Sample.GradientInput,project.Settings.CustomCalibration,rawByAbsolutePath,ct);
        // The forward model built from measured b values gets the acquisition audit attached
        // through a with copy.
        result.ForwardModel=ForwardObservationModel.FromMeasured(result.BValuesSi,options.DiffusionAxis().Select(d=>d*1e-9).ToArray(),
            null,null,null,audit.EncodingEvidence,ct) with{AcquisitionAudit=audit};
        await new ProjectStore().SaveAsync(project,Path.Combine(folder,"project_snapshot.resinatonce.json"),ct);
        // Binds the map to the pre-clearing and post-run evidence contexts, the input manifest
        // hash and the manifest content fingerprint.
        result.AssignmentEvidenceBinding=new DosyEvidenceBinding(sourceEvidenceContext,ScientificReviewReporting.ResinContext(result.Project),result.InputManifestSha256,TraceabilityService.ContentFingerprint(manifest));
        result.AutomaticReportCalibration=reportAudit;
        string snapshot=Path.Combine(folder,"engine_snapshot");Directory.CreateDirectory(snapshot);
        foreach(var file in Directory.EnumerateFiles(core,"*",SearchOption.AllDirectories).Where(p=>!p.Contains("__pycache__"))){ct.ThrowIfCancellationRequested();var target=Path.Combine(snapshot,Path.GetRelativePath(core,file));Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(file,target);}
        FreezeSharedTrain(core,snapshot,options);
        string manifestPath=Path.Combine(folder,"algorithm_manifest.json");await TraceabilityService.WriteJsonAndHashAsync(manifestPath,await trace.CreateDirectoryManifestAsync(snapshot,_=>true,ct),ct);
        // As in reprocessing, inversion runs the frozen snapshot, after its manifest was written.
        await InvertScreenedAsync(result,snapshot,progress,ct);
        result.ProjectionDistribution=result.DescribeDistribution("DOSY",false,true,null,ct);result.Validate();
        // The input manifest is rebuilt after inversion. Any difference in the serialized file
        // lists means the raw data changed mid-run.
        var manifestAfter=await trace.CreateInputManifestAsync(project.Sample.DataRoot,numbers,project.Sample.ProcessNumber,ct);
        if(JsonSerializer.Serialize(manifest.Files,JsonDefaults.Options)!=JsonSerializer.Serialize(manifestAfter.Files,JsonDefaults.Options))throw new InvalidDataException("Acquisition changed during DOSY calculation. Repeat on stable originals.");
        // The report calibration is checked again at the end, and its audit file is written only
        // after both checks pass.
        if(reportCalibration!=null){reportCalibration.VerifySource(reportEntry!);reportCalibration.VerifyManifest(manifestAfter);await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"automatic_report_calibration.json"),reportAudit!,ct);}
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"dosy_map.json"),result,ct);string output=Path.Combine(folder,"output_manifest.json");
        // The output manifest is written last and excludes itself.
        await TraceabilityService.WriteJsonAndHashAsync(output,await trace.CreateDirectoryManifestAsync(folder,p=>!p.EndsWith("output_manifest.json"),ct),ct);return result;
    }

    /// <summary>
    /// Reuses spectra already loaded by the native analysis, or otherwise reads each experiment.
    /// The ppm axis of the first spectrum serves for all.
    /// </summary>
    private static DosyMapResult Extract(AnalysisProject p,DosyOptions o,NativeRunState state,CancellationToken ct)
    {
        var reader=new BrukerSpectrumService();
        var spectra=state.LoadedSpectra ?? state.Job.ExperimentNumbers.Select(n=>{ct.ThrowIfCancellationRequested();return reader.Load(p.Sample.DataRoot,n,p.Sample.ProcessNumber);}).ToArray();
        // The range is inclusive on both ends. At least two points are required, and the step
        // below reads ppm[0] and ppm[1].
        double[]ppm=spectra[0].Ppm;int[]eligible=Enumerable.Range(0,ppm.Length).Where(i=>ppm[i]>=o.MinimumPpm&&ppm[i]<=o.MaximumPpm).ToArray();if(eligible.Length<2)throw new ArgumentException("Selected ppm range contains fewer than two points.");
        // Consecutive eligible points are chunked into bins, and the last bin may be shorter.
        // Example: 10 points with 4 points per bin give bins of 4, 4 and 2, with widths of 4, 4
        // and 2 steps.
        int[][] groups=eligible.Chunk(o.SpectralBinPoints).ToArray();double step=Math.Abs(ppm[1]-ppm[0]);o.CheckMapSize(groups.Length);
        // A bin is excluded if any of its points lies inside any exclusion range. Each bin's
        // intensity is the mean of intensity × ProcessedIntensityScale. Without stored b values,
        // they are derived as X / BaseCoefficient × 1e9.
        return new DosyMapResult{Project=p,Options=o,SourceSpectralBinPoints=1,Ppm=groups.Select(g=>g.Average(i=>ppm[i])).ToArray(),WidthPpm=groups.Select(g=>g.Length*step).ToArray(),
            Excluded=groups.Select(g=>g.Any(i=>o.Exclusions.Any(e=>ppm[i]>=e.MinimumPpm&&ppm[i]<=e.MaximumPpm))).ToArray(),Spectra=spectra.Select(f=>groups.Select(g=>g.Average(i=>f.Intensity[i]*f.ProcessedIntensityScale)).ToArray()).ToArray(),
            BValuesSi=state.BValues??state.X.Select(x=>x/state.BaseCoefficient*1e9).ToArray(),ReferenceFactor=state.ReferenceFactor,TemperatureFactor=state.Temperature.Factor,OutputTemperatureK=state.Temperature.OutputK,Calibration=state.Calibration,ReferenceDiagnostics=state.References,ReferenceExtractions=state.ReferenceExtractions};
    }

    /// <summary>
    /// When an output manifest sits beside the file, the map's SHA-256 must match its entry,
    /// compared case-insensitively. Automatic-calibration maps must have that manifest. Folder is
    /// reset to the file's actual directory.
    /// </summary>
    public static async Task<DosyMapResult> LoadAsync(string path,CancellationToken ct=default)
    {
        string manifestPath=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"output_manifest.json");
        if(File.Exists(manifestPath))
        {var manifest=JsonSerializer.Deserialize<DatasetManifest>(await File.ReadAllTextAsync(manifestPath,ct),JsonDefaults.Options);var mapEvidence=manifest?.Files.SingleOrDefault(f=>f.RelativePath==Path.GetFileName(path));if(mapEvidence==null || !string.Equals(mapEvidence.Sha256,TraceabilityService.ComputeFileSha256(path),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Saved DOSY map does not match its output manifest.");}
        var value=JsonSerializer.Deserialize<DosyMapResult>(await File.ReadAllTextAsync(path,ct),JsonDefaults.Options)??throw new InvalidDataException("Empty DOSY map.");
        if((value.AutomaticReportCalibration!=null||value.Project.Settings.CalibrationSourceMode==CalibrationSourceMode.AutomaticStandardsAndReactivity)
            &&!File.Exists(manifestPath))throw new InvalidDataException("Automatic ZenteTix map is incomplete: its completed output manifest is missing.");
        value.Validate();value.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!;return value;
    }

    /// <summary>
    /// Stages the CSV and its companion files in an export transaction, then commits them under a
    /// completion receipt.
    /// </summary>
    public static async Task ExportCsvAsync(DosyMapResult result,string path,string mode,bool concentration,bool corrected,CancellationToken ct=default,
        double visualThreshold=0.02,AnalysisSettings? viewSettings=null,IProgress<string>? exportProgress=null)
    {
        ct.ThrowIfCancellationRequested();
        // Export must never turn a non-reconstructable signed-v22 object into data.
        // Legacy regularized maps remain exportable without inventing normalized
        // full-to-discrete attenuation parameters.
        if(result.Options.IsSignedV22Mf)result.Validate();
        // The calibrated-concentration axis has no exact 1/X companion. A caller that asks
        // only for the concentration view must not be able to omit the raw attenuation map.
        concentration=concentration||mode=="empirical";
        // The axis and distribution descriptor use the possibly forced concentration flag.
        double[] axis=result.Axis(mode,concentration,corrected,viewSettings);
        var descriptor=result.DescribeDistribution(mode,concentration,corrected,viewSettings,ct);
        string filePath=Path.GetFullPath(path),fileName=Path.GetFileName(filePath);
        using var transaction=new ScientificExportTransaction(Path.GetDirectoryName(filePath)!);
        string staged=Path.Combine(transaction.StageFolder,fileName);
        await using(var w=new StreamWriter(staged))
        {
            // Writes one row per ppm column and axis point.
            await w.WriteLineAsync("ppm,D_measured_1e-9_m2_s,display_axis,amplitude_per_bin,excluded,attenuation_route,attenuation_reason");
            // Weights is indexed j × axis.Length + i, so it is laid out ppm-major. Excluded
            // columns write NaN amplitude and flag 1. Maps without attenuation data write
            // "not_screened" and "legacy".
            for(int j=0;j<result.Ppm.Length;j++)for(int i=0;i<axis.Length;i++){ct.ThrowIfCancellationRequested();
                await w.WriteLineAsync(string.Join(',',NativeScience.N(result.Ppm[j]),NativeScience.N(result.MeasuredD[i]),NativeScience.N(axis[i]),
                    result.Excluded[j]?"NaN":NativeScience.N(result.Weights[j*axis.Length+i]),result.Excluded[j]?"1":"0",
                    result.Attenuation?.Columns[j].Route??"not_screened",result.Attenuation?.Columns[j].Reason??"legacy"));}
        }
        exportProgress?.Report("dosy-csv-written");ct.ThrowIfCancellationRequested();
        // Companion files go into the stage folder so they are committed together with the CSV.
        var attenuation=result.Attenuation;if(attenuation!=null)await attenuation.ExportAsync(transaction.StageFolder,ct);
        if(result.Options.IsSignedV22Mf)await DosySignedV22.ExportAsync(result,transaction.StageFolder,ct,exportProgress);
        // Any mode other than "DOSY" becomes the molecular calibration of the recorded view
        // settings. These are cloned from the given settings or from the project's.
        var viewedSettings=AnalysisRunner.Clone(viewSettings??result.Project.Settings);if(mode!="DOSY")viewedSettings.MolecularCalibration=mode;
        viewedSettings.ApplyConcentrationCorrection=concentration;
        // The concentration value is solute mass / solvent mass, written as 0 when the solvent
        // mass is not positive. Moments are reported unconditionally (0) and at the 0.01 display
        // threshold.
        await TraceabilityService.WriteJsonAndHashAsync(staged+".view.json",new{mode,concentration,corrected,visualThreshold=visualThreshold,axis=mode=="DOSY"?"1e-9 m2/s":"Da (apparent)",settings=viewedSettings,
            calibration=MolecularCalibration.Description(viewedSettings),calibrationEquation=MolecularCalibration.Equation(viewedSettings),concentrationValue=result.Project.Sample.SolventMassMg>0?result.Project.Sample.SoluteMassMg/result.Project.Sample.SolventMassMg:0,
            result.ReferenceFactor, result.TemperatureFactor, result.InputManifestSha256, result.Options,result.SolverStatus,result.Notice,result.SignedV22Fit,result.ForwardModel,
            ProjectionDistribution=new{schema="pelbetor.dosy-export-distribution.v1",snapshotId=Guid.NewGuid().ToString("N"),descriptor,unconditionalMoments=descriptor.Moments(0),
                visibleMomentsForDisplayMetadataOnly=descriptor.Moments(0.01),measureComparability="Global projection may combine different responses: unknown, never automatically mass-weighted.",signalMeasures=Enumerable.Range(0,result.Ppm.Length).Select(j=>new{signalIndex=j,ppm=result.Ppm[j],responseBasis=ResponseForColumn(result,j)}).ToArray(),notice="CSV preserves integrated amplitude_per_bin; density conversion alone uses bin widths/Jacobian. Visual threshold is not a moment threshold."}},ct);
        exportProgress?.Report("dosy-csv-companions-written");ct.ThrowIfCancellationRequested();
        string receiptName=fileName+".completed.json";
        // The receipt is written before Commit, which is given its name along with the CSV's.
        await transaction.WriteReceiptAsync(receiptName,"pelbetor.dosy-csv-export.v1",ct);transaction.Commit(receiptName,ct,exportProgress,fileName);
    }

    /// <summary>
    /// Returns the response basis of a column only when exactly one enabled peak lies within half
    /// the bin width of its ppm. For example, ppm 3.0 with width 0.02 accepts 2.99–3.01. With none
    /// or several peaks it returns "unknown".
    /// </summary>
    private static string ResponseForColumn(DosyMapResult result,int column)
    {
        var peaks=result.Project.Sample.Peaks.Where(p=>p.Enabled&&Math.Abs(p.Ppm-result.Ppm[column])<=result.WidthPpm[column]/2).ToArray();
        return peaks.Length==1 ? peaks[0].ResponseBasis : "unknown";
    }
}
