/*
 * Trains, applies and re-verifies a regression that predicts a reference-defined number-average
 * molar mass from a signed one-dimensional spectrum. Training joins samples into connected
 * preparation/synthesis/lot groups. It runs grouped nested cross-validation over frozen candidate
 * pipelines: alignment, normalization and variance-based feature selection, then a mean, ridge or
 * PLS1 fit. It refits the winner on all development rows, derives a group split-conformal
 * half-width from calibration groups and measures coverage on external groups. Prediction applies
 * domain controls before releasing any number and blocks rather than extrapolates. Models,
 * predictions and disagreement records carry hashes that the Validate methods recompute, helped by
 * a small shared cache of verified model hashes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace PelbeTor.Core;
/// <summary>
/// Holds no state except the verified-hash cache below.
/// </summary>
public static class SpectralMn
{
    /// <summary>
    /// ValidateModel requires a stored model's Engine field to equal this string exactly, so
    /// changing it makes every model saved with the old string fail validation.
    /// </summary>
    public const string Engine="own-pls1-ridge-nested-connected-groups.v1";
    /// <summary>
    /// Guards both collections below; every read or write of them happens inside a lock on this
    /// object.
    /// </summary>
    readonly static object VerificationLock=new();
    /// <summary>
    /// Integrity hashes of models built here or already verified by a full rebuild; ValidateModel
    /// skips the expensive rebuild for a hash found here. Comparison is ordinal, so hex case
    /// matters.
    /// </summary>
    readonly static HashSet<string> VerifiedModels=new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of the cached hashes, used to evict the oldest once more than 16 are held,
    /// which keeps the set bounded.
    /// </summary>
    readonly static Queue<string> VerificationOrder=new();
    /// <summary>
    /// Entry for documented real data: full request validation runs before the synthetic check, and
    /// a request flagged SyntheticQaOnly is refused here and must go through RunSyntheticQa.
    /// </summary>
    public static SpectralMnModel Train(SpectralMnRequest request,System.Threading.CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();ValidateRequest(request);
        if(request.SyntheticQaOnly)throw new ArgumentException("Experimental training accepts only documented real data. Synthetic examples have a separate RunSyntheticQa entry point and cannot become real models.");
        return TrainChecked(request,cancellationToken);}
    /// <summary>
    /// Mirror of Train with the opposite flag check. Both paths share TrainChecked, and the
    /// SyntheticQaOnly flag travels into the model, where PredictCore and CompareCore use it to
    /// keep synthetic and real data apart.
    /// </summary>
    public static SpectralMnModel RunSyntheticQa(SpectralMnRequest request,System.Threading.CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();ValidateRequest(request);
        if(!request.SyntheticQaOnly)throw new ArgumentException("RunSyntheticQa requires an explicitly synthetic-software-qa dataset; use Train only for documented real references.");
        return TrainChecked(request,cancellationToken);}
    /// <summary>
    /// Builds from a snapshot of the request, then hashes the model with IntegrityHash blanked and
    /// stores that hash; ValidateModel recomputes this same blank-hash form, so any later field
    /// edit breaks the match. The cancellation check comes before caching, so a cancelled run never
    /// registers a hash, and caching lets a later ValidateModel on this model skip the rebuild.
    /// </summary>
    static SpectralMnModel TrainChecked(SpectralMnRequest request,System.Threading.CancellationToken ct){var built=Build(request.Snapshot(),ct);built=built with{IntegrityHash=ScientificReliability.Hash(built with{IntegrityHash=""})};ct.ThrowIfCancellationRequested();CacheVerified(built.IntegrityHash);return built;}
    /// <summary>
    /// Core training routine, also rerun by ValidateModel to reproduce a stored model, so it must
    /// stay deterministic: fold order comes from seeded hashes, ties break on ordinal ids, and no
    /// random source is used. Order: partition, outer grouped folds each with their own inner
    /// selection, per-candidate outer scores, final inner selection and refit on all development
    /// rows, domain radius, conformal calibration, then external coverage.
    /// </summary>
    static SpectralMnModel Build(SpectralMnRequest input,System.Threading.CancellationToken ct)
    {ct.ThrowIfCancellationRequested();var partition=Partition(input);
        // Only development rows are ever fitted; calibration and external rows are predicted by
        // the finished model further down.
        var development=Enumerable.Range(0,input.Samples.Length).Where(i=>partition[i].Role=="development").ToArray();
        // nestedErrors collects outer held-out errors of the whole select-then-fit procedure.
        // fixedErrors keeps, per candidate, the outer errors with that candidate forced, and
        // fixedFailures marks candidates whose outer fit or prediction threw.
        var folds=new List<SpectralMnFold>();var nested=new List<SpectralMnScore>();var nestedErrors=new List<ErrorPoint>();
        var fixedErrors=input.Options.Candidates.ToDictionary(c=>c.Id,_=>new List<ErrorPoint>(),StringComparer.Ordinal);var fixedFailures=new HashSet<string>(StringComparer.Ordinal);
        // The Select lambda appends fold records to folds as a side effect; the trailing ToArray
        // runs it eagerly, so outer and outer-inner folds are recorded in outer order before the
        // final-inner folds. Each outer fold holds whole connected groups because Partition
        // assigns fold numbers per group.
        var outerPlans=Enumerable.Range(0,input.Options.OuterFolds).Select(outer=>{var outerTrain=development.Where(i=>partition[i].OuterFold!=outer).ToArray();var outerValidation=development.Where(i=>partition[i].OuterFold==outer).ToArray();folds.Add(Fold("outer",outer,-1,outerTrain,outerValidation,input));
            // Inner folds are drawn only from this outer training set, so the outer validation
            // groups never take part in choosing the candidate that is scored on them.
            var plan=InnerPlan(input,partition,outerTrain,outer);folds.AddRange(plan.Select((p,innerFold)=>Fold("outer-inner",outer,innerFold,p.train,p.validation,input)));
            return (outer,outerTrain,outerValidation,plan);}).ToArray();
        // Final inner plan over all development rows, with outer index -1 giving it its own seeded
        // group order; its selection picks the candidate of the delivered model.
        var finalPlan=InnerPlan(input,partition,development,-1);folds.AddRange(finalPlan.Select((p,innerFold)=>Fold("final-inner",-1,innerFold,p.train,p.validation,input)));
        // For each outer fold, a candidate is selected by inner CV, refitted on the whole outer
        // training set and scored on the held-out groups; these errors estimate the performance of
        // the selection procedure itself rather than of one fixed candidate.
        foreach(var outerPlan in outerPlans)
        {ct.ThrowIfCancellationRequested();var selection=Select(input,partition,outerPlan.plan,$"outer-{outerPlan.outer}-inner-selection",ct);nested.AddRange(selection.Scores);var procedureFit=FitPipeline(input,outerPlan.outerTrain,selection.Candidate,ct);
            // Error is prediction minus the reference converted by Mass; for example, a prediction
            // of 2100 against a converted reference of 2000 gives +100.
            foreach(var row in outerPlan.outerValidation){var sample=input.Samples[row];var value=PredictNumeric(procedureFit,sample.Ppm,sample.SignedSpectrum,ct).Value;nestedErrors.Add(new(row,value-Mass(sample.Mn,input.Metadata.MassUnit),value));}
            // Every candidate is also refitted on the outer training set for a comparison score,
            // and the selected one reuses procedureFit instead of fitting twice. A failing
            // candidate is marked and the loop moves to the next one, so one failure does not
            // abort training.
            foreach(var candidate in input.Options.Candidates){ct.ThrowIfCancellationRequested();try{var fit=candidate.Id==selection.Candidate.Id?procedureFit:FitPipeline(input,outerPlan.outerTrain,candidate,ct);
                    foreach(var row in outerPlan.outerValidation){var sample=input.Samples[row];var value=PredictNumeric(fit,sample.Ppm,sample.SignedSpectrum,ct).Value;fixedErrors[candidate.Id].Add(new(row,value-Mass(sample.Mn,input.Metadata.MassUnit),value));}}
                catch(Exception ex) when(ex is ArgumentException or InvalidOperationException)
                { fixedFailures.Add(candidate.Id); }
            }
        }
        // Adds one score for the nested procedure, then one per fixed candidate; a candidate
        // marked failed gets null RMSE and bias from Score whatever errors it had accumulated
        // before failing.
        nested.Add(Score("nested-procedure","outer-nested-procedure",nestedErrors,partition,false));nested.AddRange(input.Options.Candidates.Select(c=>Score(c.Id,"outer-fixed-candidate",fixedErrors[c.Id],partition,fixedFailures.Contains(c.Id))));
        // The final selection has no outer held-out set, so its scores are inner-only and are
        // stored beside the outer ones.
        var finalSelection=Select(input,partition,finalPlan,"final-inner-selection",ct);nested.AddRange(finalSelection.Scores);
        // trainingMass supplies the minimum and maximum reference masses that PredictCore later
        // enforces as the no-extrapolation support.
        var finalFit=FitPipeline(input,development,finalSelection.Candidate,ct);var trainingMass=development.Select(i=>Mass(input.Samples[i].Mn,input.Metadata.MassUnit)).ToArray();
        // Domain radius: for each development row, the RMS feature distance to its nearest row in
        // a different connected group, then the largest of these. Leaving out the row's own group
        // keeps replicate spectra from shrinking the radius, and ValidateRequest's minimum of six
        // development groups keeps each candidate set non-empty. Example: nearest other-group
        // distances 0.4, 0.9 and 0.6 give 0.9, later scaled by the domain multiplier.
        double maxNearest=development.Select((row,j)=>development.Select((other,k)=>(other,k)).Where(t=>partition[t.other].ConnectedGroup!=partition[row].ConnectedGroup).Min(t=>Distance(finalFit.Features[j],finalFit.Features[t.k]))).Max();
        // The radius is floored at 1e-10 so a near-duplicate spectrum is not blocked by a zero
        // radius. Uncertainty, Evaluation and the final Scores are filled in below through record
        // copies, because PredictCore needs this partly built model to predict calibration and
        // external rows.
        var model=new SpectralMnModel{EngineHash=ScientificCheckpoint.EngineFingerprint,InputHash=ScientificReliability.Hash(input),Input=input,Partition=partition,PartitionHash=ScientificReliability.Hash(partition),Folds=[.. folds],SelectedCandidate=finalSelection.Candidate with{},Preprocessing=finalFit.Preprocessing,Coefficients=finalFit.Coefficients,InterceptGPerMol=finalFit.Intercept,EffectivePlsComponents=finalFit.EffectiveComponents,TrainingIds=[.. development.Select(i=>input.Samples[i].Id)],TrainingStandardizedFeatures=finalFit.Features,MaximumNearestTrainingDistance=Math.Max(1e-10,maxNearest*input.Domain.MaximumStandardizedDistanceMultiplier),MinimumTrainingMnGPerMol=trainingMass.Min(),MaximumTrainingMnGPerMol=trainingMass.Max(),Scores=[.. nested],PredictiveRegions=Regions(input,finalFit),SyntheticQaOnly=input.SyntheticQaOnly,Limitations=["Experimental spectral channel, separate from diffusion; no accepted map or molecular result is overwritten.","Mn is defined by the documented independent reference scale, not automatically an absolute molar mass.","PLS latent dimensions and predictive coefficients are statistical descriptors, not species or causal assignments.","Nested grouped CV repeats alignment, normalization choice, variance selection and hyperparameter selection inside training.","Unknown reference standard uncertainties remain null; point regressions are not errors-in-variables corrections.","Group split-conformal intervals target independent observed reference Mn conditional on reviewed exchangeability; not true Mn with unknown reference error.","Spectral distance and predicted-mass support gates do not establish chemical-domain completeness.",input.SyntheticQaOnly?"SYNTHETIC SOFTWARE QA ONLY; the model cannot be used on real spectra.":"Source declarations and integrity hashes are not experimental validation or authentication."]};
        // Outer held-out predictions come first, ordered by sample row, through the numeric
        // overload, which reports no interval.
        var evaluation=new List<SpectralMnEvaluationPoint>();evaluation.AddRange(nestedErrors.OrderBy(p=>p.Row).Select(p=>Evaluation(input,partition[p.Row],p.Row,p.Prediction,"outer-development",
            $"nested-held-out; no preprocessing fit on this group")));
        // Calibration rows are never fitted; they go through the full domain-controlled
        // PredictCore, so blocked samples contribute no errors.
        var calibrationRows=Enumerable.Range(0,input.Samples.Length).Where(i=>input.Samples[i].Role=="calibration").ToArray();
        // First pass uses the model before an interval exists; only each prediction's value and
        // status feed the calibration maxima.
        var calibrationPredictions=calibrationRows.Select(i=>(i,PredictCore(model,Query(input,input.Samples[i]),ct))).ToArray();
        // A calibration group counts only if all its rows were admitted, and then it contributes
        // one value: its largest absolute error. Example: groups with errors {30, -50} and {20}
        // give 50 and 20, sorted ascending to [20, 50] for the order statistic.
        var groupMaximumErrors=calibrationPredictions
            .GroupBy(p=>partition[p.Item1].ConnectedGroup).Where(g=>g.All(p=>p.Item2.Status=="predicted-experimental"))
            .Select(g=>g.Max(p=>Math.Abs(p.Item2.PredictedMnGPerMol!.Value-Mass(input.Samples[p.Item1].Mn,input.Metadata.MassUnit))))
            .Order().ToArray();
        // Counts every calibration group, blocked or not, so the blocked count is this total minus
        // the eligible groups.
        int calibrationGroups=calibrationRows.Select(i=>partition[i].ConnectedGroup).Distinct().Count();
        // Split-conformal rank ceil((n+1)(1-α)) over n group maxima. Example: n=10 with α=0.1
        // gives ceil(9.9)=10, the largest maximum; α=0.2 gives ceil(8.8)=9. With n=3 and α=0.2 the
        // rank is 4, above n, so no interval is admitted.
        int conformalRank=(int)Math.Ceiling((groupMaximumErrors.Length+1)*(1d-input.Options.IntervalMiscoverage));
        // One split interval per independent reference group using the maximum predicted |Mn| error.
        // report counts, method and blocked groups; no analytic sigma or central-limit outlier trimming.
        bool admitted=input.Options.CalibrationExchangeabilityReviewed&&groupMaximumErrors.Length>=1&&conformalRank<=groupMaximumErrors.Length;
        // The half-width is the rank-th smallest group maximum (index rank-1), applied
        // symmetrically around each later prediction.
        var uncertainty=new SpectralMnUncertainty{Status=admitted?"group-split-conformal-conditioned-exchangeability":"unknown",
            PredictionHalfWidthGPerMol=admitted?groupMaximumErrors[conformalRank-1]:null,Miscoverage=input.Options.IntervalMiscoverage,
            CalibrationGroups=groupMaximumErrors.Length,CalibrationTotalGroups=calibrationGroups,CalibrationBlockedGroups=calibrationGroups-groupMaximumErrors.Length,
            ConformalOrderStatistic=conformalRank,CalibrationGroupMaximumAbsoluteErrors=groupMaximumErrors,
            Evidence=admitted?input.Options.CalibrationExchangeabilityEvidence:"Insufficient separate admitted calibration groups or exchangeability not reviewed; no interval fabricated."};
        // Stored now so the second calibration pass and the external pass receive intervals from
        // PredictCore.
        model=model with{Uncertainty=uncertainty};
        // Second calibration pass repeats PredictCore with the interval-bearing model so the
        // evaluation rows show bounds; admission matches the first pass because none of
        // PredictCore's controls read Uncertainty.
        foreach(var item in calibrationPredictions)
        {var prediction=PredictCore(model,Query(input,input.Samples[item.Item1]),ct);evaluation.Add(Evaluation(input,partition[item.Item1],item.Item1,prediction,"calibration"));}
        // External rows are predicted once with the final interval and kept apart from
        // calibration, so coverage is measured on groups that did not set the half-width.
        var externalRows=Enumerable.Range(0,input.Samples.Length).Where(i=>input.Samples[i].Role=="external").ToArray();
        var externalPredictions=externalRows.Select(i=>(i,PredictCore(model,Query(input,input.Samples[i]),ct))).ToArray();
        foreach(var item in externalPredictions)
            evaluation.Add(Evaluation(input,partition[item.Item1],item.Item1,item.Item2,"external"));
        // Coverage is judged per connected group, not per sample.
        var externalGroups=externalPredictions.GroupBy(p=>partition[p.Item1].ConnectedGroup).ToArray();
        // An external group is evaluated only if every one of its rows was admitted.
        var eligibleExternal=externalGroups.Where(g=>g.All(p=>p.Item2.Status=="predicted-experimental")).ToArray();
        // A group counts as covered only when every row has its converted reference mass inside
        // [Lower, Upper]; without an admitted interval the count is 0.
        int coveredGroups=admitted?eligibleExternal.Count(g=>g.All(p=>p.Item2.LowerMnGPerMol<=Mass(input.Samples[p.Item1].Mn,input.Metadata.MassUnit)&&
            p.Item2.UpperMnGPerMol>=Mass(input.Samples[p.Item1].Mn,input.Metadata.MassUnit))):0;
        // The Wilson interval is skipped, giving nulls, when there is no interval or no eligible
        // group, which also keeps Wilson from dividing by zero.
        var coverageInterval=admitted&&eligibleExternal.Length>0?Wilson(coveredGroups,eligibleExternal.Length):(null,null);
        // Coverage is covered over evaluated groups; for example, 6 of 7 gives about 0.857.
        uncertainty=uncertainty with{ExternalTotalGroups=externalGroups.Length,ExternalBlockedGroups=externalGroups.Length-eligibleExternal.Length,
            ExternalEvaluatedGroups=eligibleExternal.Length,ExternalCoveredGroups=coveredGroups,
            ExternalGroupCoverage=admitted&&eligibleExternal.Length>0?(double)coveredGroups/eligibleExternal.Length:null,
            ExternalCoverageWilsonLower=coverageInterval.Item1,ExternalCoverageWilsonUpper=coverageInterval.Item2};
        // Final external accuracy uses only admitted predictions; blocked external samples still
        // appear in the evaluation list but add no error here.
        var finalErrors=externalPredictions.Where(p=>p.Item2.Status=="predicted-experimental")
            .Select(p=>new ErrorPoint(p.Item1,p.Item2.PredictedMnGPerMol!.Value-Mass(input.Samples[p.Item1].Mn,input.Metadata.MassUnit),p.Item2.PredictedMnGPerMol!.Value)).ToArray();
        // Scored under the finally selected candidate's id, macro-averaged over the external
        // groups.
        nested.Add(Score(finalSelection.Candidate.Id,"external-eligible-only",finalErrors,partition,false));
        // Evaluation and Scores are replaced as a whole; Scores now includes the external score
        // appended after the model record was first created.
        return model with{Evaluation=[.. evaluation],Scores=[.. nested],Uncertainty=uncertainty};
    }
    /// <summary>
    /// Records sample ids rather than row indices; inner is -1 for outer-level folds and outer is
    /// -1 for final-inner folds.
    /// </summary>
    static SpectralMnFold Fold(string scope,int outer,int inner,int[] train,int[] validation,SpectralMnRequest r)=>new(scope,outer,inner,train.Select(i=>r.Samples[i].Id).ToArray(),validation.Select(i=>r.Samples[i].Id).ToArray());
    /// <summary>
    /// Distinct groups of the given rows are ordered by a hash of group key, seed and outer index,
    /// so each outer fold gets its own repeatable shuffle. Groups are then dealt round-robin, e.g.
    /// 7 groups over 3 folds give 3, 2 and 2 groups, and every row of a group lands in the same
    /// validation fold.
    /// </summary>
    static (int[] train,int[] validation)[] InnerPlan(SpectralMnRequest input,SpectralMnPartitionEntry[] p,int[] rows,int outer){var groups=rows.Select(i=>p[i].ConnectedGroup).Distinct().OrderBy(k=>ScientificReliability.Hash(new{k,seed=input.Options.Seed,outer}),StringComparer.Ordinal).ToArray();
        var folds=groups.Select((key,i)=>(key,fold:i%input.Options.InnerFolds)).ToDictionary(t=>t.key,t=>t.fold);return Enumerable.Range(0,input.Options.InnerFolds).Select(f=>(rows.Where(i=>folds[p[i].ConnectedGroup]!=f).ToArray(),rows.Where(i=>folds[p[i].ConnectedGroup]==f).ToArray())).ToArray();}
    /// <summary>
    /// Scores every candidate by inner grouped CV and returns the completed one with the lowest
    /// RMSE, together with all scores. A failure in any inner fold stops that candidate and marks
    /// it failed, so it cannot win on a partial error set.
    /// </summary>
    static Selection Select(SpectralMnRequest input,SpectralMnPartitionEntry[] partition,(int[] train,int[] validation)[] plan,string scope,System.Threading.CancellationToken ct){var scores=new List<SpectralMnScore>();
        foreach(var candidate in input.Options.Candidates){var errors=new List<ErrorPoint>();var failed=false;foreach(var (train,validation) in plan){ct.ThrowIfCancellationRequested();
                try{var fit=FitPipeline(input,train,candidate,ct);foreach(var row in validation){var sample=input.Samples[row];var value=PredictNumeric(fit,sample.Ppm,sample.SignedSpectrum,ct).Value;errors.Add(new(row,value-Mass(sample.Mn,input.Metadata.MassUnit),value));}}
                catch(Exception ex) when(ex is ArgumentException or InvalidOperationException){failed=true;break;}}
            scores.Add(Score(candidate.Id,scope,errors,partition,failed));}
        // RMSE ties go to the ordinally smaller candidate id so reruns pick the same winner; when
        // every candidate failed, training throws instead of falling back.
        var best=scores.Where(s=>s.Status=="completed"&&s.RmseGPerMol is not null).OrderBy(s=>s.RmseGPerMol).ThenBy(s=>s.CandidateId,StringComparer.Ordinal).FirstOrDefault()??throw new InvalidOperationException("Every frozen spectral candidate failed; no fabricated model or automatic unreported fallback.");
        // Single resolves the winning id back to its candidate; ValidateRequest enforces unique
        // ids.
        return new(input.Options.Candidates.Single(c=>c.Id==best.CandidateId),scores.ToArray());}
    static SpectralMnScore Score(string id,string scope,IEnumerable<ErrorPoint> points,SpectralMnPartitionEntry[] p,bool failed){
        // Primary score is the macro-average over independent connected groups (not every correlated ppm coordinate).
        var grouped=points.GroupBy(point=>p[point.Row].ConnectedGroup).ToArray();var n=grouped.Sum(g=>g.Count());
        // RMSE is the square root of the mean over groups of each group's mean squared error, and
        // bias is the mean of group mean errors. Example: group A errors 10 and -10 (MSE 100) and
        // group B error 40 (MSE 1600) give RMSE sqrt(850) ≈ 29.2 and bias (0+40)/2 = 20. Failed
        // candidates or empty input yield null metrics.
        return new(id,scope,grouped.Length,n,failed||grouped.Length==0?null:Math.Sqrt(grouped.Average(g=>g.Average(point=>point.Error*point.Error))),failed||grouped.Length==0?null:grouped.Average(g=>g.Average(point=>point.Error)),failed?"candidate-failed-no-substitution":n>0?"completed":"not-evaluated");}
    /// <summary>
    /// Evaluation row for a numeric held-out prediction: no interval, status predicted-held-out,
    /// and the reference standard uncertainty rescaled by Mass(1, unit) onto the reference's mass
    /// scale.
    /// </summary>
    static SpectralMnEvaluationPoint Evaluation(SpectralMnRequest input,SpectralMnPartitionEntry entry,int row,double prediction,string role,string notice){var sample=input.Samples[row];var mass=Mass(sample.Mn,input.Metadata.MassUnit);
        return new(sample.Id,role,entry.ConnectedGroup,mass,prediction,prediction-mass,"predicted-held-out",null,null,sample.MnStandardUncertainty is {} u?u*Mass(1,input.Metadata.MassUnit):null,notice);}
    /// <summary>
    /// Evaluation row from a full prediction: the residual exists only when a value was admitted,
    /// and controls plus notice are joined into one note.
    /// </summary>
    static SpectralMnEvaluationPoint Evaluation(SpectralMnRequest input,SpectralMnPartitionEntry entry,int row,SpectralMnPrediction prediction,string role){var sample=input.Samples[row];var mass=Mass(sample.Mn,input.Metadata.MassUnit);
        return new(sample.Id,role,entry.ConnectedGroup,mass,prediction.PredictedMnGPerMol,prediction.PredictedMnGPerMol is {} value?value-mass:null,prediction.Status,
            prediction.LowerMnGPerMol,prediction.UpperMnGPerMol,sample.MnStandardUncertainty is {} u?u*Mass(1,input.Metadata.MassUnit):null,
            string.Join("; ",prediction.Controls.Append(prediction.Notice)));}
    /// <summary>
    /// ErrorPoint keeps the sample row so Score can group by connected group; Fit carries the
    /// standardized training matrix used later as the distance reference; NumericPrediction returns
    /// the features and alignment shift with the value.
    /// </summary>
    sealed record ErrorPoint(int Row,double Error,double Prediction);sealed record Selection(SpectralMnCandidate Candidate,SpectralMnScore[] Scores);sealed record Fit(SpectralMnPreprocessing Preprocessing,double[] Coefficients,double Intercept,int EffectiveComponents,double[][] Features);sealed record NumericPrediction(double Value,double[] Features,int Shift);
    /// <summary>
    /// For each declared region, sums the coefficients of selected features whose ppm lies inside
    /// it, each divided by its training feature scale, so the result is per unit of normalized
    /// response rather than per standardized unit.
    /// </summary>
    static SpectralMnPredictiveRegion[] Regions(SpectralMnRequest request,Fit fit)=>request.Domain.Regions.Select(region=>{var values=Enumerable.Range(0,fit.Preprocessing.FeatureIndices.Length).Where(t=>
        {var ppm=fit.Preprocessing.CanonicalAscendingPpm[fit.Preprocessing.FeatureIndices[t]];return ppm>=region.MinimumPpm&&ppm<=region.MaximumPpm;}).Select(t=>fit.Coefficients[t]/fit.Preprocessing.TrainingFeatureScale[t]).ToArray();
        // Reports both the signed sum and the sum of absolute values; a region holding no selected
        // feature sums to 0.
        return new SpectralMnPredictiveRegion(region.MinimumPpm,region.MaximumPpm,values.Sum(),values.Sum(Math.Abs),
            "Coefficients of the frozen normalized signed response, conditional on correlated features; not causal regions, species or concentration fractions.");}).ToArray();
    /// <summary>
    /// Wilson score interval with z the two-sided 95% normal quantile, clamped to [0, 1]; n must be
    /// positive. Example: 7 covered of 7 gives a center of about 0.823 and a half-width of about
    /// 0.177, so roughly [0.646, 1].
    /// </summary>
    static (double?Lower,double?Upper)Wilson(int success,int n)
    {double z=1.959963984540054,p=(double)success/n,den=1+z*z/n,center=(p+z*z/(2*n))/den;
        double half=z*Math.Sqrt(p*(1-p)/n+z*z/(4*n*n))/den;return(Math.Max(0,center-half),Math.Min(1,center+half));}
    /// <summary>
    /// Turns a stored sample into a query carrying the request's metadata and concentration unit,
    /// so calibration and external rows pass the same PredictCore controls as outside queries.
    /// </summary>
    static SpectralMnQuery Query(SpectralMnRequest input,SpectralMnSample s)=>new(){SampleId=s.Id,PopulationId=s.PopulationId,Metadata=input.Metadata,TemperatureK=s.TemperatureK,Concentration=s.Concentration,
        ConcentrationUnit=input.Domain.ConcentrationUnit,Ppm=s.Ppm,SignedSpectrum=s.SignedSpectrum,SpectrumHash=s.SpectrumHash,SourceEvidence=s.SourceEvidence,SyntheticQaOnly=input.SyntheticQaOnly};
    /// <summary>
    /// Blank request skeleton; with no samples it fails ValidateRequest until filled, and its
    /// single placeholder region spans 0 to 10 ppm.
    /// </summary>
    public static SpectralMnRequest Template()=>new(){Metadata=new(){Family="",Architecture="",Solvent="",Instrument="",Protocol="",MassReferenceScale="",Provenance=""},Domain=new(){MinimumTemperatureK=293,MaximumTemperatureK=293,MinimumConcentration=0,MaximumConcentration=0,Regions=[new(0,10,"Replace with documented family-specific regions fixed before validation.")],Evidence=""},PartitionEvidence="",Samples=[]};
    /// <summary>
    /// Query skeleton prefilled from a validated model, with the domain's minimum temperature and
    /// concentration so a completed query starts inside the declared domain; ValidateModel here can
    /// mean a full rebuild for an uncached model.
    /// </summary>
    public static SpectralMnQuery QueryTemplate(SpectralMnModel model){ValidateModel(model);return new(){Metadata=model.Input.Metadata with{},ConcentrationUnit=model.Input.Domain.ConcentrationUnit,SyntheticQaOnly=model.SyntheticQaOnly,TemperatureK=model.Input.Domain.MinimumTemperatureK,Concentration=model.Input.Domain.MinimumConcentration,SampleId="",PopulationId="",Ppm=[],SignedSpectrum=[],SpectrumHash="",SourceEvidence=""};}
    /// <summary>
    /// Repeatable QA dataset on a 64-point axis from 0 to 10 ppm; every sample has its own
    /// preparation, synthesis and lot ids, so each forms its own connected group.
    /// </summary>
    public static SpectralMnRequest SyntheticExample()
    {var axis=Enumerable.Range(0,64).Select(j=>10.0*j/63).ToArray();var samples=new List<SpectralMnSample>();
        // Roles by index: 0–11 development, 12–21 calibration and 22–28 external, matching the
        // 12/10/7 stated in PartitionEvidence.
        for(int i=0;i<29;i++)
        {string role=i<12?"development":i<22?"calibration":"external";
            // Development masses step by 310 from 1200 to 4610; the others take 1550 + k·255 with
            // k = (7i mod 11), e.g. i=12 gives k=7 and 3335.
            double mn=i<12?1200+i*310:1550+((i*7)%11)*255;
            // Offset within ±25, matching the declared uncertainty of 25, so the reference is not
            // an exact function of the spectrum.
            double reference=Math.Sin(i*1.37)*25;
            // Response: a Gaussian peak near 2.1 ppm whose height grows with mn, one near 7.2 ppm
            // whose height falls with mn, a small unrelated peak near 4.7 ppm and a tiny ripple.
            // The declared regions 1.2–3 and 6.5–8 cover the two informative peaks and leave the
            // 4.7 peak out.
            var response=axis.Select((ppm,j)=>(mn/3500+.08*Math.Sin(i*.63))*Math.Exp(-Math.Pow((ppm-2.1)/.35,2))+(1.7-mn/5000)*Math.Exp(-Math.Pow((ppm-7.2)/.25,2))+.08*Math.Cos(i*.42)*Math.Exp(-Math.Pow((ppm-4.7)/.18,2))+7e-4*Math.Sin(j*1.23+i)).ToArray();
            // The hash is computed from the generated arrays so each sample passes the check in
            // Spectrum.
            samples.Add(new(){Id="synthetic-"+i.ToString("D2"),PreparationId="synthetic-preparation-"+i,SynthesisId="synthetic-synthesis-"+i,LotId="synthetic-lot-"+i,PopulationId="synthetic-whole-polymer-population",Role=role,Origin="synthetic-software-qa",Ppm=[.. axis],SignedSpectrum=response,SpectrumHash=SpectrumHash(axis,response),Mn=mn+reference,MnStandardUncertainty=25,IndependentReferenceMethod="synthetic-independent-reference-generator",ReferenceOrigin="independent-reference",ReferenceIndependentOfDiffusion=true,ReferenceEvidence="Generated known software-QA reference; not measured SEC/GPC or an experimental molecular mass.",ReferenceUncertaintyEvidence="Declared generator scale 25 g/mol for software QA; not instrument uncertainty.",TemperatureK=293,Concentration=.02,SourceEvidence="Own deterministic synthetic ppm-response generator v1, independent group per preparation."});
        }return new(){SyntheticQaOnly=true,Metadata=new(){Family="synthetic-linear-polyester-QA",Architecture="linear",Solvent="synthetic-CDCl3",Instrument="software-generator",Protocol="synthetic-1H-response-v1",Origin="synthetic-software-qa",MassReferenceScale="synthetic-reference-defined-Mn",Provenance="Own generated software-control example; no real dataset used for training.",References=["Own synthetic fixture v1; no publication or real-data claim."]},Domain=new(){MinimumTemperatureK=293,MaximumTemperatureK=293,MinimumConcentration=.02,MaximumConcentration=.02,Regions=[new(1.2,3,"Synthetic signal A software control."),new(6.5,8,"Synthetic signal B software control.")],Evidence="Frozen own synthetic family and response domain; no experimental extrapolation."},Samples=samples.ToArray(),PartitionEvidence="Roles fixed in generator before any fit: 12 development, 10 independent calibration and 7 external groups.",Options=new(){CalibrationExchangeabilityReviewed=true,CalibrationExchangeabilityEvidence="Synthetic independent generated preparations from the declared in-domain mechanism; QA only, not a real exchangeability assertion."}};}
    /// <summary>
    /// Returns copies in ascending ppm order, judging direction from the first and last points
    /// only; Spectrum validation enforces monotonicity itself.
    /// </summary>
    static (double[],double[])Ascending(double[] axis,double[] response){if(axis[0]<axis[^1])return(axis.ToArray(),response.ToArray());return(axis.Reverse().ToArray(),response.Reverse().ToArray());}
    /// <summary>
    /// Linearly interpolates a spectrum onto an ascending target grid. The source must span the
    /// target within 1e-9 of the target width (at least 1e-9 absolute).
    /// </summary>
    static double[] OnGrid(double[] target,double[] axis,double[] response){var(a,b)=Ascending(axis,response);double tolerance=1e-9*Math.Max(1,Math.Abs(target[^1]-target[0]));
        // A spectrum narrower than the training grid throws here, and FitPipeline's callers then
        // record the candidate as failed.
        if(a[0]>target[0]+tolerance||a[^1]<target[^1]-tolerance)throw new ArgumentException("Spectrum does not cover the frozen training ppm support; no missing-feature filling or extrapolation.");
        // One forward scan in which i only advances; the clamp on t reuses edge values for targets
        // inside the tolerance margin instead of extrapolating. Example: source ppm [0, 1, 2] with
        // values [0, 10, 20] and target 1.5 give i=1, t=0.5 and output 15.
        var output=new double[target.Length];int i=0;for(int k=0;k<target.Length;k++){while(i<a.Length-2&&a[i+1]<target[k])i++;double t=Math.Clamp((target[k]-a[i])/(a[i+1]-a[i]),0,1);output[k]=b[i]*(1-t)+b[i+1]*t;}return output;}
    /// <summary>
    /// Mode none returns the input array itself; any other mode, which validation limits to l2,
    /// divides by the Euclidean norm and throws on a zero, tiny or overflowing norm.
    /// </summary>
    static double[] Normalize(double[] y,string mode){if(mode=="none")return y;double scale=Math.Sqrt(y.Sum(v=>v*v));if(!double.IsFinite(scale)||scale<=1e-100)throw new ArgumentException("L2 normalization is undefined for a null/overflow spectrum; no fabricated normalized signal.");return y.Select(v=>v/scale).ToArray();}
    /// <summary>
    /// Finds the integer-bin shift that maximizes the Pearson correlation with the reference over
    /// the interior indices, from maxShift to length-maxShift-1, so every tried shift reads inside
    /// the array. Dividing by the largest absolute deviation leaves the correlation unchanged and
    /// keeps the sums from overflowing.
    /// </summary>
    static (double[] aligned,int shift)Align(double[] y,double[] reference,int maxShift){int best=0;double bestScore=double.NegativeInfinity;double ryMean=reference.Average(),yMean=y.Average(),rScale=Math.Max(1e-200,reference.Max(v=>Math.Abs(v-ryMean))),yScale=Math.Max(1e-200,y.Max(v=>Math.Abs(v-yMean)));
        // Shifts are tried in the order 0, -1, 1, -2, 2, … and replace the best only when better
        // by more than 1e-14, so ties keep the smallest shift. Output index i takes y[i+best] with
        // clamped indices, repeating edge values; best=2 moves every feature two bins toward lower
        // indices.
        foreach(int shift in Enumerable.Range(-maxShift,maxShift*2+1).OrderBy(Math.Abs).ThenBy(s=>s)){double num=0,rr=0,yy=0;for(int i=maxShift;i<y.Length-maxShift;i++){double a=(reference[i]-ryMean)/rScale,b=(y[i+shift]-yMean)/yScale;num+=a*b;rr+=a*a;yy+=b*b;}double score=rr>0&&yy>0?num/Math.Sqrt(rr*yy):double.NegativeInfinity;if(score>bestScore+1e-14){bestScore=score;best=shift;}}return(Enumerable.Range(0,y.Length).Select(i=>y[Math.Clamp(i+best,0,y.Length-1)]).ToArray(),best);}
    /// <summary>
    /// Fits one candidate on the given rows and returns frozen preprocessing plus coefficients;
    /// PredictNumeric replays exactly these steps from the stored values alone.
    /// </summary>
    static Fit FitPipeline(SpectralMnRequest request,int[] rows,SpectralMnCandidate candidate,System.Threading.CancellationToken ct)
    {ct.ThrowIfCancellationRequested();if(rows.Length<2)throw new ArgumentException("At least two training observations are required inside each grouped fold.");
        // The common grid is the first training sample's ppm in ascending order; every training
        // spectrum is interpolated onto it and must cover its range.
        var train=rows.Select(i=>request.Samples[i]).ToArray();var axis=Ascending(train[0].Ppm,train[0].SignedSpectrum).Item1;var raw=train.Select(s=>OnGrid(axis,s.Ppm,s.SignedSpectrum)).ToArray();
        // The mean raw training spectrum is the alignment reference, stored so predictions align
        // against the same target.
        var overallRaw=Enumerable.Range(0,axis.Length).Select(j=>raw.Average(row=>row[j])).ToArray();var processed=new double[raw.Length][];var shifts=new int[raw.Length];
        // Alignment precedes normalization; under l2 a spectrum with zero norm throws here.
        for(int i=0;i<raw.Length;i++){ct.ThrowIfCancellationRequested();var a=candidate.Align?Align(raw[i],overallRaw,candidate.MaximumAlignmentBins):(raw[i],0);processed[i]=Normalize(a.Item1,candidate.Normalization);shifts[i]=a.Item2;}
        // Only grid points inside at least one declared region can become features, while
        // alignment and normalization use the whole grid.
        var eligible=Enumerable.Range(0,axis.Length).Where(j=>request.Domain.Regions.Any(r=>axis[j]>=r.MinimumPpm&&axis[j]<=r.MaximumPpm)).ToArray();
        // Sample variance with n-1; the two-row minimum keeps the divisor positive.
        var means=Enumerable.Range(0,axis.Length).Select(j=>processed.Average(r=>r[j])).ToArray();var variances=Enumerable.Range(0,axis.Length).Select(j=>processed.Sum(r=>Math.Pow(r[j]-means[j],2))/(processed.Length-1)).ToArray();
        // Points with variance at or below max(1e-200, 1e-12 × largest eligible variance) are
        // treated as constant and dropped; the rest are ranked by variance, ties by position.
        double maxVar=eligible.Length==0?0:eligible.Max(j=>variances[j]);var ordered=eligible.Where(j=>variances[j]>Math.Max(1e-200,maxVar*1e-12)).OrderByDescending(j=>variances[j]).ThenBy(j=>j).ToArray();
        // Frozen training-only selected-variation dimension; validation/external never influences indices or scales.
        int count=Math.Max(1,(int)Math.Ceiling(ordered.Length*candidate.VarianceFraction));var indices=ordered.Take(count).OrderBy(j=>j).ToArray();
        // Before this check the kept count is at least one and rounds up: 40 ranked points with
        // fraction 0.25 keep 10, 3 points with 0.1 keep 1, and the kept indices are re-sorted by
        // position. Only an empty ranking leaves no index and throws here.
        if(indices.Length==0)throw new ArgumentException("No training-only spectral variation in the declared regions; spectral Mn is not identifiable from a null/constant spectrum.");
        // With AutoScale each feature is divided by its training standard deviation; otherwise it
        // is only centered.
        var selectedMean=indices.Select(j=>means[j]).ToArray();var scale=indices.Select(j=>candidate.AutoScale?Math.Sqrt(variances[j]):1).ToArray();
        // x is the standardized training matrix, later stored in the model as the distance
        // reference; the response is the reference converted by Mass.
        var x=processed.Select(r=>indices.Select((j,k)=>(r[j]-selectedMean[k])/scale[k]).ToArray()).ToArray();var yRaw=train.Select(s=>Mass(s.Mn,request.Metadata.MassUnit)).ToArray();
        // The response is centered on its training mean, which becomes the intercept; the mean
        // method keeps all-zero coefficients, so it always predicts that mean and serves as the
        // baseline comparator.
        double intercept=yRaw.Average();var y=yRaw.Select(v=>v-intercept).ToArray();int effective=0;double[] beta;switch(candidate.Method)
        {case "mean":beta=new double[indices.Length];break;case "ridge":beta=Ridge(x,y,candidate.RidgePenalty,ct);break;case "pls1":(beta,effective)=Pls(x,y,candidate.Components,ct);break;default:throw new ArgumentException("Unsupported experimental spectral regression.");
        }
        // Nonfinite coefficients throw InvalidOperationException, which the callers catch as a
        // candidate failure.
        if(beta.Any(v=>!double.IsFinite(v)))throw new InvalidOperationException("Nonfinite spectral regression coefficients; fit is not retained.");
        // Stores everything PredictNumeric needs: grid, alignment reference and settings, feature
        // indices, means and scales.
        return new(new(){CanonicalAscendingPpm=axis,TrainingAlignmentReference=overallRaw,FeatureIndices=indices,TrainingFeatureMean=selectedMean,TrainingFeatureScale=scale,TrainingAlignmentShifts=shifts,Normalization=candidate.Normalization,AutoScale=candidate.AutoScale,Align=candidate.Align,MaximumAlignmentBins=candidate.MaximumAlignmentBins,VarianceFraction=candidate.VarianceFraction},beta,intercept,effective,x);
    }
    /// <summary>
    /// Replays the frozen pipeline on a new spectrum: interpolate onto the training grid, align
    /// against the stored reference, normalize, standardize with the stored mean and scale, then
    /// add the intercept to the dot product. It returns the standardized features for the distance
    /// check and the chosen shift.
    /// </summary>
    static NumericPrediction PredictNumeric(Fit fit,double[] axis,double[] signedSpectrum,System.Threading.CancellationToken ct)
    {ct.ThrowIfCancellationRequested();var pre=fit.Preprocessing;var grid=OnGrid(pre.CanonicalAscendingPpm,axis,signedSpectrum);var aligned=pre.Align?Align(grid,pre.TrainingAlignmentReference,pre.MaximumAlignmentBins):(grid,0);
        var processed=Normalize(aligned.Item1,pre.Normalization);var features=pre.FeatureIndices.Select((j,k)=>(processed[j]-pre.TrainingFeatureMean[k])/pre.TrainingFeatureScale[k]).ToArray();
        // A nonfinite value or feature throws instead of returning a number.
        double value=fit.Intercept+Dot(features,fit.Coefficients);if(!double.IsFinite(value)||features.Any(v=>!double.IsFinite(v)))throw new InvalidOperationException("Nonfinite spectral prediction.");
        return new(value,features,aligned.Item2);
    }
    /// <summary>
    /// Runs over a's length, so b must be at least as long.
    /// </summary>
    static double Dot(double[] a,double[] b){double result=0;for(int i=0;i<a.Length;i++)result+=a[i]*b[i];return result;}
    /// <summary>
    /// Ridge in dual form: solves (XXᵀ + λI)α = y, an n×n system over training rows, then β = Xᵀα,
    /// which equals the primal ridge solution and stays small when features outnumber rows. λ &gt;
    /// 0, enforced by ValidateRequest, keeps the system positive definite.
    /// </summary>
    static double[] Ridge(double[][] x,double[] y,double lambda,System.Threading.CancellationToken ct){int n=x.Length,m=x[0].Length;double[][] xx=Enumerable.Range(0,n).Select(_=>new double[n]).ToArray();
        // Only the lower triangle is computed; each dot product fills both symmetric entries.
        for(int i=0;i<n;i++){ct.ThrowIfCancellationRequested();for(int j=0;j<=i;j++)xx[i][j]=xx[j][i]=Dot(x[i],x[j])+(i==j?lambda:0);}var alpha=Solve(xx,y,ct);var beta=new double[m];for(int j=0;j<m;j++)for(int i=0;i<n;i++)beta[j]+=x[i][j]*alpha[i];return beta;}
    /// <summary>
    /// PLS1 by successive deflation: each component takes the normalized direction Xᵀr, which has
    /// the largest covariance with the current residual, forms scores, loadings and a response
    /// coefficient, then removes that component from both X and the residual.
    /// </summary>
    static (double[] beta,int EffectiveComponents)Pls(double[][] source,double[] response,int requested,System.Threading.CancellationToken ct)
    {int n=source.Length,m=source[0].Length;var x=source.Select(row=>row.ToArray()).ToArray();var residual=response.ToArray();var weights=new List<double[]>();var loadings=new List<double[]>();var regression=new List<double>();
        // Energies of the original data set the scale of the relative stopping thresholds below;
        // the 1e-200 floor keeps the thresholds positive for all-zero input.
        double responseEnergy=Math.Max(1e-200,Dot(response,response)),sourceEnergy=Math.Max(1e-200,source.Sum(row=>Dot(row,row)));
        // At most the requested count, n-1 and m components, since centered rows span at most n-1
        // directions.
        for(int component=0;component<Math.Min(requested,Math.Min(n-1,m));component++)
        {ct.ThrowIfCancellationRequested();var w=new double[m];for(int j=0;j<m;j++)for(int i=0;i<n;i++)w[j]+=x[i][j]*residual[i];double norm=Math.Sqrt(Dot(w,w));if(!double.IsFinite(norm)||norm<=Math.Sqrt(responseEnergy*sourceEnergy)*1e-14)break;
            // Stops when the scores of the normalized weight carry negligible energy relative to
            // the data.
            for(int j=0;j<m;j++)w[j]/=norm;var score=x.Select(row=>Dot(row,w)).ToArray();double scoreEnergy=Dot(score,score);if(scoreEnergy<=sourceEnergy*1e-24)break;
            // Loading p = Xᵀt/(tᵀt) and coefficient q = rᵀt/(tᵀt) are the least-squares
            // projections of X and of the residual onto the score t.
            var p=new double[m];for(int j=0;j<m;j++)for(int i=0;i<n;i++)p[j]+=x[i][j]*score[i]/scoreEnergy;double q=Dot(residual,score)/scoreEnergy;
            weights.Add(w);loadings.Add(p);regression.Add(q);
            // Deflation works on the copies x and residual, leaving source and response untouched
            // for the energy thresholds.
            for(int i=0;i<n;i++){residual[i]-=score[i]*q;for(int j=0;j<m;j++)x[i][j]-=score[i]*p[j];}
            // Stops once the residual holds less than 1e-20 of the original response energy.
            if(Dot(residual,residual)<=responseEnergy*1e-20)break;
        }
        // Converts to feature-space coefficients as β = W(PᵀW)⁻¹q, where entry (i, j) of the small
        // matrix is pᵢ·wⱼ. With no component the coefficients stay zero, which means an
        // intercept-only prediction.
        int effective=weights.Count;var beta=new double[m];if(effective==0)return(beta,0);var inner=Solve(Enumerable.Range(0,effective).Select(i=>Enumerable.Range(0,effective).Select(j=>Dot(loadings[i],weights[j])).ToArray()).ToArray(),regression.ToArray(),ct);
        for(int j=0;j<m;j++)for(int i=0;i<effective;i++)beta[j]+=weights[i][j]*inner[i];return(beta,effective);}
    /// <summary>
    /// Gaussian elimination with partial pivoting on an augmented copy, then back substitution. A
    /// pivot at or below 1e-14 of the largest absolute matrix entry counts as singular and throws
    /// InvalidOperationException, which reaches the candidate-failure handlers through FitPipeline.
    /// </summary>
    static double[] Solve(double[][] matrix,double[] rhs,System.Threading.CancellationToken ct)
    {int n=rhs.Length;var a=matrix.Select((row,i)=>row.Append(rhs[i]).ToArray()).ToArray();double scale=Math.Max(1e-200,matrix.SelectMany(r=>r).Max(Math.Abs));
        for(int k=0;k<n;k++){ct.ThrowIfCancellationRequested();int pivot=Enumerable.Range(k,n-k).MaxBy(i=>Math.Abs(a[i][k]));if(!double.IsFinite(a[pivot][k])||Math.Abs(a[pivot][k])<=scale*1e-14)throw new InvalidOperationException("Singular spectral regression normal system; no hidden solver substitution.");(a[k],a[pivot])=(a[pivot],a[k]);
            // Swapping exchanged row references of the augmented copy, so the input matrix keeps
            // its order.
            for(int r=k+1;r<n;r++){double factor=a[r][k]/a[k][k];for(int c=k;c<=n;c++)a[r][c]-=factor*a[k][c];}}
        var beta=new double[n];for(int k=n-1;k>=0;k--){double sum=a[k][n];for(int c=k+1;c<n;c++)sum-=a[k][c]*beta[c];beta[k]=sum/a[k][k];}return beta;}
    /// <summary>
    /// Root-mean-square per-feature difference rather than plain Euclidean distance; dividing by
    /// the count makes it independent of how many features were kept. Example: differences 3 and 4
    /// give sqrt((9+16)/2) ≈ 3.54.
    /// </summary>
    static double Distance(double[] a,double[] b)=>Math.Sqrt(Enumerable.Range(0,a.Length).Average(i=>Math.Pow(a[i]-b[i],2)));
    /// <summary>
    /// Public prediction: the model is validated first, which can mean a full rebuild when its hash
    /// is not cached; the query is validated, and both are snapshotted before PredictCore.
    /// </summary>
    public static SpectralMnPrediction Predict(SpectralMnModel model,SpectralMnQuery query,System.Threading.CancellationToken cancellationToken=default)
    {cancellationToken.ThrowIfCancellationRequested();ValidateModel(model,cancellationToken);ValidateQuery(query);var m=model.Snapshot(cancellationToken);var q=query.Snapshot();
        return PredictCore(m,q,cancellationToken);}
    /// <summary>
    /// Applies domain controls, then computes the prediction; any control withholds the value and
    /// interval and yields a blocked status listing the reasons. Build calls it directly on its own
    /// samples.
    /// </summary>
    static SpectralMnPrediction PredictCore(SpectralMnModel model,SpectralMnQuery query,System.Threading.CancellationToken ct)
    {ct.ThrowIfCancellationRequested();var c=model.Input.Metadata;var q=query.Metadata;var d=model.Input.Domain;var controls=new List<string>();
        // Real and synthetic models and queries never mix: the QA flag and the declared origin
        // must both match.
        if(model.SyntheticQaOnly!=query.SyntheticQaOnly||q.Origin!=c.Origin)controls.Add("real/synthetic-origin-incompatible");
        // Each metadata field must match exactly with ordinal, case-sensitive comparison, and
        // every mismatch adds its own control, so a report lists all of them.
        foreach(var (name,a,b) in new[]{("family",c.Family,q.Family),("architecture",c.Architecture,q.Architecture),("solvent",c.Solvent,q.Solvent),("nucleus",c.Nucleus,q.Nucleus),("instrument",c.Instrument,q.Instrument),("protocol",c.Protocol,q.Protocol),("molecular-target",c.Target,q.Target),("reference-mass-scale",c.MassReferenceScale,q.MassReferenceScale),("reference-mass-interpretation",c.MassReferenceInterpretation,q.MassReferenceInterpretation),("spectral-unit",c.SpectrumUnit,q.SpectrumUnit)})if(!Same(a,b))controls.Add(name+"-incompatible");
        if(!Same(query.ConcentrationUnit,d.ConcentrationUnit))controls.Add("concentration-unit-incompatible");
        // Temperature and concentration bounds are inclusive.
        if(query.TemperatureK<d.MinimumTemperatureK||query.TemperatureK>d.MaximumTemperatureK)controls.Add("temperature-outside-declared-domain");
        if(query.Concentration<d.MinimumConcentration||query.Concentration>d.MaximumConcentration)controls.Add("concentration-outside-declared-domain");
        NumericPrediction? result=null;double? distance=null;
        // Spectral processing runs only when metadata and conditions pass, so metadata-blocked
        // predictions report no distance or shift.
        if(controls.Count==0)
        {try
            {
                // Rebuilds the internal Fit from stored model fields so training and prediction
                // share one PredictNumeric path.
                var fit=new Fit(model.Preprocessing,model.Coefficients,model.InterceptGPerMol,model.EffectivePlsComponents,model.TrainingStandardizedFeatures);
                // Processing failures, such as a spectrum not covering the training grid, become a
                // control carrying the exception message rather than an exception for the caller.
                result=PredictNumeric(fit,query.Ppm,query.SignedSpectrum,ct);
                // Distance to the nearest training spectrum in standardized feature space,
                // compared with the radius set in Build.
                distance=model.TrainingStandardizedFeatures.Min(f=>Distance(result.Features,f));
                if(distance>model.MaximumNearestTrainingDistance)controls.Add("spectral-distance-outside-training-domain");
                // Tolerance of 1e-10 of the largest training mass, at least 1e-10, so values at
                // the training extremes survive rounding. Example: a training range of 1200–4610
                // blocks 1199.9 and 4610.1, and any value at or below 0 is blocked regardless.
                var support=1e-10*Math.Max(1,model.MaximumTrainingMnGPerMol);
                if(result.Value<=0||result.Value<model.MinimumTrainingMnGPerMol-support||result.Value>model.MaximumTrainingMnGPerMol+support)
                    controls.Add("predicted-Mn-outside-training-reference-support-no-extrapolation");
            }
            catch(Exception ex) when(ex is ArgumentException or InvalidOperationException){controls.Add("spectral-processing-failed: "+ex.Message);}
        }
        // Admitted only with no controls and a computed result; distance and shift are still
        // reported when a distance or support control blocked the value.
        bool admitted=controls.Count==0&&result is not null;
        // Null unless the model's calibration admitted an interval, in which case the bounds below
        // are null too.
        double? half=admitted?model.Uncertainty.PredictionHalfWidthGPerMol:null;
        // The lower bound is clamped at 0; StandardUncertaintyGPerMol is always null, matching the
        // report text that the conformal half-width is not turned into a standard deviation.
        var prediction=new SpectralMnPrediction{ModelRevision=model.Revision,ModelHash=model.IntegrityHash,Model=model,QueryHash=ScientificReliability.Hash(query),Query=query,EngineHash=ScientificCheckpoint.EngineFingerprint,
            PredictedMnGPerMol=admitted?result!.Value:null,LowerMnGPerMol=half is null?null:Math.Max(0,result!.Value-half.Value),UpperMnGPerMol=half is null?null:result!.Value+half.Value,
            StandardUncertaintyGPerMol=null,NearestTrainingDistance=distance,AlignmentShiftBins=result?.Shift??0,Status=admitted?"predicted-experimental":"blocked-outside-domain-or-input",
            UncertaintyStatus=admitted?model.Uncertainty.Status:"unknown",SyntheticQaOnly=model.SyntheticQaOnly,Controls=[.. controls],Notice=model.SyntheticQaOnly?"Synthetic software QA only; never apply to a real sample.":
                "Experimental prediction of independent reference-defined number-average Mn; not diffusion-derived mass, chemical identification or validated absolute Mn."};
        return prediction;}

    /// <summary>
    /// Validates the prediction, which revalidates its model and recomputes it, then compares a
    /// snapshot of it with a record copy of the diffusion input.
    /// </summary>
    public static SpectralMnDisagreement Compare(SpectralMnPrediction prediction,SpectralMnDiffusionComparison diffusion)
    {ValidatePrediction(prediction);return CompareCore(prediction.Snapshot(),diffusion with{});}
    /// <summary>
    /// Compares a spectral prediction with a diffusion-derived Mn for the same sample;
    /// ValidateDisagreement reruns it to reproduce stored results, so it must stay deterministic.
    /// </summary>
    static SpectralMnDisagreement CompareCore(SpectralMnPrediction p,SpectralMnDiffusionComparison d)
    {if(d is null)throw new ArgumentException("A documented diffusion Mn comparison is required.");
     // The diffusion estimate is converted with Mass, while uncertainty and interval limits are
     // multiplied by Mass(1, unit), the unit's scale factor.
     double diffusionMass=Mass(d.Mn,d.MassUnit),diffusionMassUncertaintyScale=Mass(1,d.MassUnit);
     // Optional inputs must be finite when present: a nonnegative uncertainty and lower limit and
     // a positive upper limit; null means unknown and is allowed.
     if(d.StandardUncertainty is {} u&&(!double.IsFinite(u)||u<0)||d.LowerMn is {} l&&(!double.IsFinite(l)||l<0)||d.UpperMn is {} up&&(!double.IsFinite(up)||up<=0)||d.SharedCovarianceGPerMolSquared is {} cov&&!double.IsFinite(cov))throw new ArgumentException("Finite documented uncertainty/interval/covariance inputs required; unknown stays null.") ;
     // Limits come as a pair, ordered, and after scaling must bracket the estimate. Example:
     // estimate 2000 with limits 1800 and 2200 in the same unit passes, while limits 2100–2300
     // throw.
     if(d.LowerMn is not null!=(d.UpperMn is not null)||d.LowerMn>d.UpperMn||d.LowerMn*diffusionMassUncertaintyScale>diffusionMass||d.UpperMn*diffusionMassUncertaintyScale<diffusionMass)throw new ArgumentException("Both ordered diffusion interval limits must include its estimate.");
        // Mismatches become controls that make the result not comparable instead of throwing; a
        // blocked spectral prediction is one of them.
        var controls=new List<string>();var m=p.Query.Metadata;if(p.Status!="predicted-experimental"||p.PredictedMnGPerMol is null)controls.Add("spectral-prediction-not-admitted");
        if(p.SyntheticQaOnly)controls.Add("synthetic-QA-model-not-experimental-diffusion-comparator");
        // The diffusion record must name the same sample and population and the same family, scale
        // and acquisition metadata as the spectral query.
        foreach(var (name,a,b) in new[]{("sample",d.SampleId,p.Query.SampleId),("population",d.PopulationId,p.Query.PopulationId),("family",d.Family,m.Family),("architecture",d.Architecture,m.Architecture),("target",d.Target,m.Target),("reference-scale",d.MassReferenceScale,m.MassReferenceScale),("reference-interpretation",d.MassReferenceInterpretation,m.MassReferenceInterpretation),("solvent",d.Solvent,m.Solvent),("nucleus",d.Nucleus,m.Nucleus),("instrument",d.Instrument,m.Instrument),("protocol",d.Protocol,m.Protocol),("concentration-unit",d.ConcentrationUnit,p.Query.ConcentrationUnit)})if(!Same(a,b))controls.Add(name+"-incompatible");
        // Same-domain review is an explicit flag, and temperature and concentration must match the
        // query within 1e-9 and 1e-12.
        if(!d.SameDomainReviewed||!double.IsFinite(d.TemperatureK)||!double.IsFinite(d.Concentration)||Math.Abs(d.TemperatureK-p.Query.TemperatureK)>1e-9||Math.Abs(d.Concentration-p.Query.Concentration)>1e-12)controls.Add("same-acquisition-domain-not-reviewed");
        if(!d.SameObjectiveReviewed||!d.NumberAverageWeightingReviewed||!d.ArchitectureApplicabilityReviewed)controls.Add("same-number-average-objective-or-architecture-not-reviewed");
        if(string.IsNullOrWhiteSpace(d.CalibrationRevision)||string.IsNullOrWhiteSpace(d.CalibrationEvidence))controls.Add("diffusion-family-calibration-not-documented");
        // Interval overlap is judged only with no controls, both intervals present, interval
        // evidence, and a reviewed, documented shared covariance.
        bool intervalsAvailable=controls.Count==0&&p.LowerMnGPerMol is not null&&p.UpperMnGPerMol is not null&&d.LowerMn is not null&&!string.IsNullOrWhiteSpace(d.IntervalEvidence)&&d.SharedCovarianceReviewed&&!string.IsNullOrWhiteSpace(d.SharedCovarianceEvidence);
        // Closed intervals overlap when the spectral lower bound is at most the scaled diffusion
        // upper limit and the spectral upper bound is at least the scaled lower limit; e.g. [1900,
        // 2300] and [2250, 2600] overlap.
        bool? overlap=intervalsAvailable?p.LowerMnGPerMol<=d.UpperMn!.Value*diffusionMassUncertaintyScale&&p.UpperMnGPerMol>=d.LowerMn!.Value*diffusionMassUncertaintyScale:null;
        double? z=null;
        // z needs spectral and diffusion standard uncertainties and a reviewed covariance; the
        // variance of the difference is σs² + σd² − 2·cov, and |cov| above σs·σd breaks the
        // Cauchy–Schwarz bound and throws. Example: σs=60, σd=80 and cov=0 give variance 10000, so
        // a difference of 150 gives z=1.5. Zero variance leaves z null.
        if(controls.Count==0&&p.StandardUncertaintyGPerMol is {} sigma&&d.StandardUncertainty is {} difUnit&&d.SharedCovarianceGPerMolSquared is {} covariance&&d.SharedCovarianceReviewed&&!string.IsNullOrWhiteSpace(d.SharedCovarianceEvidence))
        {double variance=sigma*sigma+difUnit*diffusionMassUncertaintyScale*difUnit*diffusionMassUncertaintyScale-2*covariance;if(Math.Abs(covariance)>sigma*difUnit*diffusionMassUncertaintyScale+1e-12||variance<0)throw new ArgumentException("Shared covariance is incompatible with marginal standard uncertainties.");if(variance>0)z=(p.PredictedMnGPerMol!.Value-diffusionMass)/Math.Sqrt(variance);}
        // Documented marginal-interval overlap, when joint dependence is reviewed, is the only reported inference wording.
        string status=controls.Count!=0?"not-comparable":intervalsAvailable?overlap==true?"calibrated-interval-overlap-requires-review":"calibrated-interval-disagreement-requires-review":"uncalibrated-difference-requires-review";
        // The difference is reported whenever no control fired, even without intervals.
        return new(){SpectralPredictionRevision=p.Revision,ModelRevision=p.ModelRevision,ModelHash=p.ModelHash,EngineHash=ScientificCheckpoint.EngineFingerprint,Prediction=p,Diffusion=d,Status=status,
            DifferenceGPerMol=controls.Count==0?p.PredictedMnGPerMol!.Value-diffusionMass:null,StandardizedDifference=z,IntervalsOverlap=overlap,Controls=[.. controls],
            Notice=intervalsAvailable?"Overlap of separately documented intervals is a calibrated discrepancy screen, not a joint hypothesis-test p-value or proof of equal molecular targets; dependence review remains explicit.":
                "No statistical significance is invented. Unknown spectral standard uncertainty stays unknown; conformal half-width is not divided by 1.96. Molecular target, population and family calibration must match."};}
    /// <summary>
    /// Language codes starting with en in any case give English with en-US number formatting;
    /// anything else, null included, gives Spanish with es-ES formatting and its comma decimal
    /// separator.
    /// </summary>
    static (bool english,CultureInfo culture)ReportCulture(string? language)=>language?.StartsWith("en",StringComparison.OrdinalIgnoreCase)==true?(true,CultureInfo.GetCultureInfo("en-US")):(false,CultureInfo.GetCultureInfo("es-ES"));
    /// <summary>
    /// Text report of a validated model, where validation may rebuild it first; Number prints six
    /// significant digits in the report culture and unknown or desconocido for null.
    /// </summary>
    public static string Describe(SpectralMnModel model,string language="en")
    {ValidateModel(model);var (en,culture)=ReportCulture(language);string Number(double? n)=>n.HasValue?n.Value.ToString("G6",culture)??(en?"unknown":"desconocido"):(en?"unknown":"desconocido");
     // Each line below chooses its English or Spanish text from the same flag.
     var builder=new StringBuilder();
        builder.AppendLine(en?"EXPERIMENTAL · spectral prediction of reference-defined Mn":"EXPERIMENTAL · predicción espectral de Mn definido por la referencia");
        builder.AppendLine(model.SyntheticQaOnly?en?"SYNTHETIC SOFTWARE QA ONLY · not an experimental model":"SÓLO QA SINTÉTICA DE SOFTWARE · no es un modelo experimental":en?"Documented real-data experimental fit · no experimental validation claimed":"Ajuste experimental con datos reales documentados · no se afirma validación experimental");
        // Prints the revision and integrity hash so a report can be matched to the stored model.
        builder.AppendLine($"{(en?"Revision":"Revisión")}: {model.Revision} · SHA-256 {model.IntegrityHash}");
        builder.AppendLine($"{(en?"Family / architecture / reference scale":"Familia / arquitectura / escala de referencia")}: {model.Input.Metadata.Family} / {model.Input.Metadata.Architecture} / {model.Input.Metadata.MassReferenceScale}");
        builder.AppendLine($"{(en?"Selected candidate":"Candidata seleccionada")}: {model.SelectedCandidate.Id} · {model.SelectedCandidate.Method} · {(en?"effective PLS latent dimensions":"dimensiones latentes PLS efectivas")} {model.EffectivePlsComponents}");
        builder.AppendLine($"{(en?"Execution / convergence / noise / identifiability / experimental validation":"Ejecución / convergencia / ruido / identificabilidad / validación experimental")}: {model.ExecutionStatus} / {model.ConvergenceStatus} / {model.NoiseCompatibility} / {model.Identifiability} / {model.ExperimentalValidation}");
        builder.AppendLine(en?"Nested connected-group validation: preparation, synthesis or lot links stay together; all fitted preprocessing is training-only.":"Validación anidada por grupos conectados: los enlaces de preparación, síntesis o lote se conservan juntos; todo preprocesado ajustado usa sólo entrenamiento.");
        // Lists only outer nested, outer fixed-candidate and external scores; inner-selection
        // scores stay in the model but out of the report.
        foreach(var score in model.Scores.Where(s=>s.Scope is "outer-nested-procedure" or "outer-fixed-candidate" or "external-eligible-only"))builder.AppendLine($"{score.Scope} · {score.CandidateId}: RMSE {Number(score.RmseGPerMol)} g/mol · bias {Number(score.BiasGPerMol)} g/mol · groups {score.Groups} · {score.Status}");
        // The printed range is the training reference support that PredictCore enforces.
        builder.AppendLine($"{(en?"Prediction support":"Soporte de predicción")}: {Number(model.MinimumTrainingMnGPerMol)}…{Number(model.MaximumTrainingMnGPerMol)} g/mol; {(en?"extrapolation blocked":"extrapolación bloqueada")}.");
        builder.AppendLine($"{(en?"Uncertainty":"Incertidumbre")}: {model.Uncertainty.Status}; {(en?"interval half-width":"semiamplitud del intervalo")} {Number(model.Uncertainty.PredictionHalfWidthGPerMol)} g/mol; {(en?"standard uncertainty":"incertidumbre típica")} {Number(model.Uncertainty.PredictionStandardUncertaintyGPerMol)}.");
        builder.AppendLine($"{(en?"Calibration groups eligible / total / blocked":"Grupos de calibración admisibles / total / bloqueados")}: {model.Uncertainty.CalibrationGroups} / {model.Uncertainty.CalibrationTotalGroups} / {model.Uncertainty.CalibrationBlockedGroups}");
        // Coverage and Wilson bounds print as unknown when no interval or no eligible external
        // group existed.
        builder.AppendLine($"{(en?"External groups evaluated / total / blocked":"Grupos externos evaluados / total / bloqueados")}: {model.Uncertainty.ExternalEvaluatedGroups} / {model.Uncertainty.ExternalTotalGroups} / {model.Uncertainty.ExternalBlockedGroups}; {(en?"eligible-group coverage":"cobertura de grupos admisibles")} {Number(model.Uncertainty.ExternalGroupCoverage)}; Wilson 95% [{Number(model.Uncertainty.ExternalCoverageWilsonLower)}, {Number(model.Uncertainty.ExternalCoverageWilsonUpper)}].");
        builder.AppendLine(en?"The conformal interval is conditioned on exchangeable admitted independent groups and observed reference Mn, not an estimate of Gaussian sigma or true Mn with unknown reference error.":"El intervalo conforme está condicionado a grupos independientes admisibles intercambiables y al Mn observado de referencia; no estima sigma gaussiana ni Mn verdadero con error de referencia desconocido.");
        builder.AppendLine(en?"Predictive spectral regions (statistical coefficients, not causal assignments):":"Regiones espectrales predictivas (coeficientes estadísticos, no asignaciones causales):");
        // Regions print only the absolute coefficient sum; the signed sum stays in the model.
        foreach(var region in model.PredictiveRegions)builder.AppendLine($"δ {Number(region.MinimumPpm)}…{Number(region.MaximumPpm)} ppm · |β| {Number(region.AbsoluteCoefficientSum)}");
        builder.AppendLine(en?"Alignment and optional L2 normalization can use the whole frozen ppm support; a listed region is not an isolated influence.":"La alineación y normalización L2 opcional pueden usar todo el soporte ppm congelado; una región listada no es una influencia aislada.");
        builder.AppendLine(en?"No accepted diffusion results or historical calibrations are changed. PLS factors are not chemical components. Unknown sources remain unknown.":"No se cambian resultados de difusión aceptados ni calibraciones históricas. Los factores PLS no son componentes químicos. Las fuentes desconocidas siguen desconocidas.");return builder.ToString();}
    /// <summary>
    /// English uses the prediction's stored notice, while the Spanish text is picked from
    /// SyntheticQaOnly because the stored notice is English.
    /// </summary>
    public static string Describe(SpectralMnPrediction prediction,string language="en"){ValidatePrediction(prediction);var (en,culture)=ReportCulture(language);string Number(double? n)=>n.HasValue?n.Value.ToString("G6",culture)??(en?"unknown":"desconocido"):(en?"unknown":"desconocido");return string.Join(Environment.NewLine,
        en?"EXPERIMENTAL · reference-defined spectral Mn prediction":"EXPERIMENTAL · predicción espectral de Mn definido por la referencia",
        $"{(en?"Sample / population":"Muestra / población")}: {prediction.Query.SampleId} / {prediction.Query.PopulationId}",
        $"{(en?"Status":"Estado")}: {prediction.Status}; Mn {Number(prediction.PredictedMnGPerMol)} g/mol; {(en?"interval":"intervalo")} [{Number(prediction.LowerMnGPerMol)}, {Number(prediction.UpperMnGPerMol)}] g/mol",
        $"{(en?"Standard uncertainty":"Incertidumbre típica")}: {Number(prediction.StandardUncertaintyGPerMol)}; {prediction.UncertaintyStatus}",
        $"{(en?"Model revision / reference scale":"Revisión del modelo / escala de referencia")}: {prediction.ModelRevision} / {prediction.Query.Metadata.MassReferenceScale}",
        en?"The interval is not converted to Gaussian sigma. Out-of-domain cases are blocked, not extrapolated.":"El intervalo no se convierte en sigma gaussiana. Los casos fuera del dominio se bloquean, no se extrapolan.",
        string.Join(Environment.NewLine,prediction.Controls),
        en?prediction.Notice:prediction.SyntheticQaOnly?"Sólo QA sintética de software; nunca se aplica a una muestra real.":"Predicción experimental del Mn promedio numérico definido por una referencia independiente; no es masa derivada de difusión, identificación química ni Mn absoluto validado.");}
    /// <summary>
    /// Overlap prints True or False from bool.ToString, or unknown when null; the Spanish notice
    /// depends on whether overlap was computed, which mirrors the choice between the two English
    /// notices.
    /// </summary>
    public static string Describe(SpectralMnDisagreement disagreement,string language="en"){ValidateDisagreement(disagreement);var (en,culture)=ReportCulture(language);string Number(double? n)=>n.HasValue?n.Value.ToString("G6",culture)??(en?"unknown":"desconocido"):(en?"unknown":"desconocido");return string.Join(Environment.NewLine,
        en?"EXPERIMENTAL · spectral/diffusion Mn discrepancy review":"EXPERIMENTAL · revisión de discrepancia Mn espectral/difusión",(en?"Status":"Estado")+ ": " +disagreement.Status,
        $"ΔMn {Number(disagreement.DifferenceGPerMol)} g/mol; z {Number(disagreement.StandardizedDifference)}; {(en?"interval overlap":"solapamiento de intervalos")}: {disagreement.IntervalsOverlap?.ToString() ?? (en?"unknown":"desconocido")}",
        en?"Only the same sample, molecular population, number-average objective, reference scale and documented applicable domain may be compared.":"Sólo se comparan la misma muestra, población molecular, objetivo promedio numérico, escala de referencia y dominio aplicable documentado.",
        string.Join(Environment.NewLine,disagreement.Controls),
        en?disagreement.Notice:disagreement.IntervalsOverlap.HasValue?"El solapamiento de intervalos documentados por separado es un control calibrado de discrepancia, no un valor p de una prueba conjunta ni prueba de objetivos moleculares equivalentes; la revisión de dependencia sigue explícita.":"No se inventa significación estadística. La incertidumbre típica espectral desconocida sigue desconocida; la semiamplitud conforme no se divide por 1,96. Deben coincidir objetivo molecular, población y calibración familiar.");}
    /// <summary>
    /// A hash already present is neither re-queued nor refreshed, so eviction follows first
    /// insertion; past 16 entries the oldest leave the set.
    /// </summary>
    static void CacheVerified(string hash){lock(VerificationLock){if(!VerifiedModels.Add(hash))return;VerificationOrder.Enqueue(hash);while(VerificationOrder.Count>16)VerifiedModels.Remove(VerificationOrder.Dequeue());}}
    /// <summary>
    /// Hash of the ppm and response arrays together; Spectrum recomputes it and requires an exact
    /// match with the declared value.
    /// </summary>
    public static string SpectrumHash(double[] ppm,double[] signedSpectrum)=>ScientificReliability.Hash(new{ppm,signedSpectrum});
    /// <summary>
    /// Exactly 64 hex characters in either case, with \A and \z anchoring the whole string.
    /// </summary>
    static bool HashShape(string? value)=>value is not null&&Regex.IsMatch(value,"\\A[0-9A-Fa-f]{64}\\z");
    /// <summary>
    /// Text must be non-blank and at most 16000 characters.
    /// </summary>
    static void Required(string? value,string name){if(string.IsNullOrWhiteSpace(value)||value.Length>16000)throw new ArgumentException($"Documented {name} is required (bounded text).");}
    /// <summary>
    /// Ordinal and case-sensitive; two nulls compare equal.
    /// </summary>
    static bool Same(string? a,string? b)=>string.Equals(a,b,StringComparison.Ordinal);
    /// <summary>
    /// All masses go through FamilyCalibrationProfiles.ToMassDa; validation calls it and discards
    /// the result, so whatever it rejects for a value or unit rejects the input.
    /// </summary>
    static double Mass(double value,string unit)=>FamilyCalibrationProfiles.ToMassDa(value,unit);
    /// <summary>
    /// Shared by request and query validation; the synthetic flag selects which Origin is required.
    /// </summary>
    static void Metadata(SpectralMnMetadata? m,bool synthetic){if(m is null||m.References is null||m.References.Length>100)throw new ArgumentException("Spectral metadata/references are missing or excessive.");
        foreach(var value in new[]{m.Family,m.Architecture,m.Solvent,m.Nucleus,m.Instrument,m.Protocol,m.Provenance,m.MassReferenceScale})Required(value,"family/domain/reference-scale metadata");
        // The target is fixed to number-average Mn; the origin must be experimental for real data
        // and synthetic-software-qa for QA.
        if(m.Target!="Mn-number-average-molar-mass"||m.Origin!=(synthetic?"synthetic-software-qa":"experimental"))throw new ArgumentException("Only the explicitly declared number-average target and consistent real/QA origin are allowed.");
        Mass(1,m.MassUnit);if(m.MassReferenceInterpretation is not("absolute"or"apparent"or"reference-defined"))throw new ArgumentException("Reference interpretation must explicitly be absolute, apparent or reference-defined.");
        // A scale spelled absolute, in any case or padding, must keep the absolute interpretation.
        if(string.Equals(m.MassReferenceScale.Trim(),"absolute",StringComparison.OrdinalIgnoreCase)&&m.MassReferenceInterpretation!="absolute")throw new ArgumentException("An absolute reference scale cannot be relabeled apparent/reference-defined by capitalization or whitespace.");
        if(m.SpectrumUnit!="signed-response-arbitrary-unit")throw new ArgumentException("This pilot expects declared signed spectral response, not an undeclared quantitative concentration.");
        // Architecture names containing star, brush or their Spanish words need
        // architecture-specific evidence for an absolute interpretation.
        if((m.Architecture.Contains("star",StringComparison.OrdinalIgnoreCase)||m.Architecture.Contains("brush",StringComparison.OrdinalIgnoreCase)||m.Architecture.Contains("estrella",StringComparison.OrdinalIgnoreCase)||m.Architecture.Contains("cepillo",StringComparison.OrdinalIgnoreCase))&&m.MassReferenceInterpretation=="absolute"&&string.IsNullOrWhiteSpace(m.ArchitectureSpecificEvidence))throw new ArgumentException("Absolute star/brush Mn needs architecture-specific independent reference evidence; apparent reference-defined Mn is distinct.");}
    /// <summary>
    /// Requires 8 to 2048 points, equal lengths, finite values, ppm strictly increasing or strictly
    /// decreasing throughout, and a hash equal to SpectrumHash of the arrays.
    /// </summary>
    static void Spectrum(double[] axis,double[] response,string hash){if(axis is null||response is null||axis.Length<8||axis.Length>2048||axis.Length!=response.Length||axis.Any(v=>!double.IsFinite(v))||response.Any(v=>!double.IsFinite(v))||(!axis.Zip(axis.Skip(1)).All(p=>p.First<p.Second)&&!axis.Zip(axis.Skip(1)).All(p=>p.First>p.Second))||!HashShape(hash)||!Same(SpectrumHash(axis,response),hash))throw new ArgumentException("Finite signed spectra, strictly monotonic ppm coordinates and the verified canonical array SHA-256 are required; originals are not edited.");}
    /// <summary>
    /// Throws ArgumentException at the first broken rule; it also runs Partition, so role-crossing
    /// groups are rejected here.
    /// </summary>
    public static void ValidateRequest(SpectralMnRequest r){if(r is null||r.Schema!="pelbetor.spectral-mn.request.v1"||r.Samples is null||r.Samples.Length is<6 or>256||r.Options is null||r.Domain is null)throw new ArgumentException("Spectral Mn request v1 needs 6..256 documented samples.");
        // The distance multiplier, 1 to 10, scales the nearest-neighbour radius computed in Build.
        Metadata(r.Metadata,r.SyntheticQaOnly);Required(r.PartitionEvidence,"partition frozen before training");var d=r.Domain;if(d.Regions is null||d.Regions.Length is<1 or>32||!double.IsFinite(d.MinimumTemperatureK)||d.MinimumTemperatureK<=0||!double.IsFinite(d.MaximumTemperatureK)||d.MaximumTemperatureK<d.MinimumTemperatureK||!double.IsFinite(d.MinimumConcentration)||d.MinimumConcentration<0||!double.IsFinite(d.MaximumConcentration)||d.MaximumConcentration<d.MinimumConcentration||!double.IsFinite(d.MaximumStandardizedDistanceMultiplier)||d.MaximumStandardizedDistanceMultiplier is<1 or>10)throw new ArgumentException("Finite declared temperature/concentration/ppm and training-distance domain is required.");
        Required(d.Evidence,"domain evidence");Required(d.ConcentrationUnit,"concentration unit");foreach(var region in d.Regions){if(region is null||!double.IsFinite(region.MinimumPpm)||!double.IsFinite(region.MaximumPpm)||region.MinimumPpm>=region.MaximumPpm)throw new ArgumentException("Predictive candidate regions require finite ordered ppm limits.");Required(region.Evidence,"predeclared spectral-region rationale");}
        // Distinct ids are counted with nulls included, and a null sample fails the same check.
        if(r.Samples.Select(s=>s?.Id).Distinct(StringComparer.Ordinal).Count()!=r.Samples.Length||r.Samples.Any(s=>s is null))throw new ArgumentException("Sample identifiers must be unique.");
        // Each sample needs its identifiers, population, source and reference documentation before
        // its numbers are checked.
        long totalPoints=0;foreach(var s in r.Samples){Required(s.Id,"sample identifier");Required(s.PreparationId,"preparation identifier");Required(s.PopulationId,"molecular population");Required(s.SourceEvidence,"spectrum original/processing source");
            Required(s.IndependentReferenceMethod,"independent reference Mn method");Required(s.ReferenceEvidence,"independent reference Mn evidence");
            // Roles are fixed to development, calibration or external; no other label is accepted.
            if(s.Role is not("development"or"calibration"or"external"))throw new ArgumentException("Roles are frozen development, calibration or external; no automatic relabeling.");
            if(s.Origin!=r.Metadata.Origin)throw new ArgumentException("Each sample origin must explicitly match the real-only or synthetic-QA dataset origin.");
            // The reference must be declared independent, and the method name may not mention
            // diffusion, DOSY or the other excluded method name in any case, so diffusion-derived
            // mass cannot serve as the training target.
            if(s.ReferenceOrigin!="independent-reference"||!s.ReferenceIndependentOfDiffusion||s.IndependentReferenceMethod.Contains("diffusion",StringComparison.OrdinalIgnoreCase)||s.IndependentReferenceMethod.Contains("DOSY",StringComparison.OrdinalIgnoreCase)||s.IndependentReferenceMethod.Contains("ZenteTix",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("D-derived masses are not independent spectral-Mn ground truth; documented independent references are mandatory.");
            // Point counts add toward the 131072-cell limit; a reference uncertainty, when given,
            // must be finite and nonnegative with its own evidence, zero included.
            Spectrum(s.Ppm,s.SignedSpectrum,s.SpectrumHash);totalPoints+=s.Ppm.Length;Mass(s.Mn,r.Metadata.MassUnit);if(s.MnStandardUncertainty is {} mu){if(!double.IsFinite(mu)||mu<0)throw new ArgumentException("Reference standard uncertainty must be known nonnegative or null, never NaN.");Required(s.ReferenceUncertaintyEvidence,"reference uncertainty evidence including declared zero");}
            if(!double.IsFinite(s.TemperatureK)||s.TemperatureK<=0||!double.IsFinite(s.Concentration)||s.Concentration<0)throw new ArgumentException("Sample temperature and concentration need finite documented values.");
            // Only development samples must lie inside the declared temperature and concentration
            // domain; calibration and external samples outside it are accepted and later blocked
            // by PredictCore.
            if(s.Role=="development"&&(s.TemperatureK<d.MinimumTemperatureK||s.TemperatureK>d.MaximumTemperatureK||s.Concentration<d.MinimumConcentration||s.Concentration>d.MaximumConcentration))throw new ArgumentException("Training samples outside the predeclared domain are not silently accepted.");}
        if(totalPoints>131_072)throw new ArgumentException("Interactive spectral pilot is limited to 131072 input cells.");
        // Needs 2–12 uniquely named candidates, with at least one each of mean, pls1 and ridge,
        // 2–5 outer and inner folds, and a miscoverage α between 0.05 and 0.4.
        var o=r.Options;if(o.Candidates is null||o.Candidates.Length is<2 or>12||o.Candidates.Select(c=>c?.Id).Distinct(StringComparer.Ordinal).Count()!=o.Candidates.Length||!o.Candidates.Any(c=>c?.Method=="mean")||!o.Candidates.Any(c=>c?.Method=="pls1")||!o.Candidates.Any(c=>c?.Method=="ridge")||o.OuterFolds is<2 or>5||o.InnerFolds is<2 or>5||!double.IsFinite(o.IntervalMiscoverage)||o.IntervalMiscoverage is<.05 or>.4)throw new ArgumentException("Bounded nested folds and frozen mean, PLS1 and ridge comparators are required.");
        // Per candidate: pls1 needs 1–12 components and the other methods exactly 0; the ridge
        // penalty must be positive for every method; normalization is none or l2; 0–16 alignment
        // bins; a variance fraction of 0.1–1.
        foreach(var c in o.Candidates){if(c is null||c.Method is not("mean"or"pls1"or"ridge")||c.Components is<0 or>12||c.Method=="pls1"&&c.Components<1||c.Method!="pls1"&&c.Components!=0||!double.IsFinite(c.RidgePenalty)||c.RidgePenalty<=0||c.Normalization is not("none"or"l2")||c.MaximumAlignmentBins is<0 or>16||!double.IsFinite(c.VarianceFraction)||c.VarianceFraction is<.1 or>1)throw new ArgumentException("Only documented bounded PLS1/mean/ridge pipeline candidates are supported.");
            // With alignment, the shortest spectrum minus twice the shift limit must leave at
            // least four interior points, since Align correlates only over that interior; 64
            // points allow the full 16 bins, leaving 32.
            Required(c.Id,"candidate identifier");if(c.Align&&r.Samples.Min(s=>s.Ppm.Length)-2*c.MaximumAlignmentBins<4)throw new ArgumentException("Alignment bounds must retain at least four common interior ppm coordinates; an empty correlation cannot masquerade as alignment.");}
        if(o.CalibrationExchangeabilityReviewed)Required(o.CalibrationExchangeabilityEvidence,"group exchangeability review");
        // Development groups must number at least six and at least the outer fold count, and after
        // removing the largest outer fold, ceil(groups/outer), must still fill every inner fold.
        // Example: 6 groups with 5 outer folds leave 6 − 2 = 4, so 5 inner folds are rejected and
        // 4 accepted.
        int groups=Partition(r).Where(p=>p.Role=="development").Select(p=>p.ConnectedGroup).Distinct().Count();if(groups<6||groups<o.OuterFolds||groups-(int)Math.Ceiling(groups/(double)o.OuterFolds)<o.InnerFolds)throw new ArgumentException("At least six independent connected preparation/synthesis/lot groups and feasible nested folds are required; replicas are not independent preparations.");
        // development holds the longest development spectrum length, used as the feature count in
        // the cost estimate.
        int development=r.Samples.Where(s=>s.Role=="development").ToArray().Max(s=>s.Ppm.Length),development_samples=r.Samples.Where(s=>s.Role=="development").ToArray().Length;
        // Cost estimate: candidates × (outer×inner + inner + 1) fits × (n³ + 12·n·m). Example: 3
        // candidates, 5×5 folds, 40 samples and 512 points give 93 × 309760 ≈ 28.8 million, under
        // the 250 million cap.
        if((long)o.Candidates.Length*(o.OuterFolds*o.InnerFolds+o.InnerFolds+1)*((long)development_samples*development_samples*development_samples+(long)development_samples*development*12L)>250_000_000)throw new ArgumentException("Nested interactive budget exceeded; reduce candidate count, independent samples or ppm grid before training.");}
    /// <summary>
    /// Queries get the same metadata and spectrum checks as training samples, plus finite positive
    /// temperature and nonnegative concentration.
    /// </summary>
    public static void ValidateQuery(SpectralMnQuery q){if(q is null||q.Schema!="pelbetor.spectral-mn.query.v1")throw new ArgumentException("Spectral query v1 required.");Metadata(q.Metadata,q.SyntheticQaOnly);Required(q.SampleId,"query sample identifier");Required(q.PopulationId,"query molecular population");Required(q.SourceEvidence,"query source");Required(q.ConcentrationUnit,"query concentration units");Spectrum(q.Ppm,q.SignedSpectrum,q.SpectrumHash);if(!double.IsFinite(q.TemperatureK)||q.TemperatureK<=0||!double.IsFinite(q.Concentration)||q.Concentration<0)throw new ArgumentException("Finite query conditions required.");}
    public static void ValidateModel(SpectralMnModel m)=>ValidateModel(m,System.Threading.CancellationToken.None);
    /// <summary>
    /// Cheap checks come first: schema, engine, hash shapes, a recomputed integrity hash and the
    /// experimental flags that must keep their unpromoted values.
    /// </summary>
    public static void ValidateModel(SpectralMnModel m,System.Threading.CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();if(m is null||m.Schema!="pelbetor.spectral-mn.model.v1"||m.Engine!=Engine||!HashShape(m.EngineHash)||!HashShape(m.IntegrityHash)||
            !Same(m.IntegrityHash,ScientificReliability.Hash(m with{IntegrityHash=""}))||!m.Experimental||!m.RequiresReview||m.ExperimentalValidation!="not-established"||m.NoiseCompatibility!="unknown")throw new ArgumentException("Unsupported, altered or improperly promoted experimental spectral model.");
        // A cached hash skips the rebuild; the lock is released before the expensive Build.
        Required(m.Revision,"model revision");ValidateRequest(m.Input);lock(VerificationLock){if(VerifiedModels.Contains(m.IntegrityHash))return;}
        // Rebuilds from the stored input and copies the fields Build does not produce, revision,
        // creation time and engine hash, before comparing hashes.
        var rebuilt=Build(m.Input.Snapshot(),cancellationToken) with{Revision=m.Revision,CreatedUtc=m.CreatedUtc,EngineHash=m.EngineHash,IntegrityHash=""};
        if(!Same(ScientificReliability.Hash(rebuilt),ScientificReliability.Hash(m with{IntegrityHash=""})))throw new ArgumentException("Model coefficients, preprocessing, folds, holdout evaluation or intervals do not reproduce from the conserved inputs and declared engine.");
        // Cached only after the rebuild matched.
        CacheVerified(m.IntegrityHash);}
    /// <summary>
    /// Recomputes the prediction from its model and query with PredictCore, copies revision and
    /// engine hash, and requires equal hashes, so edited values, intervals or controls are
    /// rejected.
    /// </summary>
    public static void ValidatePrediction(SpectralMnPrediction p){if(p is null||p.Schema!="pelbetor.spectral-mn.prediction.v1"||!p.Experimental||!p.RequiresReview)throw new ArgumentException("Experimental prediction v1 required.");ValidateModel(p.Model);ValidateQuery(p.Query);Required(p.Revision,"prediction revision");if(!HashShape(p.EngineHash))throw new ArgumentException("Prediction engine fingerprint required.");if(!Same(ScientificReliability.Hash(PredictCore(p.Model,p.Query,System.Threading.CancellationToken.None) with{Revision=p.Revision,EngineHash=p.EngineHash}),ScientificReliability.Hash(p)))throw new ArgumentException("Spectral prediction differs from its model/query or domain controls.");}
    /// <summary>
    /// Same reproduction check for a disagreement, rerunning CompareCore on the stored prediction
    /// and diffusion record.
    /// </summary>
    public static void ValidateDisagreement(SpectralMnDisagreement d){if(d is null||d.Schema!="pelbetor.spectral-mn.disagreement.v1"||!d.RequiresReview)throw new ArgumentException("Spectral disagreement v1 required.");ValidatePrediction(d.Prediction);Required(d.Revision,"disagreement revision");if(!HashShape(d.EngineHash))throw new ArgumentException("Disagreement engine fingerprint required.");if(!Same(ScientificReliability.Hash(CompareCore(d.Prediction,d.Diffusion) with{Revision=d.Revision,EngineHash=d.EngineHash}),ScientificReliability.Hash(d)))throw new ArgumentException("Disagreement controls or numerical comparison changed.");}
    /// <summary>
    /// Returns, after full validation, the same partition that Build will use.
    /// </summary>
    public static SpectralMnPartitionEntry[] FreezePartition(SpectralMnRequest request)
    {ValidateRequest(request);return Partition(request);}
    /// <summary>
    /// Union-find over samples: any shared preparation, synthesis or lot id joins samples into one
    /// connected group; Find uses path halving.
    /// </summary>
    static SpectralMnPartitionEntry[] Partition(SpectralMnRequest r){int n=r.Samples.Length;var parent=Enumerable.Range(0,n).ToArray();int Find(int i){while(parent[i]!=i){parent[i]=parent[parent[i]];i=parent[i];}return i;}
        // first maps each key to the first sample carrying it, and later samples with that key are
        // joined to it; blank synthesis or lot ids make no key. Example: A (prep p1, lot L) and B
        // (prep p2, lot L) join through L, and C (prep p2) joins B through p2, so all three form
        // one group.
        var first=new Dictionary<string,int>(StringComparer.Ordinal);for(int i=0;i<n;i++){var s=r.Samples[i];foreach(string key in new[]{"prep:"+s.PreparationId,string.IsNullOrWhiteSpace(s.SynthesisId)?"":"synthesis:"+s.SynthesisId,string.IsNullOrWhiteSpace(s.LotId)?"":"lot:"+s.LotId}.Where(k=>k.Length>0)){if(first.TryGetValue(key,out int other))parent[Find(i)]=Find(other);else first[key]=i;}}
        var groups=Enumerable.Range(0,n).GroupBy(Find).Select(g=>g.ToArray()).ToArray();var keys=new Dictionary<int,string>();
        // A group mixing roles throws, so held-out groups never share a preparation, synthesis or
        // lot with training groups.
        foreach(var g in groups){if(g.Select(i=>r.Samples[i].Role).Distinct().Count()!=1)throw new ArgumentException("Connected preparation/synthesis/lot groups cannot cross development/calibration/external roles.");
            // The key is g- plus the first 16 characters of the hash of the sorted sample ids, so
            // it does not depend on sample order.
            string key="g-"+ScientificReliability.Hash(g.Select(i=>r.Samples[i].Id).OrderBy(id=>id,StringComparer.Ordinal).ToArray())[..16];foreach(int i in g)keys[i]=key;}
        // Development groups are ordered by a hash of key and seed, then dealt round-robin to
        // outer folds; 12 groups over 5 folds give 3, 3, 2, 2 and 2 groups.
        var developmentGroups=groups.Where(g=>r.Samples[g[0]].Role=="development").Select(g=>keys[g[0]]).OrderBy(k=>ScientificReliability.Hash(new{k,r.Options.Seed}),StringComparer.Ordinal).ToArray();
        var folds=developmentGroups.Select((k,i)=>(k,i%r.Options.OuterFolds)).ToDictionary(t=>t.k,t=>t.Item2);
        // Non-development samples get outer fold -1.
        return r.Samples.Select((s,i)=>new SpectralMnPartitionEntry(s.Id,keys[i],s.Role,s.Role=="development"?folds[keys[i]]:-1)).ToArray();}
}
