/*
 * Fits a log-linear decay model to each signed signal against measured b values and returns a
 * hashed, validated review of the fitted D per signal and for the whole set. Analyze copies the
 * inputs, runs the nonlinear preflight on the same data, and averages replicates at each b level.
 * It then fits ln(mean signal) against b scaled by 1e-9, applies the policy guards and compares
 * each D with the configured bounds. Suggest runs Analyze and widens the bounds from admissible
 * estimates and from sensitivity limits of the b design. Both record SHA-256 hashes of
 * JSON-serialized inputs and evidence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace PelbeTor.Core;

public static class SampleDiffusionLinearDiagnostic {
 /// <summary>
 /// Serialized into every input hash, so changing it changes InputSha256 for identical data.
 /// </summary>
 public const string Protocol="sample-log-linear-signed-observations-v1";
 /// <summary>
 /// Accepts upper- or lower-case hex of SHA-256 length, although Hash itself produces upper case.
 /// </summary>
 internal static bool ValidHash(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
 /// <summary>
 /// Both bounds must be finite, the lower must be positive and the upper strictly greater; equal
 /// bounds are rejected.
 /// </summary>
 internal static bool ValidRange(double lo,double hi)=>double.IsFinite(lo)&&double.IsFinite(hi)&&lo>0&&hi>lo;
 /// <summary>
 /// Hashes the UTF-8 JSON form under the shared serializer options, so the digest depends on
 /// property order and those options.
 /// </summary>
 static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value,JsonDefaults.Options))));
 internal static string InputHash(double[] bSi,double[][] signedSignals,double lo,double hi,double[]? ppm,SampleDiffusionLinearPolicy policy)=>Hash(new{Protocol,bSi,signedSignals,lo,hi,ppm,policy});
 internal static string EvidenceHash(SampleDiffusionLinearReview review)=>Hash(new{review.Schema,review.Protocol,review.RangeBasis,review.DiffusionUnit,review.NoiseCompatibility,review.MinimumMeasuredD,review.MaximumMeasuredD,review.Policy,review.InputSha256,review.Signals,review.Status});
 /// <summary>
 /// Maps a status or reason code to display text, Spanish for "es" and English for any other
 /// language; an unknown code falls back to a generic review message rather than throwing.
 /// </summary>
 internal static string Label(string code,string language)=>language=="es"
  ?code switch {
   "usable"=>"estimación diagnóstica utilizable; requiere revisión",
   "requires-review" or "requires_review"=>"requiere revisión",
   "unassessed"=>"no evaluado",
   "within-configured-support" or "within-configured-measured-support"=>"dentro de los límites medidos configurados",
   "outside-configured-support"=>"fuera de los límites configurados",
   "below-minimum-measured-D"=>"D inferior a Dmín: revisar ampliación inferior",
   "above-maximum-measured-D"=>"D superior a Dmáx: revisar ampliación superior",
   "touches-minimum-measured-D"=>"D toca Dmín (límite inclusivo): revisar margen",
   "touches-maximum-measured-D"=>"D toca Dmáx (límite inclusivo): revisar margen",
   "insufficient-distinct-b-levels"=>"niveles b distintos insuficientes",
   "nonpositive-or-unavailable-decay"=>"D no positiva o no disponible",
   "log-linear-r-squared-below-operational-threshold"=>"R² log-lineal inferior al umbral operativo",
   "log-linear-relative-se-not-admissible"=>"error estándar relativo log-lineal no admisible",
   "linear-nonlinear-disagreement-requires-review"=>"desacuerdo lineal/no lineal; posible mezcla o modelo inadecuado, revisar",
   "signed-nonlinear-comparison-unassessed"=>"comparación no lineal firmada no evaluable",
   "used-predeclared-positive-above-floor"=>"incluido: positivo y sobre el suelo predeclarado",
   "nonpositive-no-log"=>"valor no positivo conservado, sin logaritmo",
   "below-predeclared-floor"=>"inferior al suelo predeclarado",
   "complete-b-group-excluded"=>"grupo de réplicas completo excluido",
   _=>"estado diagnóstico no reconocido; revisar evidencia avanzada"
  }
  :code switch {
   "usable"=>"usable diagnostic estimate; review required",
   "requires-review" or "requires_review"=>"review required",
   "unassessed"=>"not assessed",
   "within-configured-support" or "within-configured-measured-support"=>"within configured measured bounds",
   "outside-configured-support"=>"outside configured bounds",
   "below-minimum-measured-D"=>"D below Dmin: review lower expansion",
   "above-maximum-measured-D"=>"D above Dmax: review upper expansion",
   "touches-minimum-measured-D"=>"D touches Dmin (inclusive bound): review margin",
   "touches-maximum-measured-D"=>"D touches Dmax (inclusive bound): review margin",
   "insufficient-distinct-b-levels"=>"insufficient distinct b levels",
   "nonpositive-or-unavailable-decay"=>"nonpositive or unavailable D",
   "log-linear-r-squared-below-operational-threshold"=>"log-linear R² below operational threshold",
   "log-linear-relative-se-not-admissible"=>"log-linear relative standard error not admissible",
   "linear-nonlinear-disagreement-requires-review"=>"linear/nonlinear disagreement; possible mixture or inadequate model, review",
   "signed-nonlinear-comparison-unassessed"=>"signed nonlinear comparison not assessable",
   "used-predeclared-positive-above-floor"=>"included: positive and above predeclared floor",
   "nonpositive-no-log"=>"nonpositive value retained, not logged",
   "below-predeclared-floor"=>"below predeclared floor",
   "complete-b-group-excluded"=>"complete replicate group excluded",
   _=>"unrecognized diagnostic status; review advanced evidence"
 };
 /// <summary>
 /// Bounds are in the same scaled unit as the fitted D, which is the negated slope per 1e9 b units.
 /// </summary>
 public static SampleDiffusionLinearReview Analyze(double[] bSi,double[][] signedSignals,double minimumMeasuredD,double maximumMeasuredD,double[]? ppm=null,SampleDiffusionLinearPolicy? policy=null,CancellationToken ct=default){
  ct.ThrowIfCancellationRequested(); ArgumentNullException.ThrowIfNull(bSi); ArgumentNullException.ThrowIfNull(signedSignals); policy??=new(); policy.Validate();
  // Requires at least three distinct finite non-negative b values and signal rows matching b in
  // length; ppm, when given, needs one finite value per signal.
  if(!ValidRange(minimumMeasuredD,maximumMeasuredD)||bSi.Length<3||bSi.Any(b=>!double.IsFinite(b)||b<0)||bSi.Distinct().Count()<3||signedSignals.Length==0||signedSignals.Any(y=>y is null||y.Length!=bSi.Length||y.Any(v=>!double.IsFinite(v)))||ppm is not null&&(ppm.Length!=signedSignals.Length||ppm.Any(p=>!double.IsFinite(p)))) throw new ArgumentException("Finite signed sample signals, measured b SI, ppm and explicit positive measured-D bounds are required.");
  // Defensive copies keep later caller edits from changing the data that is fitted and hashed.
  double[] b=[.. bSi];double[][] signals=[.. signedSignals.Select(y=>(double[])[.. y])];double[]? ppms=ppm is null?null:[.. ppm];
  var nonlinear=InversionSupportPreflight.EvaluateSignals(new InversionSupportPolicy(),minimumMeasuredD,maximumMeasuredD,b,signals,ppms,null,ct);
  // Groups replicate indices by exact b value, ordered by ascending b, so each group becomes one
  // regression point.
  int[][] groups=[.. Enumerable.Range(0,b.Length).GroupBy(i=>b[i]).OrderBy(g=>g.Key).Select(g=>g.ToArray())];
  List<SampleDiffusionLinearSignal> outputs=[];
  // Floor is the larger of the absolute floor and a fraction of the positive peak: with absolute
  // 0.01, relative 0.02 and peak 5 it is max(0.01, 0.1) = 0.1; an all-nonpositive signal uses the
  // absolute floor alone.
  for(int signalIndex=0;signalIndex<signals.Length;signalIndex++){ct.ThrowIfCancellationRequested();double[] y=signals[signalIndex];double floor=Math.Max(policy.AbsoluteSignalFloor,Math.Max(0.0,y.Max())*policy.RelativeSignalFloor);
   // Group means divide by the largest magnitude before averaging and multiply back afterwards,
   // which keeps large values from overflowing the sum; an all-zero signal gives zero means.
   bool[] used=new bool[y.Length];string[] reasons=new string[y.Length];double yscale=y.Select(Math.Abs).Max();double[] gb=[.. groups.Select(g=>b[g[0]])];double[] gy=[.. groups.Select(g=>yscale>0?g.Average(i=>y[i]/yscale)*yscale:0.0)];bool[] gu=new bool[groups.Length];double?[] log=new double?[groups.Length],pred=new double?[groups.Length],resid=new double?[groups.Length];
   // A group is used only if every replicate is positive and at or above the floor, so one bad
   // replicate drops the whole level and its acceptable replicates are marked
   // complete-b-group-excluded.
   for(int g=0;g<groups.Length;g++){bool valid=groups[g].All(i=>y[i]>0),above=groups[g].All(i=>y[i]>=floor);gu[g]=valid&&above;foreach(int i in groups[g]){used[i]=gu[g];reasons[i]=gu[g]?"used-predeclared-positive-above-floor":y[i]<=0?"nonpositive-no-log":y[i]<floor?"below-predeclared-floor":"complete-b-group-excluded";}if(gu[g])log[g]=Math.Log(gy[g]);}
   int distinct=gu.Count(v=>v);List<string> guards=[]; double? slope=null,intercept=null,d=null,se=null,r2=null,rel=null,diff=null;
   if(distinct<policy.MinimumDistinctB)guards.Add("insufficient-distinct-b-levels");else{
    // Ordinary least squares of ln mean on b times 1e-9: points (0, 0) and (1, -2) give beta -2
    // and D 2. The slope error divides by n-2, so two points yield an infinite or NaN value, and
    // zero spread in the logs leaves R² NaN.
    int[] idx=[.. Enumerable.Range(0,gu.Length).Where(i=>gu[i])];double[] x=[.. idx.Select(i=>gb[i]*1e-9)],lgy=[.. idx.Select(i=>log[i]!.Value)];double mx=x.Average(),mz=lgy.Average(),sxx=x.Sum(v=>(v-mx)*(v-mx)),beta=x.Zip(lgy).Sum(p=>(p.First-mx)*(p.Second-mz))/sxx,a=mz-beta*mx,rss=x.Zip(lgy).Sum(p=>Math.Pow(p.Second-(a+beta*p.First),2)),syy=lgy.Sum(v=>(v-mz)*(v-mz));double decay=-beta,slopeSe=Math.Sqrt(rss/(x.Length-2)/sxx),rawR2=syy>0?1.0-rss/syy:double.NaN;
    // Slope, intercept, D and its error are published together only when all four are finite; the
    // stored slope is rescaled back to per-b-unit.
    if(double.IsFinite(beta+a+decay+slopeSe)){slope=beta*1e-9;intercept=a;d=decay;se=slopeSe;}
    // Relative error is only defined for a positive decay.
    if(double.IsFinite(rawR2))r2=rawR2; if(decay>0&&double.IsFinite(slopeSe/decay))rel=slopeSe/decay;
    // Predictions cover every b level, including excluded ones, but residuals exist only where a
    // log value was taken.
    for(int g=0;g<gb.Length;g++)if(double.IsFinite(a+beta*gb[g]*1e-9)){pred[g]=a+beta*gb[g]*1e-9;if(log[g] is{}ly)resid[g]=ly-pred[g];}
    if(d is null||d<=0)guards.Add("nonpositive-or-unavailable-decay");
    if(r2 is null||r2<policy.MinimumRSquared)guards.Add("log-linear-r-squared-below-operational-threshold");
    if(rel is null||rel>policy.MaximumRelativeStandardError)guards.Add("log-linear-relative-se-not-admissible");
    // Relative difference |linear/nonlinear - 1| is checked only when both D values exist and the
    // linear one is positive; otherwise the comparison is recorded as unassessed, which is itself
    // a guard.
    if(nonlinear.Estimates[signalIndex].MeasuredD is{}nonlinearD&&d is{}linearD&&linearD>0){diff=Math.Abs(linearD/nonlinearD-1);if(diff>policy.MaximumLinearNonlinearRelativeDifference)guards.Add("linear-nonlinear-disagreement-requires-review");}else guards.Add("signed-nonlinear-comparison-unassessed");
   }
   // The touch tests use a 1e-10 relative tolerance and run before the strict below or above
   // tests, so D equal to a bound counts as touching, not as outside.
   string comparison=d is not{}dd||dd<=0?"unassessed":Math.Abs(dd/minimumMeasuredD-1)<=1e-10?"touches-minimum-measured-D":Math.Abs(dd/maximumMeasuredD-1)<=1e-10?"touches-maximum-measured-D":dd<minimumMeasuredD?"below-minimum-measured-D":dd>maximumMeasuredD?"above-maximum-measured-D":"within-configured-measured-support";
   // Any guard makes the signal requires-review; the nonlinear estimate for the same index is kept
   // beside the linear result.
   outputs.Add(new(){Index=signalIndex,Ppm=ppm?[signalIndex],BSi=[.. b],SignedSignal=y,Used=used,Reasons=reasons,DistinctBUsed=distinct,AppliedSignalFloor=floor,GroupBSi=gb,GroupSignedMean=gy,GroupUsed=gu,GroupLogSignal=log,GroupLogPrediction=pred,GroupLogResidual=resid,SlopePerBSi=slope,LogIntercept=intercept,MeasuredD=d,DStandardError=se,RSquared=r2,RelativeStandardError=rel,LinearNonlinearRelativeDifference=diff,State=guards.Count==0?"usable":"requires-review",Comparison=comparison,GuardReasons=[.. guards],NonlinearComparison=nonlinear.Estimates[signalIndex]});
  }
  // Precedence: an admissible estimate beyond a bound makes the set outside-configured-support;
  // otherwise any inadmissible or touching signal means requires-review.
  var review=new SampleDiffusionLinearReview{MinimumMeasuredD=minimumMeasuredD,MaximumMeasuredD=maximumMeasuredD,Policy=policy,InputSha256=InputHash(b,signals,minimumMeasuredD,maximumMeasuredD,ppms,policy),Signals=[.. outputs],Status=outputs.Any(s=>s.IsAdmissible&&s.Comparison is "below-minimum-measured-D"or"above-maximum-measured-D")?"outside-configured-support":outputs.Any(s=>!s.IsAdmissible||s.Comparison.StartsWith("touches-",StringComparison.Ordinal))?"requires-review":"within-configured-support"};
  // The evidence hash is computed from the finished review and then attached with a record copy,
  // and Validate runs on the final object.
  review=review with{EvidenceSha256=EvidenceHash(review)};review.Validate();return review;
 }
 public static SampleDiffusionSupportProposal Suggest(double[] bSi,double[][] signedSignals,double minimumMeasuredD,double maximumMeasuredD,double[]? ppm=null,SampleDiffusionLinearPolicy? policy=null,CancellationToken ct=default){
  // fiveSlow is the D that lowers the signal by 5% across the full b span, and onePercentFast the
  // D that leaves 1% at the smallest positive b. For b of 0, 0.5e9 and 1e9 these are about 0.0513
  // and 9.21. Bounds widen only when some signal is admissible, to a third of the smallest and
  // three times the largest admitted D, and never narrow.
  var review=Analyze(bSi,signedSignals,minimumMeasuredD,maximumMeasuredD,ppm,policy,ct);var admitted=review.Signals.Where(s=>s.IsAdmissible).ToArray();double fiveSlow=-Math.Log(.95)/(bSi.Max()-bSi.Min())*1e9,onePercentFast=-Math.Log(.01)/bSi.Where(b=>b>0).Min()*1e9;double cand=minimumMeasuredD,cax=maximumMeasuredD;if(admitted.Length>0){cand=Math.Min(cand,Math.Min(fiveSlow,admitted.Min(s=>s.MeasuredD!.Value)/3));cax=Math.Max(cax,Math.Max(onePercentFast,admitted.Max(s=>s.MeasuredD!.Value)*3));}
  // Without admitted signals the proposal keeps the current bounds and is marked unassessed.
  var output=new SampleDiffusionSupportProposal{InputSha256=review.InputSha256,Review=review,CurrentMinimumMeasuredD=minimumMeasuredD,CurrentMaximumMeasuredD=maximumMeasuredD,SuggestedMinimumMeasuredD=cand,SuggestedMaximumMeasuredD=cax,FivePercentSlowSensitivityD=fiveSlow,OnePercentFastVisibilityD=onePercentFast,Status=admitted.Length==0?"unassessed":"proposal-requires-explicit-review",Limitations=["operational-floor-not-noise-estimate","conditional-log-linear-se-not-total-uncertainty","central-D-does-not-bound-mixture-tails","no-reference-fit-or-factor-applied","no-ILT-or-result-changes","explicit-new-revision-and-post-inversion-endpoint-review-required"]};output.Validate();return output;
 }
}
/// <summary>
/// One b value in SI units paired with a weight.
/// </summary>
public sealed record SampleKineticEncodingTerm(double BSi,double Weight);
