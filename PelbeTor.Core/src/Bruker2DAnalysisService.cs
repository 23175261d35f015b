/*
 * Turns a preflighted Bruker 2rr data set into a measured-diffusion analysis revision and exports
 * it as a new folder. Calculate bins the in-range ppm columns, averages each bin per acquired row,
 * divides everything by one global maximum, and inverts each nonzero bin with either the portable
 * adapter or the native solver. It then restores amplitudes, builds and validates the revision,
 * and seals it with the SHA-256 of its serialized JSON in a weak table keyed by that exact
 * instance. SaveNewAsync accepts only sealed instances and re-hashes a private snapshot. It stages
 * every file in a hidden directory, reads each one back, and renames the stage to the final
 * folder. ValidateRevision recomputes residuals, edge flags and the forward kernel, so saved
 * numbers must agree with the saved arrays.
 */
using System.Buffers;
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public static class Bruker2DAnalysisService
{
    /// <summary>
    /// Caps bins times D-grid points. Both Calculate and ValidateRevision check it using long
    /// arithmetic, so the product cannot wrap around.
    /// </summary>
    public const int MaximumMapCells = 4000000;
    /// <summary>
    /// Caps bins times acquired rows, the number of averaged observations passed to the solver.
    /// </summary>
    public const int MaximumObservationCells = 4000000;
    public const int MaximumSpectralBins = 4096;
    /// <summary>
    /// Applies only to the lowrank_sparse and reweighted_lowrank_sparse methods, on top of the
    /// general MaximumSpectralBins limit.
    /// </summary>
    public const int MaximumLowRankSpectralBins = 256;
    /// <summary>
    /// Enforced in Payload, so it limits both sealing and export. Either one fails rather than
    /// writing a shortened JSON.
    /// </summary>
    public const long MaximumSerializedRevisionBytes = 256L*1024*1024;

    /// <summary>
    /// Validates the recipe and prepares the input, then bins, scales and solves. It rebuilds one
    /// column per bin, calls VerifyReceipt before building and again before returning, and
    /// validates and seals the result. Only the returned instance can later be passed to
    /// SaveNewAsync.
    /// </summary>
    public static Bruker2DAnalysisRevision Calculate(Bruker2DPreflightReport report,
        Bruker2DAnalysisOptions requested,IProgress<string>? progress=null,
        CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(requested);ct.ThrowIfCancellationRequested();
        if(requested.Inversion is null)throw new ArgumentException("An explicit inversion recipe is required.");
        // All later steps read only the object returned by AnalysisRunner.Clone, and that same
        // object is stored in the revision and covered by its hash.
        var options=AnalysisRunner.Clone(requested);var selection=options.Inversion;
        // This flag picks the portable or native path throughout: mean, D axis, solver,
        // post-pruning diagnostics and the protocol string.
        var portable=PortableBruker2DAdapter.ValidateBackend(options.NumericalBackend,selection);
        InversionSettings.Validate(selection);
        // Any one condition rejects the run. For example, SpectralBinPoints of 0 or 200 fails, and
        // MinimumPpm 5 with MaximumPpm 5 fails because the interval must be strictly increasing.
        bool unsupported=selection.InversionEngine=="matlab"
            ||selection.InversionAxisMode!="diffusion"
            ||selection.AutomaticSupport is not null||selection.SupportPolicy is not null
            ||selection.GridSize>512||selection.MaxIterations>10000
            ||options.SpectralBinPoints is <1 or >128
            ||!double.IsFinite(options.MinimumPpm)||!double.IsFinite(options.MaximumPpm)
            ||options.MinimumPpm>=options.MaximumPpm;
        if(unsupported)throw new InvalidOperationException("2rr: seleccione una receta C# explícita, D medida manual (64–512 bins) y un intervalo ppm válido. / Choose an explicit C# measured-D recipe, a manual 64–512-bin grid and valid ppm limits.");
        // The processing review declaration is required and checked only on the portable path,
        // against the input fingerprint and the chosen ppm limits.
        var input=new Bruker2DPreflightService().PrepareCalculation(report,ct);if(portable)(options.ProcessingReview??throw new InvalidDataException("Portable 2rr requires an explicit processing/phase review declaration.")).Validate(input.Receipt.Fingerprint,options.MinimumPpm,options.MaximumPpm);
        // Keeps the original column positions whose ppm lies inside the inclusive limits, in the
        // order they appear in input.Ppm.
        var indices=Enumerable.Range(0,input.Ppm.Length)
            .Where(i=>input.Ppm[i]>=options.MinimumPpm&&input.Ppm[i]<=options.MaximumPpm).ToArray();
        if(indices.Length<2)throw new InvalidOperationException("2rr: el intervalo no contiene dos celdas ppm originales. / The interval contains fewer than two original ppm cells.");
        // Ceiling division. For example, 250 indices at 64 points per bin gives (250+63)/64 = 4
        // bins, and the last bin holds 58 columns.
        int binCount=(indices.Length+options.SpectralBinPoints-1)/options.SpectralBinPoints;
        // For example, 4 bins on a 512-point grid make 2048 map cells, which passes. Lowrank
        // methods are also refused above 256 bins.
        if((long)binCount*selection.GridSize>MaximumMapCells||
           (long)binCount*input.Rows.Count>MaximumObservationCells||
           binCount>MaximumSpectralBins||
           (selection.InversionMethod is "lowrank_sparse" or "reweighted_lowrank_sparse")
           &&binCount>MaximumLowRankSpectralBins)
            throw new InvalidOperationException("2rr: límite explícito de matriz/observaciones/SVD; reduzca el intervalo o agrupe ppm. / Explicit matrix/observation/SVD limit; narrow the range or bin ppm.");
        // Splits the indices into consecutive chunks of SpectralBinPoints. Every group is
        // nonempty, and only the last may be shorter.
        var groups=Enumerable.Range(0,binCount).Select(k=>indices.Skip(k*options.SpectralBinPoints)
            .Take(options.SpectralBinPoints).ToArray()).ToArray();
        // Every mean in this method, for signals and for bin ppm, goes through this helper, so one
        // path never mixes the two implementations.
        double StableMeanLocal(IEnumerable<double> values)=>portable
            ?PortableBruker2DAdapter.Mean(values):StableMean(values);
        // signals[bin][row] is the mean intensity of that row over the bin's original columns.
        // Each vector has one entry per acquired row.
        var signals=groups.Select(g=>Enumerable.Range(0,input.Rows.Count)
            .Select(row=>StableMeanLocal(g.Select(column=>input.Intensities[row,column]))).ToArray()
        ).ToArray();
        // Scale before SVD/SSQ; a column is never divided by its separate maximum.
        double scale=signals.SelectMany(x=>x).Select(Math.Abs).DefaultIfEmpty(0).Max();
        // The scale is the largest absolute averaged value over all bins and rows. With no values,
        // DefaultIfEmpty makes it 0, which is rejected here along with NaN or infinity.
        if(!double.IsFinite(scale)||scale==0)throw new InvalidOperationException("2rr: señal nula o no finita; D no es identificable. / Null or nonfinite signal; D is not identifiable.");
        progress?.Report($"2rr · {input.Rows.Count} filas / rows · {binCount} bins ppm · {selection.InversionMethod}");
        // Later kernels multiply each axis value by 1e-9 before combining it with b values in
        // s/m².
        double[] measuredD=portable?PortableBruker2DAdapter.Axis(selection)
            :InversionSettings.Axis(selection,1,1);
        // dSi holds each b value times 1e-9 and is what the native solver receives. The portable
        // solver gets the unscaled b values.
        var dSi=input.BValuesSi.Select(b=>b*1e-09).ToArray();
        // Comparing distinct counts catches distinct b values that become equal after scaling. The
        // original b values then pass through unchanged, with no substitute kernel.
        if(measuredD.Any(value=>!double.IsFinite(value*1e-09)||value*1e-09<=0)||
           dSi.Any(value=>!double.IsFinite(value))||
           dSi.Distinct().Count()!=input.BValuesSi.Distinct().Count())
            throw new InvalidDataException("2rr: SI coordinates overflow or collapse in the selected adapter units; no changed physical kernel is substituted.");
        // All-zero bins are never sent to the solver. They are filled later as unidentified
        // columns.
        var goodGroups=Enumerable.Range(0,binCount)
            .Where(j=>signals[j].Any(value=>value!=0)).ToArray();
        // Dividing by the global scale keeps every solver input within [-1, 1] while preserving
        // the relative amplitudes between bins.
        var columns=goodGroups.Select(j=>signals[j].Select(v=>v/scale).ToArray()).ToArray();
        InversionBatch fit;
        fit=portable
            ?PortableBruker2DAdapter.Solve(measuredD,input.BValuesSi,columns,selection,ct)
            :NativeInversion.Solve(measuredD,dSi,columns,1,selection,ct,input.BValuesSi,null);
        // Fits are matched to bins by position, so a different count would misassign results. It
        // is rejected instead.
        if(fit.Fits.Length!=goodGroups.Length)
            throw new InvalidDataException("2rr: el motor devolvió otro número de columnas; no se sustituye el método. / Solver returned a different column count; no method substitution.");
        // Maps each original bin index to its fit, using the order in which goodGroups was passed
        // to the solver.
        var byOriginal=goodGroups.Select((column,index)=>(column,index))
            .ToDictionary(pair=>pair.column,pair=>fit.Fits[pair.index]);
        var result=new Bruker2DAnalysisColumn[binCount];
        for(int j=0;j<binCount;j++){
            ct.ThrowIfCancellationRequested();
            // A zero-signal bin gets zero prediction and distribution, no convergence, no relative
            // residual and no edge flags. ValidateRevision requires exactly this pattern when the
            // observed values are all zero.
            if(!byOriginal.TryGetValue(j,out var column)){
                result[j]=new Bruker2DAnalysisColumn(groups[j][0],groups[j].Length,
                    StableMeanLocal(groups[j].Select(c=>input.Ppm[c])),signals[j],new double[input.Rows.Count],
                    new double[measuredD.Length],false,"null-signal-D-unidentified",null,false,false);
                continue;
            }
            // Lengths, finiteness and nonnegativity are checked on the solver's scaled output
            // before multiplying it back by the scale.
            if(column.Distribution.Length!=measuredD.Length||column.Prediction.Length!=input.Rows.Count||
                column.Distribution.Any(v=>!double.IsFinite(v)||v<0)||column.Prediction.Any(v=>!double.IsFinite(v)))
                throw new InvalidDataException("2rr: distribución o predicción no válida. / Invalid distribution or prediction.");
            // Model distribution and predicted data are kept together by converting both.
            var distribution=column.Distribution.Select(v=>v*scale).ToArray();
            var prediction=column.Prediction.Select(v=>v*scale).ToArray();
            // Multiplying by the scale can overflow even when the scaled values were finite, so
            // both arrays are checked again.
            if(distribution.Any(v=>!double.IsFinite(v))||prediction.Any(v=>!double.IsFinite(v)))
                throw new InvalidDataException("2rr: desbordamiento al restaurar amplitudes. / Overflow restoring original amplitudes.");
            // An edge needs review when its end value exceeds 1% of the peak. For example, a
            // maximum of 10 with distribution[0] = 0.2 sets the lower flag, because 0.2 > 0.1.
            double normalization=distribution.DefaultIfEmpty(0).Max();
            result[j]=new Bruker2DAnalysisColumn(groups[j][0],groups[j].Length,
                StableMeanLocal(groups[j].Select(c=>input.Ppm[c])),signals[j],prediction,distribution,
                column.Converged,column.ExitReason,RelativeResidual(signals[j],prediction),
                normalization>0&&distribution[0]>0.01*normalization,
                normalization>0&&distribution[^1]>0.01*normalization);
            // On the portable path, the residual norm is recomputed in restored units and compared
            // with TrainTerminationFactor times the restored noise floor. Above the target plus a
            // fixed relative tolerance, a converged column is relabelled. The diagnostics keep the
            // solver's own verdict so ValidatePortableColumn can repeat this decision.
            if(portable){
                double noiseFloor=column.NoiseLevel*scale,target=selection.TrainTerminationFactor*noiseFloor;
                double raw=PortableNorm(prediction.Zip(signals[j],(p,y)=>p-y));
                bool prune=raw-target>1.4210854715202004E-14*Math.Max(PortableNorm(signals[j]),Math.Max(Math.Abs(target),1E-300));
                result[j]=result[j] with{Converged=column.Converged&&!prune,
                    ExitReason=column.Converged&&prune?"postPruneResidualTargetMissed":column.ExitReason,
                    PortableDiagnostics=new PortableColumnDiagnostics(noiseFloor,target,
                        column.ResidualNorm*scale,raw,column.Iterations,column.InputNormalizationScale,
                        column.ResidualHistory.Select(v=>v*scale).ToArray(),
                        column.NnlsDiagnostics??throw new InvalidDataException("Missing portable NNLS diagnostics"),
                        column.Converged,column.ExitReason)};
            }
        }
        // VerifyReceipt runs on the report's receipt before the revision is built and again after
        // sealing, at the end of the method.
        new Bruker2DPreflightService().VerifyReceipt(report.Receipt,ct);
        // ExtractedInputSha256 hashes the fingerprint, rows, b values, bin map and averaged
        // signals. ValidateRevision requires the protocol string and contract to match the
        // portable flag.
        var revision=new Bruker2DAnalysisRevision{Protocol=portable
            ?"bruker-2rr-measured-D-analysis-v2-portable-beta"
            :"bruker-2rr-measured-D-analysis-v1",NumericalContract=portable
            ?PortableNumericalContract.Expected:null,
            Source=input.Receipt,Metadata=input.Metadata,Rows=input.Rows.ToArray(),
            Options=options,MeasuredD=measuredD,BValuesSi=(double[])input.BValuesSi.Clone(),Columns=result,
            InputNormalizationScale=scale,Engine=fit.Engine,Method=fit.Method,
            ExtractedInputSha256=Hash(JsonSerializer.SerializeToUtf8Bytes(new{
                fingerprint=input.Receipt.Fingerprint,input.Rows,input.BValuesSi,
                map=groups,signals},JsonDefaults.Options))
        };
        // Validation precedes sealing, so no revision that fails ValidateRevision is ever
        // registered for export.
        ValidateRevision(revision,ct);
        // The seal stores the hash of exactly the bytes Payload produces. ConditionalWeakTable.Add
        // throws if this instance already has an entry.
        var payload=Payload(revision);Calculated.Add(revision,new RevisionSeal(Hash(payload)));
        new Bruker2DPreflightService().VerifyReceipt(report.Receipt,ct);return revision;
    }

    /// <summary>
    /// Computes a Euclidean norm as a running hypotenuse: the larger magnitude times sqrt(1 +
    /// ratio²), so squares never overflow. For example, 3 then 4 gives 3, then 4·sqrt(1 + 0.5625) =
    /// 5. An empty sequence gives 0.
    /// </summary>
    static double PortableNorm(IEnumerable<double> values)
    {
        double norm=0;
        foreach(double value in values){
            if(Math.Abs(norm)>Math.Abs(value)){double r=value/norm;norm=Math.Abs(norm)*Math.Sqrt(1+r*r);}
            else if(value!=0){double r=norm/value;norm=Math.Abs(value)*Math.Sqrt(1+r*r);}
            else norm=0;
        }
        return norm;
    }
    /// <summary>
    /// Repeats Calculate's post-pruning decision from the saved arrays. It requires the saved
    /// residual, target, labels, iteration count and history length to match exactly. Exact
    /// equality relies on the doubles round-tripping through serialization.
    /// </summary>
    static void ValidatePortableColumn(Bruker2DAnalysisColumn column,AnalysisSettings settings)
    {
        // Zero-signal bins must carry no diagnostics at all. Only bins that were actually solved
        // may have them.
        if(!column.HasNonzeroObservedSignal){
            if(column.PortableDiagnostics is not null)throw new InvalidDataException("Null bin cannot invent noise diagnostics");
            return;
        }
        var d=column.PortableDiagnostics??throw new InvalidDataException("Missing portable column diagnostics");
        double raw=PortableNorm(column.Prediction.Zip(column.SignedObserved,(p,y)=>p-y));
        double noise=1.4210854715202004E-14*Math.Max(PortableNorm(column.SignedObserved),Math.Max(Math.Abs(d.DiscrepancyTarget),1E-300));
        bool prune=raw-d.DiscrepancyTarget>noise;
        bool bad=new[]{d.NoiseFloorModelGrid,d.DiscrepancyTarget,d.SolverRestoredResidualNorm,
            d.RawFinalResidualNorm,d.SignedInternalMaxAbsScale}.Any(v=>!double.IsFinite(v)||v<0)||
            d.SignedInternalMaxAbsScale<=0||d.Iterations<0||d.Iterations>settings.MaxIterations
            ||d.ResidualHistory.Length!=d.Iterations||d.ResidualHistory.Any(v=>!double.IsFinite(v)||v<0)
            ||d.DiscrepancyTarget!=settings.TrainTerminationFactor*d.NoiseFloorModelGrid
            ||d.RawFinalResidualNorm!=raw||column.Converged!=(d.SolverConverged&&!prune)||
                column.ExitReason!=(d.SolverConverged&&prune?"postPruneResidualTargetMissed":
                    d.SolverExitReason)
                ||(d.NnlsDiagnostics is null
                ||d.NnlsDiagnostics.X.Concat(d.NnlsDiagnostics.Residual).Concat(d.NnlsDiagnostics.Lambda).Any(v=>!double.IsFinite(v)));
        if(bad)throw new InvalidDataException("Portable numeric diagnostics/labels do not match saved signed arrays");
    }

    /// <summary>
    /// FileMode.CreateNew throws if the file already exists. Flush(true) asks the OS to write its
    /// buffers to disk before the stream closes.
    /// </summary>
    static async Task New(string path,byte[] bytes,CancellationToken ct)
    {
        await using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);
        await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);stream.Flush(true);
    }
    /// <summary>
    /// Produces uppercase hex, which is the only form RegexHash accepts.
    /// </summary>
    static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Both sealing and export use this serialization with the same options, so their hashes
    /// compare like for like.
    /// </summary>
    static byte[] Payload(Bruker2DAnalysisRevision revision)
    {
        var bytes=JsonSerializer.SerializeToUtf8Bytes(revision,JsonDefaults.Options);
        if(bytes.Length>MaximumSerializedRevisionBytes)throw new InvalidDataException("The complete revision exceeds the explicit 256 MiB serialization limit; it is not truncated.");
        return bytes;
    }

    /// <summary>
    /// Copies the arrays held directly by the revision and its columns. Validation, hashing and
    /// writing then work on arrays the caller no longer holds.
    /// </summary>
    static Bruker2DAnalysisRevision Snapshot(Bruker2DAnalysisRevision revision)=>revision with{
        Options=AnalysisRunner.Clone(revision.Options),MeasuredD=(double[])revision.MeasuredD.Clone(),
        BValuesSi=(double[])revision.BValuesSi.Clone(),Rows=revision.Rows.ToArray(),
        Columns=revision.Columns.Select(column=>column with{SignedObserved=(double[])column.SignedObserved.Clone(),
            Prediction=(double[])column.Prediction.Clone(),Distribution=(double[])column.Distribution.Clone(),
            PortableDiagnostics=column.PortableDiagnostics?.Snapshot()}).ToArray()};

    /// <summary>
    /// Holds the sealed payload hash and a one-slot semaphore that lets only one export of the same
    /// revision run at a time.
    /// </summary>
    private sealed record RevisionSeal(string PayloadSha256)
    {
        public SemaphoreSlim ExportLock{get;}=new(1,1);
    }
    /// <summary>
    /// Keys compare by reference and do not keep revisions alive. A with-copy or deserialized
    /// revision is a different instance and has no seal.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Bruker2DAnalysisRevision,RevisionSeal> Calculated=new();
    /// <summary>
    /// Releases the seal's semaphore on Dispose. It is built only after WaitAsync succeeds, so a
    /// cancelled wait never releases.
    /// </summary>
    sealed class ExportLease:IDisposable
    {
        SemaphoreSlim mutex;public ExportLease(SemaphoreSlim mutex){this.mutex=mutex;}
        public void Dispose()=>mutex.Release();
    }

    /// <summary>
    /// Returns the final folder path. It never writes into an existing folder or inside the source
    /// experiment directory.
    /// </summary>
    public static async Task<string> SaveNewAsync(Bruker2DAnalysisRevision revision,
        string parentFolder,bool english,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(revision);ct.ThrowIfCancellationRequested();
        if(!Calculated.TryGetValue(revision,out var seal))throw new InvalidDataException("Only an unchanged revision issued by this calculation service can be exported; a deserialized/forged historical record is not re-authorized.");
        // The seal is checked immediately after the snapshot; only the private snapshot is written.
        await seal.ExportLock.WaitAsync(ct);using var exportLease=new ExportLease(seal.ExportLock);
        revision=Snapshot(revision);
        ValidateRevision(revision,ct);
        byte[] payload=Payload(revision);string revisionHash=Hash(payload);
        // A differing hash means arrays or options were changed on the sealed instance after
        // calculation.
        if(revisionHash!=seal.PayloadSha256)throw new InvalidDataException("Calculated arrays or options changed after calculation; run a new reviewed revision.");
        new Bruker2DPreflightService().VerifyReceipt(revision.Source,ct);
        // The parent must exist and have no reparse point in its ancestry, and must not lie inside
        // the experiment directory.
        string parent=Path.GetFullPath(parentFolder);RequirePlainDirectory(parent);
        if(IsWithin(parent,revision.Source.ExperimentDirectory))
            throw new InvalidOperationException("A new revision cannot be written inside the original experiment directory.");
        // RevisionId formatted with N is 32 hex digits without hyphens. The check below plus
        // Directory.Move, which fails on an existing destination, prevent overwriting.
        string folder=Path.Combine(parent,$"Bruker2rr_{revision.RevisionId:N}");
        if(Directory.Exists(folder)||File.Exists(folder))throw new IOException("An existing 2rr revision is never overwritten.");
        // The extra random GUID gives each attempt its own staging directory, even for the same
        // revision.
        string stage=Path.Combine(parent,$".Bruker2rr_INCOMPLETE_{revision.RevisionId:N}_{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage);RequirePlainDirectory(stage);
        var names=new List<(string Name,long Bytes,string Sha)>();
        // Each file is created with CreateNew and read back against its length and hash. It is
        // then recorded in names, in write order, for the manifest.
        async Task Write(string name,byte[] content)
        {
            ct.ThrowIfCancellationRequested();string path=Path.Combine(stage,name);RequirePlainDirectory(stage);await New(path,content,ct);
            string sha=Hash(content);await VerifyFile(path,content.Length,sha,ct);names.Add((name,content.LongLength,sha));
        }
        // true selects English, false Spanish. Text taken from data goes through Html and numbers
        // through Invariant. The notice and the figure appear only for portable revisions, whose
        // SVG files are written below.
        string Report(bool language)
        {
            string T(string es,string en)=>language?en:es;
            string lang=language?"en":"es";
            string portableNotice=revision.NumericalContract is null?"":"<div class='notice'>"+T(
                "BETA portable v5: validación sintética de software; compatibilidad con ruido experimental desconocida. El suelo de discrepancia es residuo de modelo/malla, no ruido medido. Los indicadores finales se comprueban de nuevo después de podar la distribución. La declaración de procesado no equivale a aceptación independiente.",
                "Portable v5 BETA: synthetic software validation; experimental noise compatibility unknown. The discrepancy floor is model/grid residual, not measured noise. Final indicators are checked again after distribution pruning. The processing declaration is not independent acceptance.")
                +"<p>"+Html(revision.Options.ProcessingReview?.Evidence??"")+"</p></div>";
            string figure=revision.NumericalContract is null?"":"<figure style='margin:24px 0;break-inside:avoid'><img style='width:100%;height:auto' src='dosy-map-"+lang+".svg' alt='DOSY'><figcaption>"+T(
                "Figura 1. Mapa y proyección de la misma revisión guardada. Sin recálculo. Los colores sólo cambian la representación.",
                "Figure 1. Map and projection from the same saved revision. No recalculation. Colours change presentation only.")+"</figcaption></figure>";
            // The row number shown is AcquiredRowIndex + 1, next to the b value at the same
            // position.
            string rowHtml=string.Join("",revision.Rows.Select((r,i)=>"<tr><td>"+(r.AcquiredRowIndex+1)+"</td><td>"+Invariant(revision.BValuesSi[i])+"</td></tr>"));
            string columnHtml=string.Join("",revision.Columns.Select(c=>{
                // Peak and mean are shown as N/A when the distribution is all zero.
                var d=DescribeDiffusion(revision.MeasuredDSi,c.Distribution);
                return "<tr><td>"+Invariant(c.Ppm)+"</td><td>"+(d.Peak is{} peak?Invariant(peak):"N/A")
                    +"</td><td>"+(d.AmplitudeWeightedMean is{} mean?Invariant(mean):"N/A")
                    +"</td><td>"+Html(c.ExitReason)
                    +"</td><td>"+(c.RelativeResidual?.ToString("P3",System.Globalization.CultureInfo.InvariantCulture)??"N/A")
                    +"</td><td>"+(c.LowerEdgeRequiresReview?"REVIEW":"—")+" / "+(c.UpperEdgeRequiresReview?"REVIEW":"—")+"</td></tr>";
            }));
            return "<!doctype html><html lang='"+lang+"'><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>Bruker 2rr · "+revision.RevisionId
                +"</title><style>body{font:16px/1.55 'Segoe UI',sans-serif;color:#173246;max-width:1180px;margin:36px auto;padding:0 24px}table{border-collapse:collapse;width:100%;font-size:14px}td,th{border:1px solid #cad8e2;padding:8px;text-align:left}th{background:#eaf2f6}.notice{padding:18px;border-left:5px solid #0c8b81;background:#eff8f7}code{overflow-wrap:anywhere}@media print{body{margin:0}.notice,tr{break-inside:avoid}}</style><h1>Bruker 2rr · "
                +T("Difusión medida","Measured diffusion")+"</h1><p>"+T("Revisión nueva","New revision")+": <code>"+revision.RevisionId+"</code></p><p>"
                +Html(revision.Metadata.ExperimentDirectory)+" · pdata/"+revision.Metadata.ProcessNumber+"</p><div class='notice'>"
                +T("No se han modificado originales ni resultados anteriores. D medida sin TTMS ni normalización térmica; no son masas moleculares. Los avisos de convergencia y bordes no se convierten en aceptación experimental.",
                    "Originals and previous results remain unchanged. Measured D without TTMS or thermal normalization; these are not molecular masses. Convergence and edge findings are not experimental acceptance.")
                +"</div>"+portableNotice+"<p>"+T("Recibo de entrada","Input receipt")+": <code>"+Html(revision.Source.Fingerprint)+"</code></p><p>"
                +Html(revision.Engine+" · "+revision.Method)+" · "+revision.Rows.Length+T(" filas adquiridas"," acquired rows")+" · "+revision.Columns.Length+" ppm bins</p><p>"
                +T("Soporte D medido","Measured D support")+": "+Invariant(revision.MeasuredDSi[0])+" … "+Invariant(revision.MeasuredDSi[^1])+" m²/s. "
                +T("Los valores D pico/promedio de la tabla describen amplitudes por bin, no masas Mn/Mw ni especies identificadas.",
                    "The table's peak/mean D describes amplitudes per bin, not Mn/Mw masses or identified species.")
                +"</p><h2>"+T("Tabla 1. Codificación de las filas originales","Table 1. Original-row encoding")+"</h2><table><tr><th>"
                +T("Fila adquirida (no experimento)","Acquired row (not experiment)")+"</th><th>b / s m⁻²</th></tr>"+rowHtml+"</table>"+figure
                +"<h2>"+T("Tabla 2. D medida y diagnóstico por bin ppm","Table 2. Measured D and per-ppm-bin findings")
                +"</h2><table><tr><th>δ / ppm</th><th>D "+T("pico","peak")+" / m² s⁻¹</th><th>D "+T("promedio de amplitud","amplitude-weighted mean")
                +" / m² s⁻¹</th><th>"+T("Convergencia numérica","Numerical convergence")+"</th><th>"+T("Residuo relativo","Relative residual")
                +"</th><th>"+T("Soporte inferior / superior","Lower / upper support")+"</th></tr>"+columnHtml+"</table><p>"
                +T("El JSON conserva observaciones firmadas, predicciones, distribuciones, parámetros, correspondencia fila/pdata y procedencia. No se interpola ni se sustituye la lista original.",
                    "JSON retains signed observations, predictions, distributions, parameters, row/pdata mapping and provenance. The original list is neither interpolated nor substituted.")
                +"</p></html>";
        }
        // The checksum file uses the hash, two spaces, then the file name, as in sha256sum output.
        await Write("revision.json",payload);await Write("revision.json.sha256",Encoding.UTF8.GetBytes(revisionHash+"  revision.json\n"));
        // Empty fields mean a missing value. Convergence and edge flags are written as 1 or 0.
        var columns=new StringBuilder("ppm,first_source_column_zero_based,source_column_count,numerical_convergence,relative_residual,lower_edge_review,upper_edge_review,D_peak_m2_per_s,D_amplitude_weighted_mean_m2_per_s,identifiability\n");
        foreach(var column in revision.Columns)
        {
            var diagnostics=DescribeDiffusion(revision.MeasuredDSi,column.Distribution);
            columns.AppendLine(string.Join(',',Invariant(column.Ppm),column.FirstSourceColumn,column.SourceColumnCount,
                column.NumericalConvergence is{} convergence?(convergence?"1":"0"):"",
                column.RelativeResidual is{} residual?Invariant(residual):"",
                column.LowerEdgeRequiresReview?"1":"0",column.UpperEdgeRequiresReview?"1":"0",
                diagnostics.Peak is{} peakD?Invariant(peakD):"",diagnostics.AmplitudeWeightedMean is{} weightedD?Invariant(weightedD):"",
                column.Identifiability));
        }
        await Write("columns.csv",Encoding.UTF8.GetBytes(columns.ToString()));
        // Only portable revisions get the contract, per-column diagnostics and the two SVG
        // figures.
        if(revision.NumericalContract is{} contract)
        {
            await Write("numerical-contract.json",JsonSerializer.SerializeToUtf8Bytes(contract,JsonDefaults.Options));
            var csv=new StringBuilder("ppm,noise_floor_model_grid,discrepancy_target,solver_restored_residual,raw_final_residual,iterations,solver_converged,final_converged,exit_reason,noise_compatibility\n");
            foreach(var column in revision.Columns){
                // Zero-signal bins have no diagnostics, so they have no row in this CSV.
                var d=column.PortableDiagnostics;if(d is null)continue;
                csv.AppendLine(string.Join(',',Invariant(column.Ppm),Invariant(d.NoiseFloorModelGrid),Invariant(d.DiscrepancyTarget),
                    Invariant(d.SolverRestoredResidualNorm),Invariant(d.RawFinalResidualNorm),d.Iterations,
                    d.SolverConverged?1:0,column.Converged?1:0,Csv(column.ExitReason),"unknown"));
            }
            await Write("portable-column-diagnostics.csv",Encoding.UTF8.GetBytes(csv.ToString()));
            await Write("dosy-map-es.svg",Encoding.UTF8.GetBytes(Bruker2DReportFigure.Svg(revision,false)));
            await Write("dosy-map-en.svg",Encoding.UTF8.GetBytes(Bruker2DReportFigure.Svg(revision,true)));
        }
        // The experiment directory is quoted with Csv, because paths may contain commas.
        var rows=new StringBuilder("acquired_row_1based,experiment_directory,process_number,b_s_per_m2\n");
        for(int i=0;i<revision.Rows.Length;i++)rows.AppendLine(string.Join(',',revision.Rows[i].AcquiredRowIndex+1,
            Csv(revision.Rows[i].ExperimentDirectory),revision.Rows[i].ProcessNumber,Invariant(revision.BValuesSi[i])));
        await Write("rows.csv",Encoding.UTF8.GetBytes(rows.ToString()));
        await Write("measured-d-axis.csv",Encoding.UTF8.GetBytes("bin_zero_based,D_m2_per_s\n"+string.Join("\n",revision.MeasuredDSi.Select((value,index)=>index+","+Invariant(value)))+"\n"));
        await Write("informe-es.html",Encoding.UTF8.GetBytes(Report(false)));await Write("report-en.html",Encoding.UTF8.GetBytes(Report(true)));
        // The manifest lists every file written so far with its size and hash, but not itself or
        // the completion marker.
        var manifest=JsonSerializer.SerializeToUtf8Bytes(new{
            protocol="bruker-2rr-atomic-export-v1",revision=revision.RevisionId,inputFingerprint=revision.Source.Fingerprint,
            inputDataSha256=revision.ExtractedInputSha256,revisionSha256=revisionHash,
            files=names.Select(file=>new{file=file.Name,bytes=file.Bytes,sha256=file.Sha}),provenanceReferencePreserved=false},JsonDefaults.Options);
        await Write("manifest.json",manifest);
        // After all writes, every file is read back again to detect changes made while later files
        // were being written.
        foreach(var file in names)await VerifyFile(Path.Combine(stage,file.Name),file.Bytes,file.Sha,ct);
        new Bruker2DPreflightService().VerifyReceipt(revision.Source,ct);
        var completed=JsonSerializer.SerializeToUtf8Bytes(new{revision=revision.RevisionId,revision.Source.Fingerprint,
            revisionSha256=revisionHash,manifestSha256=Hash(manifest),complete=false},JsonDefaults.Options);
        // The marker is written and verified, links and the receipt are checked once more, and the
        // stage is renamed to the final folder. On any failure, the stage stays in place, its
        // marker is renamed to UNCOMMITTED.json, and the exception is rethrown.
        try{
            await New(Path.Combine(stage,"COMPLETED.json"),completed,ct);await VerifyFile(Path.Combine(stage,"COMPLETED.json"),completed.Length,Hash(completed),ct);
            ct.ThrowIfCancellationRequested();RequirePlainDirectory(parent);RequirePlainDirectory(stage);
            new Bruker2DPreflightService().VerifyReceipt(revision.Source,ct);
            Directory.Move(stage,folder);return folder;
        } catch { if(Directory.Exists(stage)){RequirePlainDirectory(stage);string marker=Path.Combine(stage,"COMPLETED.json");if(File.Exists(marker)){if((File.GetAttributes(marker)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Uncommitted completion marker became a link.");File.Move(marker,Path.Combine(stage,"UNCOMMITTED.json"));}} throw; }
    }

    /// <summary>
    /// Used both before sealing and on every export snapshot. It rejects any revision whose saved
    /// values cannot be recomputed from its own arrays and recipe.
    /// </summary>
    static void ValidateRevision(Bruker2DAnalysisRevision revision,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if(revision.RevisionId==Guid.Empty||revision.Source is null||revision.Metadata is null||
           revision.Options?.Inversion is null||revision.Rows is null||revision.BValuesSi is null||
           revision.MeasuredD is null||revision.Columns is null||revision.Columns.Length==0||
           !double.IsFinite(revision.InputNormalizationScale)||revision.InputNormalizationScale<=0||
           string.IsNullOrWhiteSpace(revision.Engine)||string.IsNullOrWhiteSpace(revision.Method)||
           !RegexHash(revision.ExtractedInputSha256))
            throw new InvalidDataException("Incomplete or invalid 2rr calculation revision.");
        var selection=revision.Options.Inversion;InversionSettings.Validate(selection);
        bool portable=PortableBruker2DAdapter.ValidateBackend(revision.Options.NumericalBackend,selection);
        if(portable){
            if(revision.Protocol!="bruker-2rr-measured-D-analysis-v2-portable-beta"||
               revision.NumericalContract!=PortableNumericalContract.Expected)
                throw new InvalidDataException("Portable protocol/contract mismatch");
            (revision.Options.ProcessingReview??throw new InvalidDataException("Missing processing review"))
                .Validate(revision.Source.Fingerprint,revision.Options.MinimumPpm,revision.Options.MaximumPpm);
        } else if(revision.NumericalContract is not null||revision.Columns.Any(c=>c.PortableDiagnostics is not null))
            throw new InvalidDataException("Legacy revision cannot acquire portable diagnostics or authority");
        // Requires the saved D axis to equal the recipe's axis exactly, at least 3 distinct
        // nonnegative b values, and the same resource limits as Calculate.
        if(selection.GridSize>512||selection.InversionAxisMode!="diffusion"
           ||selection.InversionEngine=="matlab"||selection.AutomaticSupport is not null
           ||selection.SupportPolicy is not null||!revision.MeasuredD.SequenceEqual(portable
               ?PortableBruker2DAdapter.Axis(selection):InversionSettings.Axis(selection,1,1))
           ||revision.MeasuredDSi.Any(value=>!double.IsFinite(value)||value<=0)||
           revision.Rows.Length<3||revision.Rows.Length>MaximumSpectralBins||
           revision.Rows.Length!=revision.Metadata.AcquiredRows||
           revision.BValuesSi.Length!=revision.Rows.Length||
           revision.BValuesSi.Any(v=>!double.IsFinite(v)||v<0)||
           revision.BValuesSi.Distinct().Count()<3||(long)revision.Columns.Length*selection.GridSize>
               MaximumMapCells||(long)revision.Columns.Length*revision.Rows.Length>MaximumObservationCells
           ||revision.Columns.Length>MaximumSpectralBins)
            throw new InvalidDataException("2rr revision axes, resource limits or acquisition identities do not match the selected recipe.");
        // Row i must have AcquiredRowIndex i and the source's experiment directory and process
        // number.
        if(revision.Metadata.ExperimentDirectory!=revision.Source.ExperimentDirectory||revision.Metadata.ProcessNumber!=revision.Source.ProcessNumber||
           revision.Rows.Where((row,index)=>row.AcquiredRowIndex!=index||row.ExperimentDirectory!=revision.Source.ExperimentDirectory||row.ProcessNumber!=revision.Source.ProcessNumber).Any())
            throw new InvalidDataException("2rr revision row identities or metadata differ from its authoritative source receipt.");
        // Tracks the last source column of the previous bin, so bins must be strictly increasing
        // and non-overlapping. For example, first 0 with count 64 sets previous to 63, and the
        // next bin must start at 64 or later.
        int previous=-1;
        foreach(var column in revision.Columns)
        {
            ct.ThrowIfCancellationRequested();
            if(column is null||column.FirstSourceColumn<0||column.SourceColumnCount is<1 or>128||
               column.FirstSourceColumn<=previous||
               column.FirstSourceColumn+(long)column.SourceColumnCount>revision.Metadata.Columns||
               column.SourceColumnCount>revision.Options.SpectralBinPoints||
               !double.IsFinite(column.Ppm)||column.Ppm<revision.Options.MinimumPpm||
               column.Ppm>revision.Options.MaximumPpm||
               column.SignedObserved?.Length!=revision.Rows.Length||
               column.Prediction?.Length!=revision.Rows.Length||
               column.Distribution?.Length!=revision.MeasuredD.Length||
               column.SignedObserved.Any(value=>!double.IsFinite(value))||
               column.Prediction.Any(value=>!double.IsFinite(value))||
               column.Distribution.Any(value=>!double.IsFinite(value)||value<0)||
               string.IsNullOrWhiteSpace(column.ExitReason))
                throw new InvalidDataException("2rr revision contains invalid signed observations, bin mapping, distribution or prediction.");
            previous=column.FirstSourceColumn+column.SourceColumnCount-1;
            if(portable)ValidatePortableColumn(column,selection);
            // Within a relative tolerance of 1e-12 of Calculate's value. When the observed values
            // are all zero, the column must be fully zeroed and unconverged.
            var residual=RelativeResidual(column.SignedObserved,column.Prediction);
            if(residual is not null?column.RelativeResidual is not {} saved||
               !double.IsFinite(saved)||Math.Abs(saved-residual.Value)>1e-12*Math.Max(1,residual.Value):
               column.RelativeResidual is not null||column.Converged||
               column.Distribution.Any(value=>value!=0)||
               column.Prediction.Any(value=>value!=0))
                throw new InvalidDataException("2rr residual or null-signal diagnostics do not match the saved signed observations.");
            // Recomputes both edge flags with the same 1% rule Calculate used.
            double maximum=column.Distribution.Max();
            if(column.LowerEdgeRequiresReview!=(maximum>0&&column.Distribution[0]>0.01*maximum)||
               column.UpperEdgeRequiresReview!=(maximum>0&&column.Distribution[^1]>0.01*maximum))
                throw new InvalidDataException("2rr saved support-edge diagnostics differ from the distribution.");
            // Recomputes each prediction as the sum over d of exp(-b·D·1e-9) times
            // distribution/scale, using the exponential of the selected backend, and allows a
            // relative error of 1e-9.
            for(int r=0;r<revision.Rows.Length;r++)
            {
                double recomputed=0;
                for(int d=0;d<revision.MeasuredD.Length;d++)
                    recomputed+=(portable?PortableKernelGrid.Exp(-revision.BValuesSi[r]*(revision.MeasuredD[d]*1e-9)):Math.Exp(-revision.BValuesSi[r]*(revision.MeasuredD[d]*1e-9)))*
                        (column.Distribution[d]/revision.InputNormalizationScale);
                double savedPredicted=column.Prediction[r]/revision.InputNormalizationScale;
                if(!double.IsFinite(recomputed)||
                   Math.Abs(savedPredicted-recomputed)>1e-9*Math.Max(1,Math.Max(Math.Abs(savedPredicted),Math.Abs(recomputed))))
                    throw new InvalidDataException("2rr prediction is inconsistent with the saved measured-SI forward kernel and distribution.");
            }
        }
    }
    /// <summary>
    /// Accepts exactly 64 uppercase hex characters, which is the form Hash produces.
    /// </summary>
    static bool RegexHash(string value) => value is{Length:64}&&value.All(c=>c is (>='0'and<='9')or(>='A'and<='F'));

    /// <summary>
    /// Divides by the largest magnitude before summing and multiplies back after. For example,
    /// [1e308, 1e308] becomes [1, 1] with mean 1, giving 1e308 instead of an overflowing sum. An
    /// all-zero input returns 0.
    /// </summary>
    static double StableMean(IEnumerable<double> values)
    {
        // Averaging a count directly can overflow after many fvals; scale first.
        double[] copy=values.ToArray();
        if(copy.Length==0||copy.Any(value=>!double.IsFinite(value)))
            throw new InvalidDataException("A finite nonempty original-cell bin is required.");
        double scale=copy.Max(Math.Abs);
        return scale==0?0:scale*(copy.Sum(value=>value/scale)/copy.Length);
    }
    /// <summary>
    /// Returns ||prediction − observed|| / ||observed||, or null when all observed values are zero.
    /// Both arrays are divided by their shared largest magnitude first. For example, observed [3,
    /// 4] and predicted [3, 0] give sqrt(1 / 1.5625) = 0.8.
    /// </summary>
    static double? RelativeResidual(double[] observed,double[] predicted)
    {
        if(observed.All(value=>value==0))return null;
        double scale=observed.Concat(predicted).Select(Math.Abs).Max();
        double observedSum=0,residualSum=0;
        for(int i=0;i<observed.Length;i++){
            double y=observed[i]/scale,difference=predicted[i]/scale-y;
            observedSum+=y*y;residualSum+=difference*difference;
        }
        double result=Math.Sqrt(residualSum/observedSum);
        if(!double.IsFinite(result))
            throw new InvalidDataException("The relative residual cannot be represented in finite diagnostic units; no finite statistic is fabricated.");
        return result;
    }
    /// <summary>
    /// The peak is the D at the first maximum weight, and the mean is Σw·D / Σw, with weights and D
    /// scaled first. For example, D [1, 2, 4] with weights [0, 1, 1] gives peak 2 and mean 4·(1.5 /
    /// 2) = 3. All-zero weights give nulls.
    /// </summary>
    static (double? Peak,double? AmplitudeWeightedMean)
        DescribeDiffusion(double[] dSi,double[] weights)
    {
        var scale=weights.Max();if(scale==0)return(null,null);
        int peak=Array.IndexOf(weights,scale);
        double sum=weights.Sum(value=>value/scale),maximum=dSi[^1];
        double weightedD=maximum*(weights.Select((value,index)=>value/scale*
            (dSi[index]/maximum)).Sum()/sum);
        if(!double.IsFinite(weightedD)||weightedD<=0)
            throw new InvalidDataException("A finite descriptive D mean cannot be represented; no mass or replacement statistic is inferred.");
        return(dSi[peak],weightedD);
    }
    /// <summary>
    /// Compares full paths case-insensitively with trailing separators removed. Appending a
    /// separator keeps /data/exp10 from counting as inside /data/exp1.
    /// </summary>
    static bool IsWithin(string path,string root)
    {
        string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        string parent=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        return full.Equals(parent,StringComparison.OrdinalIgnoreCase)||full.StartsWith(parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Walks from the path up through every ancestor to the root and rejects any reparse point, so
    /// no link in the chain is followed.
    /// </summary>
    static void RequirePlainDirectory(string path)
    {
        if(!Directory.Exists(path))throw new DirectoryNotFoundException(path);
        string? current=Path.GetFullPath(path);
        while(current is not null){
            if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException("An export destination or ancestor is a link/junction; it is not followed: "+current);
            string? next=Path.GetDirectoryName(current);if(next==current)break;current=next;
        }
    }
    /// <summary>
    /// Rejects a file that became a link, then re-reads it asynchronously to compare its length and
    /// uppercase SHA-256 hex.
    /// </summary>
    static async Task VerifyFile(string path,long bytes,string sha256,CancellationToken ct)
    {
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException("A staged export file became a link.");
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
        if(stream.Length!=bytes||Convert.ToHexString(await SHA256.HashDataAsync(stream,ct))!=sha256)
            throw new InvalidDataException("Export readback length/SHA-256 differs: "+path);
    }
    /// <summary>
    /// G17 with the invariant culture writes doubles in a round-trippable form with a dot decimal
    /// separator.
    /// </summary>
    internal static string Invariant(double v)=>v.ToString("G17",System.Globalization.CultureInfo.InvariantCulture);
    internal static string Html(string s)=>WebUtility.HtmlEncode(s);
    /// <summary>
    /// Wraps the field in quotes and doubles any embedded quotes, the usual CSV escaping.
    /// </summary>
    static string Csv(string text)=>"\""+text.Replace("\"","\"\"")+"\"";
}
