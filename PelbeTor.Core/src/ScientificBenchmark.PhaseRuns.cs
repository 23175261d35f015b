/*
 * Runs a synthetic, phase-partitioned benchmark of diffusion-spectrum inversion recipes, and
 * validates and seals what each step produces. A plan is validated and snapshotted, then run on
 * development or selection cases. Freeze picks one recipe per method from the selection summaries
 * and seals that choice with hashes. RunTest regenerates cases for the test phase from the same
 * seeds and scores only the sealed recipes, adding coverage intervals. Cases come from hashed
 * per-case seeds in Generate, so every run and fixture call rebuilds identical data. The Validate
 * methods recompute derived IDs, choices, seals and summaries, and reject results whose stored
 * values differ.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using static PelbeTor.Core.ScientificReliability;
namespace PelbeTor.Core;

/// <summary>Synthetic numerical protocol only. External solvers are never silently substituted.</summary>
public static class ScientificBenchmark
{
    public const string Version="shared-benchmark-v1";
    /// <summary>
    /// Generate branches on these names. Any name other than null, mono, outside-slow, outside-fast
    /// and broad falls into the two-component branch, which also carries the overlap, correlated,
    /// drift and grouped variations.
    /// </summary>
    public static readonly string[]SupportedScenarios={"null","mono","mixture","minority","broad","overlap","correlated","drift","outside-slow","outside-fast","grouped"};
    public static readonly string[]SupportedMethods={"mono-profile","train","nnls","tikhonov","maxent"};
    const string Notice="SYNTHETIC numerical benchmark; execution, convergence, noise compatibility and identifiability are different. Fixed-recipe intervals are conditional, not total uncertainty. No experimental validation. No universal ranking or chemical assignment.";
    const string StandardCorrection="SYNTHETIC fTTMS*fT once on complete output axis; not experimental TBO calibration";
    const string StandardPartition="preparation IDs and seeds fixed by development/selection/test role before observations; all replicates stay together";
    const string StandardCoordinate="log10(D / (1e-9 m2/s)); integrated bin amplitudes normalized for shape only";
    /// <summary>
    /// Builds seven recipes: one "-standard" recipe for each of the five methods, plus a second for
    /// tikhonov and for maxent with alpha 0.01 instead of 0.001. Every recipe uses the 64-bin,
    /// 0.05–3 support and manual alpha that ValidatePlan enforces.
    /// </summary>
    public static BenchmarkPlan StandardPlan(){
        var rows=new System.Collections.Generic.List<BenchmarkRecipe>();
        foreach(var method in SupportedMethods){
            // mono-profile has no default settings of its own, so it borrows the nnls defaults;
            // ValidatePlan later requires that mapping.
            var settings=ScientificReliability.Defaults(method=="mono-profile"?"nnls":method);settings.GridSize=64;settings.MaxIterations=300;settings.MinimumDiffusion=.05;settings.MaximumDiffusion=3;settings.AlphaMode="manual";settings.RegularizationAlpha=.001;
            rows.Add(new BenchmarkRecipe(method+"-standard",method,settings));
            // Clone keeps the alpha variant from sharing a settings object with the standard
            // recipe, whose alpha stays 0.001.
            if(method=="tikhonov"||method=="maxent"){var second=AnalysisRunner.Clone(settings);second.RegularizationAlpha=.01;rows.Add(new BenchmarkRecipe(method+"-alpha-1e-2",method,second));}
        }
        return new BenchmarkPlan{Recipes=rows.ToArray()};
    }
    public static void ValidatePlan(BenchmarkPlan p){
        ArgumentNullException.ThrowIfNull(p);
        // Rejects any protocol text, unit coordinate or generator that differs from the fixed
        // strings, so a sealed plan cannot be relabelled. CoverageRefits is either 0 (no
        // intervals) or 32–256. Every coverage scenario must also be a benchmark scenario. The
        // product check also catches two finite factors whose product overflows to infinity.
        var c=p.Schema!="pelbetor.scientific-benchmark-plan.v1"||p.Generator!="synthetic-measured-kernel-v1"||p.Seed<1||p.Seed>100_000_000||p.PreparationsPerScenario<2||p.PreparationsPerScenario>40||p.ReplicatesPerPreparation<1||p.ReplicatesPerPreparation>8||p.ObservationCount<12||p.ObservationCount>96||(p.CoverageRefits!=0&&(p.CoverageRefits<32||p.CoverageRefits>256))||p.Scenarios==null||p.Scenarios.Length<1||p.Scenarios.Length>11||p.Scenarios.Distinct().Count()!=p.Scenarios.Length||p.Scenarios.Any(s=>!SupportedScenarios.Contains(s))||p.CoverageScenarios==null||p.CoverageScenarios.Distinct().Count()!=p.CoverageScenarios.Length||p.CoverageScenarios.Any(s=>!p.Scenarios.Contains(s))||p.Recipes==null||p.Recipes.Length<1||p.Recipes.Length>12||p.Recipes.Any(r=>r==null||r.Settings==null||string.IsNullOrWhiteSpace(r.Id)||!SupportedMethods.Contains(r.Method))||p.Recipes.Select(r=>r.Id).Distinct().Count()!=p.Recipes.Length||p.Criteria==null||!double.IsFinite(p.ReferenceFactor)||p.ReferenceFactor<=0||!double.IsFinite(p.TemperatureFactor)||p.TemperatureFactor<=0||!double.IsFinite(p.ReferenceFactor*p.TemperatureFactor)||p.CorrectionProtocol!=StandardCorrection||p.PartitionProtocol!=StandardPartition||p.WassersteinCoordinate!=StandardCoordinate;
        if(c)throw new ArgumentException("Invalid bounded synthetic benchmark protocol, partition, units or recipes.");
        foreach(var recipe in p.Recipes){
            InversionSettings.Validate(recipe.Settings);
            // Each recipe must keep the same measured support and log grid as the synthetic kernel
            // in Generate, so recipes differ only in method, grid size, iteration cap and alpha.
            if(recipe.Settings.GridSize<64||recipe.Settings.GridSize>256||recipe.Settings.MaxIterations<10||recipe.Settings.MaxIterations>3000||recipe.Settings.InversionAxisMode!="diffusion"||recipe.Settings.GridSpacing!="log"||recipe.Settings.MinimumDiffusion!=.05||recipe.Settings.MaximumDiffusion!=3||recipe.Settings.AlphaMode!="manual"||recipe.Settings.InversionMethod!=(recipe.Method=="mono-profile"?"nnls":recipe.Method))throw new ArgumentException("Benchmark v1 fixes measured support 0.05–3 D9/log bins and manual recipes; automatic changes after TEST are forbidden.");
        }
        var q=p.Criteria;
        // FailurePenalty must be at least 1 and the fractions must stay below 1.
        // MaximumMeanFalseComponents is the only criterion allowed to be zero.
        if(q.SelectionRule!="minimum-preparation-mean-reserved-relative-norm; failed-or-nonconverged=penalty"||q.Promotion!="scenario-specific numerical candidate only; requires independent experimental validation"||new[]{q.FailurePenalty,q.MaximumMeanRelativeDBias,q.MaximumMeanReservedRelativeError,q.MaximumMeanMinorAbsoluteError,q.MaximumMeanShapeWassersteinLogD9,q.MaximumMeanTotalAmplitudeRelativeError,q.MaximumFailureFraction,q.MaximumMeanEndpointFraction}.Any(v=>!double.IsFinite(v)||v<=0)||!double.IsFinite(q.MaximumMeanFalseComponents)||q.MaximumMeanFalseComponents<0||q.MaximumMeanEndpointFraction>=1||q.FailurePenalty<1||q.MaximumFailureFraction>=1)throw new ArgumentException("Missing or invalid frozen benchmark criteria.");
        // Counts solver calls as preparations times (3 × scenarios × replicates × recipes, plus
        // coverage scenarios × refits × recipes). Example: 2 preparations, 11 scenarios, 1
        // replicate, 7 recipes and no coverage give 2 × 231 = 462.
        long work=p.PreparationsPerScenario*(p.Scenarios.Length*p.ReplicatesPerPreparation*p.Recipes.Length*3L+p.CoverageScenarios.Length*p.CoverageRefits*p.Recipes.Length);
        if(work>20000)throw new ArgumentException("Benchmark is bounded to 20000 solver evaluations including conditional interval refits.");
    }
    /// <summary>
    /// Only development and selection may run here. The snapshot is passed in so the result binds
    /// to a copy of the plan, not to an object the caller can still change. Coverage refits stay
    /// off in these phases.
    /// </summary>
    public static BenchmarkPhaseResult RunPhase(BenchmarkPlan plan,string phase,CancellationToken ct=default,IProgress<string>progress=null){if(phase!="development"&&phase!="selection")throw new InvalidOperationException("TEST requires a validated frozen selection protocol. Use RunTest.");plan.Validate();ct.ThrowIfCancellationRequested();return Run(plan.Snapshot(),phase,plan.Recipes,false,ct,progress);}
    public static BenchmarkCaseFixture[] CreateFixtures(BenchmarkPlan p,string phase,CancellationToken ct=default){if(phase!="development"&&phase!="selection")throw new InvalidOperationException("TEST fixtures remain closed until freeze; use CreateTestFixtures.");p.Validate();return Fixtures(p.Snapshot(),phase,ct);}
    public static BenchmarkCaseFixture[] CreateTestFixtures(BenchmarkFrozenProtocol f,CancellationToken ct=default){f.Validate();return Fixtures(f.Plan,"test",ct);}
    /// <summary>
    /// Walks scenarios, then preparations, then replicates in the same order as Run and
    /// ExpectedIds. Generate depends only on the plan and the case identity, so each fixture
    /// matches the data a trial of that case would see.
    /// </summary>
    internal static BenchmarkCaseFixture[] Fixtures(BenchmarkPlan p,string phase,CancellationToken ct)=>p.Scenarios.SelectMany(s=>Enumerable.Range(0,p.PreparationsPerScenario).SelectMany(i=>Enumerable.Range(0,p.ReplicatesPerPreparation).Select(r=>{ct.ThrowIfCancellationRequested();var d=Generate(p,phase,s,i,r,ct);return new BenchmarkCaseFixture(d.Evidence,d.Model,d.Observed,d.TruthD9,d.TruthWeights,d.Windows,d.Modes);}))).ToArray();
    /// <summary>
    /// Freezing needs a selection run for this exact plan fingerprint. The seal hashes the plan
    /// hash, selection hash and chosen recipe IDs together, and ValidateFrozen recomputes all
    /// three.
    /// </summary>
    public static BenchmarkFrozenProtocol Freeze(BenchmarkPlan plan,BenchmarkPhaseResult selection){plan.Validate();selection.Validate();if(selection.Phase!="selection"||selection.PlanHash!=plan.Fingerprint)throw new InvalidDataException("Selection does not match this plan.");var p=plan.Snapshot();var ids=Choose(selection);var selectionHash=selection.Fingerprint;var seal=Seal(p.Fingerprint,selectionHash,ids);return new BenchmarkFrozenProtocol("pelbetor.scientific-benchmark-freeze.v1",Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,p.Fingerprint,p,selectionHash,selection,ids,seal,"Recipes, partition, generator, measured support and promotion criteria sealed before generating TEST. Local hash seal is not independent preregistration.");}
    /// <summary>
    /// The JSON round trip rebuilds the protocol as new objects, so the test run uses a copy the
    /// caller cannot change while it is running. Only the sealed recipe IDs are run, with coverage
    /// intervals turned on.
    /// </summary>
    public static BenchmarkRunResult RunTest(BenchmarkFrozenProtocol frozen,CancellationToken ct=default,IProgress<string>progress=null){frozen.Validate();ct.ThrowIfCancellationRequested();frozen=JsonSerializer.Deserialize<BenchmarkFrozenProtocol>(JsonSerializer.Serialize(frozen,JsonDefaults.Options),JsonDefaults.Options);var test=Run(frozen.Plan.Snapshot(),"test",frozen.Plan.Recipes.Where(r=>frozen.SelectedRecipeIds.Contains(r.Id)).ToArray(),true,ct,progress);ct.ThrowIfCancellationRequested();return new BenchmarkRunResult("pelbetor.scientific-benchmark-run.v1",Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,frozen,test,"not-run-in-process; see isolated NMRInversions inventory/runtime manifest (unavailable_runtime on audited host)","offline shared C# initial five methods; external comparator never silently substituted","not-established",Notice);}
    static string Seal(string planHash,string selectionHash,string[]recipes)=>ScientificReliability.Hash(new{Version,PlanHash=planHash,SelectionHash=selectionHash,Recipes=recipes});
    /// <summary>
    /// For each method, keeps the recipe whose per-scenario SelectionScore averages lowest,
    /// breaking ties by ordinal ID. Example: tikhonov-standard averaging 0.8 beats
    /// tikhonov-alpha-1e-2 at 0.9. Output order follows the first appearance of each method in the
    /// plan.
    /// </summary>
    static string[] Choose(BenchmarkPhaseResult selection)=>selection.Plan.Recipes.GroupBy(r=>r.Method).Select(group=>group.OrderBy(r=>selection.Summaries.Where(s=>s.RecipeId==r.Id).Average(s=>s.SelectionScore)).ThenBy(r=>r.Id,StringComparer.Ordinal).First().Id).ToArray();
    static BenchmarkPhaseResult Run(BenchmarkPlan p,string phase,BenchmarkRecipe[]recipes,bool coverage,CancellationToken ct,IProgress<string>progress)
    {
        var rows=new System.Collections.Generic.List<BenchmarkTrial>();
        // Each case is generated once and shared by every recipe, so all recipes are scored on the
        // same noisy observations.
        foreach(var scenario in p.Scenarios)for(int preparation=0;preparation<p.PreparationsPerScenario;preparation++)for(int replicate=0;replicate<p.ReplicatesPerPreparation;replicate++){
            ct.ThrowIfCancellationRequested();
            var data=Generate(p,phase,scenario,preparation,replicate,ct);
            foreach(var recipe in recipes){
                ct.ThrowIfCancellationRequested();
                progress?.Report($"{phase} · {data.Evidence.Id} · {recipe.Id}");
                // The solver works on the measured axis with training rows only. The reserved rows
                // go to scoring alone.
                var nominal=ScientificBenchmarkSolvers.Evaluate(data.Model,data.Evidence.TrainingRows,data.Observed,recipe.Settings,recipe.Method,ct);
                // The reference and temperature factors scale the diffusion axis once. Solver D9,
                // truth D9, support bounds, windows and modes all get the same product, so
                // relative errors are unchanged by it while absolute positions move.
                double correctionFactor=p.ReferenceFactor*p.TemperatureFactor;
                var correctedSolver=nominal with{MeasuredD9=nominal.MeasuredD9.Select(d=>d*correctionFactor).ToArray()};
                var correctedTruth=data.TruthD9.Select(d=>d*correctionFactor).ToArray();var truthWeights=data.TruthWeights;var observed=data.Observed;var reserved=data.Evidence.ReservedRows;double lo=.05*correctionFactor,hi=3*correctionFactor;
                var corrected=data.Windows.Select(w=>w with{MinimumD9=w.MinimumD9*correctionFactor,MaximumD9=w.MaximumD9*correctionFactor}).ToArray();
                var modes=data.Modes?.Select(d=>d*correctionFactor).ToArray();
                // The 0.15 argument is a fixed scoring setting passed to Score; its meaning lives
                // in ScientificBenchmarkMetrics.
                var metrics=ScientificBenchmarkMetrics.Score(correctedSolver,correctedTruth,truthWeights,observed,reserved,lo,hi,corrected,modes,.15,ct)
                    with{Coordinate=p.WassersteinCoordinate+"; corrected axis fTTMS*fT applied once"};
                BenchmarkCoverageInterval cov=null;
                // Intervals are computed only in the coverage pass, only for replicate 0 and only
                // for listed scenarios. This yields one interval per preparation and recipe, which
                // Summarize then counts.
                if(coverage&&replicate==0&&p.CoverageRefits>0&&p.CoverageScenarios.Contains(scenario))cov=Interval(p,recipe,data,nominal,ct);
                rows.Add(new(recipe.Id,data.Evidence,nominal,metrics,cov));
            }
        }
        ct.ThrowIfCancellationRequested();
        return new("pelbetor.scientific-benchmark-phase.v1",Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,phase,p.Fingerprint,p,rows.ToArray(),Summarize(p,rows.ToArray()),ScientificCheckpoint.EngineFingerprint,Notice);
    }
    static BenchmarkCoverageInterval Interval(BenchmarkPlan p,BenchmarkRecipe recipe,CaseData data,BenchmarkSolverResult nominal,CancellationToken ct)
    {
        // A nominal fit that did not converge, or whose predictions do not span the full
        // observation axis, still returns an interval object. It marks the interval unavailable so
        // that the case stays in the coverage denominator.
        if(!nominal.Executed||nominal.Converged!=true||nominal.PredictionsAll.Length!=data.Observed.Length)return new(null,null,p.CoverageRefits,0,false,false,"95% parametric percentile, conditional on frozen recipe/operator/regularization/model selection; no scale/model-bias budget","nominal-not-converged; retained in all-preparation coverage denominator");
        var sampler=new GaussianObservationSampler(data.Model.Noise,data.Observed.Length);
        // The seed depends on both case and recipe, so each recipe's refits draw their own
        // repeatable noise sequence.
        var seed=Seed(p,"interval-"+data.Evidence.Id+"-"+recipe.Id);
        var random=new Random(seed);
        var values=new System.Collections.Generic.List<double>();
        var refits=new System.Collections.Generic.List<BenchmarkCoverageRefit>();
        for(int b=0;b<p.CoverageRefits;b++)
        {
            ct.ThrowIfCancellationRequested();
            var noise=sampler.Draw(random,ct);
            // The forward-noise covariance is defined on the complete pre-reservation y-axis.
            var synthetic=nominal.PredictionsAll.Zip(noise,(a,z)=>a+z).ToArray();
            var solver=ScientificBenchmarkSolvers.Evaluate(data.Model with{Observed=synthetic},data.Evidence.TrainingRows,synthetic,recipe.Settings,recipe.Method,ct);
            // Non-converged refits yield null, and the null-lifted multiplication keeps them null,
            // so the refit is recorded but adds no value.
            var meanD9=solver.Converged==true?ScientificBenchmarkMetrics.MeanD9(solver.MeasuredD9,solver.IntegratedWeights):null;
            var corrected=meanD9*(double?)p.ReferenceFactor*(double?)p.TemperatureFactor;
            if(corrected is double d&&double.IsFinite(d))values.Add(d);
            refits.Add(new(b,Hash(noise),solver.SettingsHash,solver.Executed,solver.Converged,solver.Status,corrected));
        }
        // Usable refits must number at least 32 and at least 95% of those requested. Example: with
        // 64 refits, Math.Ceiling(60.8) = 61 usable values are needed. Below that, no interval is
        // built from only the successful refits.
        if(values.Count<32||values.Count<Math.Ceiling(.95*p.CoverageRefits))
            return new(null,null,p.CoverageRefits,values.Count,false,false,
                "95% parametric percentile, conditional on frozen recipe/operator/regularization/model selection; no scale/model-bias budget",
                "too-many-failed-refits; >=32 and >=95% usable required; no selective successful-only interval")
            {ResamplingSeed=seed,Refits=refits.ToArray()};
        // The values must be sorted first because Quantile reads them by position.
        values.Sort();double lower=Quantile(values,.025),upper=Quantile(values,.975);
        var truthD9=ScientificBenchmarkMetrics.MeanD9(data.TruthD9,data.TruthWeights);
        var truthValue=truthD9*(double?)p.ReferenceFactor*(double?)p.TemperatureFactor;
        // Covered stays null when the truth has no finite mean D9, so that case is neither a hit
        // nor a miss.
        return new(lower,upper,p.CoverageRefits,values.Count,true,truthValue is double tv?tv>=lower&&tv<=upper:(bool?)null,
            "95% parametric percentile, conditional on frozen recipe/operator/regularization/model selection; no scale/model-bias budget",
            "executed-conditional; coverage simulation only")
        {ResamplingSeed=seed,Refits=refits.ToArray()};
    }
    /// <summary>
    /// Interpolates linearly between neighbouring sorted values at position (n−1)·p. Example: n =
    /// 200, p = 0.025 gives 4.975, so the result is a[4] + 0.975·(a[5] − a[4]). The caller
    /// guarantees at least 32 values, so the list is never empty.
    /// </summary>
    static double Quantile(System.Collections.Generic.List<double>a,double p){double i=(a.Count-1)*p;int k=(int)i;return a[k]+(a[Math.Min(k+1,a.Count-1)]-a[k])*(i-k);}
    /// <summary>
    /// TruthD9 and TruthWeights are the generating components and amplitudes. Modes holds the mode
    /// positions used for false-component scoring, which can be empty or null.
    /// </summary>
    private sealed record CaseData(BenchmarkCaseEvidence Evidence,ForwardObservationModel Model,double[]Observed,double[]TruthD9,double[]TruthWeights,BenchmarkScoringWindow[]Windows,double[]Modes);
    static CaseData Generate(BenchmarkPlan p,string phase,string scenario,int preparation,int replicate,CancellationToken ct)
    {
        // These IDs carry the phase, so the same scenario and preparation index yields different
        // seeds, and different data, in each phase.
        string prepId=phase+"/"+scenario+"/prep-"+preparation.ToString("D3"),id=prepId+"/rep-"+replicate.ToString("D2");
        // Seeding the preparation generator from the preparation ID shares dScale and amplitude
        // across replicates. The observation seed differs per replicate, so only the noise changes
        // between them.
        int seed=Seed(p,"observation/"+id);var random=new Random(seed);var prepRandom=new Random(Seed(p,"preparation/"+prepId));
        // dScale lies in [0.95, 1.05) and amplitude in [0.9, 1.1).
        double dScale=.95+.10*prepRandom.NextDouble(),amplitude=.9+.2*prepRandom.NextDouble();
        double[]d,a;double[]truthD9;var windows=new System.Collections.Generic.List<BenchmarkScoringWindow>();
        // The null case keeps a dummy component with zero amplitude, so the true signal is zero
        // and there are no modes.
        if(scenario=="null"){d=[.5];a=[0];truthD9=[];}
        else if(scenario=="mono"){d=[.7*dScale];a=[amplitude];truthD9=d;}
        else if(scenario=="outside-slow"){d=[.008*dScale,.7*dScale];a=[.4*amplitude,.6*amplitude];truthD9=d;}
        else if(scenario=="outside-fast"){d=[.5*dScale,8*dScale];a=[.6*amplitude,.4*amplitude];truthD9=d;}
        else if(scenario=="broad"){d=Enumerable.Range(0,129).Select(i=>Math.Exp(Math.Log(.08)+i*Math.Log(33.75)/128)).ToArray();a=d.Select(x=>Math.Exp(-Math.Pow((Math.Log(x)-Math.Log(.65*dScale))/.55,2)/2)).ToArray();var s=a.Sum();a=a.Select(x=>x/s*amplitude).ToArray();truthD9=null;}
        else{d=[.28*dScale,1.35*dScale];double frac=scenario=="minority"?.03:.25;
            if(scenario=="overlap"){
                // Two nearby spectral response centers are represented as a normalized local
                // response region; the image mean is not a concentration or assignment.
                var x=Enumerable.Range(0,81).Select(i=>-.04+i*.001).ToArray();
                // Averages each line profile over the same 81-point local region. The second line
                // is offset by 0.018 and weighted 0.4, and the two averages become the two
                // amplitudes.
                double f0=x.Average(v=>Math.Exp(-.5*Math.Pow(v/.015,2)));
                double f1=x.Average(v=>Math.Exp(-.5*Math.Pow((v-.018)/.013,2)));
                a=[amplitude*f0,amplitude*.4*f1];
            }
            else a=[amplitude*(1-frac),amplitude*frac];truthD9=d;
            // The minority-scoring window spans the fast component ±30% in ratio, for example
            // 1.35/1.3 to 1.35·1.3 when dScale = 1.
            windows.Add(new("fast-minority-response",d[1]/1.3,d[1]*1.3,true));
        }
        int rows=p.ObservationCount*(scenario=="grouped"?2:1);
        // b runs linearly from 0 to 6e9 s/m² over ObservationCount values. In grouped, each
        // position has two rows, the second offset by 0.18 of a step, so that AggregateMeans can
        // later average each pair back to one row.
        double[]sourceB=Enumerable.Range(0,rows).Select(i=>scenario=="grouped"?(i/2+(i%2==0?0:.18))*6e9/(p.ObservationCount-1):i*6e9/(p.ObservationCount-1)).ToArray();
        // The measured kernel grid has 64 log-spaced D values from 0.05e-9 to 3e-9 m²/s (0.05·60 =
        // 3).
        var measured=Enumerable.Range(0,64).Select(i=>Math.Exp(Math.Log(.05)+i*Math.Log(60)/63)*1e-9).ToArray();
        // Every fourth b position, starting at index 2, is held out; for 12 observations these are
        // 2, 6 and 10. Grouped scenarios hold out by pair index, so both rows of a pair share a
        // role and survive aggregation.
        var reserved=Enumerable.Range(0,sourceB.Length).Where(i=>((scenario=="grouped"?i/2:i)%4==2)).ToArray();
        var source=Enumerable.Except(Enumerable.Range(0,sourceB.Length),reserved).ToArray();
        var res=new ObservationReservation{Revision="reservation/"+prepId,TrainIndices=source,TestIndices=reserved,BeforeResponseDependentProcessing=true,DecisionEvidence="Frozen b-index role before spectra, scaling, averaging or noise draws."};
        // The standard deviation rises linearly from 0.01 on the first row to 0.016 on the last.
        double[]sigma=sourceB.Select((b,i)=>.01*(1+.6*i/(sourceB.Length-1))).ToArray();
        // Covariance is sigma_i·sigma_j·0.65^|i−j| in the correlated scenario and diagonal
        // otherwise.
        var noise=ForwardNoiseModel.Correlated(sigma.Select((s,i)=>sigma.Select((t,j)=>s*t*(scenario=="correlated"?Math.Pow(.65,Math.Abs(i-j)):i==j?1:0)).ToArray()).ToArray(),true,"SYNTHETIC known heterogeneous Gaussian acquisition covariance; iid except correlated scenario.","input-response");
        var model=ForwardObservationModel.FromMeasured(sourceB,measured,null,noise,res,"SYNTHETIC b in s/m2; exact exp(-bD) measured kernel; no nominal instrument calibration",ct) with{Revision="source/"+id};
        // The noiseless signal sums a·exp(−b·D9·1e-9), converting D9 back to m²/s. Drift
        // multiplies row i by 1 + 0.25·i/(n−1), reaching 1.25 on the last row.
        var truthSource=sourceB.Select((b,i)=>d.Zip(a,(di,ai)=>ai*Math.Exp(-b*di*1e-9)).Sum()*(scenario=="drift"?1+.25*i/(sourceB.Length-1):1)).ToArray();
        var eps=new GaussianObservationSampler(noise,sourceB.Length).Draw(random,ct);
        var y=truthSource.Zip(eps,(u,v)=>u+v).ToArray();
        model=model with{Observed=y};
        // The grouped scenario averages pairs 2i and 2i+1, so the working model has
        // ObservationCount rows, the same as every other scenario.
        ForwardObservationModel working=scenario=="grouped"?model.AggregateMeans(Enumerable.Range(0,p.ObservationCount).Select(i=>new[]{2*i,2*i+1}).ToArray(),ct):model;
        // The revisions get case-specific labels, and the model is validated before its
        // observations are hashed into the evidence.
        working=working with{Revision="observed/"+id,SourceRevision="source/"+id,Reservation=working.Reservation with{Revision="observed-reservation/"+id}};var observed=working.Observed;working.Validate();
        // The evidence stores hashes of the observations, operator, generating parameters and
        // noise. ScientificBenchmarkEvidence.Verify can check trials against them without storing
        // the raw data twice.
        return new(new(id,prepId,phase,scenario,replicate,seed,Hash(observed),Hash(new{working.SourceBSi,working.KernelRows,working.RowOperator,working.MeasuredDSi}),Hash(new{d,a}),Hash(working.Noise),working.Reservation.TrainIndices,working.Reservation.TestIndices,
        "b=s/m2; measured D9=D/(1e-9 m2/s); coefficients=integrated input-response/bin; corrected scoring D9=fTTMS*fT*measured D9",
        scenario=="broad"?"Discrete log-normal quadrature truth on 129 points; not a continuous analytic truth":scenario=="overlap"?"Fixed local region mean of two Gaussian spectral lines; response not concentration":"Frozen discrete synthetic amplitudes and preparation-specific parameters",scenario=="drift"?"Deliberate stationary-model violation: multiplicative acquisition-order drift":scenario.StartsWith("outside",StringComparison.Ordinal)?"Deliberately censored support: external populations not made identifiable by extending bins":"Identifiability not established by recovery or component modes"),working,observed,d,a,windows.ToArray(),truthD9);
    }
    /// <summary>
    /// Hashes plan seed, generator and case label with SHA-256 and reads the first four bytes as a
    /// little-endian uint. Taking that modulo 2147483645 and adding 1 gives a seed from 1 to
    /// 2147483645, which fits in a positive int.
    /// </summary>
    internal static int Seed(BenchmarkPlan p,string id){var h=System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(p.Seed.ToString()+"/"+p.Generator+"/"+id));return 1+(int)(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(h)%2147483645u);} 
    static BenchmarkMethodSummary[]Summarize(BenchmarkPlan p,BenchmarkTrial[]trials)=>trials.GroupBy(t=>(t.RecipeId,t.Case.Scenario)).Select(group=>
    {
        // A failure is any trial that did not execute or did not converge. Failed trials stay in
        // the cohort, so they count against the failure fraction.
        var cohort=group.ToArray();int failures=cohort.Count(t=>t.Solver.Executed!=true||t.Solver.Converged!=true);
        // Averages the reserved relative norm within each preparation, then across preparations.
        // Values are capped at FailurePenalty, and failed or non-finite trials get the penalty
        // itself. Example: penalty 10, with replicates 0.2 and failed, gives (0.2 + 10)/2 = 5.1
        // for that preparation.
        double preparationWorstCase=cohort.GroupBy(t=>t.Case.PreparationId).Average(prep=>prep.Average(t=>t.Solver.Executed==true&&t.Solver.Converged==true&&t.Metrics.ReservedPredictionRelativeNorm is double value&&double.IsFinite(value)?Math.Min(p.Criteria.FailurePenalty,value):p.Criteria.FailurePenalty));
        var eval=cohort.Select(t=>t.Metrics.RelativeMeanDBias is double v?Math.Abs(v):(double?)null).Mean();
        var reserved=cohort.Select(t=>t.Metrics.ReservedPredictionRelativeNorm).Mean();
        var shape=cohort.Select(t=>t.Metrics.ShapeWassersteinLogD9).Mean();
        var total=cohort.Select(t=>t.Metrics.RelativeTotalAmplitudeError is double v?Math.Abs(v):(double?)null).Mean();
        // Minor-window errors are pooled across all trials' windows. This is null when no scenario
        // window is marked minor, and the pass test then skips it.
        var minor=cohort.SelectMany(t=>t.Metrics.Windows).Where(w=>w.Minor).Select(w=>(double?)Math.Abs(w.AmplitudeError)).Mean();
        var falseModes=cohort.Select(t=>t.Metrics.FalseInteriorModes is int v?(double?)v:null).Mean();
        var endpoint=cohort.Select(t=>t.Metrics.EndpointAmplitudeFraction).Mean();
        var coveredRows=cohort.Where(t=>t.Case.Replicate==0&&t.Coverage!=null).ToArray();
        // Only replicate-0 trials that carry an interval count, including unavailable ones, so
        // failed intervals lower the covered fraction.
        var coverage=ScientificUncertainty.CoverageFraction(coveredRows.Count(t=>t.Coverage.Covered==true),coveredRows.Length);
        // Passing needs every required mean to exist and meet its limit. Minor error and false
        // components are checked only when present. Null, drift and both outside scenarios never
        // pass, whatever their metrics.
        bool passes=(double)failures/cohort.Length<=p.Criteria.MaximumFailureFraction
            &&eval is double e&&e<=p.Criteria.MaximumMeanRelativeDBias
            &&reserved is double r&&r<=p.Criteria.MaximumMeanReservedRelativeError
            &&shape is double q&&q<=p.Criteria.MaximumMeanShapeWassersteinLogD9
            &&total is double t2&&t2<=p.Criteria.MaximumMeanTotalAmplitudeRelativeError
            &&(minor is not double m||m<=p.Criteria.MaximumMeanMinorAbsoluteError)
            &&(falseModes is not double fm||fm<=p.Criteria.MaximumMeanFalseComponents)
            &&endpoint is double ef&&ef<=p.Criteria.MaximumMeanEndpointFraction
            &&(group.Key.Scenario is not ("null" or "drift" or "outside-slow" or "outside-fast"));
        // Fewer than 20 interval rows are labelled underpowered, even when the cohort passes.
        return new BenchmarkMethodSummary(group.Key.Item1,cohort[0].Solver.Method,group.Key.Item2,cohort.Length,cohort.Select(t=>t.Case.PreparationId).Distinct().Count(),cohort.Count(t=>t.Solver.Executed),cohort.Count(t=>t.Solver.Converged==true),failures,preparationWorstCase,cohort.Select(t=>t.Metrics.RelativeMeanDBias).Mean(),reserved,shape,total,minor,falseModes,endpoint,cohort.Average(t=>t.Solver.TimeSeconds),cohort.Average(t=>t.Solver.ManagedAllocatedBytes),coverage,coveredRows.Count(t=>!t.Coverage.Available),passes,passes?"numerical-candidate; experimental-validation-pending; "+(coveredRows.Length<20?"coverage-underpowered":"coverage-estimated-conditionally"):"not-qualified-under-frozen-criteria")
        {MeanAbsoluteRelativeDError=eval};
    }).ToArray();
    /// <summary>
    /// Ignores null, NaN and infinite values. It returns null when no finite value remains, rather
    /// than zero.
    /// </summary>
    internal static double? Mean(this System.Collections.Generic.IEnumerable<double?>values){var finite=values.Where(v=>v is double x&&double.IsFinite(x)).Select(v=>v.Value).ToArray();return finite.Length!=0?finite.Average():null;}
    public static void ValidatePhase(BenchmarkPhaseResult result)
    {
        System.ArgumentNullException.ThrowIfNull(result);
        result.Plan.Validate();
        // A 64-character engine hash and a GUID revision in "N" format are required, matching the
        // values Run writes.
        if(result.Schema!="pelbetor.scientific-benchmark-phase.v1"||result.Phase is not ("development" or "selection" or "test")||result.PlanHash!=result.Plan.Fingerprint||!Guid.TryParseExact(result.Revision,"N",out _)||result.Trials==null||result.Summaries==null||result.EngineHash.Length!=64)
            throw new InvalidDataException("Benchmark phase binding/hash/revision mismatch.");
        var recipes=result.Trials.Select(t=>t.RecipeId).Distinct().ToArray();
        // Development and selection results must cover every plan recipe. A test result may hold a
        // subset, but no recipe outside the plan.
        if(recipes.Length==0||recipes.Any(id=>!result.Plan.Recipes.Any(r=>r.Id==id))||result.Phase!="test"&&recipes.Length!=result.Plan.Recipes.Length)throw new InvalidDataException("Incomplete or foreign benchmark recipes.");
        var expected=ExpectedIds(result.Plan,result.Phase);
        foreach(var recipe in recipes)
        {
            var ids=result.Trials.Where(t=>t.RecipeId==recipe).Select(t=>t.Case.Id).ToArray();
            // Each recipe must have exactly the expected case IDs, once each, so a failed case
            // cannot be dropped.
            if(ids.Length!=expected.Length||ids.Distinct().Count()!=ids.Length||!ids.Order().SequenceEqual(expected.Order()))throw new InvalidDataException("Missing, duplicate or foreign preparation/replicate; failures must remain in the cohort.");
        }
        foreach(var t in result.Trials)
            if(t.Case.Phase!=result.Phase||t.Case.ObservationHash.Length!=64||t.Case.TruthHash.Length!=64||t.Case.OperatorHash.Length!=64||t.Case.NoiseHash.Length!=64||!double.IsFinite(t.Solver.TimeSeconds)||!double.IsFinite(t.Solver.ManagedAllocatedBytes))throw new InvalidDataException("Invalid trial metadata.");
        ScientificBenchmarkEvidence.Verify(result);
        // Rebuilds the summaries from the stored trials and compares hashes, so a summary edited
        // without its trials is rejected.
        if(Hash(Summarize(result.Plan,result.Trials))!=Hash(result.Summaries))throw new InvalidDataException("Benchmark summaries do not match retained trials.");
    }
    /// <summary>
    /// Rebuilds case IDs in the same format Generate uses, for the phase being checked.
    /// </summary>
    static string[]ExpectedIds(BenchmarkPlan p,string phase)=>p.Scenarios.SelectMany(s=>Enumerable.Range(0,p.PreparationsPerScenario).SelectMany(i=>Enumerable.Range(0,p.ReplicatesPerPreparation).Select(r=>phase+"/"+s+"/prep-"+i.ToString("D3")+"/rep-"+r.ToString("D2")))).ToArray();
    /// <summary>
    /// Recomputes the recipe choice and the seal from the stored selection. Any edit to the plan,
    /// the selection or the chosen IDs makes the hashes disagree.
    /// </summary>
    public static void ValidateFrozen(BenchmarkFrozenProtocol f){ArgumentNullException.ThrowIfNull(f);f.Plan.Validate();f.Selection.Validate();if(f.Schema!="pelbetor.scientific-benchmark-freeze.v1"||!Guid.TryParseExact(f.Revision,"N",out _)||f.PlanHash!=f.Plan.Fingerprint||f.Selection.Phase!="selection"||f.Selection.PlanHash!=f.PlanHash||f.SelectionHash!=f.Selection.Fingerprint||!f.SelectedRecipeIds.SequenceEqual(Choose(f.Selection))||f.SealHash!=Seal(f.PlanHash,f.SelectionHash,f.SelectedRecipeIds))throw new InvalidDataException("Frozen benchmark modified, stale, or selection contains TEST.");}
    /// <summary>
    /// The test recipes must equal the frozen selection. No test case may reuse a preparation ID or
    /// observation seed from the selection trials.
    /// </summary>
    public static void ValidateRun(BenchmarkRunResult r){ArgumentNullException.ThrowIfNull(r);r.Frozen.Validate();r.Test.Validate();if(r.Schema!="pelbetor.scientific-benchmark-run.v1"||!Guid.TryParseExact(r.Revision,"N",out _)||r.Test.Phase!="test"||r.Test.PlanHash!=r.Frozen.PlanHash||r.ExperimentalValidation!="not-established"||!r.Test.Trials.Select(t=>t.RecipeId).Distinct().Order().SequenceEqual(r.Frozen.SelectedRecipeIds.Order())||r.Test.Trials.Any(t=>r.Frozen.Selection.Trials.Any(s=>s.Case.PreparationId==t.Case.PreparationId||s.Case.Seed==t.Case.Seed)))throw new InvalidDataException("Invalid TEST cohort, overlapping preparation/seed, or experimental claim.");}
}
