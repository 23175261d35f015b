/*
 * Fits signed b-by-ppm matrices as nonnegative integrated response per log-spaced diffusion bin,
 * using the kernel exp(-b·D·1e-9), and then re-verifies every stored number. Requests come from
 * CreateSyntheticRequest or FromSignal, and both assign rows to roles through Partition. Run
 * checks the request, derives a training-only RMS scale and column mask in Preprocess, and fits
 * two accelerated projected-gradient trials: an independent one, then one coupled across adjacent
 * ppm columns. It optionally appends an MF control. Predictions, projections, metrics and failure
 * labels all come from shared helpers, which ValidateResult calls again, so Run's closing
 * ValidateResult rejects any stored value it cannot reproduce from the request.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra;
namespace PelbeTor.Core;
public static partial class ScientificJointReconstruction
{
 /// <summary>
 /// Validate rejects a recipe carrying any other protocol string, and ValidateResult rejects a
 /// result carrying one, so changing this value makes previously stored results fail validation.
 /// </summary>
 public const string Protocol="experimental-ppm-attenuation-pilot-v1";
 public const string Implementation="own-signed-convex-ppm-neighbour-fista-v1";
 /// <summary>
 /// Builds a deterministic test request whose true weights are known, so the Metrics truth scores
 /// can be computed. The returned Truth is used only for scoring and never enters the fit.
 /// </summary>
 public static ScientificJointReconstructionRequest CreateSyntheticRequest(string scenario="overlap"){
  if(scenario is not("overlap"or"minority"or"broad"or"outside-support"or"null"or"zero")) throw new ArgumentException("Synthetic pilot scenarios: overlap, minority, broad, outside-support, null, zero.");
  // The 32 ppm columns run downward from 4.65 to 4.15 in equal steps of 0.5/31. This satisfies
  // Validate's strict monotonicity and uniform-spacing checks.
  var r=StandardRecipe(); const int columns=32; var ppm=Enumerable.Range(0,columns).Select(i=>4.65-0.5*i/(columns-1)).ToArray();
  // The 24 b values are evenly spaced from 0 to 5e9 and all distinct. That is well above the 12
  // distinct values Partition requires, and the endpoints 0 and 5e9 end up in training.
  var b=Enumerable.Range(0,24).Select(i=>i*5e9/23).ToArray();
  // For "outside-support", the truth lives on its own 128-bin axis from 0.01 to 12 rather than on
  // the recipe grid. The scores can still compare it with the fit because WassersteinLogD and the
  // minority window accept two different D axes.
  var d9=scenario=="outside-support"?Grid(128,0.01,12):Grid(r.Bins,r.MinimumMeasuredD9,r.MaximumMeasuredD9);
 // Log-normal shape in D, normalised so its bins sum to 1. Width is in natural-log units: a bin at
 // center·e^width gets exp(-0.5)≈0.61 of the peak before normalisation.
 double[] Pop(double center,double width)
  {var unit=d9.Select(d=>Math.Exp(-0.5*Math.Pow(Math.Log(d/center)/width,2))).ToArray();var sum=unit.Sum();return unit.Select(v=>v/sum).ToArray();}
  // The second population is always centred at 1.2, inside the 0.7–2 minority window declared in
  // Truth. Its weight relative to the first is 0.35, or 0.07 in "minority".
  var one=Pop(scenario=="outside-support"?0.02:0.3,scenario=="broad"?0.45:0.07);var two=Pop(1.2,scenario=="broad"?0.2:0.07);var ratio=scenario=="minority"?0.07:0.35;
  // pop is indexed [D bin][ppm column], the same layout Predict expects for weights. Each D
  // population is multiplied by a Gaussian line in ppm, at 4.400 and 4.435, so the two overlap in
  // ppm. "broad" drops the second term, and "null" and "zero" give all-zero weights.
  var pop=d9.Select((_,i)=>ppm.Select(p=>scenario is "null" or "zero"?0.0:one[i]*Math.Exp(-0.5*Math.Pow((p-4.400)/0.055,2))+(scenario=="broad"?0:ratio*two[i]*Math.Exp(-0.5*Math.Pow((p-4.435)/0.045,2)))).ToArray()).ToArray();
 // Seeding with the recipe seed makes the noise, and therefore SourceHash, repeatable for a given
 // scenario. The clean spectra come from the same Predict used to score fits.
 double noise=.015; var random=new Random(r.Seed);var y=Predict(b,d9,pop,CancellationToken.None);
  // Box–Muller draws one standard normal per cell, scaled by sigma 0.015. Clamping the uniform
  // draw to double.Epsilon keeps Log finite. "zero" gets no noise, so its spectra stay exactly
  // zero.
  for(int i=0;i<y.Length;i++)for(int j=0;j<y[i].Length;j++) if(scenario!="zero")
  y[i][j]+=noise*Math.Sqrt(-2*Math.Log(Math.Max(double.Epsilon,random.NextDouble())))*Math.Cos(2*Math.PI*random.NextDouble());
 var partition= Partition(b);
 // For "zero", the noise model is "unknown" with a null sigma, and every other scenario pairs the
 // Gaussian model with sigma 0.015; these are the only combinations Validate's noise rule allows.
 // ExpectedDescriptiveModes is 0 for "null" and "zero", 1 for "broad" and 2 otherwise.
 return new ScientificJointReconstructionRequest{BSi=b,Ppm=ppm,SignedSpectra=y,TrainingRows=partition.TrainingRows,SelectionRows=partition.SelectionRows,TestRows=partition.TestRows,Recipe=r,ReferenceFactor=.90,TemperatureFactor=.9827268153613954,SourceHash=ScientificReliability.Hash(new{generator="signed-ppm-mixtures-v1",scenario,r.Seed,b,ppm,d9,pop}),PreparationId=$"synthetic-pilot-{scenario}",Evidence="Synthetic signed measured-kernel matrix, ppm overlap with fixed profiles; integrated D-bin truth, deterministic independent cell noise. Not an experimental sample.",Synthetic=true,Scenario=scenario,StationarySampleReviewed=true,NoiseModel=scenario=="zero"?"unknown":"gaussian-iid-homogeneous",IndependentCellSigma=scenario=="zero"?null:noise,NoiseEvidence="Generator sigma in original response per observed matrix cell, independent zero-mean Gaussian; not estimated from fitted residuals.",Truth=new(d9,pop,.7,2,scenario is "null"or"zero"?0:scenario=="broad"?1:2,"Synthetic scoring-only original response; minority metric enabled only for a documented second population (overlap/minority/outside-support), fixed D window0.7–2 ×10^-9 m2/s. A broad single-population tail is not labelled a minority. No concentration or chemical identity claim.")
 {HasDocumentedMinority = scenario is "overlap"or"minority"or"outside-support"}};
 }

 /// <summary>
 /// Recomputes every derived quantity of a result from its embedded request and throws
 /// InvalidDataException on the first disagreement. Run calls it before returning, so producing and
 /// checking share the same helpers.
 /// </summary>
 public static void ValidateResult(ScientificJointReconstructionResult result)
 {
 ArgumentNullException.ThrowIfNull(result);
 if(result.Request is null||result.TrainingColumnMask is null||result.MeasuredD9 is null||result.CorrectedD9 is null||result.Trials is null||result.Trials.Any(t=>t is null))throw new InvalidDataException("Incomplete pilot result envelope.");
 var q=result.Request;q.Validate();
 // Scale, mask and grid are rederived here rather than read from the result, so a stored value can
 // only pass by matching the recomputation.
 var preparation = Preprocess(q);
 double scale=preparation.Scale;bool[] mask=preparation.Mask;
 double[] grid=Grid(q.Recipe.Bins,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9);
 // The revision pattern matches exactly what Run writes: an 8-digit date, T, 9 digits of time with
 // milliseconds, and 8 lowercase hex digits. The axes are compared with exact SequenceEqual, which
 // holds only because Grid is deterministic and the corrected axis multiplies in the same order as
 // Run. Three trials are expected exactly when Run would add the MF control.
 if(result.Schema!="pelbetor.joint-reconstruction.result.v1"||result.Protocol!=Protocol||!Regex.IsMatch(result.Revision??"","\\Ajoint-[0-9]{8}T[0-9]{9}-[0-9a-f]{8}\\z")||result.CreatedUtc==default||result.InputHash!=q.Fingerprint||!Same(result.TrainingRmsScale,scale)||!result.TrainingColumnMask.SequenceEqual(mask)||!result.MeasuredD9.SequenceEqual(grid)||!result.CorrectedD9.SequenceEqual(grid.Select(d=>d*q.ReferenceFactor*q.TemperatureFactor))||result.Trials.Length!=(q.Recipe.IncludeMfControl&&mask.Any(v=>v)?3:2)||!Regex.IsMatch(result.EngineHash??"","\\A[0-9a-fA-F]{64}\\z")||string.IsNullOrWhiteSpace(result.Notice))throw new InvalidDataException("Pilot result envelope, input, source, preprocessing or once-only complete-axis correction mismatch.");
 for(int n=0;n<result.Trials.Length;n++)
 {
  // Trials are identified by position: index 0 independent, 1 joint, 2 MF.
  var t=result.Trials[n];bool mf=n==2;
  if(t.MeasuredD9 is null||t.CorrectedD9 is null||t.IntegratedBinWeights is null||t.Prediction is null||t.SignedResidual is null||t.SharedDiffusionFactors is null||t.SharedSpectralFactors is null||t.MfCandidates is null||t.MfCandidates.Any(c=>c is null)||t.Metrics is null||t.Cost is null||t.FailedControls is null)throw new InvalidDataException("Incomplete pilot trial arrays, metrics or cost.");
  // The MF trial lives on a fixed 256-bin grid while the convex trials use Recipe.Bins. Every
  // weight must be finite and nonnegative, and must be exactly zero in columns the training mask
  // excluded.
  if(t.Method!=(n==0?"independent-signed-convex":n==1?"own-joint-ppm-neighbour":"retained-mf-nnls256-fixed-penalties-control")||!t.Executed||!t.MeasuredD9.SequenceEqual(mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid)||!t.CorrectedD9.SequenceEqual((mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid).Select(d=>d*q.ReferenceFactor*q.TemperatureFactor))||t.IntegratedBinWeights.Length!=(mf?256:q.Recipe.Bins)||t.IntegratedBinWeights.Any(row=>row is null||row.Length!=q.Ppm.Length||row.Any(v=>!double.IsFinite(v)||v<0))||t.Prediction.Length!=q.BSi.Length||t.Prediction.Any(row=>row is null||row.Length!=q.Ppm.Length||row.Any(v=>!double.IsFinite(v)))||t.SignedResidual.Length!=q.BSi.Length||t.SignedResidual.Any(row=>row is null||row.Length!=q.Ppm.Length||row.Any(v=>!double.IsFinite(v)))||t.IntegratedBinWeights.Any(row=>row.Where((_,j)=>!mask[j]).Any(v=>v!=0))||t.Cost.ElapsedSeconds<0||!double.IsFinite(t.Cost.ElapsedSeconds)||t.Cost.ManagedAllocatedBytes<0||t.Cost.Iterations<0||t.Cost.KernelProducts<0||t.Cost.KernelScalarProducts<0||t.Cost.RegularizationScalarProducts<0||t.SharedDiffusionFactors.Length!=0||t.SharedSpectralFactors.Length!=0||t.FactorInterpretation!=(mf?"Retained penalized MF-NNLS256 aggregate X=S*A; predictive rank selected using selection rows, not species count. Existing API returns aggregate integrated weights, not individually identified S/A factors. Not signed-v2.2: that retained unpenalized engine remains a different protocol.":"integrated response per diffusion bin; unknown response weighting, not concentration")||string.IsNullOrWhiteSpace(t.Cost.Scope))throw new InvalidDataException("Pilot trial method, axis, weights, mask, signed outputs or cost mismatch.");
  // The prediction covers all rows, TEST included. A stored prediction or residual fails unless it
  // equals the kernel applied to the stored weights within Same's tolerance.
  var predicted=Predict(q.BSi,mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid,t.IntegratedBinWeights,CancellationToken.None);if(!MatrixSame(predicted,t.Prediction)||!MatrixSame(Subtract(q.SignedSpectra,predicted),t.SignedResidual))throw new InvalidDataException("Pilot prediction is not the original measured physical kernel times integrated weights.");
  // Both projections are rebuilt from the weights. The corrected one must also name the measured
  // projection's revision as its source.
  if(t.MeasuredProjection is null||t.CorrectedProjection is null)throw new InvalidDataException("Pilot projections require the shared integrated-bin distribution contract.");ValidateProjection(t.MeasuredProjection,CaptureProjection(q,mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid,t.IntegratedBinWeights));ValidateProjection(t.CorrectedProjection,CaptureProjection(q,mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid,t.IntegratedBinWeights,true));if(t.CorrectedProjection.SourceRevision!=t.MeasuredProjection.Revision)throw new InvalidDataException("Corrected pilot projection must retain its exact measured projection revision.");
  var metrics=Metrics(q,mf?Grid(256,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9):grid,t.IntegratedBinWeights,predicted,mask,scale,CancellationToken.None);
  if(!MetricsSame(metrics,t.Metrics))throw new InvalidDataException("Pilot reserved/truth/noise metrics differ from the preserved inputs and original response.");
  // FailedControls is order-sensitive and SequenceEqual is used, so the MF labels must come last,
  // in this order.
  var controls=FailedControls(q,metrics,t.NumericalConverged);if(!t.FailedControls.SequenceEqual(controls.Concat(mf?["mf-control-not-equal-kernel-work-comparator","mf-factor-nonuniqueness-not-resolved"]:[])))throw new InvalidDataException("Pilot failed-control labels differ from computed states.");
  // Expected cost replays Convex's counting: per iteration one K product and one Kᵀ product, plus
  // two for the final residual and gradient. Example: 100 iterations, 15 training rows, 64 bins,
  // 20 active columns and 19 adjacent pairs give 202 kernel products and 202·15·64·20 = 3,878,400
  // scalar products. The joint trial adds (6·62·20 + 4·64·19)·100 = 1,230,400 regularization
  // products. Validate rejects LambdaPpm ≤ 0, so n==1 here matches Convex's lambdaP>0 test.
  if(!mf)
  {var active=Enumerable.Range(0,mask.Length).Where(i=>mask[i]).ToArray();int iterations=active.Length==0?0:q.Recipe.Iterations;long products=active.Length==0?0:2L*iterations+2;long penalties=iterations*((q.Recipe.LambdaD>0?6L*(grid.Length-2)*active.Length:0)+(n==1?4L*grid.Length*AdjacentPairs(active).Count():0));
  // NumericalConverged must equal the stationarity test, so the two cannot disagree in a stored
  // result.
  if(!t.Cost.ExactKernelWorkKnown||t.Cost.Iterations!=iterations||t.Cost.KernelProducts!=products||t.Cost.KernelScalarProducts!=products*q.TrainingRows.Length*grid.Length*active.Length||t.Cost.RegularizationScalarProducts!=penalties||t.Objective is null||t.Stationarity is null||!double.IsFinite(t.Objective.Value)||t.Objective.Value<0||!double.IsFinite(t.Stationarity.Value)||t.Stationarity.Value<0||t.NumericalConverged!=(t.Stationarity.Value<=q.Recipe.StationarityTolerance)||t.PredictiveRank is not null||t.MfCandidates.Length!=0)throw new InvalidDataException("Own convex budget, convergence or objective metadata mismatch.");
  var kernel=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(q.TrainingRows.Length,grid.Length,(i,j)=>Math.Exp(-q.BSi[q.TrainingRows[i]]*grid[j]*1e-9));
  // Dividing the stored weights by scale recovers the solver's x up to floating-point rounding,
  // which Same's relative tolerance absorbs.
  var x=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(grid.Length,active.Length,(i,j)=>t.IntegratedBinWeights[i][active[j]]/scale);
  var observed=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(q.TrainingRows.Length,active.Length,(i,j)=>q.SignedSpectra[q.TrainingRows[i]][active[j]]/scale);
  // Only the joint trial carries the ppm-neighbour penalty, matching how Convex chooses lambdaP.
  var residual=kernel*x-observed;double lambdaP=n==1?q.Recipe.LambdaPpm:0;
  // Projected gradient under the nonnegativity constraint. A positive entry must have zero
  // gradient, while an entry at zero only violates stationarity when the gradient is negative,
  // that is, when increasing it would lower the objective. The largest violation is the
  // stationarity value.
  var gradient=kernel.TransposeThisAndMultiply(residual)/kernel.RowCount;AddPenaltyGradient(x,gradient,active,q.Recipe.LambdaD,lambdaP);var projectedGradient=active.Length==0?0:x.EnumerateIndexed().Max(item=>item.Item3>0?Math.Abs(gradient[item.Item1,item.Item2]):Math.Max(0,-gradient[item.Item1,item.Item2]));
  var objective=residual.Enumerate().Sum(v=>v*v)/(2*kernel.RowCount)+Penalty(x,active,q.Recipe.LambdaD,lambdaP);
  // With no active columns, Convex runs zero iterations and labels the trial "closed-null-model"
  // whatever the convergence flag says.
  if(!Same(projectedGradient,t.Stationarity.Value)||!Same(objective,t.Objective.Value)||t.Status!=(active.Length==0?"closed-null-model":t.NumericalConverged?"numerically-converged-experimental":"requires-review-budget-exhausted"))throw new InvalidDataException("Convex objective, projected stationarity or status was not computed from the original training matrix.");
  }
  else ValidateMfControl(q,mask,scale,t);
 }
 // Both convex trials must receive identical kernel work. This holds because they share
 // iterations, kernel and active columns and differ only in the penalty.
 if(result.Trials[0].Cost.KernelScalarProducts!=result.Trials[1].Cost.KernelScalarProducts||result.Trials[0].Cost.KernelProducts!=result.Trials[1].Cost.KernelProducts)throw new InvalidDataException("Own independent and joint methods did not receive the same measured-kernel fitting budget.");
 }
 /// <summary>
 /// Relative tolerance of 1e-9, with a 1e-12 floor so that two zeros compare equal. Any NaN or
 /// infinity compares unequal, so a non-finite stored value cannot pass.
 /// </summary>
 static bool Same(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-9*Math.Max(1e-12,Math.Max(Math.Abs(a),Math.Abs(b)));
 /// <summary>
 /// MF-specific checks. The MF trial may not claim exact kernel work and must keep one candidate
 /// for every rank from 0 to the limit.
 /// </summary>
 static void ValidateMfControl(ScientificJointReconstructionRequest q,bool[] mask,double scale,ScientificJointReconstructionTrial t)
 {
  // The rank limit never exceeds the number of active columns. Example: MfMaximumRank 3 with 2
  // active columns gives limit 2 and candidates for ranks 0, 1 and 2.
  int limit=Math.Min(q.Recipe.MfMaximumRank,mask.Count(v=>v));
  if(t.Cost.ExactKernelWorkKnown||t.Cost.KernelProducts!=0||t.Cost.KernelScalarProducts!=0||t.Cost.RegularizationScalarProducts!=0||t.Objective!=null||t.Stationarity!=null||t.PredictiveRank is null||t.PredictiveRank<0||t.PredictiveRank>limit||t.MfCandidates.Length!=limit+1||!t.MfCandidates.Select(c=>c.Rank).SequenceEqual(Enumerable.Range(0,limit+1)))throw new InvalidDataException("Retained MF control has no exact-work parity claim and must retain every rank0..limit candidate.");
  // Rank 0 must be the converged null model. Higher ranks may only use the listed statuses, be
  // marked converged exactly when the status is "converged", and carry double.MaxValue as the
  // selection error when they failed.
  foreach(var c in t.MfCandidates)
   {if(!double.IsFinite(c.SelectionRelativeError)||c.SelectionRelativeError<0||c.Rank==0 && (c.Status!="closed-null-model"||!c.NumericalConverged)||c.Rank>0 && (c.Status is not("converged"or"profile_not_stationary"or"failed:ArgumentException"or"failed:ArithmeticException"or"failed:InvalidOperationException"))||c.Rank>0 && (c.NumericalConverged!=(c.Status=="converged")||c.Status.StartsWith("failed:",StringComparison.Ordinal)&&c.SelectionRelativeError!=double.MaxValue))throw new InvalidDataException("MF candidate rank, status, numerical convergence or selection loss is inconsistent.");}
  // The null model predicts zero everywhere, so its score is the RMS of the scaled selection
  // observations in active columns.
  var nullModel=q.BSi.Select(_=>new double[q.Ppm.Length]).ToArray();
  if(!Same(t.MfCandidates[0].SelectionRelativeError,SelectionScore(q,nullModel,mask,scale)))throw new InvalidDataException("MF null-model selection score differs from the original untouched selection observations.");
  // Failed candidates are excluded, and rank 0 can never be failed, so the set is never empty. On
  // a tie, MinBy keeps the first, which is the lower rank.
  var selected=t.MfCandidates.Where(c=>!c.Status.StartsWith("failed:",StringComparison.Ordinal)).MinBy(c=>c.SelectionRelativeError)!;
  // A selected rank of 0 requires all-zero weights.
  if(selected.Rank!=t.PredictiveRank||t.Status!=selected.Status+"; experimental-control"||selected.NumericalConverged!=t.NumericalConverged||!Same(selected.SelectionRelativeError,t.Metrics.SelectionRelativeError)||t.PredictiveRank==0&&t.IntegratedBinWeights.Any(row=>row.Any(v=>v!=0)))throw new InvalidDataException("MF selected rank/status/convergence/score does not match the frozen selection evidence.");
  // The SVD's singular values come in descending order, so factors[0] is the largest.
  var factors=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.OfRowArrays(t.IntegratedBinWeights).Svd(false).S;
  // Counts singular values above 1e-8 of the largest; all-zero weights give 0. The aggregate
  // weight matrix may have lower numerical rank than declared, but never higher.
  int effective=factors[0]==0?0:factors.Count(v=>v>factors[0]*1e-8);
  if(effective>t.PredictiveRank)throw new InvalidDataException("MF aggregate integrated weights exceed their declared predictive rank.");
 }
 /// <summary>
 /// Compares a stored projection with a freshly captured one. Axes must match exactly, while values
 /// only need to agree within Same. Response basis, representation and moment threshold are fixed
 /// literals because CaptureProjection always passes "unknown", bin amplitudes and 0.
 /// </summary>
 static void ValidateProjection(DistributionMeasure actual,DistributionMeasure expected)
 {
  actual.Validate();
  if(actual.Quantity!=expected.Quantity||actual.AxisUnit!=expected.AxisUnit||actual.AmplitudeUnit!=expected.AmplitudeUnit||actual.ResponseBasis!="unknown"||actual.Representation!="bin-amplitude"||actual.MomentRelativeThreshold!=0||actual.Orientation!=expected.Orientation||!actual.Centers.SequenceEqual(expected.Centers)||!actual.LowerEdges.SequenceEqual(expected.LowerEdges)||!actual.UpperEdges.SequenceEqual(expected.UpperEdges)||!actual.Values.Zip(expected.Values).All(p=>Same(p.First,p.Second)))
   throw new InvalidDataException("Pilot projection must preserve integrated response, complete bounds, units, unknown weighting and full laboratory support.");
 }
 /// <summary>
 /// Two nulls are equal; a null and a value are not.
 /// </summary>
 static bool NullableSame(double? a,double? b)=>a.HasValue?b.HasValue&&Same(a.Value,b.Value):!b.HasValue;
 static bool MatrixSame(double[][] a,double[][] b)=>a.Length==b.Length&&a.Select((row,i)=>row.Length==b[i].Length&&row.Select((v,j)=>Same(v,b[i][j])).All(v=>v)).All(v=>v);
 /// <summary>
 /// Integer and boolean metrics and the scope string are compared exactly; only the doubles use a
 /// tolerance.
 /// </summary>
 static bool MetricsSame(ScientificJointReconstructionMetrics a,ScientificJointReconstructionMetrics b)=>Same(a.TrainingRelativeError,b.TrainingRelativeError)&&Same(a.SelectionRelativeError,b.SelectionRelativeError)&&Same(a.TestRelativeError,b.TestRelativeError)&&Same(a.TestAllColumnsRelativeError,b.TestAllColumnsRelativeError)&&Same(a.EndpointAmplitudeFraction,b.EndpointAmplitudeFraction)&&NullableSame(a.LogDShapeWasserstein,b.LogDShapeWasserstein)&&NullableSame(a.TotalAmplitudeRelativeError,b.TotalAmplitudeRelativeError)&&NullableSame(a.MinorityAmplitudeFraction,b.MinorityAmplitudeFraction)&&NullableSame(a.MinorityAbsoluteFractionError,b.MinorityAbsoluteFractionError)&&a.FalseDescriptiveModes==b.FalseDescriptiveModes&&NullableSame(a.NoiseChiSquare,b.NoiseChiSquare)&&a.NoiseCompatible==b.NoiseCompatible&&a.NoiseCompatibilityScope==b.NoiseCompatibilityScope;
 /// <summary>
 /// Validate compares a request's Regularization with this default, so any recipe that changes it
 /// is rejected.
 /// </summary>
 public static ScientificJointReconstructionRecipe StandardRecipe()=>new();

 /// <summary>
 /// Turns a measured signal into a request by cropping a contiguous window of ppm columns around a
 /// chosen ppm value. The result sets StationarySampleReviewed to false, which Validate rejects, so
 /// that flag has to be set before Run accepts the request.
 /// </summary>
 public static ScientificJointReconstructionRequest FromSignal(WorkbenchSignal signal,int maximumColumns=64)
 {
 signal.Validate();
 if(maximumColumns<2||maximumColumns>128)throw new ArgumentException("Pilot region must contain 2–128 original ppm columns.");
 if(signal.ObservationModel is ForwardObservationModel observation&&!observation.UsesSingleBKernel)throw new ArgumentException("This pilot requires original single-b operator rows; a kernel at grouped mean b is not substituted.");
 var source=signal.SpectralRegion??throw new ArgumentException("A preserved signed ppm–acquisition matrix is required; a local 1D attenuation is not a spectral matrix.");
 // When the signal names no ppm, the middle column of the source region is used as the centre.
 double selected=signal.Ppm??source.Ppm[source.Ppm.Length/2];
 int center=Enumerable.Range(0,source.Ppm.Length).MinBy(i=>Math.Abs(source.Ppm[i]-selected));
 // The window is clamped so it never runs past either end of the region. Example: with 200 columns
 // and 64 kept, centre 190 gives 190−32=158, which is clamped to 136, so the crop covers columns
 // 136..199.
 int count=Math.Min(maximumColumns,source.Ppm.Length),first=Math.Clamp(center-count/2,0,source.Ppm.Length-count);
 var partition=Partition(signal.BSi);
 // All b rows are kept, and only the ppm columns are cropped. PreparationId reads the first 12
 // characters of SourceHash, and Validate separately requires 64 hex digits.
 return new ScientificJointReconstructionRequest{BSi=[.. signal.BSi],Ppm=[.. source.Ppm.Skip(first).Take(count)],SignedSpectra=[.. source.Spectra.Select(row=>row.Skip(first).Take(count).ToArray())],TrainingRows=partition.TrainingRows,SelectionRows=partition.SelectionRows,TestRows=partition.TestRows,SourceHash=source.SourceHash,PreparationId="linked-source-"+source.SourceHash[..12],Evidence=source.Evidence+"; "+signal.Provenance+"; geometrical contiguous crop, original columns "+first+".."+(first+count-1),ReferenceFactor=signal.ReferenceFactor,TemperatureFactor=signal.TemperatureFactor,StationarySampleReviewed=false,Synthetic=false,Recipe=StandardRecipe(),NoiseModel="unknown",NoiseEvidence="Spectral cell covariance was not supplied; local 1D noise does not establish independent matrix-cell errors."};
 }
 /// <summary>
 /// Assigns whole b values to roles, so replicated b rows always share a role. The smallest and
 /// largest b always train. Ranks 1, 6, 11, … select, ranks 3, 8, 13, … go to TEST, and the rest
 /// train. Example with 24 distinct b: selection ranks 1, 6, 11, 16, 21; TEST ranks 3, 8, 13, 18
 /// (23 is the maximum and trains); 15 training values.
 /// </summary>
 public static (int[] TrainingRows,int[] SelectionRows,int[] TestRows) Partition(double[] bSi)
 {if(bSi==null||bSi.Any(v=>!double.IsFinite(v)||v<0)||bSi.Distinct().Count()<12)throw new ArgumentException("The three-role pilot requires at least 12 distinct original measured b values.");
 // BinarySearch on the sorted distinct values returns the exact rank of each b, because every
 // row's b appears in groups.
 var groups=bSi.Distinct().Order().ToArray();int role(double value)
 {int i=Array.BinarySearch(groups,value);return i==0||i==groups.Length-1?0:i%5==1?1:i%5==3?2:0;}
 int[] rows(int rrole)=>Enumerable.Range(0,bSi.Length).Where(i=>role(bSi[i])==rrole).ToArray();
 return(rows(0),rows(1),rows(2));
 }
 /// <summary>
 /// Checks a request before fitting and throws ArgumentException for any violated precondition.
 /// </summary>
 public static void Validate(ScientificJointReconstructionRequest q)
 {
 ArgumentNullException.ThrowIfNull(q);ArgumentNullException.ThrowIfNull(q.BSi);ArgumentNullException.ThrowIfNull(q.Ppm);ArgumentNullException.ThrowIfNull(q.SignedSpectra);ArgumentNullException.ThrowIfNull(q.Recipe);
 var recipe=q.Recipe;
 // ppm may run either up or down but must be strictly monotonic. The 128-column cap matches
 // FromSignal's limit.
 if(q.Schema!="pelbetor.joint-reconstruction.request.v1"||q.Operator!="measured-single-b-exp(-b*Dsi)"||q.BSi.Length is<12 or>512||q.BSi.Distinct().Count()<12||q.BSi.Any(v=>!double.IsFinite(v)||v<0)||q.Ppm.Length is<2 or>128||q.Ppm.Any(v=>!double.IsFinite(v))||q.SignedSpectra.Length!=q.BSi.Length||q.SignedSpectra.Any(row=>row==null||row.Length!=q.Ppm.Length||row.Any(v=>!double.IsFinite(v)))||(!q.Ppm.Zip(q.Ppm.Skip(1)).All(p=>p.First<p.Second)&&!q.Ppm.Zip(q.Ppm.Skip(1)).All(p=>p.First>p.Second))||(!Regex.IsMatch(q.SourceHash??"","\\A[0-9a-fA-F]{64}\\z")||string.IsNullOrWhiteSpace(q.PreparationId)||q.PreparationId.Length>512||string.IsNullOrWhiteSpace(q.Evidence)||q.Evidence.Length>20000||!q.StationarySampleReviewed||!double.IsFinite(q.ReferenceFactor)||q.ReferenceFactor<=0||!double.IsFinite(q.TemperatureFactor)||q.TemperatureFactor<=0||!double.IsFinite(q.ReferenceFactor*q.TemperatureFactor)))throw new ArgumentException("Experimental pilot requires finite signed original single-b rows, a monotonic ppm region, stationary-preparation review, source SHA-256 and positive separate correction factors.");
 var delta=q.Ppm.Zip(q.Ppm.Skip(1),(a,b)=>Math.Abs(a-b)).ToArray();
  // Spacing must agree with the first step within a relative 1e-5. Both AddPenaltyGradient's
  // neighbour penalty and Projection's trapezoid weights treat columns as evenly spaced in
  // practice.
  if(delta.Any(v=>Math.Abs(v/delta[0]-1)>1e-5))throw new ArgumentException("Own ppm-neighbour regularization is defined for an original uniform ppm grid; no interpolation is performed silently.");
  // Fixes the budget and ranges. LambdaPpm must be strictly positive, so the joint trial always
  // differs from the independent one, and the 0.1 cap keeps the stationarity tolerance meaningful.
  if(q.Recipe.Protocol != Protocol
   || q.Recipe.Bins is < 16 or > 256
   || q.Recipe.Iterations is < 10 or > 10000
   || !double.IsFinite(recipe.MinimumMeasuredD9)
   || recipe.MinimumMeasuredD9 <= 0
   || !double.IsFinite(recipe.MaximumMeasuredD9)
   || recipe.MaximumMeasuredD9 <= recipe.MinimumMeasuredD9
   || !double.IsFinite(recipe.LambdaD)
   || recipe.LambdaD < 0
   || !double.IsFinite(recipe.LambdaPpm)
   || recipe.LambdaPpm <= 0
   || !double.IsFinite(recipe.TrainingMaskRelativeRms)
   || recipe.TrainingMaskRelativeRms < 0
   || recipe.TrainingMaskRelativeRms >= 1
   || !double.IsFinite(recipe.StationarityTolerance)
   || recipe.StationarityTolerance <= 0
   || recipe.StationarityTolerance > 0.1
   || recipe.Seed < 0
   || recipe.MfMaximumRank is < 1 or > 3
   || recipe.MfIterations is < 10 or > 100
   || !double.IsFinite(recipe.MfLambdaS)
   || recipe.MfLambdaS < 0
   || !double.IsFinite(recipe.MfLambdaA)
   || recipe.MfLambdaA < 0
   || recipe.Regularization != StandardRecipe().Regularization)
   {
    throw new ArgumentException("Invalid frozen pilot recipe. Positive explicit ppm penalty, common D support, budget and recorded regularization are required.");
   }
  // The corrected axis is the measured one times both factors. Both ends must stay finite and
  // positive, since the correction is applied only to output axes and never inside the kernel.
  if(!double.IsFinite(recipe.MaximumMeasuredD9*q.ReferenceFactor*q.TemperatureFactor)||recipe.MinimumMeasuredD9*q.ReferenceFactor*q.TemperatureFactor<=0||recipe.MinimumMeasuredD9*1e-9<=0||!double.IsFinite(recipe.MaximumMeasuredD9*1e-9))throw new ArgumentException("Complete corrected D axis must remain finite and positive; corrections are never applied inside the measured kernel.");
 // Builds empty distributions on every grid that will be used, including the 256-bin MF grid when
 // that control is on, so that unrepresentable log-bin edges fail here rather than after fitting.
 try
 {foreach(var bins in recipe.IncludeMfControl?new[]{recipe.Bins,256}.Distinct():[recipe.Bins])
 {var measured=DistributionMeasure.FromIntegrated(Grid(bins,recipe.MinimumMeasuredD9,recipe.MaximumMeasuredD9),new double[bins],"D","1e-9 m2/s","input-response × ppm","unknown",0,"log10");var corrected=measured.Transform(d=>d*q.ReferenceFactor*q.TemperatureFactor,"D","1e-9 m2/s");if((measured.LowerEdges.Concat(measured.UpperEdges).Concat(corrected.Centers).Concat(corrected.LowerEdges).Concat(corrected.UpperEdges)).Any(v=>v is not(> 0 and < double.PositiveInfinity)))throw new InvalidDataException("Complete measured and corrected log-bin support must have finite positive centers and bounds.");}}
  catch(InvalidDataException error){throw new ArgumentException("Pilot D support or implicit log-bin bounds are not representable in the shared distribution contract; narrow the support or review factors before fitting.",error);}
 var splits=new[]{q.TrainingRows,q.SelectionRows,q.TestRows};
  // Sorting the combined indices and requiring each to equal its position, together with the total
  // length check, means the three roles are a disjoint cover of every row exactly once.
  if(splits.Any(rows=>rows==null)||q.TrainingRows.Length<4||q.SelectionRows.Length<2||q.TestRows.Length<2||splits.SelectMany(rows=>rows).Order().Where((value,index)=>value!=index).Any()||splits.Sum(rows=>rows.Length)!=q.BSi.Length)throw new ArgumentException("Training, selection and TEST indices must be a complete disjoint partition frozen before fitting.");
 // Every group of rows with equal b must fall in exactly one role.
 foreach(var group in Enumerable.Range(0,q.BSi.Length).GroupBy(i=>q.BSi[i]))if(splits.Count(rows=>rows.Any(i=>group.Contains(i)))!=1)throw new ArgumentException("Equal-b replicas cannot be split across roles.");
  // Training needs both b endpoints, so the fit spans the full measured attenuation range.
  if(q.TrainingRows.Select(i=>q.BSi[i]).Distinct().Count()<4||!q.TrainingRows.Any(i=>q.BSi[i]==q.BSi.Min())||!q.TrainingRows.Any(i=>q.BSi[i]==q.BSi.Max()))throw new ArgumentException("Training needs at least four distinct measured b coordinates and both b endpoints.");
 // Sigma is allowed only with the Gaussian iid model, and that model requires a positive sigma
 // with written evidence. "unknown" must come without sigma.
 if(q.NoiseModel is not("unknown"or"gaussian-iid-homogeneous")||q.IndependentCellSigma is{} sigma&&(!double.IsFinite(sigma)||sigma<=0||q.NoiseModel!="gaussian-iid-homogeneous"||string.IsNullOrWhiteSpace(q.NoiseEvidence))||q.NoiseModel=="gaussian-iid-homogeneous"&&q.IndependentCellSigma is null)throw new ArgumentException("A documented independent homogeneous matrix-cell sigma is required for an iid compatibility check; unknown stays unknown.");
 // Truth is accepted only on synthetic requests, on an ascending positive axis, and with at most
 // 262,144 truth cells.
 if(q.Truth is{} truth&&(!q.Synthetic||truth.MeasuredD9==null||truth.IntegratedBinWeights==null||string.IsNullOrWhiteSpace(truth.Evidence)||truth.Evidence.Length>20000||truth.MeasuredD9.Length is < 2 or > 4096||(long)truth.MeasuredD9.Length*q.Ppm.Length>262144||truth.MeasuredD9.Any(v=>!double.IsFinite(v)||v<=0)||truth.MeasuredD9.Zip(truth.MeasuredD9.Skip(1)).Any(p=>p.First>=p.Second)||truth.IntegratedBinWeights.Length!=truth.MeasuredD9.Length||truth.IntegratedBinWeights.Any(row=>row==null||row.Length!=q.Ppm.Length||row.Any(v=>!double.IsFinite(v)||v<0))||!double.IsFinite(truth.MinorityMinimumMeasuredD9)||!double.IsFinite(truth.MinorityMaximumMeasuredD9)||truth.MinorityMinimumMeasuredD9<=0||truth.MinorityMaximumMeasuredD9<=truth.MinorityMinimumMeasuredD9||truth.ExpectedDescriptiveModes is < 0 or > 8))throw new ArgumentException("Known truth is scoring-only and must be explicitly synthetic, finite, nonnegative, labelled and monotonic.");
 }
 /// <summary>
 /// Fits both convex trials, and the MF control when enabled, on the same training observations,
 /// then assembles and self-validates the result. The cancellation token is checked between trials
 /// and inside the solvers.
 /// </summary>
 public static ScientificJointReconstructionResult Run(ScientificJointReconstructionRequest request,IProgress<string>? progress=null,CancellationToken ct=default)
 {
  ct.ThrowIfCancellationRequested();request.Validate();var q=request.Snapshot();
  var preparation=Preprocess(q);double scale=preparation.Scale;bool[] mask=preparation.Mask;
  double[] d9=Grid(q.Recipe.Bins,q.Recipe.MinimumMeasuredD9,q.Recipe.MaximumMeasuredD9);
  int[] active=Enumerable.Range(0,mask.Length).Where(i=>mask[i]).ToArray();
  // Training-row kernel with rows for b and columns for D bins. b is in s/m² and D9 in 1e-9 m²/s,
  // hence the 1e-9. Example: b=5e9 and D9=1 give exp(−5) ≈ 0.0067.
  var k=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(q.TrainingRows.Length,d9.Length,(i,j)=>Math.Exp(-q.BSi[q.TrainingRows[i]]*d9[j]*1e-9));
  // Observations are divided by the training RMS and compacted to active columns only, so the
  // solver never sees masked columns.
  var y=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(q.TrainingRows.Length,active.Length,(i,j)=>q.SignedSpectra[q.TrainingRows[i]][active[j]]/scale);
  var partialTrials=new List<ScientificJointReconstructionTrial>();
  // Runs independent first, then coupled; ValidateResult relies on that order.
  foreach(bool coupled in new[]{false,true})
  {
   ct.ThrowIfCancellationRequested();
   progress?.Report(coupled?"Own coupled ppm–attenuation pilot":"Independent signed-bin control; identical training observations and kernel budget");
   partialTrials.Add(Convex(q,d9,scale,mask,active,k,y,coupled,ct));
  }
  // With no active columns, the MF trial is skipped; ValidateResult's expected trial count mirrors
  // this.
  if(q.Recipe.IncludeMfControl&&active.Length!=0)partialTrials.Add(MfControl(q,scale,mask,active,ct,progress));
  ct.ThrowIfCancellationRequested();
  // The revision format, with milliseconds and eight GUID hex digits, is exactly the pattern
  // ValidateResult demands.
  var result=new ScientificJointReconstructionResult("pelbetor.joint-reconstruction.result.v1",Protocol,"joint-"+DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfff",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N")[..8],DateTimeOffset.UtcNow,q.Fingerprint,q,scale,mask,d9,[.. d9.Select(d=>d*q.ReferenceFactor*q.TemperatureFactor)],partialTrials.ToArray(),ScientificCheckpoint.EngineFingerprint,"EXPERIMENTAL · Own signed coupled convex pilot, not DRECT/DREAM/STELT. Common original observations, training-only RMS/mask and fixed regularization. Equal convex K/Kᵀ work ceilings; MF control is separately costed, not operation-budget equivalent. No all-row refit: TEST is scoring only. Measured-D physical kernel first; separate fReference × fTemperature applied once to the complete output axis. Weights are integrated response per bin, not densities or concentrations. Selection rank is predictive, descriptive modes are not species, and numerical convergence is not noise compatibility, identifiability or experimental validation. Known synthetic truth affects metrics only. Matrix-cell noise stays unknown unless documented independent iid sigma is supplied. No production map or accepted result is replaced.");
  // Self-validation means Run throws rather than return a result whose stored values it cannot
  // reproduce.
  ValidateResult(result);return result;
 }
 /// <summary>
 /// Derives the training-only normalisation. It reads only training rows, so selection and TEST
 /// values never influence the scale or mask.
 /// </summary>
 static (double Scale,bool[] Mask) Preprocess(ScientificJointReconstructionRequest q)
 {
  var training=q.TrainingRows.Select(i=>q.SignedSpectra[i]).ToArray();
  var bin=Enumerable.Range(0,q.Ppm.Length).Select(j=>StableRms(training.Select(row=>row[j]))).ToArray();
  // An all-zero training block, as in the "zero" scenario, would give scale 0; 1 is used instead
  // so later divisions stay finite.
  double max=bin.Max();double scale=StableRms(training.SelectMany(row=>row));if(scale==0)scale=1;
  // A column is active when its training RMS is positive and at least the relative threshold times
  // the largest column RMS. Example: largest 2.0 and threshold 0.05 keep columns with RMS ≥ 0.1. A
  // threshold of 0 keeps every nonzero column.
  var mask=bin.Select(v=>v>0&&v>=q.Recipe.TrainingMaskRelativeRms*max).ToArray();if(!double.IsFinite(scale))throw new ArithmeticException("Training RMS scale overflow.");return(scale,mask);
 }
 /// <summary>
 /// FISTA on ½·mean-squared training residual plus the penalties, with x ≥ 0 enforced by
 /// projection. x is bins × active columns, in scaled units.
 /// </summary>
 static ScientificJointReconstructionTrial Convex(ScientificJointReconstructionRequest q,double[] d9,double scale,bool[] mask,int[] active,Matrix<double> k,Matrix<double> y,bool coupled,CancellationToken ct)
 {
  // Timing and allocation start here, so they cover the solve, prediction, metrics and
  // projections, but not Preprocess.
  var clock=System.Diagnostics.Stopwatch.StartNew();long allocated=GC.GetAllocatedBytesForCurrentThread();
  int n=d9.Length;
  int m=active.Length;var x=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(n,m,0);
  var z=x.Clone();double t=1;double lambdaP=coupled?q.Recipe.LambdaPpm:0;
  // Step-size bound. The data term's gradient Lipschitz constant is at most ‖K‖²_F/rows. The
  // second difference has operator norm at most 4, which gives 16·λD. Each column has at most two
  // neighbours, so the neighbour Laplacian is bounded by 4·λP.
  double lipschitz=k.Enumerate().Sum(v=>v*v)/k.RowCount+16*q.Recipe.LambdaD+4*lambdaP;
  if(!(lipschitz>0)||!double.IsFinite(lipschitz))throw new ArithmeticException("Invalid pilot objective majorant.");
  // No active columns means zero iterations and an all-zero x, which Run reports as the closed
  // null model.
  int planned=m==0?0:q.Recipe.Iterations;
  for(int s=0;s<planned;s++)
  {
   ct.ThrowIfCancellationRequested();
   // The gradient is taken at the extrapolated point z, not at x, as FISTA requires.
   var g=k.TransposeThisAndMultiply(k*z-y)/k.RowCount;
   AddPenaltyGradient(z,g,active,q.Recipe.LambdaD,lambdaP);
   // Gradient step of 1/lipschitz followed by clamping at zero, which keeps every weight
   // nonnegative.
   var candidate=MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(n,m,(i,j)=>Math.Max(0,z[i,j]-g[i,j]/lipschitz));
   // Momentum sequence. From t=1, next ≈ 1.618 and (t−1)/next = 0, so the first step has no
   // extrapolation.
   double next=(1+Math.Sqrt(1+4*t*t))/2;
   var previous=x;z=candidate+((t-1)/next)*(candidate-previous);x=candidate;t=next;
  }
  // Final stationarity uses the same projected-gradient measure that ValidateResult recomputes.
  // Convergence means the largest violation is within StationarityTolerance.
  var residual=k*x-y;var g2=k.TransposeThisAndMultiply(residual)/k.RowCount;AddPenaltyGradient(x,g2,active,q.Recipe.LambdaD,lambdaP);double stationarity=m==0?0:x.EnumerateIndexed().Max(item=>item.Item3>0?Math.Abs(g2[item.Item1,item.Item2]):Math.Max(0,-g2[item.Item1,item.Item2]));bool converged=stationarity<=q.Recipe.StationarityTolerance;
  double objective=residual.Enumerate().Sum(v=>v*v)/(2*k.RowCount)+Penalty(x,active,q.Recipe.LambdaD,lambdaP);
  // Weights return to original units through scale, and inactive columns are filled with exact
  // zeros, as ValidateResult demands.
  double[][] weights=Enumerable.Range(0,n).Select(i=>Enumerable.Range(0,q.Ppm.Length).Select(j=>{int a=Array.IndexOf(active,j);return a<0?0.0:x[i,a]*scale;}).ToArray()).ToArray();
  // Prediction, residual and metrics span all rows, TEST included, but the fit above only ever saw
  // training rows.
  var predicted=Predict(q.BSi,d9,weights,ct);var residualSigned=Subtract(q.SignedSpectra,predicted);var metrics=Metrics(q,d9,weights,predicted,mask,scale,ct);var failed=FailedControls(q,metrics,converged);var measuredProjection=CaptureProjection(q,d9,weights);var correctedProjection=measuredProjection.Transform(d=>d*q.ReferenceFactor*q.TemperatureFactor,"D","1e-9 m2/s",ct);
  // Two extra kernel products account for the final residual and gradient. The penalty counts use
  // six scalar products per interior D-bin cell and four per cell of each adjacent ppm pair.
  clock.Stop();long kernelProducts=m==0?0:2L*planned+2;return new(coupled?"own-joint-ppm-neighbour":"independent-signed-convex",m==0?"closed-null-model":converged?"numerically-converged-experimental":"requires-review-budget-exhausted",true,converged,null,weights,predicted,residualSigned,objective,stationarity,metrics,new(planned,kernelProducts,kernelProducts*k.RowCount*n*m,planned*((q.Recipe.LambdaD>0?6L*(n-2)*m:0)+(lambdaP>0?4L*n*AdjacentPairs(active).Count():0)),clock.Elapsed.TotalSeconds,Math.Max(0,GC.GetAllocatedBytesForCurrentThread()-allocated),"Equal convex fixed-iteration K/Kᵀ fitting budget; excludes common preprocessing and includes separately measured prediction/scoring/allocation on current managed thread; provider/native memory is unknown"),failed)
  {MeasuredD9=[.. d9],CorrectedD9=[.. d9.Select(d=>d*q.ReferenceFactor*q.TemperatureFactor)],MeasuredProjection=measuredProjection,CorrectedProjection=correctedProjection};
 }
 /// <summary>
 /// Adds the penalty gradients to gradient in place. Rows of x are D bins and columns are compact
 /// active ppm columns.
 /// </summary>
 static void AddPenaltyGradient(Matrix<double> x,Matrix<double> gradient,int[] active,double ld,double lp)
 {
  // Gradient of (ld/2)·Σ(second difference along D)², which smooths each column across
  // neighbouring diffusion bins. Each interior term feeds v, −2v and v to rows i−1, i and i+1.
  if(ld>0)for(int i=1;i<x.RowCount-1;i++)for(int j=0;j<x.ColumnCount;j++){double v=ld*(x[i-1,j]-2*x[i,j]+x[i+1,j]);gradient[i-1,j]+=v;gradient[i,j]-=2*v;gradient[i+1,j]+=v;}
  // Gradient of (lp/2)·Σ(x[i,j]−x[i,j+1])² over compact columns whose original ppm columns are
  // adjacent, coupling neighbouring ppm at every D bin.
  if(lp>0)foreach(int j in AdjacentPairs(active))for(int i=0;i<x.RowCount;i++){double v=lp*(x[i,j]-x[i,j+1]);gradient[i,j]+=v;gradient[i,j+1]-=v;}
 }
 /// <summary>
 /// Objective value that matches AddPenaltyGradient term for term, including the ½ factors.
 /// </summary>
 static double Penalty(Matrix<double> x,int[] active,double ld,double lp)
 {double p=0;if(ld>0)for(int i=1;i<x.RowCount-1;i++)for(int j=0;j<x.ColumnCount;j++)p+=ld*Math.Pow(x[i-1,j]-2*x[i,j]+x[i+1,j],2)/2;if(lp>0)foreach(int j in AdjacentPairs(active))for(int i=0;i<x.RowCount;i++)p+=lp*Math.Pow(x[i,j]-x[i,j+1],2)/2;return p;}
 /// <summary>
 /// Returns compact index j wherever active[j] and active[j+1] are consecutive original columns, so
 /// a masked column breaks the coupling. Example: active [2,3,5,6] gives j = 0 and 2, which couples
 /// 2–3 and 5–6 but not 3–5.
 /// </summary>
 static IEnumerable<int> AdjacentPairs(int[] active)=>Enumerable.Range(0,Math.Max(0,active.Length-1)).Where(j=>active[j+1]==active[j]+1);
 /// <summary>
 /// Applies the full kernel to every row and every ppm column, using weights indexed [bin][ppm].
 /// weights[0] sets the column count, so at least one bin is required.
 /// </summary>
 static double[][] Predict(double[] b,double[] d9,double[][] weights,CancellationToken ct)
 {var y=new double[b.Length][];for(int i=0;i<b.Length;i++){ct.ThrowIfCancellationRequested();y[i]=new double[weights[0].Length];for(int j=0;j<y[i].Length;j++)for(int a=0;a<d9.Length;a++)y[i][j]+=Math.Exp(-b[i]*d9[a]*1e-9)*weights[a][j];}return y;}
 static double[][] Subtract(double[][] a,double[][] b)=>a.Select((row,i)=>row.Select((v,j)=>v-b[i][j]).ToArray()).ToArray();
 /// <summary>
 /// Log-spaced grid whose endpoints are assigned exactly, so they carry no rounding from Exp and
 /// Log. Example: Grid(3,0.1,10) gives 0.1, 1, 10.
 /// </summary>
 static double[] Grid(int n,double low,double high)=>Enumerable.Range(0,n).Select(i=>i==0?low:i==n-1?high:Math.Exp(Math.Log(low)+(Math.Log(high)-Math.Log(low))*i/(n-1))).ToArray();
 /// <summary>
 /// Dividing by the largest magnitude before squaring avoids overflow. Example: [3,4] gives
 /// 4·√((0.5625+1)/2) ≈ 3.536 = √12.5. Empty or all-zero input gives 0.
 /// </summary>
 static double StableRms(IEnumerable<double> input){
  double[] values=input.ToArray();
  double largest=values.Length==0?0:values.Max(Math.Abs);
  return largest==0?0:largest*Math.Sqrt(values.Sum(v=>Math.Pow(v/largest,2))/values.Length);
 }
 /// <summary>
 /// RMS of scaled selection residuals over active columns; it is 0 when no column is active.
 /// </summary>
 static double SelectionScore(ScientificJointReconstructionRequest q,double[][] prediction,bool[] mask,double scale)
 {
  var active=Enumerable.Range(0,mask.Length).Where(j=>mask[j]).ToArray();
  return active.Length==0?0:StableRms(q.SelectionRows.SelectMany(i=>active.Select(j=>(q.SignedSpectra[i][j]-prediction[i][j])/scale)));
 }
 /// <summary>
 /// Projects weights onto D by integrating over ppm, then optionally moves the axis by both
 /// correction factors. Doing both this way keeps Run and ValidateResult consistent.
 /// </summary>
 static DistributionMeasure CaptureProjection(ScientificJointReconstructionRequest q,double[] d9,double[][] weights,bool corrected=false)
 {
  var measured=DistributionMeasure.FromIntegrated(d9,Projection(q.Ppm,weights),"D","1e-9 m2/s","input-response × ppm","unknown",0,"log10");
  return corrected?measured.Transform(d=>d*q.ReferenceFactor*q.TemperatureFactor,"D","1e-9 m2/s"):measured;
 }
 /// <summary>
 /// Computes every score for one trial. The three relative errors use active columns only, while
 /// "all columns" on TEST also includes masked ones. The truth and noise scores stay null when
 /// unavailable.
 /// </summary>
 static ScientificJointReconstructionMetrics Metrics(ScientificJointReconstructionRequest q,double[] d9,double[][] weights,double[][] prediction,bool[] mask,double scale,CancellationToken ct)
 {
  int[] active=Enumerable.Range(0,mask.Length).Where(j=>mask[j]).ToArray();int[] all=Enumerable.Range(0,mask.Length).ToArray();
  // The edge band is 2% of the bins, rounded up, with at least one bin per side. Example: 64 bins
  // give 2 per edge and 256 bins give 6.
  double[] projection=Projection(q.Ppm,weights);double total=projection.Sum();int edgeBins=Math.Max(1,(int)Math.Ceiling(d9.Length*.02));
  double Rms(int[] rows,int[] columns)=>columns.Length==0?0:StableRms(rows.SelectMany(i=>columns.Select(j=>(q.SignedSpectra[i][j]-prediction[i][j])/scale)));
  double edge=total==0?0:projection.Where((_,i)=>i<edgeBins||i>=d9.Length-edgeBins).Sum()/total;
  double? wass=null,totalError=null,minorityError=null,minority=null;int? falseModes=null;
  var truth=q.Truth;
  if(truth!=null){
   var knownProjection=Projection(q.Ppm,truth.IntegratedBinWeights);double knownTotal=knownProjection.Sum();
   if(total>0&&knownTotal>0)wass=WassersteinLogD(d9,projection,truth.MeasuredD9,knownProjection);
   // Total amplitude error is null when the truth is empty but the fit is not, because no relative
   // error exists then.
   totalError=knownTotal>0?Math.Abs(total/knownTotal-1):total==0?0:null;
   // The minority fraction is scored only for scenarios documented as having a second population.
   // Each axis uses its own bins inside the window.
   if(truth.HasDocumentedMinority&&total>0&&knownTotal>0)
   {minority=Enumerable.Range(0,d9.Length).Where(i=>d9[i]>=truth.MinorityMinimumMeasuredD9&&d9[i]<=truth.MinorityMaximumMeasuredD9).Sum(i=>projection[i])/total;
   double knownMinority=Enumerable.Range(0,truth.MeasuredD9.Length).Where(i=>truth.MeasuredD9[i]>=truth.MinorityMinimumMeasuredD9&&truth.MeasuredD9[i]<=truth.MinorityMaximumMeasuredD9).Sum(i=>knownProjection[i])/knownTotal;minorityError=Math.Abs(minority.Value-knownMinority);}
   // Only modes beyond the expected count are counted; missing modes are not penalised.
   var modes=CountDescriptiveModes(projection);falseModes=Math.Max(0,modes-truth.ExpectedDescriptiveModes);
  }
  double? chi=null;bool? compatible=null;
  if(q.IndependentCellSigma is{} sigma){
   // Chi-square over all TEST cells, masked columns included, using the documented sigma.
   chi=q.TestRows.Sum(i=>Enumerable.Range(0,q.Ppm.Length).Sum(j=>Math.Pow((q.SignedSpectra[i][j]-prediction[i][j])/sigma,2)));
   // Passes when chi-square is at or below the 99th percentile, with degrees of freedom equal to
   // the number of TEST cells. A non-finite value is dropped, which leaves compatibility unknown.
   if(double.IsFinite(chi.Value))compatible=chi<=MathNet.Numerics.Distributions.ChiSquared.InvCDF(q.TestRows.Length*q.Ppm.Length,.99);else chi=null;
  }
  ct.ThrowIfCancellationRequested();
  return new(Rms(q.TrainingRows,active),Rms(q.SelectionRows,active),Rms(q.TestRows,active),Rms(q.TestRows,all),edge,wass,totalError,minority,minorityError,falseModes,chi,compatible);
 }
 /// <summary>
 /// Trapezoidal integral over ppm for each D bin, using absolute spacing so descending axes stay
 /// positive. Example: spacing 0.01 and row [1,1,1] give 0.02.
 /// </summary>
 static double[] Projection(double[] ppm,double[][] weights)
 {var spacing=ppm.Zip(ppm.Skip(1),(a,b)=>Math.Abs(a-b)).ToArray();return weights.Select(row=>Enumerable.Range(0,spacing.Length).Sum(j=>spacing[j]*(row[j]+row[j+1])/2)).ToArray();}
 /// <summary>
 /// First Wasserstein distance between the two normalised distributions on log10 D, measured in
 /// decades. The two axes may differ.
 /// </summary>
 public static double WassersteinLogD(double[] a,double[] wa,double[] b,double[] wb)
 {
  if(a.Length!=wa.Length || b.Length!=wb.Length || a.Concat(b).Any(v=>!double.IsFinite(v)||v<=0) || wa.Concat(wb).Any(v=>!double.IsFinite(v)||v<0) || wa.Sum()<=0 || wb.Sum()<=0)throw new ArgumentException("Wasserstein requires positive measured D and nonnegative nonzero integrated amplitudes.");
  double wasserSA=wa.Sum(), wasserTB=wb.Sum();
  // Equal log10 D keys from both axes share one entry, so their mass differences net out.
  var ea=new SortedDictionary<double,double>();for(int i=0;i<a.Length;i++){double k=Math.Log10(a[i]);ea[k]=ea.GetValueOrDefault(k)+wa[i]/wasserSA;}
  for(int i=0;i<b.Length;i++){double k=Math.Log10(b[i]);ea[k]=ea.GetValueOrDefault(k)-wb[i]/wasserTB;}
  // Starting previous at the first key makes the first contribution zero.
  double area=0,cdf=0,previous=ea.First().Key;
  // Integrates the absolute difference of the two cumulative distributions between successive
  // keys. Example: all of a at log10 D=0 and all of b at 1 gives area 1.
  foreach(var item in ea){area+=Math.Abs(cdf)*(item.Key-previous);cdf+=item.Value;previous=item.Key;}
  return area;
 }
 /// <summary>
 /// Counts peaks of a D projection that hold at least 2% of the total response. Peaks below 1% of
 /// the maximum are never candidates.
 /// </summary>
 public static int CountDescriptiveModes(double[] projection)
 {
  if(projection.Length<2||projection.Any(v=>!double.IsFinite(v)||v<0))throw new ArgumentException("Original projection is required.");
  double total=projection.Sum();
  double maximum=projection.Max();
  if(total==0)return 0;
  // A candidate must rise strictly from its left neighbour and not fall to the right, so a flat
  // top is counted once, at its left edge.
  int[] modes=Enumerable.Range(0,projection.Length).Where(i=>projection[i]>=.01*maximum&&(i==0||projection[i]>projection[i-1])&&(i==projection.Length-1||projection[i]>=projection[i+1])).ToArray();
  if(modes.Length==0)return 0;int total2=0;
  for(int n=0;n<modes.Length;n++)
  {
   // Each peak's basin runs from the lowest point since the previous peak to the lowest point
   // before the next. The ends of the axis close the first and last basins.
   int first=n==0?0:Enumerable.Range(modes[n-1],modes[n]-modes[n-1]+1).MinBy(i=>projection[i]);
   int last=n==modes.Length-1?projection.Length-1:Enumerable.Range(modes[n],modes[n+1]-modes[n]+1).MinBy(i=>projection[i]);
   // A minimum shared between two basins contributes half to each. Example: [0,10,1,0.1,0.15,0]
   // has candidates at 1 and 4. The second basin holds 0.05+0.15 = 0.2 of 11.25 ≈ 1.8%, so the
   // count is 1.
   if(Enumerable.Range(first,last-first+1).Sum(i=>projection[i]*((n>0&&i==first)||(n<modes.Length-1&&i==last)?.5:1))/total>=.02)total2++;
  }
  return total2;
 }
 /// <summary>
 /// Maps metrics to stable failure codes. The order is fixed because ValidateResult compares
 /// sequences. The last two codes are always present, so the list is never empty.
 /// </summary>
 static string[] FailedControls(ScientificJointReconstructionRequest q,ScientificJointReconstructionMetrics metrics,bool converged)
 {
  var failed=new List<string>();
  if(!converged)failed.Add("numerical-stationarity-not-demonstrated");
  if(metrics.NoiseCompatible is null)failed.Add("matrix-cell-noise-compatibility-unknown");
  else if(metrics.NoiseCompatible==false)failed.Add("untouched-test-iid-noise-check-failed");
  // This code is added when 10% or more of the projected response lies in the edge bins.
  if(metrics.EndpointAmplitudeFraction>=.1)failed.Add("diffusion-support-endpoint-response-at-least-10-percent");
  if(metrics.FalseDescriptiveModes>0)failed.Add("synthetic-extra-original-projection-modes");
  if(metrics.MinorityAbsoluteFractionError is > .05)failed.Add("synthetic-minority-absolute-response-fraction-error-above-0.05");
  if(q.Truth==null)failed.Add("truth-recovery-not-assessable-for-measured-input");
  failed.Add("physical-identifiability-not-demonstrated");failed.Add("independent-experimental-validation-not-performed");
  return failed.ToArray();
 }
 public static string Describe(ScientificJointReconstructionResult result,string language="en")
 {
  // Any language other than "en" produces Spanish text with es-ES number formatting.
  result.Validate();bool en=language=="en";
  var b=new StringBuilder();var culture=CultureInfo.GetCultureInfo(en?"en-GB":"es-ES");
  b.AppendLine(en?"EXPERIMENTAL · joint ppm–attenuation laboratory pilot":"EXPERIMENTAL · piloto de laboratorio conjunto ppm–atenuación");
  b.AppendLine(result.Revision+" · "+result.InputHash);
  b.AppendLine(en?"Same signed observations; training-only RMS and mask. TEST never fits or selects. Unknown-response integrated amplitudes, not concentrations.":"Mismas observaciones firmadas; RMS y máscara sólo de entrenamiento. TEST no ajusta ni selecciona. Amplitudes integradas de respuesta desconocida, no concentraciones.");
  // Interpolated values are formatted with the chosen culture, so decimal separators follow the
  // selected language.
  void Add(FormattableString value)=>b.AppendLine(value.ToString(culture));
  Add($"{(en?"training":"entrenamiento")}={result.Request.TrainingRows.Length}; {(en?"selection":"selección")}={result.Request.SelectionRows.Length}; TEST={result.Request.TestRows.Length}; ppm={result.Request.Ppm.Length}; {(en?"active":"activas")}={result.TrainingColumnMask.Count(v=>v)}; RMS={result.TrainingRmsScale:G6}");Add($"D {(en?"measured":"medida")} [{result.MeasuredD9[0]:G6}, {result.MeasuredD9[^1]:G6}] ×10⁻⁹ m²/s; fRef={result.Request.ReferenceFactor:G8}; fT={result.Request.TemperatureFactor:G8}; total={result.Request.ReferenceFactor*result.Request.TemperatureFactor:G8}");
  string F(double? value)=>value?.ToString("G6",culture)??"—";
  foreach(var trial in result.Trials){Add($"{trial.Method} · {trial.Status}; {(en?"predictive rank":"rango predictivo")}={trial.PredictiveRank?.ToString(CultureInfo.InvariantCulture)??"—"}");Add($"{(en?"training RMS error / training scale":"error RMS entrenamiento / escala de entrenamiento")}={trial.Metrics.TrainingRelativeError:G6}; {(en?"selection":"selección")}={trial.Metrics.SelectionRelativeError:G6}; TEST={trial.Metrics.TestRelativeError:G6}; TEST {(en?"all columns":"todas las columnas")}={trial.Metrics.TestAllColumnsRelativeError:G6}");Add($"{(en?"edge":"bordes")}={trial.Metrics.EndpointAmplitudeFraction:P2}; W₁(log10 D9)={F(trial.Metrics.LogDShapeWasserstein)}; {(en?"minority absolute fraction error":"error absoluto de fracción minoritaria")}={F(trial.Metrics.MinorityAbsoluteFractionError)}; {(en?"false descriptive modes":"modos descriptivos espurios")}={trial.Metrics.FalseDescriptiveModes?.ToString(CultureInfo.InvariantCulture)??"—"}");Add($"K/Kᵀ={(trial.Cost.ExactKernelWorkKnown?trial.Cost.KernelProducts.ToString(CultureInfo.InvariantCulture):(en?"unknown":"desconocido"))}; {trial.Cost.ElapsedSeconds:F3}s; {(en?"managed thread allocation":"asignación gestionada del hilo")}={trial.Cost.ManagedAllocatedBytes} B");
   string noise=trial.Metrics.NoiseCompatible is null?(en?"unknown":"desconocida"):trial.Metrics.NoiseCompatible==true?(en?"passes conditional check":"supera el control condicionado"):(en?"fails conditional check":"falla el control condicionado");b.AppendLine((en?"Conditional noise check":"Control condicionado de ruido")+": χ²="+F(trial.Metrics.NoiseChiSquare)+"; "+(en?"compatibility=":"compatibilidad=")+noise);b.AppendLine(en?"Scope: fixed training prediction and documented known independent iid cell sigma. Fitted-prediction covariance and full-procedure selection uncertainty are not propagated; passing is not full-procedure noise compatibility.":"Alcance: predicción fija de entrenamiento y sigma de celdas iid independiente, conocida y documentada. No se propagan la covarianza de la predicción ajustada ni la incertidumbre de selección del procedimiento completo; superarlo no demuestra compatibilidad con ruido del procedimiento completo.");
   b.AppendLine((en?"Failed / unproven controls: ":"Controles fallidos / no demostrados: ")+string.Join("; ",trial.FailedControls.Select(code=>ExplainFailure(code,language))));}
  b.AppendLine(en?"Predictive rank ≠ original-projection modes ≠ species. Execution, numerical convergence, noise compatibility, identifiability and experimental validation are separate. The pilot does not replace a map or accepted result.":"Rango predictivo ≠ modos de proyección original ≠ especies. Ejecución, convergencia numérica, compatibilidad con ruido, identificabilidad y validación experimental son estados distintos. El piloto no sustituye un mapa ni un resultado aceptado.");return b.ToString();
 }
 public static string ExplainFailure(string code, string language = "en")
 {
 bool en = language == "en";
 // An unknown code is returned unchanged rather than rejected, so new codes still appear in
 // Describe.
 return code switch
  {
   "numerical-stationarity-not-demonstrated" => en ? "Numerical stationarity not demonstrated within the frozen budget" : "Estacionariedad numérica no demostrada dentro del presupuesto congelado",
   "matrix-cell-noise-compatibility-unknown" => en ? "Matrix-cell noise compatibility unknown; independent sigma missing" : "Compatibilidad con ruido de las celdas desconocida; falta sigma independiente",
   "untouched-test-iid-noise-check-failed" => en ? "Untouched TEST residuals fail the declared iid noise check" : "Los residuos TEST no utilizados fallan el control de ruido iid declarado",
   "diffusion-support-endpoint-response-at-least-10-percent" => en ? "At least 10% integrated response at diffusion support edges" : "Al menos 10% de respuesta integrada en bordes del soporte de difusión",
   "synthetic-extra-original-projection-modes" => en ? "Synthetic truth reveals extra descriptive modes in the original projection" : "La verdad sintética revela modos descriptivos adicionales en la proyección original",
   "synthetic-minority-absolute-response-fraction-error-above-0.05" => en ? "Synthetic minority response-fraction absolute error exceeds 0.05" : "El error absoluto sintético de fracción de respuesta minoritaria supera 0,05",
   "truth-recovery-not-assessable-for-measured-input" => en ? "Known-truth recovery cannot be assessed from this measured input" : "La recuperación de verdad conocida no se puede evaluar con esta entrada medida",
   "physical-identifiability-not-demonstrated" => en ? "Physical identifiability not demonstrated" : "Identificabilidad física no demostrada",
   "independent-experimental-validation-not-performed" => en ? "Independent experimental validation not performed" : "Validación experimental independiente no realizada",
   "mf-control-not-equal-kernel-work-comparator" => en ? "MF internal work is not equivalent to the common convex kernel budget" : "El trabajo interno MF no equivale al presupuesto común de kernels convexos",
   "mf-factor-nonuniqueness-not-resolved" => en ? "Nonuniqueness of MF factors is unresolved" : "No se ha resuelto la no unicidad de factores MF",
   _ => code,
  };
 }
}
