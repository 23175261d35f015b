/*
 * Holds one map project in memory and appends calculated map revisions built from a batch
 * workspace's raw ramps. CalculateAsync takes a snapshot of the project together with its
 * generation counter and checks the source batch and the selection. It captures the raw ramps,
 * runs Execute on a worker thread, then checks the batch hash and the generation again before
 * sealing in the new revision. Execute resamples each member onto a finite-volume ppm grid with
 * Extract and fits the columns in chunks. A member whose checks or fit fail becomes a blocked or
 * failed result, and the rest of the run continues. Every replacement of the project increments
 * the generation, so an in-flight calculation can detect edits made meanwhile.
 */
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
namespace PelbeTor.Continuum.Maps;
public sealed class MapWorkspaceService
{
    /// <summary>
    /// Guards both project and generation; every read or write of either goes through this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// generation is an optimistic concurrency token: each assignment of project increments it, and
    /// CalculateAsync only appends if it is unchanged.
    /// </summary>
    private MapProjectDocument? project; private int generation;
    public bool HasProject { get { lock(gate) return project is not null; } }
    /// <summary>
    /// Returns a clone so callers cannot mutate the held document, and throws when no project
    /// exists yet.
    /// </summary>
    public MapProjectDocument Project { get { lock(gate) return BatchJson.Clone(project ?? throw new InvalidOperationException("Create/open a map project first.")); } }
    /// <summary>
    /// Validation and sealing run outside the lock; only the swap and the generation bump are
    /// locked, so a concurrent calculation started earlier will refuse to append.
    /// </summary>
    public void CreateFromBatch(BatchProjectDocument batch){ BatchProjectCodec.Validate(batch); var p=MapProjectCodec.Seal(new MapProjectDocument{ ProjectId=Guid.NewGuid().ToString("N"), ProjectName=batch.ProjectName+" · maps", SourceBatchProjectId=batch.ProjectId, SourceImportHash=batch.ImportHash}); lock(gate){ project=p; generation++; } }
    /// <summary>
    /// Parsing happens before the lock, so malformed JSON throws and leaves the current project
    /// untouched.
    /// </summary>
    public void OpenJson(string json){ var p=MapProjectCodec.Parse(json); lock(gate){ project=p; generation++; } }
    public string SaveJson()=>MapProjectCodec.Serialize(Project);
    /// <summary>
    /// Rejects ids not present in Revisions; changing the active revision also bumps generation,
    /// which invalidates any calculation in flight.
    /// </summary>
    public void SelectRevision(string id){ lock(gate){ if(project is null || !project.Revisions.Any(r=>r.Id==id)) throw new InvalidDataException("Select an existing map revision."); project=MapProjectCodec.Seal(project with{ActiveRevisionId=id}); generation++; } }
    public async Task<MapRunRevision> CalculateAsync(BatchWorkspaceService batch, MapPlan plan, string[] memberIds, IProgress<MapProgress>? progress=null, CancellationToken ct=default)
    {
        MapProjectDocument snapshot; int expected;
        // The snapshot and expected generation are read under the same lock so they describe one
        // consistent state.
        lock(gate){ snapshot=BatchJson.Clone(project ?? throw new InvalidOperationException("Create/open a map project first.")); expected=generation; }
        // With eight revisions already stored, no further revision can be added to this project.
        if(snapshot.Revisions.Length>=8) throw new InvalidOperationException("Map revision budget reached; preserve this project and start a separate one.");
        var source=batch.Project;
        if(source.ProjectId!=snapshot.SourceBatchProjectId || source.ImportHash!=snapshot.SourceImportHash) throw new InvalidDataException("The current source batch does not belong to this map project.");
        MapProjectCodec.ValidatePlan(plan); plan=BatchJson.Clone(plan);
        // Requires 1 to 16 ids, all distinct and all in the source batch; for example ["a","a"]
        // fails because Distinct yields 1 where the length is 2.
        if(memberIds is null || memberIds.Length is <1 or >16 || memberIds.Distinct().Count()!=memberIds.Length || memberIds.Any(id=>!source.Members.Any(m=>m.Id==id))) throw new InvalidDataException("Select one to sixteen distinct source-batch ramps.");
        // Copied so that changes the caller makes to its array after validation cannot affect the
        // run.
        var ids = (string[])memberIds.Clone();
        // Automatic D support must come from this exact batch state and the same ramp order;
        // SequenceEqual is order-sensitive, so ranges for [b,a] are rejected for a selection
        // [a,b].
        if(plan.AutomaticSupport is {} peak && (peak.SourceBatchProjectId!=source.ProjectId || peak.SourceBatchDocumentHash!=source.DocumentHash || peak.SourceImportHash!=source.ImportHash || !peak.Ranges.Select(r=>r.MemberId).SequenceEqual(ids))) throw new InvalidDataException("Automatic D support belongs to another source-batch revision or selected ramp order; review and explicitly apply a new proposal.");
        // Only analyzable members get raw snapshots; Execute blocks the others on its CanAnalyze
        // check before it ever looks them up in this dictionary.
        var raw=new Dictionary<string,BrukerRamp>(); foreach(var id in ids){ ct.ThrowIfCancellationRequested(); if(source.Members.Single(m=>m.Id==id).CanAnalyze) raw[id]=batch.GetRawRampSnapshot(id); }
        // The batch hash is compared again after capture, so raw data from an edited batch is
        // never calculated.
        if(batch.Project.DocumentHash!=source.DocumentHash) throw new InvalidOperationException("Source batch changed while capturing map input; nothing was appended.");
        var calculation=await Task.Run(()=>Execute(source,plan,ids,raw,progress,ct),ct);
        ct.ThrowIfCancellationRequested();
        if(batch.Project.DocumentHash!=source.DocumentHash) throw new InvalidOperationException("Source batch changed during map calculation; no revision appended to another editor state.");
        // The serialized text is discarded, but because serialization runs before the assignment,
        // a serialization exception leaves the held project unchanged; the new revision becomes
        // active and a clone is returned.
        lock(gate){ if(generation!=expected) throw new InvalidOperationException("Map editor changed during calculation; no revision appended."); var d=snapshot with{Revisions=[..snapshot.Revisions,calculation],ActiveRevisionId=calculation.Id}; var sealed1=MapProjectCodec.Seal(d); _=MapProjectCodec.Serialize(sealed1); project=sealed1; generation++; return BatchJson.Clone(calculation); }
    }
    /// <summary>
    /// Runs off the UI lock on immutable inputs and builds one result per id in selection order,
    /// then hashes and validates the whole run.
    /// </summary>
    private static MapRunRevision Execute(BatchProjectDocument source,MapPlan plan,string[] ids,Dictionary<string,BrukerRamp> raws,IProgress<MapProgress>? progress,CancellationToken ct)
    {
        var results=new List<MapMemberResult>();
        foreach(var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            var member=source.Members.Single(m=>m.Id==id);
            // Every result starts as blocked with the import diagnostics and is only replaced once
            // the member reaches a final state.
            var result=new MapMemberResult{MemberId=id,SampleId=member.SampleId,SampleName=member.SampleName,SourceHash=member.SourceHash,Member=BatchJson.Clone(member),Status="blocked",Diagnostics=member.ImportDiagnostics};
            // Set just before fitting; it decides whether a caught error is reported as blocked
            // (input problem) or failed (calculation problem).
            var calculating = false;
            // Cancellation propagates and aborts the whole run; the three caught exception types
            // are recorded on this member only, and any other type propagates.
            try
            {
                if(!member.CanAnalyze || member.ImportDiagnostics.Any(d=>d.Severity=="error")) throw new InvalidDataException("Bruker physical encoding is blocked; no matrix is invented.");
                var correction = TtmsReferenceService.ResolveCorrection(member, source.ReferenceArchives);
                var raw=raws[id];
                // The raw snapshot must match the member's identity, encoding, b values,
                // temperatures, labels and acquisition order; for 2rr data kinds the expected
                // experiments are simply 1..n rather than the rows' experiment numbers.
                if(raw.Id!=member.Id || raw.SourceHash!=member.SourceHash || raw.DatasetId!=member.DatasetId || raw.ProcessNumber!=member.ProcessNumber ||
                    raw.CalibrationId!=member.CalibrationId || raw.EncodingProtocol!=member.EncodingProtocol ||
                    !raw.Rows.Select(r=>r.BValue).SequenceEqual(member.BValues) || !raw.Rows.Select(r=>r.TemperatureK).SequenceEqual(member.TemperaturesK) ||
                    !raw.Rows.Select(r=>r.RowLabel).SequenceEqual(member.RowLabels) || !(member.DataKind.StartsWith("2rr",StringComparison.Ordinal)?Enumerable.Range(1,raw.Rows.Length):raw.Rows.Select(r=>r.ExperimentNumber)).SequenceEqual(member.Experiments))
                    throw new InvalidDataException("Raw spectral rows no longer match the source member's encoding, processing, b/TE or acquisition order.");
                var frame=Extract(raw,plan);
                frame=MapInputProcessing.Apply(raw,plan,frame);
                var effective=MapDSupportAdvisor.Effective(plan,member,frame);
                var chunks=new List<AnalysisRevision>();
                calculating = true;
                // Columns are fitted in chunks of at most 16; with Columns=40 the starts are 0,
                // 16, 32 and the chunk sizes 16, 16, 8.
                for(int start = 0; start < plan.Columns; start += 16)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = Math.Min(16, plan.Columns - start);
                    // Each ppm column becomes one signal whose values are that column read down
                    // every acquired row.
                    var signals = Enumerable.Range(start, n).Select(x => new SignalSeries{Id="ppm-"+x,Ppm=frame.PpmAxis[x],Values=frame.Acquired.Select(row=>row[x]).ToArray()}).ToArray();
                    chunks.Add(ScientificEngine.Analyze(new AnalysisRequest{Plan=effective,Data=new ObservationSet{SourceKind="explicit-b",SourceLabel=member.SampleName+" · 2D ppm cells",EncodingReviewed=true,EncodingProvenance="Bruker source "+member.SourceHash+"; "+member.EncodingProtocol+"; finite-volume signed ppm means; no b interpolation",BValues=member.BValues.ToArray(),Signals=signals}},ct));
                }
                // The diffusion axis and cell edges are taken from the first chunk; signals from
                // all chunks are concatenated in column order.
                var first=chunks[0]; var all=chunks.SelectMany(c=>c.Signals).ToArray();
                // Integrated amplitudes are scaled by each ppm cell's width, indexed across all
                // chunks; with a width of 0.01 ppm an amplitude of 2 becomes 0.02.
                var measuredAmplitudes=all.Select((s,x)=>s.IntegratedAmplitudes.Select(a=>a*(frame.PpmEdges[x+1]-frame.PpmEdges[x])).ToArray()).ToArray();
                var reference=source.ReferenceArchives.SingleOrDefault(r=>r.Id==member.ReferenceDecision.SourceReferenceId);
                // The D axis and edges are multiplied once by the correction factor; a local
                // corrected reference D is recorded only when the reference ramp is this member,
                // otherwise null.
                frame = frame with
                {
                    DiffusionAxis = first.DiffusionAxis.Select(d=>d*correction.TotalFactor).ToArray(),
                    CellEdges = first.CellEdges.Select(d=>d*correction.TotalFactor).ToArray(),
                    IntegratedAmplitudes = measuredAmplitudes,
                    ReferencePpm = reference is null ? [] : [reference.Proposal.CenterPpm],
                    ReferenceHalfWidths = reference is null ? [] : [reference.Proposal.HalfWidthPpm],
                    ReferenceCorrectedD = reference is null ? [] : [reference.RampId==member.Id ? reference.Proposal.SelectedFit.MeasuredD.Value*correction.TotalFactor : (double?)null],
                    ReferenceLabels = reference is null ? [] : [reference.RampId==member.Id ? "TTMS · local" : "TTMS · source factor; local D unavailable"]
                };
                var diagnostics=member.ImportDiagnostics.ToList();
                var peak=plan.AutomaticSupport;
                if(peak is not null)
                {
                    // Single requires exactly one range for this member; otherwise it throws
                    // InvalidOperationException, which is caught and marks the member failed.
                    var scoped=peak.Ranges.Single(r=>r.MemberId==member.Id);
                    var dMin = effective.MinimumD.ToString("G8", System.Globalization.CultureInfo.InvariantCulture);
                    var dMax = effective.MaximumD.ToString("G8", System.Globalization.CultureInfo.InvariantCulture);
                    diagnostics.Add(new Diagnostic("map.automatic-support","warning",
                        $"Soporte D medida automático aplicado explícitamente a esta rampa: {dMin}–{dMax} m²/s; {effective.GridSize} celdas. Estado de propuesta: {scoped.Status}; ajustes diagnósticos admisibles: {scoped.QualifiedFits}; columnas rápidas sin resolver: {scoped.FastUnresolvedColumns}; persistentes: {scoped.PersistentColumns}. La ventana b es una heurística operativa, no un límite físico de detección ni una prueba de cola cerrada. Se conservan signo, residuos >3 % y bordes ≥1 %; ruido y aceptación experimental desconocidos. TTMS y temperatura se aplican después una sola vez al eje.",
                        $"Automatic measured-D support explicitly applied to this ramp: {dMin}–{dMax} m²/s; {effective.GridSize} cells. Proposal status: {scoped.Status}; qualifying diagnostic fits: {scoped.QualifiedFits}; unresolved fast columns: {scoped.FastUnresolvedColumns}; persistent columns: {scoped.PersistentColumns}. The b window is an operational heuristic, not a physical detection limit or evidence of a closed tail. Signed data, residuals >3% and endpoints ≥1% remain; noise compatibility and experimental acceptance are unknown. TTMS and temperature are subsequently applied once to the axis."));
                }
                if(frame.InputProcessing is {} beforeBaseline){
                    // Largest relative row change expressed as a percentage, for example 0.012
                    // becomes 1.2.
                    var maxCorrection=100*beforeBaseline.RelativeChange.Max();
                    var correctedText=maxCorrection.ToString("G4",System.Globalization.CultureInfo.InvariantCulture);
                    // Counts rows whose reserved-region RMS increased after baseline processing.
                    var worsened=beforeBaseline.ReservedRmsBefore.Zip(beforeBaseline.ReservedRmsAfter).Count(p=>p.Second>p.First);
                    diagnostics.Add(new Diagnostic("map.input-processing","warning",$"Baseline espacial comparativa explícita: {beforeBaseline.Method}; fase sin cambiar, PHC no reaplicada. Originales firmados y coeficientes archivados; cambio L2 máximo por fila={correctedText} %. El RMS de regiones reservadas empeora en {worsened}/{beforeBaseline.Intercepts.Length} filas; esas regiones tampoco se presumen libres de señal. No se ajusta un offset por curva b ni se valida ruido/ausencia de señal ancha. No es aceptación experimental.",$"Explicit comparative spatial baseline: {beforeBaseline.Method}; phase unchanged, PHC not reapplied. Signed originals and coefficients archived; maximum row L2 change={correctedText}%. Reserved-region RMS worsens in {worsened}/{beforeBaseline.Intercepts.Length} rows; those regions are not presumed signal-free either. No per-b-curve offset, noise or absence of broad signal is validated. Not experimental acceptance."));
                }
                // These counts span every chunk, so they cover all plan.Columns signals.
                int bad=chunks.Sum(c=>c.Signals.Count(s=>s.RelativeResidual>0.03));
                int edges=chunks.Sum(c=>c.Signals.Count(s=>s.BoundaryReview));
                int unconverged=chunks.Sum(c=>c.Signals.Count(s=>!s.Converged));
                diagnostics.Add(new Diagnostic("map.review","warning",$"Mapa independiente por ppm: {bad}/{plan.Columns} residuos >3 %; {edges} bordes; {unconverged} sin convergencia. Ruido y validez experimental desconocidos.",$"Independent ppm map: {bad}/{plan.Columns} residuals >3%; {edges} edge findings; {unconverged} unconverged. Noise compatibility and experimental validity unknown."));
                // Counts columns whose processed acquired values cannot reach a 3% residual with
                // any positive exponential mixture, independent of the fit that was run.
                var modelFloor = Enumerable.Range(0,plan.Columns).Select(x=>MapResidualAudit.Evaluate(member.BValues,frame.Acquired.Select(row=>row[x]).ToArray())).Count(b=>b.MathematicallyIncompatibleAtThreePercent);
                diagnostics.Add(new Diagnostic("map.model-floor","warning",$"Límite inferior algebraico: {modelFloor}/{plan.Columns} columnas no pueden alcanzar ≤3 % con ninguna mezcla exponencial positiva: sus datos firmados no pertenecen al cono no negativo y monótono. No se borran ni se consideran ruido validado. El resto tampoco queda aceptado por este control.",$"Algebraic lower bound: {modelFloor}/{plan.Columns} columns cannot reach ≤3% with any positive exponential mixture: their signed data lie outside the nonnegative monotone cone. They are not removed or declared validated noise. The other columns are not accepted by this check either."));
                // Evaluates how identifiable the effective D endpoints are for this member's b
                // values.
                var support=MapResidualAudit.EvaluateSupport(member.BValues,effective.MinimumD,effective.MaximumD);
                var kernel = support.SlowEndpointKernelChange.ToString("G4", System.Globalization.CultureInfo.InvariantCulture);
                // A null fast-endpoint kernel is reported as "unavailable" instead of a number.
                var fastKernel = support.FastEndpointFirstPositiveBKernel is double fast
                    ? fast.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)
                    : "unavailable";
                diagnostics.Add(new Diagnostic("map.support-identifiability","warning",
                    $"Sensibilidad del soporte medido: cambio del núcleo en Dmín={kernel}; primer b positivo × Dmáx: núcleo={fastKernel}. Un extremo casi constante se confunde con señal persistente/baseline; un extremo ya extinguido antes del primer b no está identificado. Ampliar D o bajar λ no demuestra una cola ni una masa absoluta. Se mantienen los controles 3 % y borde ≥1 %.",
                    $"Measured-support sensitivity: kernel change at Dmin={kernel}; at the first positive b and Dmax the kernel is {fastKernel}. An almost constant endpoint is confounded with persistent signal/baseline; an endpoint extinct before the first b is not identified. Expanding D or reducing lambda does not demonstrate a tail or absolute mass. The 3% and endpoint ≥1% checks are retained."));
                // Only reached when every step succeeded; the chunks and the corrected frame are
                // stored with the collected diagnostics.
                result = result with { Status = "completed", Correction = correction, Map = frame, MeasuredChunks = chunks.ToArray(), Diagnostics = diagnostics.ToArray() };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidDataException or ArgumentException or InvalidOperationException)
            {
                // The error message is appended as an error diagnostic in both languages, keeping
                // the earlier diagnostics.
                result = result with { Status = calculating ? "failed" : "blocked", Diagnostics = [.. result.Diagnostics, new Diagnostic(calculating ? "map.failed" : "map.blocked", "error", error.Message, error.Message)] };
            }
            results.Add(result);
            // Progress is reported after each member, as members done out of total, with that
            // member's status.
            progress?.Report(new MapProgress(results.Count,ids.Length,id,result.Status));
        }
        ct.ThrowIfCancellationRequested();
        // Reference archives are cloned from the source so the run keeps its own copy.
        var r=new MapRunRevision{Id=Guid.NewGuid().ToString("N"),CreatedUtc=DateTimeOffset.UtcNow,SourceBatchProjectId=source.ProjectId,SourceBatchDocumentHash=source.DocumentHash,SourceImportHash=source.ImportHash,Plan=plan,SelectedMemberIds=ids,ReferenceArchives=BatchJson.Clone(source.ReferenceArchives),Results=results.ToArray()};
        // ScientificHash is blanked before hashing so that no earlier hash value feeds into the
        // new one; the finished run is then validated.
        r=r with{ SampleAverages = MapNumerics.Averages(r.Results), ScientificHash=""}; r=r with{ScientificHash=MapProjectCodec.ScientificHash(r)}; MapProjectCodec.ValidateRun(r); return r;
    }
    /// <summary>
    /// Resamples every raw row onto plan.Columns equal-width ppm cells by finite-volume overlap,
    /// without interpolating across b.
    /// </summary>
    internal static MapFrame Extract(BrukerRamp raw,MapPlan plan)
    {
        var n=raw.Rows.Length;
        // Requires 4 to 512 rows that share an identical ppm grid of at least two points, with
        // finite intensities.
        if(n is < 4 or > 512 || raw.Rows.Any(r=>r.Ppm.Length<2 || r.Intensity.Length!=r.Ppm.Length || !r.Ppm.SequenceEqual(raw.Rows[0].Ppm) || r.Intensity.Any(v=>!double.IsFinite(v)))) throw new InvalidDataException("Raw rows must share an unchanged finite ppm grid and signed intensities.");
        // The direction is taken from the first two points, and every later step must continue in
        // that direction strictly.
        var ppm=raw.Rows[0].Ppm; bool asc=ppm[1]>ppm[0]; if(ppm.Zip(ppm.Skip(1),(a,b)=>asc?b>a:b<a).Any(ok=>!ok)) throw new InvalidDataException("ppm grid must be strictly monotone.");
        // order maps each ascending position back to its original index, so descending spectra are
        // read in reverse.
        int[] order=asc?Enumerable.Range(0,ppm.Length).ToArray():Enumerable.Range(0,ppm.Length).Reverse().ToArray();
        // Edges lie at midpoints, and the outer edges extend half a spacing; x=[1.0,1.1,1.3] gives
        // edges [0.95,1.05,1.2,1.4].
        var x=order.Select(i=>ppm[i]).ToArray(); var edges=new double[x.Length+1]; edges[0]=x[0]-(x[1]-x[0])/2; edges[^1]=x[^1]+(x[^1]-x[^2])/2; for(int i=1;i<x.Length;i++) edges[i]=(x[i-1]+x[i])/2;
        // The requested range must lie inside the measured cells, so no extrapolation ever
        // happens.
        if(plan.MinimumPpm<edges[0]||plan.MaximumPpm>edges[^1]) throw new InvalidDataException("Requested ppm support extends outside measured original cells; no extrapolation allowed.");
        double width=(plan.MaximumPpm-plan.MinimumPpm)/plan.Columns;
        // The endpoints are pinned exactly so floating-point accumulation cannot push the last
        // edge past MaximumPpm.
        var axis=Enumerable.Range(0,plan.Columns+1).Select(i=>plan.MinimumPpm+width*i).ToArray(); axis[0]=plan.MinimumPpm; axis[^1]=plan.MaximumPpm;
        var weights=new List<(int,double)>[plan.Columns]; int j=0;
        // Each target cell gets weights equal to the share of it covered by each source cell, and
        // they must sum to 1 within 1e-8; with the edges above, target [1.0,1.1] takes 0.5 from
        // each of the first two points. j only moves forward because the axis increases.
        for(int k=0;k<plan.Columns;k++){ weights[k]=[]; while(j<x.Length && edges[j+1]<=axis[k]) j++; for(int i=j;i<x.Length && edges[i]<axis[k+1];i++){ double lo=Math.Max(edges[i],axis[k]),hi=Math.Min(edges[i+1],axis[k+1]); if(hi>lo)weights[k].Add((order[i],(hi-lo)/(axis[k+1]-axis[k]))); } if(Math.Abs(weights[k].Sum(w=>w.Item2)-1)>1e-8) throw new InvalidDataException("Incomplete measured support in a ppm finite-volume cell."); }
        // Each output value is the overlap-weighted average of the signed intensities in that row.
        var rows=raw.Rows.Select(row=>weights.Select(cell=>cell.Sum(w=>row.Intensity[w.Item1]*w.Item2)).ToArray()).ToArray();
        // PpmAxis holds the cell centres, and PpmEdges keeps the plan.Columns+1 boundaries.
        return new MapFrame{PpmEdges=axis,PpmAxis=axis.Zip(axis.Skip(1),(a,b)=>(a+b)/2).ToArray(),Acquired=rows,BValues=raw.Rows.Select(r=>r.BValue).ToArray(),TemperaturesK=raw.Rows.Select(r=>r.TemperatureK).ToArray(),RowLabels=raw.Rows.Select(r=>r.RowLabel).ToArray()};
    }
}
