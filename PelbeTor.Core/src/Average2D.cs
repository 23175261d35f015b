/*
 * Keeps an average of several ramp maps as a ppm-by-axis grid, together with its recipe,
 * per-source accounting and stored source snapshots. Validate is the central gate: it checks shape
 * and identity, rebuilds the input hash and replays the average from the snapshots. Fitting,
 * display, saving and CSV export all run it first, and loading runs it after reading. Fitting a
 * Gaussian model stores the field and projection and, when it replaces an earlier field, starts a
 * new revision linked to the old one. Saving fills a new empty folder and finishes with a receipt
 * of file hashes, which LoadAsync checks before it deserializes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class Average2D
{
    public const string Protocol="pelbetor.ramp-map-average.v1";
    public string Schema {get;set;}=Protocol;
    /// <summary>
    /// Validate accepts only the 32-hex-digit "N" form, so a revision id set from outside must keep
    /// that format.
    /// </summary>
    public string RevisionId {get;set;}=Guid.NewGuid().ToString("N");
    /// <summary>
    /// Left out of the JSON when null; when present it must also be an "N" GUID and must differ
    /// from RevisionId.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? ParentRevisionId {get;set;}
    public DosyGaussianField? Field {get;set;}
    public DosyProjectionModel? Projection {get;set;}
    public DateTimeOffset CreatedUtc {get;set;}=DateTimeOffset.UtcNow;
    public string AxisMode {get;set;}="DOSY";
    public string AxisUnit {get;set;}="1e-9 m2/s";
    public string AmplitudeUnit {get;set;}="input response per axis bin";
    public string ResponseBasis {get;set;}="unknown";
    public string CompatibilityKey {get;set;}="";
    public RampMapAverageOptions Options {get;set;}=new();
    /// <summary>
    /// Ppm must strictly decrease and hold at least two rows; WidthPpm gives each row's cell width
    /// and must be positive.
    /// </summary>
    public double[] Ppm {get;set;}=[];
    public double[] WidthPpm{get;set;}=[];
    public double[] Axis{get;set;}=[];
    public double[] AxisLowerEdges {get;set;}=[];
    public double[] AxisUpperEdges {get;set;}=[];
    /// <summary>
    /// Flat row-major grid: the cell for ppm row j and axis bin i sits at j*Axis.Length+i. With 6
    /// axis bins, row 1 and bin 2 map to index 8.
    /// </summary>
    public double[] Weights{get;set;}=[];
    /// <summary>
    /// Each discrete weight lies between zero and its cell's total weight, with a tiny relative
    /// tolerance; the continuous share is their difference, clamped at zero.
    /// </summary>
    public double[] DiscreteWeights {get;set;}=[];
    public RampMapAverageSource[] Sources {get;set;}=[];
    public RampMapSource[] SourceSnapshots {get;set;}=[];
    public string InputSha256 {get;set;}="";
    public string Status{get;set;}="descriptive_average_requires_review";
    public string NoiseCompatibility {get;set;}="unknown";
    public string ExperimentalValidation{get;set;}="not-established";
    public string Notice {get;set;}="Equal arithmetic mean of independently inverted, individually corrected ramp maps on common measured support. No per-ramp normalization. No mean b, synthetic attenuation or shared inverse-convergence claim. Different diffusion times can reveal restricted diffusion or sample evolution. Gaussian modeling is descriptive; original inversions and calibrations are preserved. Unknown response/noise/covariance remains unknown; ramp repeats are not independent preparations.";
    /// <summary>
    /// Each row's weights are summed and scaled by that row's ppm width. Rows of width 0.01 and
    /// 0.02 whose weights sum to 10 and 5 give 0.1+0.1=0.2. Validate requires this total to equal
    /// the mean RetainedAmplitude of the sources.
    /// </summary>
    public double TotalAmplitude => Enumerable.Range(0,Ppm.Length).Sum(j=>Enumerable.Range(0,Axis.Length).Sum(i=>Weights[j*Axis.Length+i])*WidthPpm[j]);
    /// <summary>
    /// One value per axis bin: that bin's weights summed down all ppm rows, each scaled by its row
    /// width.
    /// </summary>
    public double[] ProjectionAmplitude()=>Enumerable.Range(0,Axis.Length).Select(i=>Enumerable.Range(0,Ppm.Length).Sum(j=>Weights[j*Axis.Length+i]*WidthPpm[j])).ToArray();
    /// <summary>
    /// The label is "D" in DOSY mode and "M" otherwise. Validate calls this only so that it throws
    /// when the projected distribution cannot be described.
    /// </summary>
    public DistributionMeasure DescribeDistribution()=>DistributionMeasure.FromIntegrated(Axis,ProjectionAmplitude(),AxisMode=="DOSY"?"D":"M",AxisUnit,"input response × ppm",ResponseBasis,0,"log10",AxisLowerEdges,AxisUpperEdges);
    /// <summary>
    /// The hash covers the recipe and the numeric arrays but leaves out RevisionId, CreatedUtc,
    /// Field and Projection, so refitting a model keeps InputSha256 unchanged.
    /// </summary>
    internal string ComputeInputHash()=>ScientificReliability.Hash(new{Schema,AxisMode,AxisUnit,AmplitudeUnit,ResponseBasis,CompatibilityKey,Options,Ppm,WidthPpm,Axis,AxisLowerEdges,AxisUpperEdges,Weights,DiscreteWeights,Sources});
    public string FieldFingerprint()=>DosyGaussianField.Fingerprint(DisplayGrid(),Axis);
    /// <summary>
    /// Repackages the average as a single-map result for the field and projection code. Weights
    /// become the continuous share only, every row counts as included, and the scale factors are 1.
    /// </summary>
    internal DosyMapResult DisplayGrid()=>new(){DescriptiveGridIdentity=InputSha256,Options=new DosyOptions{Engine="native",Algorithm="train-per-bin",Bins=Axis.Length,MinimumD=1,MaximumD=2},Ppm=Ppm,WidthPpm=WidthPpm,Excluded=new bool[Ppm.Length],MeasuredD=Axis,Weights=Weights.Select((v,i)=>Math.Max(0,v-DiscreteWeights[i])).ToArray(),DescriptiveDiscreteWeights=DiscreteWeights,ReferenceFactor=1,TemperatureFactor=1,Spectra=Array.Empty<double[]>(),BValuesSi=Array.Empty<double>(),InputManifestSha256=InputSha256};
    public void Validate(CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        // Null checks come first so that the later checks cannot dereference null. Grid sizes are
        // compared as long so the ppm-by-axis product cannot overflow int. The last loop rejects
        // overlapping rows: with Ppm 5.00 and 4.99 and widths 0.01, the upper edge 4.995 does not
        // pass the lower edge 4.995, so the rows are accepted.
        if(Options is null||Sources is null||SourceSnapshots is null||Ppm is null||WidthPpm is null||Axis is null||AxisLowerEdges is null||AxisUpperEdges is null||Weights is null||DiscreteWeights is null||Sources.Any(s=>s is null)||SourceSnapshots.Any(s=>s is null)||AxisMode is null||InputSha256 is null) throw new InvalidDataException("Ramp-average document has missing required arrays, options or source records.");Options.Validate();if(Schema!=Protocol||!Guid.TryParseExact(RevisionId,"N",out _)||(ParentRevisionId!=null&&(!Guid.TryParseExact(ParentRevisionId,"N",out _)||ParentRevisionId==RevisionId))||CreatedUtc==default||!RampMapAverage.IsAxisMode(AxisMode)||AxisUnit!=(AxisMode=="DOSY"?"1e-9 m2/s":"Da (apparent)")||ResponseBasis!="unknown"||string.IsNullOrWhiteSpace(CompatibilityKey)||Sources.Length<2||SourceSnapshots.Length!=Sources.Length||Sources.Select(s=>s.Id).Distinct(StringComparer.Ordinal).Count()!=Sources.Length||Ppm.Length<2||WidthPpm.Length!=Ppm.Length||Axis.Length<6||AxisLowerEdges.Length!=Axis.Length||AxisUpperEdges.Length!=Axis.Length||Weights.Length!=(long)Ppm.Length*Axis.Length||DiscreteWeights.Length!=Weights.Length||Ppm.Length>Options.MaximumPpmCells||Weights.Length>(long)Options.MaximumCells||Ppm.Any(v=>!double.IsFinite(v))||WidthPpm.Any(v=>!double.IsFinite(v)||v<=0)||Ppm.Zip(Ppm.Skip(1)).Any(p=>p.First<=p.Second)||Weights.Any(v=>!double.IsFinite(v)||v<0)||DiscreteWeights.Where((v,i)=>!double.IsFinite(v)||v<0||v>Weights[i]+1e-10*Math.Max(1e-280,Weights[i])).Any()||Status!="descriptive_average_requires_review"||NoiseCompatibility!="unknown"||ExperimentalValidation!="not-established") throw new InvalidDataException("Invalid typed ramp-average identity, dimensions or scientific state.");DescribeDistribution();for(int d=1;d<Ppm.Length;d++) if(Ppm[d]+WidthPpm[d]/2>Ppm[d-1]-WidthPpm[d-1]/2+1e-10*Math.Max(1,Math.Abs(Ppm[d]))) throw new InvalidDataException("Overlapping average ppm cells.");
        // For each source: total = retained + omitted; omitted = ppm + axis + unmapped parts;
        // fraction = omitted/total, or 0 when total is 0. Adding every amplitude into one sum lets
        // a single finiteness test catch any NaN or infinity.
        foreach(var source in Sources){ct.ThrowIfCancellationRequested();if(string.IsNullOrWhiteSpace(source.Id)||!RampMapAverage.IsHash(source.SourceFingerprint)||!RampMapAverage.IsHash(source.SolverOptionsSha256)||!RampMapAverage.IsHash(source.AxisSha256)||!RampMapAverage.IsHash(source.SnapshotSha256)||source.DiscreteColumns<0||!double.IsFinite(source.ReferenceFactor+source.TemperatureFactor+source.OutputTemperatureK+source.TotalAmplitude+source.RetainedAmplitude+source.OmittedAmplitude+source.OmittedFraction+source.PpmOmittedAmplitude+source.AxisOmittedAmplitude+source.UnmappedAxisAmplitude)||source.ReferenceFactor<=0||source.TemperatureFactor<=0||source.OutputTemperatureK<=0||source.TotalAmplitude<0||source.RetainedAmplitude<0||source.OmittedAmplitude<0||source.PpmOmittedAmplitude<0||source.AxisOmittedAmplitude<0||source.UnmappedAxisAmplitude<0||source.UnmappedAxisBins<0||source.OmittedFraction<0||source.OmittedFraction>1.0000000001||!RampMapAverage.Close(source.TotalAmplitude,source.RetainedAmplitude+source.OmittedAmplitude)||!RampMapAverage.Close(source.OmittedAmplitude,source.PpmOmittedAmplitude+source.AxisOmittedAmplitude+source.UnmappedAxisAmplitude)||!RampMapAverage.Close(source.OmittedFraction,source.TotalAmplitude>0?source.OmittedAmplitude/source.TotalAmplitude:0))throw new InvalidDataException("Invalid per-ramp amplitude accounting or calibration provenance.");}
        // Because the average is an equal arithmetic mean, its integrated amplitude must match the
        // mean of the retained per-source amplitudes.
        if(!RampMapAverage.Close(TotalAmplitude,Sources.Average(s=>s.RetainedAmplitude))||!RampMapAverage.IsHash(InputSha256)||ComputeInputHash()!=InputSha256) throw new InvalidDataException("Ramp-average amplitudes, recipe or source binding changed.");
        // Recomputes the average from the stored snapshots and passes each source's expected
        // snapshot hash keyed by id. Ids are already known to be unique, so ToDictionary cannot
        // hit a duplicate key.
        var replay=RampMapAverage.Replay(SourceSnapshots,Options,ct,Sources.ToDictionary(s=>s.Id,s=>s.SnapshotSha256,StringComparer.Ordinal));
        // The comparison is exact, not within a tolerance, so any edit to the stored weights fails
        // here.
        if(replay.InputSha256!=InputSha256||!Weights.AsSpan().SequenceEqual(replay.Weights)||!DiscreteWeights.AsSpan().SequenceEqual(replay.DiscreteWeights))throw new InvalidDataException("Stored source maps and individually corrected axes do not replay this average.");
        // A field is checked against the current display grid, so a field fitted to other sources
        // or another recipe is rejected.
        if(Field is not null){Field.Validate();if(!Field.Matches(DisplayGrid(),Axis,AxisMode))throw new InvalidDataException("Average Gaussian field belongs to different sources/recipe.");}
        // A projection is checked against the field when one exists, and against the original grid
        // otherwise.
        if(Projection is not null) Projection.Validate(DisplayGrid(),Axis,AxisMode,Field,Field is null?"original":"model");ct.ThrowIfCancellationRequested();}
    /// <summary>
    /// Options are cloned before use. A projection is fitted only for positive total amplitude.
    /// Field and Projection are assigned only after both pass validation and cancellation is
    /// checked, so a failure leaves the old model in place. Replacing an existing field creates a
    /// new revision with a parent link; a first fit keeps the current id.
    /// </summary>
    public void FitGaussian(DosyFieldOptions fieldOptions,DosyProjectionOptions projectionOptions,IProgress<string>? progress=null,CancellationToken ct=default){Validate(ct);var grid=DisplayGrid();var field=DosyFieldFitter.Fit(grid,Axis,AxisMode,AnalysisRunner.Clone(fieldOptions),progress,ct);var projection=TotalAmplitude>0?DosyProjectionFitter.Fit(grid,Axis,AxisMode,AnalysisRunner.Clone(projectionOptions),progress,ct,field):null;field.Validate();projection?.Validate(grid,Axis,AxisMode,field);ct.ThrowIfCancellationRequested();if(Field!=null){ParentRevisionId=RevisionId;RevisionId=Guid.NewGuid().ToString("N");CreatedUtc=DateTimeOffset.UtcNow;}Field=field;Projection=projection;}
    /// <summary>
    /// With no fitted field, the requested representation is ignored and the original grid is
    /// shown.
    /// </summary>
    public DosyFieldDisplay Display(string representation="model"){Validate();return new DosyFieldDisplay(DisplayGrid(),Axis,Field,Field is null?"original":representation);}
    public async Task SaveAsync(string newFolder,CancellationToken ct=default)
    {
        // Revisions are never written over: the folder must be new or empty.
        Validate(ct);newFolder=Path.GetFullPath(newFolder);if(Directory.Exists(newFolder)&&Directory.EnumerateFileSystemEntries(newFolder).Any()) throw new IOException("Average revisions are append-only; choose a new empty folder.");
        // CreateNew fails if the lock file already exists, so only one writer can claim the
        // folder. The stream stays open until the method returns.
        Directory.CreateDirectory(newFolder);using var claim=new FileStream(Path.Combine(newFolder,"average_write.lock"),FileMode.CreateNew,FileAccess.Write,FileShare.Read);
        // Any file other than the lock at this point means another process wrote into the folder
        // between the emptiness check and the claim.
        if(Directory.EnumerateFiles(newFolder).Any(p=>Path.GetFileName(p)!="average_write.lock")) throw new IOException("Average folder changed before the revision could be claimed.");
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(newFolder,"ramp_average.json"),this,ct);
        // The CSV and its provenance and receipt files land in the same folder. Validation runs
        // again after both writes.
        await ExportCsvAsync(Path.Combine(newFolder,"ramp_average.csv"),ct);Validate(ct);
        // The receipt is written last and marks the revision complete. It lists every file except
        // the lock, in ordinal name order, each with its SHA-256. The list is built before the
        // receipt is written, so the receipt does not list itself.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(newFolder,"average_completed.json"),new{schema="pelbetor.ramp-average-completed.v1",inputSha256=InputSha256,revisionId=RevisionId,files=Directory.EnumerateFiles(newFolder).Where(p=>Path.GetFileName(p)!="average_write.lock").OrderBy(p=>p,StringComparer.Ordinal).Select(p=>new{name=Path.GetFileName(p),sha256=TraceabilityService.ComputeFileSha256(p)}).ToArray()},ct);
    }
    public static async Task<Average2D> LoadAsync(string path,CancellationToken ct=default){
        ct.ThrowIfCancellationRequested();
        path=Path.GetFullPath(path);
        // The receipt is expected beside the JSON file, in the same folder.
        string receiptPath=Path.Combine(Path.GetDirectoryName(path)!,"average_completed.json");
        if(!File.Exists(receiptPath))throw new InvalidDataException("Ramp-average revision has no completion receipt; it may have been cancelled.");
        // The JSON file must appear in the receipt exactly once with a matching hash; a missing
        // entry leaves an Undefined element and fails the Object test. Every listed name must be a
        // bare file name, so an entry cannot point outside the folder. Deserialization and full
        // validation follow, and then the input hash and revision id must match the receipt.
        using(var rd=JsonDocument.Parse(await File.ReadAllTextAsync(receiptPath,ct))){var r=rd.RootElement;if(r.GetProperty("schema").GetString()!= "pelbetor.ramp-average-completed.v1")throw new InvalidDataException("Unsupported average receipt.");var files=r.GetProperty("files").EnumerateArray().ToArray();var self=files.SingleOrDefault(f=>f.GetProperty("name").GetString()==Path.GetFileName(path));if(self.ValueKind!=JsonValueKind.Object||self.GetProperty("sha256").GetString()!=TraceabilityService.ComputeFileSha256(path))throw new InvalidDataException("Average JSON hash differs from its completion receipt.");foreach(var f in files){ct.ThrowIfCancellationRequested();string name=f.GetProperty("name").GetString()??"";if(name!=Path.GetFileName(name)||string.IsNullOrEmpty(name))throw new InvalidDataException("Unsafe average receipt filename.");string file=Path.Combine(Path.GetDirectoryName(path)!,name);if(!File.Exists(file)||f.GetProperty("sha256").GetString()!=TraceabilityService.ComputeFileSha256(file))throw new InvalidDataException("Average companion hash mismatch.");}var loaded=JsonSerializer.Deserialize<Average2D>(await File.ReadAllTextAsync(path,ct),JsonDefaults.Options)??throw new InvalidDataException("Empty average.");loaded.Validate(ct);if(r.GetProperty("inputSha256").GetString()!=loaded.InputSha256||r.GetProperty("revisionId").GetString()!=loaded.RevisionId)throw new InvalidDataException("Average receipt source/revision mismatch.");return loaded;}}
    /// <summary>
    /// Writes into a staging folder and commits with a receipt. There is one row per cell, with ppm
    /// as the outer loop and axis as the inner loop, matching the flat weight index. The continuous
    /// column uses the same clamped difference as DisplayGrid. A provenance sidecar holds the
    /// recipe, the sources and moments at two settings.
    /// </summary>
    public async Task ExportCsvAsync(string path,CancellationToken ct=default){Validate(ct);path=Path.GetFullPath(path);if(File.Exists(path))throw new IOException("Average CSV already exists; exports do not overwrite.");Directory.CreateDirectory(Path.GetDirectoryName(path)!);using var tx=new ScientificExportTransaction(Path.GetDirectoryName(path)!);string staged=Path.Combine(tx.StageFolder,Path.GetFileName(path));await using(var writer=new StreamWriter(staged)){await writer.WriteLineAsync("ppm,ppm_width,axis_center,axis_lower,axis_upper,mean_amplitude_per_axis_bin,discrete_amplitude_per_axis_bin,continuous_amplitude_per_axis_bin,axis_mode,axis_unit,ramps,input_sha256");for(int j=0;j<Ppm.Length;j++)for(int i=0;i<Axis.Length;i++){ct.ThrowIfCancellationRequested();int k=j*Axis.Length+i;await writer.WriteLineAsync(string.Join(',',N(Ppm[j]),N(WidthPpm[j]),N(Axis[i]),N(AxisLowerEdges[i]),N(AxisUpperEdges[i]),N(Weights[k]),N(DiscreteWeights[k]),N(Math.Max(0,Weights[k]-DiscreteWeights[k])),AxisMode,AxisUnit,Sources.Length,InputSha256));}}await TraceabilityService.WriteJsonAndHashAsync(staged+".provenance.json",new{schema=Schema,revisionId=RevisionId,parentRevisionId=ParentRevisionId,inputSha256=InputSha256,axisMode=AxisMode,axisUnit=AxisUnit,responseBasis=ResponseBasis,options=Options,sources=Sources,status=Status,noiseCompatibility=NoiseCompatibility,experimentalValidation=ExperimentalValidation,notice=Notice,distribution=DescribeDistribution(),moments=DescribeDistribution().Moments(0),momentsAt1Percent=DescribeDistribution().Moments(.01)},ct);string receipt=Path.GetFileName(path)+".completed.json";await tx.WriteReceiptAsync(receipt,"pelbetor.ramp-average-csv.v1",ct);tx.Commit(receipt,ct,null,Path.GetFileName(path));}
    /// <summary>
    /// "R" with the invariant culture writes digits that parse back to the same double and always
    /// uses a period as the decimal separator, so values cannot collide with the comma delimiter.
    /// </summary>
    static string N(double value)=>value.ToString("R",CultureInfo.InvariantCulture);
}
