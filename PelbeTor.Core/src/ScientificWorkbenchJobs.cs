/*
 * Checks a versioned scientific job envelope, turns its JSON input into the typed input for the
 * named operation and runs the matching engine. It then wraps the serialized result with a hash of
 * the request, the engine fingerprint, a synthetic flag and a UTC timestamp. Cancellation is
 * checked before and after the engine call. Example builds a ready-made envelope for each
 * operation, marked synthetic, that can be passed straight back into Run. The benchmark path
 * allows only set stage transitions and ties a test run to the freeze of the same plan.
 */
using System.Text.Json;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>
/// Result holds the payload already serialized with JsonDefaults.Options, and OriginalRequest keeps
/// the whole request envelope alongside it.
/// </summary>
public sealed record ScientificJobResult(string Schema, string InputHash, string EngineHash, string Operation, bool Synthetic, DateTimeOffset CreatedUtc, ScientificJob OriginalRequest, JsonElement Result);
public static class ScientificWorkbenchJobs
{
    /// <summary>
    /// Run accepts only operations in this list. Example accepts the same names.
    /// </summary>
    public static readonly string[] Operations = ["overlap", "qnmr", "resin-lots", "kinetics", "family-calibration", "family-calibration-v2", "acquisition", "evidence-2d", "fid-processing", "spatial-reconstruction", "ultrafast-d-t2", "scientific-benchmark"];
    public static ScientificJobResult Run(ScientificJob request, CancellationToken ct = default)
    {
        // A wrong schema string or an operation not in Operations is rejected before any input is
        // read.
        if (request.Schema != "pelbetor.scientific-job.v1" || !Operations.Contains(request.Operation)) throw new InvalidDataException("Contrato científico desconocido.");
        // Each branch deserializes the input to a different type through Read, so a valid envelope
        // with input of the wrong shape fails or throws here, before any computation.
        ct.ThrowIfCancellationRequested(); object payload = request.Operation switch
        {
            "overlap" => QuantitativeOverlap.Fit(Read<OverlapInput>(request), ct),
            "qnmr" => QuantitativeNmr.Calculate(Read<QnmrInput>(request)),
            "resin-lots" => Lots(Read<LotJob>(request)),
            "kinetics" => Kinetics(Read<KineticsJob>(request)),
            "family-calibration" => Calibration(Read<FamilyCalibrationJob>(request)),
            "family-calibration-v2" => FamilyProfile(Read<FamilyCalibrationProfileJob>(request), request.Synthetic, ct),
            "acquisition" => Acquisition(Read<AcquisitionJob>(request)),
            "evidence-2d" => AssignmentEvidence.Evaluate(Read<AssignmentEvidenceInput>(request)),
            "fid-processing" => Process(Read<ProcessingJob>(request), ct),
            "spatial-reconstruction" => SpatialReconstruction.Reconstruct(Read<SpatialReconstructionInput>(request), ct),
            "ultrafast-d-t2" => UltrafastLaplace.Fit(Read<UltrafastLaplaceInput>(request), ct),
            "scientific-benchmark" => Benchmark(Read<ScientificBenchmarkJob>(request), ct),
            _ => throw new InvalidDataException("Operación no permitida.")
        }; ct.ThrowIfCancellationRequested();
        // A result is marked synthetic if the request says so, if the operation is the benchmark,
        // or if a family profile's input origin is "synthetic". A family-calibration-v2 job sent
        // with Synthetic=false but a synthetic-origin request therefore still comes back flagged
        // synthetic.
        bool syntheticResult = request.Synthetic || request.Operation == "scientific-benchmark" || payload is FamilyCalibrationProfile { Input.Metadata.Origin: "synthetic" };
        // The hash is taken over the full request, so results of identical envelopes share
        // InputHash.
        return new("pelbetor.scientific-result.v1", ScientificReliability.Hash(request), ScientificCheckpoint.EngineFingerprint, request.Operation, syntheticResult, DateTimeOffset.UtcNow, request,
            JsonSerializer.SerializeToElement(payload, JsonDefaults.Options));
    }
    private static LotReview Lots(LotJob j) => ResinLotAnalysis.Compare(j.Current, j.Controls, j.ZLimit);
    private static KineticResult Kinetics(KineticsJob j) => ResinKinetics.Analyze(j.Points, j.QuantitativeProtocolReviewed);
    private static FamilyCalibration Calibration(FamilyCalibrationJob j) => FamilyMassCalibration.Fit(j.Family, j.Conditions, j.Samples);
    /// <summary>
    /// The check works in one direction only. A synthetic job must carry synthetic origin, while a
    /// non-synthetic job with synthetic origin is let through and flagged at the result step.
    /// </summary>
    private static FamilyCalibrationProfile FamilyProfile(FamilyCalibrationProfileJob j, bool synthetic, CancellationToken ct)
        => synthetic && j.Request.Metadata.Origin != "synthetic" ? throw new InvalidDataException("Synthetic job must retain synthetic provenance in its family profile.")
            : FamilyCalibrationProfiles.Fit(j.Request, j.Partition, ct);
    private static AcquisitionProposal Acquisition(AcquisitionJob j) => DiffusionAcquisitionPlanner.Propose(j.SlowestD, j.FastestD, j.Points, j.TargetFinalFraction, j.EvolvingSample, j.Seed);
    private static ProcessedFid Process(ProcessingJob j, CancellationToken ct) => RawSpectralProcessing.Process(j.Fid, j.Recipe, ct);
    private static BenchmarkReviewDocument Benchmark(ScientificBenchmarkJob j, CancellationToken ct)
    {
        // The plan is validated first for every stage. Development and selection phases must not
        // carry selection or frozen data, and their document fills only the phase slot.
        j.Plan.Validate(); if (j.Stage is "development" or "selection") { if (j.Selection is not null || j.Frozen is not null) throw new InvalidDataException("Phase job cannot supply test/selection results."); return new(j.Stage, j.Plan, ScientificBenchmark.RunPhase(j.Plan, j.Stage, ct), null, null); }
        // Freezing needs a selection and no existing freeze. The resulting document carries only
        // the freeze.
        if (j.Stage == "frozen" && j.Selection is not null && j.Frozen is null) return new(j.Stage, j.Plan, null, ScientificBenchmark.Freeze(j.Plan, j.Selection), null);
        // A test run needs a freeze whose PlanHash equals this plan's fingerprint, so a freeze
        // made from another plan is rejected.
        if (j.Stage == "test" && j.Frozen is not null && j.Selection is null && j.Frozen.PlanHash == j.Plan.Fingerprint) return new(j.Stage, j.Plan, null, null, ScientificBenchmark.RunTest(j.Frozen, ct));
        // Any other combination ends here, including an unknown stage or test with a selection
        // present.
        throw new InvalidDataException("Invalid benchmark stage or missing validated freeze; no external processes are launched.");
    }
    /// <summary>
    /// Every example envelope is built with Synthetic=true. An unknown operation throws
    /// ArgumentException, not the InvalidDataException that Run uses.
    /// </summary>
    public static ScientificJob Example(string operation)
    {
        // x holds 24 values from 0 to 4.6e9 in steps of 2e8. ppm holds 41 values from 8.0 down to
        // 7.6 in steps of 0.01.
        double[] x=Enumerable.Range(0,24).Select(i=>i*2E8).ToArray(); double[] ppm=Enumerable.Range(0,41).Select(i=>8.0-i*0.01).ToArray();
        // The local helper uses id as both of its first two arguments and fixes every other field,
        // so samples differ only in id and area.
        SampleFingerprint Sample(string id,double area)=>new(id,id,"RESINA EJEMPLO","1H","CDCl3","synthetic-protocol",293,0.01,["área","D media"],[area,0.4]);
        // In the overlap example the decay rates 3e-10 and 1.3e-9 are the listed values 0.3 and
        // 1.3 times 1e-9. In the calibration example, indices 3 and 5 are the ones flagged true.
        object payload=operation switch
        {
            "overlap"=>new OverlapInput(x,ppm,x.Select(v=>ppm.Select(p=>2*Math.Exp(-Math.Pow((p-7.8)/0.05,2))*Math.Exp(-v*3E-10)+Math.Exp(-Math.Pow((p-7.78)/0.03,2))*Math.Exp(-v*1.3E-9)).ToArray()).ToArray(),[0.3,1.3],["Ancla sintética 1","Ancla sintética 2"],"SINTÉTICA",true),
            "qnmr"=>new QnmrInput(2,2,1,1,0.001,0.99,10.0/1000,true,true,true,"Ejemplo matemático sintético; no muestra real"),
            "resin-lots"=>new LotJob(Sample("nuevo",1.2),[Sample("lote-1",0.98),Sample("lote-2",1.0),Sample("lote-3",1.02)],3),
            "kinetics"=>new KineticsJob([..Enumerable.Range(0,8).Select(i=>new KineticPoint("serie-sintética",i*10*60,60,Math.Exp(-i*0.2)))],true),
            "family-calibration"=>new FamilyCalibrationJob("Familia sintética","D sintética en 10^-9 m2/s; no importar como calibración validada",[.. Enumerable.Range(0,8).Select(i=>new CalibrationSample(
                "prep-"+i,Math.Pow(10,-0.5*(3+i*0.2)+1.5),Math.Pow(10,3+i*0.2),i==3||i==5))]),
            "family-calibration-v2"=>FamilyProfileExample(),
            "acquisition"=>new AcquisitionJob(0.2,2.0,24,.05,false,73019),
            "evidence-2d"=>new AssignmentEvidenceInput("SINTÉTICA","1H","CDCl3",[7.8,4.4],[new("HSQC",4.4,65,"SINTÉTICA","synthetic")],
                [new("example","Fragmento de ejemplo, no compuesto identificado","1H","CDCl3",[7.8,4.4,1.3],[],.03,[new("HSQC",4.4,65,.03,.5,"Esquema sintético")],"Esquema didáctico sintético")],"synthetic-context"),
            "fid-processing"=>new ProcessingJob(new(Enumerable.Range(0,256).Select(i=>Math.Exp(-i/50.0)*Math.Cos(2*Math.PI*32*i/256)).ToArray(),Enumerable.Range(0,256).Select(i=>Math.Exp(-i/50.0)*Math.Sin(2*Math.PI*32*i/256)).ToArray(),2000,400,4.7,"synthetic-fid","FID sintético"),new ProcessingRecipe(512,0,0,0,0,false,[],true)),
            "spatial-reconstruction"=>SpatialExample(),
            "ultrafast-d-t2"=>CpmgExample(),
            "scientific-benchmark"=>new ScientificBenchmarkJob("development",ScientificBenchmark.StandardPlan()),
            _=>throw new ArgumentException("Ejemplo no disponible.") }; return new("pelbetor.scientific-job.v1",operation,true,JsonSerializer.SerializeToElement(payload,JsonDefaults.Options)); }
    private static FamilyCalibrationProfileJob FamilyProfileExample()
    {
        FamilyCalibrationRequest request=FamilyCalibrationExamples.Request();
        // The partition is frozen from the same request it is paired with.
        return new FamilyCalibrationProfileJob(request,FamilyCalibrationProfiles.FreezePartition(request));
    }
    private static UltrafastLaplaceInput CpmgExample()
    {
        // times runs 0.0275 to 0.66. b runs 0 to 6.9e9 in steps of 3e8.
        double[] d=[0.2,0.7,1.5],t2=[.1,.3,.8],times=Enumerable.Range(1,24).Select(i=>i*.0275).ToArray(),b=Enumerable.Range(0,24).Select(i=>i*3E8).ToArray();
        // The coil profile peaks at 1.0 at index 12. At index 0 it is 0.8+0.2·cos(-1), about
        // 0.908.
        double[] coil=Enumerable.Range(0,24).Select(i=>.8+.2*Math.Cos((i-12)/12.0)).ToArray();
        // kernel[z][k] is exp(-b_z·d_k·1e-9). For example, b=3e8 and d=0.7 give exp(-0.21), about
        // 0.81.
        double[][] kernel=b.Select(v=>d.Select(dd=>Math.Exp(-v*dd*1E-9)).ToArray()).ToArray();
        // Each row is the coil weight times a sum over components 1 and 2 only, with amplitudes 2
        // and 0.5. Component 0 (d=0.2, T2=0.1) is not part of the generated signal.
        return new UltrafastLaplaceInput(Enumerable.Range(0,b.Length).Select(z=>times.Select(t=>coil[z]*(2*kernel[z][1]*Math.Exp(-t/t2[1])+.5*kernel[z][2]*Math.Exp(-t/t2[2]))).ToArray()).ToArray(),
            times,coil,kernel,d,t2,0,"synthetic-cpmg","Kernel sintético exp(-bD), NO kernel del experimento 1502","Perfil de bobina sintético conocido",true);
    }
    /// <summary>
    /// Every data array here is an 8×8 or length-8 block of zeros or indices, and the final flag is
    /// false.
    /// </summary>
    private static SpatialReconstructionInput SpatialExample()=>new(Enumerable.Range(0,8).Select(_=>new double[8]).ToArray(),Enumerable.Range(0,8).Select(_=>new double[8]).ToArray(),Enumerable.Range(0,8).ToArray(),new bool[8],.001,400,4.7,
        Enumerable.Range(0,8).Select(i=>(double)i).ToArray(),new double[8],[.3,1.3],Enumerable.Range(0,8).Select(_=>new double[2]).ToArray(),"","APORTAR programa de pulsos, mapeo espacial y kernel revisado; plantilla no ejecutable",false);
    /// <summary>
    /// Throws when deserialization yields null, as for a JSON null input. A shape mismatch surfaces
    /// as the serializer's own exception.
    /// </summary>
    private static T Read<T>(ScientificJob request) => JsonSerializer.Deserialize<T>(request.Input, JsonDefaults.Options) ?? throw new InvalidDataException("Entrada vacía.");
}
