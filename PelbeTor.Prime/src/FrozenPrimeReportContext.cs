/*
 * Freezes a set of Prime sessions together with the SHA-256 of every file they rely on, then
 * exports a Spanish or English report pair only while those hashes and the sessions' snapshot hash
 * still match. The constructor clones the sessions and hashes into `files` each study input, any
 * saved session file, a saved batch when one is needed, and every file under the captured average
 * folders. It then serializes a manifest and checks everything once more. ExportPairAsync writes
 * that manifest once per revision and builds the report in a staging transaction. It rechecks the
 * sources between stages and at the commit boundaries reported through BoundaryProgress.
 * RetainedFigureProvider supplies only an already captured average figure, and checks it against
 * each session's map, its calibration and the mass recipes collected in `savedMassRecipes` during
 * construction.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;
public sealed class FrozenPrimeReportContext
{
    /// <summary>
    /// Written into the manifest and the published context record, and suffixed for the export
    /// receipt and the retained-figure record.
    /// </summary>
    public const string Schema="pelbetor.prime.frozen-report-context.v1";
    /// <summary>
    /// Clones taken at capture. Sessions passes each element through PrimeJson.Clone instead of
    /// exposing this array, and VerifySources rehashes this array against SnapshotSha256.
    /// </summary>
    private readonly PrimeSession[] frozen;
    private readonly ReportMapOptions options;
    /// <summary>
    /// Optional expected ramp ids. When null, the figure provider derives the ids from the sessions
    /// it is handed.
    /// </summary>
    private readonly string[]? rampIds;
    /// <summary>
    /// Serialized once in the constructor, so every export of one context writes and hashes the
    /// same bytes, including the CreatedUtc fixed at capture.
    /// </summary>
    private readonly byte[] manifest;
    /// <summary>
    /// `files` maps a full path, compared case-insensitively, to the hex SHA-256 recorded by
    /// Remember. `savedMassRecipes` maps a study fingerprint to the hash of the mass settings from
    /// a saved session or batch entry.
    /// </summary>
    private readonly Dictionary<string,string> files=new(StringComparer.OrdinalIgnoreCase),savedMassRecipes=new(StringComparer.Ordinal);
    public string RevisionId {get;}
    public string SnapshotSha256 {get;}
    public IReadOnlyList<FrozenPrimeReportSource> Sources {get;}
    /// <summary>
    /// A read-only view over the live dictionary, not a copy taken at that moment.
    /// </summary>
    public IReadOnlyDictionary<string,string> SourceFiles=>new ReadOnlyDictionary<string,string>(files);
    public IReadOnlyList<PrimeSession> Sessions=>frozen.Select(PrimeJson.Clone).ToArray();
    /// <summary>
    /// The record `with` expression returns a new options instance, so callers cannot alter the
    /// stored options.
    /// </summary>
    public ReportMapOptions MapOptions=>options with {};
    private FrozenPrimeReportContext(IReadOnlyList<PrimeSession> sessions,IReadOnlyList<string>? sourcePaths,
        ReportMapOptions reportOptions,IReadOnlyList<string>? expectedRampIds,string? batchPath=null,string? batchSha=null)
    {
        // UTC time to the millisecond plus the first 12 hex digits of a new GUID, so two contexts
        // captured in the same millisecond still get distinct revision folders.
        RevisionId="report-"+DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfff",CultureInfo.InvariantCulture)+'-'+
            Guid.NewGuid().ToString("N")[..12];
        // Rejects empty input, sessions without a study, and repeated fingerprints. For example,
        // three sessions whose fingerprints reduce to two distinct values fail because 2 != 3.
        if(sessions.Count==0||sessions.Any(s=>s.Study is null)||sessions.Select(s=>s.Study.Fingerprint).Distinct(StringComparer.Ordinal).Count()!=sessions.Count)
            throw new InvalidDataException("Choose distinct retained Prime ramp revisions / Elija revisiones Prime distintas y conservadas.");
        // Source paths pair with sessions by index, so the counts must match.
        if(sourcePaths is not null&&sourcePaths.Count!=sessions.Count)
            throw new ArgumentException("Every retained session needs its own explicit source path.",nameof(sourcePaths));
        if(sourcePaths is not null&&sourcePaths.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("An explicitly supplied report source path cannot be empty. Use retained files or an explicit in-memory snapshot; no missing file is silently substituted.");
        reportOptions.Validate();
        // Only "none" or a figure taken from an already captured average is accepted; any other
        // source would need a map calculated during export.
        if(reportOptions.Mode!="none"&&reportOptions.Source!="frozen-average")
            throw new InvalidDataException("A same-revision report only accepts an already added average or no figure. Add the reviewed view first; no map is calculated during export / El informe de una misma revisión sólo admite un promedio ya añadido o ninguna figura. Añada primero la vista revisada; no se calcula un mapa al exportar.");
        // The stored copy always has Gaussian fitting turned off, whatever the caller passed.
        options=reportOptions with {FitGaussian=false};
        rampIds=expectedRampIds is null?null:expectedRampIds.ToArray();
        frozen=sessions.Select(PrimeJson.Clone).ToArray();PrimeBatchDocument? batch=null;
        // The saved batch is read only when an ZenteTix figure is requested and at least one frozen
        // map was calculated with the DOSY mass model; in every other case the batch path and hash
        // are ignored.
        if(batchPath is not null&&options.Mode=="ZenteTix"&&frozen.Any(s=>s.Map?.Options.Mass.Model=="DOSY"))
        {
            // Normalized first so that the lookup below uses the same key that Remember stored.
            batchPath=Path.GetFullPath(batchPath);
            Remember(batchPath);
            // A null batchSha never equals the recorded digest, so a batch path given without its
            // hash fails here.
            if(!files[batchPath].Equals(batchSha,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The retained batch changed / El lote guardado ha cambiado.");
            batch=JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllBytes(batchPath),PrimeJson.Options)
                ??throw new InvalidDataException("Empty batch archive.");
            PrimeBatchDocuments.Validate(batch);
        }
        var fixedRamps=new List<FrozenPrimeReportSource>();
        for(var index=0;index<frozen.Length;index++)
        {
            var session=frozen[index];PrimeArchiveValidation.ValidateArchive(session);var study=session.Study!;
            foreach(var input in study.Inputs) {
                // Remember normalizes the path itself, so the lookup normalizes again to reach the
                // same key. An input shared by two studies is hashed only once, and the second
                // study is compared against that first digest.
                Remember(input.Path);
                if(!files[Path.GetFullPath(input.Path)].Equals(input.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A retained original differs from the calculated study: "+input.Path);
            }
            // Entries are never blank here because of the earlier check, so a path is null only
            // when no source paths were given.
            var path=sourcePaths is null||string.IsNullOrWhiteSpace(sourcePaths[index])?null:Path.GetFullPath(sourcePaths[index]);
            if(path is not null)
            {
                Remember(path);
                var savedSession=JsonSerializer.Deserialize<PrimeSession>(File.ReadAllText(path),PrimeJson.Options)
                    ??throw new InvalidDataException("The saved Prime report source is empty.");
                // Compares result hashes rather than file bytes. ResultKey leaves out Options and
                // CapturedAverageReports, so a saved file may differ in those and still pass.
                if(ResultKey([savedSession])!=ResultKey([session]))
                    throw new InvalidDataException("The displayed calculated results differ from that saved session. Explicitly save a new revision or reopen the intended result; no latest file is substituted / Los resultados calculados visibles difieren de esa sesión guardada. Guarde explícitamente otra revisión o abra el resultado deseado; no se sustituye por el archivo más reciente.");
                // The mass recipe comes from the saved file's Options, which the result key
                // ignores. It is the recipe later required for a molecular view.
                savedMassRecipes[study.Fingerprint]=PrimeZentetixReportFigures.ScientificHash(savedSession.Options.Mass);
            }
            else if(batch is not null)
            {
                // Batch fallback: a recipe is kept only if exactly one completed entry has this
                // fingerprint and the same result key. With zero or several matches, no recipe is
                // stored, and a non-DOSY view of a DOSY map is then refused.
                var matches=batch.Entries.Where(e=>e.State=="completed"&&e.Session?.Study?.Fingerprint==study.Fingerprint)
                    .Select(e=>e.Session!).Where(s=>ResultKey([s])==ResultKey([session])).ToArray();
                if(matches.Length==1)savedMassRecipes[study.Fingerprint]=PrimeZentetixReportFigures.ScientificHash(matches[0].Options.Mass);
            }
            if(options.Mode!="none")
            {
                var key=PrimeRampMeanReport.SampleKey(study);
                // Every file under this sample's captured average folder is hashed recursively, so
                // a changed figure capture also fails VerifySources.
                if(session.CapturedAverageReports.TryGetValue(key,out var folder)&&!string.IsNullOrWhiteSpace(folder))
                    foreach(var file in EnumerateWithoutLinks(Path.GetFullPath(folder))) Remember(file);
            }
            // Records the saved session path and its hash, or null for both, with this session's
            // own snapshot key. DataRoot is "" without a root, and ProcessNumber is null unless
            // positive.
            fixedRamps.Add(new FrozenPrimeReportSource(study.Fingerprint,PrimeRampMeanReport.SampleKey(study),study.Name,
                PrimeRampMeanReport.RampId(study),path,path is null?null:files[path],SnapshotKey([session]))
            {DataRoot=string.IsNullOrWhiteSpace(study.Root)?"":Path.TrimEndingDirectorySeparator(Path.GetFullPath(study.Root)),
             ProcessNumber=study.SourceProcessNumber<=0?null:study.SourceProcessNumber});
        }
        Sources=fixedRamps.AsReadOnly();SnapshotSha256=SnapshotKey(frozen);
        // The manifest holds the file hash map, the stored options, the ramp ids, the saved mass
        // recipes and each session's archived map, distribution and peak calibrations.
        manifest=JsonSerializer.SerializeToUtf8Bytes(new{
            Schema,RevisionId,CreatedUtc=DateTimeOffset.UtcNow,SnapshotSha256,Sources,SourceSha256=files,MapOptions=options,RampIds=rampIds,
            SavedMassRecipes=savedMassRecipes,Exclusion="Retained Prime result objects only. No editor options, active-pointer resolution, inversion, reference fitting, molecular recalibration or Gaussian refitting. Summary and full report derive from the same native report and preserve the same archived tables. Missing fits and unknown molecular response remain unavailable.",
            Recipes=frozen.Select(s=>new{s.Study.Fingerprint,Ramp=PrimeRampMeanReport.RampId(s.Study),s.Map?.Options,s.Map?.Calibration,
                Distributions=s.Distributions.Select(d=>new{d.Id,d.Settings,d.Calibration,d.MassSettings}),
                Peaks=s.Peaks.Select(p=>p.Calibration),FlowCalibration="Not substituted for the result-specific archived recipes"})},
            PrimeJson.Options);
        // Rehashes every captured file and the snapshot right away, so a file that changed after
        // Remember hashed it fails construction.
        VerifySources();
    }
    public static FrozenPrimeReportContext Capture(IReadOnlyList<PrimeSession> sessions,IReadOnlyList<string>? sourcePaths,
        ReportMapOptions reportOptions,IReadOnlyList<string>? expectedRampIds=null)=>new(sessions,sourcePaths,reportOptions,expectedRampIds);
    internal static FrozenPrimeReportContext CaptureFromSavedBatch(IReadOnlyList<PrimeSession> sessions,ReportMapOptions options,string path,string sha)
        =>new(sessions,null,options,null,path,sha);
    /// <summary>
    /// Adds CapturedAverageReports to the result hash, so repointing a session at another figure
    /// folder changes the snapshot even when the results are equal.
    /// </summary>
    public static string SnapshotKey(IReadOnlyList<PrimeSession> sessions)=>PrimeZentetixReportFigures.ScientificHash(
        new Dictionary<string,object?>{["Results"]=ResultKey(sessions),["Figures"]=sessions.Select(s=>s.CapturedAverageReports).ToArray()});
    /// <summary>
    /// Hashes a fixed list of result fields per session. Options and CapturedAverageReports are
    /// left out on purpose, because the comparisons in the constructor and SnapshotKey rely on that
    /// split.
    /// </summary>
    private static string ResultKey(IReadOnlyList<PrimeSession> sessions)=>PrimeZentetixReportFigures.ScientificHash(
        sessions.Select(s=>new Dictionary<string,object?>{["Schema"]=s.Schema,["Study"]=s.Study,["Map"]=s.Map,["Peak"]=s.Peak,["Peaks"]=s.Peaks,
            ["Distributions"]=s.Distributions,["LinearFits"]=s.LinearFits,["Flow"]=s.Flow,["FinalCorrection"]=s.FinalCorrection,["Control"]=s.Control,
            ["FlowCorrectionFolder"]=s.FlowCorrectionFolder,["FlowCorrectionReport"]=s.FlowCorrectionReport,["ScientificReviews"]=s.ScientificReviews,
            ["ScientificReviewApplications"]=s.ScientificReviewApplications,["ScientificExchanges"]=s.ScientificExchanges,
            ["FamilyMapRevisions"]=s.FamilyMapRevisions,["AlignmentAudit"]=s.AlignmentAudit}).ToArray());
    /// <summary>
    /// Called at construction, at several stages of export, inside the figure provider and at two
    /// commit boundaries. A deleted file counts as changed.
    /// </summary>
    public void VerifySources()
    {
        if(SnapshotKey(frozen)!=SnapshotSha256) throw new InvalidDataException("The frozen Prime result snapshot changed.");
        foreach(var item in files)
            if(!File.Exists(item.Key)||!TraceabilityService.ComputeFileSha256(item.Key).Equals(item.Value,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A frozen report source changed. Reopen and explicitly review the intended revision: "+item.Key);
    }
    public async Task<FrozenPrimeReportExport> ExportPairAsync(string language,string outputRoot,CancellationToken ct=default,
        IProgress<string>? progress=null)
    {
        // Both an accepted code and a match with the current UI language are required. The
        // language is checked again after rendering, because it can change during the awaits.
        if(language is not ("es"or"en")||UiText.Language!=language)
            throw new InvalidOperationException("Select the report language before exporting the frozen revision.");
        ct.ThrowIfCancellationRequested();VerifySources();
        // One folder per revision, so a second export of the same context reuses it, and the
        // writes below must then find identical bytes.
        var root=Path.Combine(Path.GetFullPath(outputRoot),"report_revisions",RevisionId);Directory.CreateDirectory(root);
        await WriteNewOrVerify(Path.Combine(root,"report_context.json"),manifest,ct);
        // The sidecar holds the manifest's SHA-256 as uppercase hex, since Convert.ToHexString
        // emits uppercase.
        await WriteNewOrVerify(Path.Combine(root,"report_context.json.sha256"),
            Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(manifest))),ct);
        // Each export gets its own folder, named by timestamp, language and a new GUID, so
        // repeated exports of one revision do not collide.
        var target=Path.Combine(root,"report_exports",DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss_fff",CultureInfo.InvariantCulture)+"_"+language+"_"+Guid.NewGuid().ToString("N"));
        // Everything below is written under publication.StageFolder and reaches `target` only
        // through Commit.
        using var publication=new ScientificExportTransaction(target);
        var native=Path.Combine(publication.StageFolder,"native");
        var provider=new RetainedFigureProvider(this,language);
        // The renderer gets fresh clones and a provider that refuses to calculate figures, so it
        // can only reuse captured averages.
        await PrimeReports.ExportBatchAsync(frozen.Select(PrimeJson.Clone).ToArray(),native,ct,options,provider,progress);
        ct.ThrowIfCancellationRequested();VerifySources();
        var fullDocx="PelbeTorPrime_Full_"+language+".docx";var summaryDocx="PelbeTorPrime_Summary_"+language+".docx";
        var fullHtml="PelbeTorPrime_Full_"+language+".html";var summaryHtml="PelbeTorPrime_Summary_"+language+".html";
        // The full and summary documents, in both DOCX and HTML, are derived from the same native
        // report folder.
        FrozenPrimeReportDocument.Create(native,publication.StageFolder,fullDocx,summaryDocx,
            fullHtml,summaryHtml,language,RevisionId,SnapshotSha256);
        if(UiText.Language!=language) throw new InvalidOperationException("Report language changed during export; no report pair was published.");
        VerifySources();ct.ThrowIfCancellationRequested();
        // The context record names the published manifest and its hash. RenderedTables holds the
        // result of checking the tables of the summary and full DOCX files.
        await PrimeJson.SaveAsync(Path.Combine(publication.StageFolder,"frozen_report_context.json"),new{
            Schema,RevisionId,SnapshotSha256,Language=language,PublishedContext=Path.Combine(root,"report_context.json"),
            ContextSha256=Convert.ToHexString(SHA256.HashData(manifest)),Sources,FullReportProduced=true,
            PairMetricsUnavailable=false,ParameterDistributionMissing=false,ExclusiveExperimentDataPathAbsent=false,ExternalMassUnavailable=false,
            NativeDocx="native/informe.docx",SummaryDocx=summaryDocx,FullDocx=fullDocx,
            SummaryHtml=summaryHtml,FullHtml=fullHtml,TableVerification="verified-frozen-context",
            RenderedTables=FrozenPrimeReportDocument.VerifyTables(Path.Combine(publication.StageFolder,summaryDocx),
                Path.Combine(publication.StageFolder,fullDocx))},ct);
        await publication.WriteReceiptAsync("COMPLETED.json",Schema+".export-pair",ct);
        // BoundaryProgress rechecks the sources at the before-publish and published events that
        // Commit reports.
        publication.Commit("COMPLETED.json",ct,new BoundaryProgress(this,progress));
        return new FrozenPrimeReportExport(RevisionId,Path.Combine(target,summaryDocx),Path.Combine(target,fullDocx),
            Path.Combine(target,summaryHtml),Path.Combine(target,fullHtml),Path.Combine(target,"frozen_report_context.json"));
    }
    /// <summary>
    /// Returns false instead of throwing. The figure provider turns false into a mismatch error
    /// naming the missing recipe.
    /// </summary>
    internal static bool MatchesArchivedMolecularView(string mode,PrimeStudy study,
        PrimeMap accepted,RampMapSource source,MassSettings mass,string? savedRecipe)
    {
        // A molecular view is accepted only for an ZenteTix request over a DOSY map shown on a
        // non-DOSY axis. It also requires the saved recipe hash, the corrected axis recipe, and
        // raw data identical to the accepted map.
        if(mode!="ZenteTix"||accepted.Options.Mass.Model!="DOSY"||mass.Model=="DOSY"||
            source.AxisMode!=mass.Model||savedRecipe!=PrimeZentetixReportFigures.ScientificHash(mass)||
            source.Map.InputManifestSha256!=study.Fingerprint||source.AxisRecipe.GetValueOrDefault("mode")!=mass.Model||
            source.AxisRecipe.GetValueOrDefault("corrected")!="true"||source.AxisSupportPolicy!="declared-molecular-domain"||
            !source.Map.MeasuredD.AsSpan().SequenceEqual(accepted.Raw.MeasuredD)||
            !source.Map.Weights.AsSpan().SequenceEqual(accepted.Raw.Weights)) return false;
        // The axis is recomputed from the accepted raw data, study, calibration and mass settings,
        // and must match element by element with exact double equality.
        return source.Axis.AsSpan().SequenceEqual(MassAxis.Calculate(accepted.Raw,study,accepted.Calibration,mass));
    }
    private void Remember(string path)
    {
        // Normalized, so relative and absolute spellings of one file share a single entry.
        path=Path.GetFullPath(path);
        // The first digest recorded for a path is kept. Later disagreement is caught by the
        // comparisons at the call sites and by VerifySources.
        if(files.ContainsKey(path)) return;
        // Both missing files and reparse points, such as symbolic links, are refused for the file
        // itself.
        if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException("The literal frozen report source is missing or is a link: "+path);
        var digest=TraceabilityService.ComputeFileSha256(path);
        if(files.TryGetValue(path,out var previous)&&previous!=digest)
            throw new InvalidDataException("A report source changed while capturing it: "+path);
        files[path]=digest;
    }
    /// <summary>
    /// This is a lazy iterator, so the root check runs only when enumeration starts. The
    /// constructor's foreach starts it at once.
    /// </summary>
    private static IEnumerable<string> EnumerateWithoutLinks(string root)
    {
        if(!Directory.Exists(root)||(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException("The retained report capture is missing or is a link: "+root);
        foreach(var entry in Directory.EnumerateFileSystemEntries(root))
        {
            var attributes=File.GetAttributes(entry);
            if((attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("A retained report capture contains a link: "+entry);
            // A reparse point is refused before any recursion, so directory junctions are never
            // followed. Only files are yielded.
            if((attributes&FileAttributes.Directory)!=0) foreach(var child in EnumerateWithoutLinks(entry)) yield return child; else yield return entry;
        }
    }
    /// <summary>
    /// Makes a write idempotent: an existing file with the same bytes is accepted, and one with
    /// different bytes raises IOException.
    /// </summary>
    private static async Task WriteNewOrVerify(string path,byte[] bytes,CancellationToken ct)
    {
        if(File.Exists(path))
        {
            if(!(await File.ReadAllBytesAsync(path,ct)).AsSpan().SequenceEqual(bytes))
                throw new IOException("A different documentary revision occupies "+path);
            return;
        }
        // The temporary name sits beside the target, so the move below stays within one directory.
        var temporary=path+".pending-"+Guid.NewGuid().ToString("N");
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                // Flush(true) asks the OS to push the data to disk before the file is renamed into
                // place.
                await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);stream.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            // File.Move without overwrite throws IOException when the target exists. If a
            // concurrent writer published first, identical bytes are accepted.
            try{File.Move(temporary,path);}
            catch(IOException) when(File.Exists(path))
            {
                if(!(await File.ReadAllBytesAsync(path,ct)).AsSpan().SequenceEqual(bytes))
                    throw new IOException("A different documentary revision won publication at "+path);
            }
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Forwards each progress message, then rechecks the sources on the two commit-boundary
    /// messages.
    /// </summary>
    private sealed class BoundaryProgress:IProgress<string>
    {
        private readonly FrozenPrimeReportContext owner;private readonly IProgress<string>? progress;
        public BoundaryProgress(FrozenPrimeReportContext owner,IProgress<string>? progress){this.owner=owner;this.progress=progress;}
        public void Report(string value)
        {
            progress?.Report(value);
            if(value=="scientific-export-before-publish"||value=="scientific-export-published:COMPLETED.json") owner.VerifySources();
        }
    }
    /// <summary>
    /// Uses sessions[0] for the sample key and label, so it treats all sessions passed in one call
    /// as a single sample.
    /// </summary>
    private sealed class RetainedFigureProvider(FrozenPrimeReportContext owner,string language):IPrimeRampMeanReportFigureProvider
    {
        public async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions,string folder,
            ReportMapOptions requested,IProgress<string>? progress,CancellationToken ct)
        {
            owner.VerifySources();
            var first=sessions[0].Study;
            var key=PrimeRampMeanReport.SampleKey(first);
            var label=first.Name;var ids=owner.rampIds??sessions.Select(s=>PrimeRampMeanReport.RampId(s.Study)).ToArray();
            if(requested.Source!="frozen-average") throw new InvalidDataException("A report renderer cannot calculate or replace a retained figure.");
            // Exactly one distinct captured folder is required across the sessions. With zero or
            // several, it returns a preparation with no figure and a message, without throwing.
            var paths=sessions.Select(s=>s.CapturedAverageReports.GetValueOrDefault(key)).Where(p=>!string.IsNullOrWhiteSpace(p)).Select(p=>Path.GetFullPath(p!)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if(paths.Length!=1)
                return new ReportMapPreparation(null,language=="es"?"Falta una captura única ya añadida; no se calcula otra figura.":
                    "A unique already-added capture is missing; no replacement figure is calculated.",key,label,ids);
            var saved=await ReportMapCapturedAverage.LoadAsync(paths[0],language,ct);
            var average=await ReportMapCapturedAverage.ReadAverageAsync(paths[0],ct);
            foreach(var session in sessions)
            {
                // Checks that the captured average is bound to this study and to the expected ramp
                // ids.
                PrimeCapturedAverageReportBinding.Verify(average,session.Study,ids);
                if(session.Map is null)continue;
                var ramp=PrimeRampMeanReport.RampId(session.Study);
                // Single throws when the average holds no snapshot, or more than one, for this
                // ramp.
                var snapshot=average.SourceSnapshots.Single(s=>PrimeCapturedAverageReportBinding.Acquisition(s).Experiments==ramp);
                var mismatch=language=="es"?
                    $"El promedio añadido corresponde a otra revisión de cálculo o calibración de la rampa {ramp}. Abra esa misma revisión o añada explícitamente una figura compatible; no se recalcula ni sustituye la captura anterior.":
                    $"The added average belongs to another calculation or calibration revision of ramp {ramp}. Open that same revision or explicitly add a compatible figure; the previous capture is neither recalculated nor replaced.";
                // The snapshot must come from this map's raw data and must carry both the
                // calibration JSON and the mass settings JSON.
                if(snapshot.SourceFingerprint!=FamilyMapCalibration.SourceFingerprint(session.Map.Raw)||
                    !snapshot.AxisRecipe.TryGetValue("calibrationJson",out var calibrationJson)||
                    !snapshot.AxisRecipe.TryGetValue("massSettingsJson",out var massJson))throw new InvalidDataException(mismatch);
                var calibration=JsonSerializer.Deserialize<CalibrationResult>(calibrationJson,PrimeJson.Options);
                var mass=JsonSerializer.Deserialize<MassSettings>(massJson,PrimeJson.Options);
                if(calibration is null||mass is null||mass.Model!=snapshot.AxisMode||
                    PrimeZentetixReportFigures.ScientificHash(calibration)!=PrimeZentetixReportFigures.ScientificHash(session.Map.Calibration))
                    throw new InvalidDataException(mismatch);
                // When the axis modes match, the axis and the mass recipe must equal the map's
                // own. Otherwise the snapshot must pass the molecular-view check.
                if(snapshot.AxisMode==session.Map.Options.Mass.Model)
                {
                    if(!snapshot.Axis.SequenceEqual(session.Map.Axis)||PrimeZentetixReportFigures.ScientificHash(mass)!=
                        PrimeZentetixReportFigures.ScientificHash(session.Map.Options.Mass))throw new InvalidDataException(mismatch);
                }
                else
                {
                    // Leaves savedRecipe null when no recipe was captured, and a null recipe never
                    // equals a hash.
                    owner.savedMassRecipes.TryGetValue(session.Study.Fingerprint,out var savedRecipe);
                    if(!MatchesArchivedMolecularView(requested.Mode,session.Study,session.Map,snapshot,mass,savedRecipe))
                        throw new InvalidDataException(mismatch+(language=="es"?" La vista molecular de un resultado DOSY requiere su receta en la sesión o lote guardados.":
                            " A molecular view of a DOSY result requires its recipe in the retained session or batch."));
                }
            }
            // Checked after the per-session checks: the figure must belong to this sample's key
            // and label, and to the requested mode.
            if(saved.Metadata.SampleKey!=key||saved.Metadata.SampleLabel!=label||saved.Metadata.Mode!=requested.Mode)
                throw new InvalidDataException("The retained average belongs to another sample or coordinate.");
            Directory.CreateDirectory(folder);
            var copy=Path.Combine(folder,"map-"+language+".png");
            // FileMode.CreateNew fails if map-<language>.png already exists in the folder, rather
            // than overwriting it.
            using(var output=new FileStream(copy,FileMode.CreateNew,FileAccess.Write,FileShare.Read))
            {await output.WriteAsync(saved.PngBytes,ct);await output.FlushAsync(ct);}
            // Records only the hashes of files under the chosen folder. The appended separator
            // keeps out a sibling folder whose name merely starts the same way.
            await PrimeJson.SaveAsync(Path.Combine(folder,"retained_figure_source.json"),new{
                Schema=Schema+".retained-figure",SourceFolder=paths[0],SavedFigureMetadata=saved.Metadata,
                ScientificInputChanged=false,SourceFileSha256=owner.SourceFiles
                    .Where(p=>p.Key.StartsWith(paths[0]+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)).ToDictionary()},ct);
            // Rechecks the sources after copying the figure, before handing it to the renderer.
            owner.VerifySources();return new ReportMapPreparation(saved,null,key,label,ids);
        }
    }
}
