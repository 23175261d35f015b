/*
 * Decides whether ramp attenuation data shows flow on top of diffusion, and whether a diffusion
 * coefficient D can be reported. Analyze validates the signal and fits a mono-exponential decay
 * per ramp. It then fits six flow models jointly over all ramps, using a log-space Nelder–Mead
 * Simplex, and stress-tests each fit by leaving ramps out and by perturbing extraction, phase and
 * b calibration. Comparable narrows the candidates, a best model is chosen, and review reasons
 * build up. Results from FlowDiffusionNull, FlowDetection and FlowComplexAnalysis then adjust the
 * motion, D and distribution states. Prediction supplies each ramp's least-squares amplitude to
 * Fit's objective.
 */
using System.Text; namespace PelbeTor.Core;
/// <summary>
/// Keeps converged, interior, finite-RMSE fits within max(1.25×best RMSE, 3×mean noise), then
/// filters again on held-out RMS against the smallest survivor. Noise counts only when every ramp's
/// noise is verified, otherwise it is 0. Example: best 0.010, noise 0.004 gives limit max(0.0125,
/// 0.012)=0.0125. Fits without leave-outs have infinite held RMS; if all do, the held limit is
/// infinite and all fits pass.
/// </summary>
public static class ConvectionDiagnostics{public const string Version="resinatonce.flow.v6";public static FlowModelFit[] Comparable(IEnumerable<FlowModelFit> models,FlowSignal signal){var ordered=models.Where(m=>m.Converged&&!m.AtBoundary&&double.IsFinite(m.Rmse)).OrderBy(m=>m.Rmse).ToArray();if(ordered.Length==0)return Array.Empty<FlowModelFit>();var noise=signal.Ramps.All(r=>r.NoiseVerified)?signal.Ramps.Average(r=>r.Noise):0;var limit=Math.Max(1.25*ordered[0].Rmse,3*noise);var data=ordered.Where(m=>m.Rmse<=limit+1e-12).ToArray();var heldLimit=Math.Max(1.25*data.Min(HeldRms),3*noise);return data.Where(m=>HeldRms(m)<=heldLimit+1e-12).ToArray();}    public static readonly string[]ModelNames={"diffusion_only","gaussian_velocity","two_velocities","uniform_velocity","two_gaussian_flows","uniform_gaussian"};
 /// <summary>
 /// Returns (max−min)/mean, or +∞ for an empty input or any nonfinite or nonpositive value, so one
 /// failed refit (NaN) flags the whole set. Example: 1.0, 1.1, 1.2 gives 0.2/1.1≈0.18.
 /// </summary>
 public static double RelativeSpread(IEnumerable<double> values){var v=values.ToArray();return v.Length==0||v.Any(x=>!double.IsFinite(x)||x<=0)?double.PositiveInfinity:(v.Max()-v.Min())/Math.Max(v.Average(),1e-12);}
 /// <summary>
 /// Multiplies the diffusion decay by a flow factor in u, with p[1] and p[2] as flow parameters.
 /// Sinc switches to its Taylor form near zero to avoid 0/0, and an unknown model name throws.
 /// </summary>
 public static double Flow(string model,double[]p,double u){double Sinc(double z)=>Math.Abs(z)<1e-7?1-z*z/6:Math.Sin(z)/z;return model switch{"diffusion_only"=>1,"gaussian_velocity"=>Math.Exp(-p[1]*u*u),"two_velocities"=>Math.Cos(p[1]*u),"uniform_velocity"=>Sinc(p[1]*u),"two_gaussian_flows"=>Math.Cos(p[1]*u)*Math.Exp(-p[2]*u*u),"uniform_gaussian"=>Sinc(p[1]*u)*Math.Exp(-p[2]*u*u),_=>throw new ArgumentException("Unknown flow model")};}
 /// <summary>
 /// Requires at least one ramp, unique ids, matching array lengths of at least 6, six or more
 /// distinct nonnegative b values, finite data, and positive timing, noise and temperature.
 /// </summary>
 public static void Validate(FlowSignal signal){if(signal.Ramps.Length==0||signal.Ramps.Select(r=>r.Id).Distinct().Count()!=signal.Ramps.Length)throw new InvalidDataException("Missing or repeated ramps.");foreach(var r in signal.Ramps){if(r.EncodingCompatibility is not null&&r.EncodingCompatibility!="heterogeneous_encoding_first_moment_unverified")throw new InvalidDataException("Unknown measured diagnostic encoding compatibility marker.");int n=r.Real.Length;if(n<6||r.BScaled.Length!=n||r.U.Length!=n||r.ProcessedReal.Length!=n||r.NarrowReal.Length!=n||(r.Imaginary is not null&&r.Imaginary.Length!=n)||r.BScaled.Any(b=>!double.IsFinite(b)||b<0)||r.BScaled.Distinct().Count()<6||r.Real.Concat(r.U).Concat(r.ProcessedReal).Concat(r.NarrowReal).Concat(r.Imaginary??[]).Any(v=>!double.IsFinite(v))||!double.IsFinite(r.DeltaSeconds)||r.DeltaSeconds<=0||!double.IsFinite(r.Noise)||r.Noise<=0||!double.IsFinite(r.TemperatureK)||r.TemperatureK<=0)throw new InvalidDataException("Invalid attenuation arrays, noise or timing in "+r.Id);}}
 public static FlowDiagnosis Analyze(FlowSignal input,bool jointFits=true,CancellationToken ct=default)
 {ct.ThrowIfCancellationRequested();Validate(input);var ramps=input.Ramps;
  // The heterogeneous-encoding marker ends analysis before any fitting, with an inconclusive
  // detection and NaN metrics.
  if(ramps.Any(r=>r.EncodingCompatibility=="heterogeneous_encoding_first_moment_unverified"))return new FlowDiagnosis(input,[],[],"insufficient_evidence","not_identifiable_requires_review","requires_review",["heterogeneous_encoding_first_moment_unverified"],double.NaN,double.NaN,"")with{Detection=new FlowDetectionEvidence("inconclusive","",double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,["heterogeneous_encoding_first_moment_unverified","detection_limit_not_quantified","correction_separate"])};
  // A ramp is too weak if its peak magnitude is at most 5× noise or it has fewer than 3 distinct b
  // values.
  bool insufficient=ramps.Any(r=>r.Magnitude.Max()<=5*r.Noise||r.BScaled.Distinct().Count()<3);
  // Main returns a NaN fit under the same weak-ramp test or when the native fit throws
  // InvalidDataException, so one row per ramp is still built.
  var rows=ramps.Select(r=>{static MonoFit Main(FlowRamp rr,double[] values){if(rr.Magnitude.Max()<=5*rr.Noise||rr.BScaled.Distinct().Count()<3)return new MonoFit(double.NaN,double.NaN,double.NaN,[]);try{return NativeScience.Fit(rr.BScaled,values,true);}catch(InvalidDataException){return new MonoFit(double.NaN,double.NaN,double.NaN,[]);}}
   var dm=Main(r,r.Real);var inMagnitude=Main(r,r.Magnitude);var processed=Main(r,r.ProcessedReal);
   // Phase in degrees, kept only at points above 5× noise; its max−min becomes the phase spread.
   var phase=r.Imaginary is null?Array.Empty<double>():r.Real.Zip(r.Imaginary,(a,b)=>Math.Atan2(b,a)*180/Math.PI).Where((v,i)=>r.Magnitude[i]>5*r.Noise).ToArray();
   // The time is reported in milliseconds, and negative echoes are real samples below −3× noise.
   return new FlowRampFinding(r.Id,r.DeltaSeconds*1000,dm.Decay,inMagnitude.Decay,processed.Decay,dm.R2,phase.Length==0?double.NaN:phase.Max()-phase.Min(),r.Real.Count(v=>v<-3*r.Noise),r.Real.Min(),r.Noise)with{BaselineScale=r.BaselineScale,NoiseVerified=r.NoiseVerified};}).ToArray();
  var spread=RelativeSpread(rows.Select(r=>r.DMagnitude));
  // Motion is suspected when magnitude decays spread by more than 10% across ramps, or when a ramp
  // with verified noise has negative echoes.
  bool vectorSuspected=(double.IsFinite(spread)&&spread>0.1)||rows.Any(f=>f.NoiseVerified&&f.NegativeEchoes>0);
  string motion=vectorSuspected?"motion_suspected":"no_strong_evidence_not_excluded";
  // Times are rounded to 6 decimals, so nearly equal Δ values count as one time.
  var review=new List<string>();if(ramps.Any(r=>!r.NoiseVerified))review.Add("random_noise_not_verified");if(ramps.Select(r=>Math.Round(r.DeltaSeconds,6)).Distinct().Count()<3)review.Add("fewer_than_three_distinct_times");if(ramps.Any(r=>r.Imaginary is null))review.Add("complex_signal_missing");if(ramps.Max(r=>r.TemperatureK)-ramps.Min(r=>r.TemperatureK)>0.5)review.Add("temperature_not_stationary");if(ramps.Any(r=>r.TemperatureRangeK>1))review.Add("within_ramp_temperature_drift");
  // Weak signal or any NaN decay stops here, before the costly joint fits; selection spread stays
  // NaN.
  if(insufficient||rows.Any(f=>!double.IsFinite(f.DMagnitude)||!double.IsFinite(f.DReal)))return new FlowDiagnosis(input,rows,[],"insufficient_evidence","not_identifiable_requires_review","requires_review",[.. review,"insufficient_signal_or_encoding"],spread,double.NaN,"");
  if(!jointFits)return new FlowDiagnosis(input,rows,[],motion,"not_fitted","requires_review",[.. review,"joint_fit_not_requested"],spread,double.NaN,"");
  // For each model, a primary joint fit is followed by refits on perturbed ramps. Change returns
  // NaN for a non-converged or boundary refit, which makes the related sensitivity infinite.
  var fits=new List<FlowModelFit>();foreach(var name in ModelNames){ct.ThrowIfCancellationRequested();var primary=Fit(ramps,name,ct);
   double Change(Func<FlowRamp,FlowRamp>change){var changed=Fit(ramps.Select(change).ToArray(),name,ct);return !changed.Converged||changed.AtBoundary?double.NaN:changed.D;}
   // Leave-one-out needs at least 3 ramps. The held ramp's RMSE uses the subset parameters even
   // when that subset fit did not converge.
   var leave=new List<FlowLeaveOut>();if(ramps.Length>=3)for(int i=0;i<ramps.Length;i++){var sub=Fit(ramps.Where((_,k)=>k!=i).ToArray(),name,ct);var pred=Prediction(ramps[i],name,sub.Parameters);leave.Add(new FlowLeaveOut(ramps[i].Id,sub.Converged&&!sub.AtBoundary?sub.D:double.NaN,Rms(pred.Zip(ramps[i].Real,(a,b)=>a-b))));}
   double extraction=RelativeSpread(new[]{primary.D,Change(r=>r with{Real=r.NarrowReal}),Change(r=>r with{Real=r.ProcessedReal})});
   // Rotates the complex signal by ±5° (re·cos−im·sin). If any ramp lacks imaginary data, [NaN]
   // gives infinite phase sensitivity.
   double[] phase=ramps.All(r=>r.Imaginary is not null)?new double[]{-5,5}.Select(deg=>Change(r=>r with{Real=r.Real.Zip(r.Imaginary!).Select(v=>v.First*Math.Cos(deg*Math.PI/180)-v.Second*Math.Sin(deg*Math.PI/180)).ToArray()})).ToArray():[double.NaN];
   // Scales every b by 0.95 and 1.05 to test sensitivity to gradient calibration.
   double[] calibration=new double[]{.95,1.05}.Select(scale=>Change(r=>r with{BScaled=r.BScaled.Select(b=>b*scale).ToArray()})).ToArray();
   fits.Add(primary with{LeaveOut=leave.ToArray(),ExtractionSensitivity=extraction,PhaseSensitivity=RelativeSpread(phase.Append(primary.D)),CalibrationSensitivity=RelativeSpread(calibration.Append(primary.D))});}
  var data=fits.Where(f=>f.Converged&&!f.AtBoundary).OrderBy(f=>f.Rmse).ToArray();
  if(data.Length==0)return new FlowDiagnosis(input,rows,fits.ToArray(),motion,"not_identifiable","requires_review",[.. review,"no_converged_interior_model"],spread,double.PositiveInfinity,"");
  // If Comparable keeps nothing, the lowest-RMSE converged interior fit is used.
  var comparable=Comparable(data,input);var best=comparable.FirstOrDefault()??data[0];
  var noise=ramps.Average(r=>r.Noise);
  // Among comparable fits no worse in RMSE and held RMS (within 1e-6), the fewest parameters wins,
  // then the lower RMSE.
  if(best.LeaveOut.Length!=0)best=comparable.Where(m=>m.Rmse<=best.Rmse+1e-6&&m.LeaveOut.Length!=0&&Rms(m.LeaveOut.Select(l=>l.HeldRmse))<=Rms(best.LeaveOut.Select(l=>l.HeldRmse))+1e-6).OrderBy(m=>m.Parameters.Length).ThenBy(m=>m.Rmse).FirstOrDefault()??best;
  double selection=RelativeSpread(comparable.Select(f=>f.D));
  if(selection>.2)review.Add("model_dependent_D");
  // Flags fewer than 3 leave-outs, a D spread above 20%, or any held ramp error above max(0.02,
  // 3×noise).
  if(best.LeaveOut.Length<3||best.LeaveOutSpread>.2||best.LeaveOut.Any(l=>l.HeldRmse>Math.Max(.02,3*noise)))review.Add("leave_one_ramp_out_unstable_possible_nonstationary_flow");
  if(best.ExtractionSensitivity>.2)review.Add("extraction_sensitive");if(best.PhaseSensitivity>.15)review.Add("phase_sensitive_or_unavailable");if(best.CalibrationSensitivity>.2)review.Add("calibration_sensitive");
  if(best.Rmse>Math.Max(.015,3*noise)||(Math.Abs(best.ResidualCorrelation)>.65&&best.Rmse>noise))review.Add("structured_or_large_residuals");
  if(!double.IsFinite(best.ComplexRmse)||best.ComplexRmse>Math.Max(.02,4*noise))review.Add("complex_residual_not_explained_by_symmetric_flow");
  var d=review.Count==0?"conditionally_estimable":"not_identifiable_requires_review";
  if(ramps.Any(r=>!r.MomentVerified||string.IsNullOrWhiteSpace(r.MomentSource)))review.Add("gradient_first_moment_not_verified_proxy_only");
  if(ramps.Length<4)review.Add("fewer_than_four_ramps_for_distribution_review");
  if(comparable.Length<2&&best.Model!="diffusion_only")review.Add("alternative_model_confirmation_missing");
  var diagnosis=new FlowDiagnosis(input,rows,fits.ToArray(),motion,d,review.Count==0?"eligible_for_conditional_inversion":"requires_review",review.ToArray(),spread,selection,best.Model);
  // The no-flow null test runs only with at least three ramps.
  if(ramps.Length>=3)diagnosis=diagnosis with{NoFlow=FlowDiffusionNull.Analyze(input,ct)};
  // Detection may overwrite the motion state and force a distribution review.
  var detection=FlowDetection.Evaluate(diagnosis);diagnosis=diagnosis with{Detection=detection};
  if(detection.State=="no_detectable_convection")diagnosis=diagnosis with{MotionState="no_detectable_convection",DistributionState="requires_review",Reasons=[.. diagnosis.Reasons,"no_flow_correction_indicated"]};
  if(detection.State=="inconclusive")diagnosis=diagnosis with{DistributionState="requires_review",Reasons=[.. diagnosis.Reasons,"detection_unresolved"]};
  if(detection.State=="convection_supported")diagnosis=diagnosis with{MotionState="motion_suspected"};
  var complexReview=FlowComplexAnalysis.Analyze(input,fits.ToArray(),ct);
  diagnosis=diagnosis with{ComplexReview=complexReview};
  var preferredComplex=complexReview.Models.FirstOrDefault(m=>m.Model==complexReview.PreferredModel);
  // Scalar and complex D disagree when they differ by more than 20% of the scalar D.
  var scalarComplexDisagreement=preferredComplex is not null&&Math.Abs(preferredComplex.D-best.D)/Math.Max(best.D,1e-12)>.2;
  if(complexReview.State=="requires_review"||scalarComplexDisagreement)diagnosis=diagnosis with{DState="not_identifiable_requires_review",DistributionState="requires_review",Reasons=[.. diagnosis.Reasons,"complex_joint_review_pending"]};
  // A folded real/imaginary no-flow improvement can be a low-flow contour, not
  // convection evidence. If the joint complex basis improves materially and
  // remains stable over independent ramp folds, the detection remains
  // inconclusive instead of being reported as no detectable convection.
  var complexDiffusion=complexReview.Models.FirstOrDefault(m=>m.Model=="diffusion_only");
  // Applies only when the preferred complex model has flow, at least 3 folds, all folds converged,
  // and the same fold count as diffusion.
  if(diagnosis.Detection?.State=="no_detectable_convection"&&preferredComplex is not null&&preferredComplex.Model!="diffusion_only"&&complexDiffusion is not null&&preferredComplex.Folds.Length>=3&&preferredComplex.Folds.All(f=>f.Converged)&&complexDiffusion.Folds.Length==preferredComplex.Folds.Length)
  {
    var diffusionFolds=Rms(complexDiffusion.Folds.Select(f=>f.ShapeRmse));
    var flowFolds=Rms(preferredComplex.Folds.Select(f=>f.ShapeRmse));
    // Example: diffusion folds 0.020 and flow folds 0.012 give a gain of 0.008>0.005 and
    // 0.012<0.015, so detection becomes inconclusive.
    if(diffusionFolds-flowFolds>.005&&flowFolds<.75*diffusionFolds)
      diagnosis=diagnosis with{Detection=diagnosis.Detection! with{State="inconclusive",Limitations=[.. diagnosis.Detection.Limitations,"complex_joint_review_pending"]},DistributionState="requires_review",Reasons=diagnosis.Reasons.Append("complex_joint_review_pending").Distinct().ToArray()};
  }
  return diagnosis;}
 /// <summary>
 /// Amplitude is ⟨shape,real⟩/⟨shape,shape⟩, clamped at 0, and is 0 when the shape energy is
 /// negligible.
 /// </summary>
 public static double[] Prediction(FlowRamp r,string model,double[] p){var shape=r.BScaled.Zip(r.U,(b,u)=>Math.Exp(-b*p[0])*Flow(model,p,u)).ToArray();var den=shape.Sum(x=>x*x);double amp=den>1e-25?Math.Max(0,shape.Zip(r.Real,(a,b)=>a*b).Sum()/den):0;return shape.Select(v=>amp*v).ToArray();}
 /// <summary>
 /// Uses 1, 2 or 3 parameters. D is bounded to [1e-6, 100], and gaussian_velocity's rate may reach
 /// 1e5. The start averages each ramp's native decay fit.
 /// </summary>
 public static FlowModelFit Fit(FlowRamp[] ramps,string model,CancellationToken ct)
 {int n=model=="diffusion_only"?1:(model is "two_gaussian_flows" or "uniform_gaussian"?3:2);double[]lo=n==2?[1e-6,1e-6]:n==1?[1e-6]:[1e-6,1e-6,1e-6],hi=n==2?[100,model=="gaussian_velocity"?100_000:1000]:n==1?[100]:[100,1000,100_000];double D=ramps.Average(r=>NativeScience.Fit(r.BScaled,r.Real,true).Decay);
  // Works in log space and clamps to the bounds, so the Simplex search is unconstrained while the
  // parameters stay positive and bounded.
  double[] Transform(double[] z)=>z.Select((v,i)=>Math.Exp(Math.Clamp(v,Math.Log(lo[i]),Math.Log(hi[i])))).ToArray();
  // Takes the mean squared error per ramp and averages it over ramps, so Rmse is its square root.
  double Objective(double[] z){ct.ThrowIfCancellationRequested();var p=Transform(z);double q=0;foreach(var r in ramps){var pred=Prediction(r,model,p);q+=pred.Zip(r.Real,(a,c)=>(a-c)*(a-c)).Average();}return q/ramps.Length;}
  double[]? param=null;double best=double.PositiveInfinity;bool converged=false;
  // Four seeds scale the starting decay by 0.15, 0.6, 0.02 and 1. The lowest objective wins, along
  // with that seed's convergence flag.
  foreach(var seed in new[]{(.15,25.0,400.0),(.6,50.0,100.0),(.02,10.0,1000.0),(1.0,1.0,10.0)})
  {var (point,done)=Simplex(new[]{Math.Max(1e-5,D*seed.Item1),model=="gaussian_velocity"?seed.Item3:seed.Item2,seed.Item3}.Take(n).Select(v=>Math.Log(v)).ToArray(),Objective,ct);double value=Objective(point);if(value<best){best=value;param=Transform(point);converged=done;}}
  var preds=ramps.Select(r=>Prediction(r,model,param!)).ToArray();
  // Recomputes per-ramp amplitudes with Prediction's formula, but with a floor on the denominator
  // instead of a zero cutoff.
  var amplitudes=ramps.Select(r=>{var shape=r.BScaled.Zip(r.U,(b,u)=>Math.Exp(-b*param![0])*Flow(model,param,u)).ToArray();return Math.Max(0,shape.Zip(r.Real,(a,b)=>a*b).Sum()/Math.Max(1e-25,shape.Sum(x=>x*x)));}).ToArray();
  bool allComplex=ramps.All(r=>r.Imaginary is not null);double correlation=0,complex=0;
  for(int k=0;k<ramps.Length;k++)
  {
    var residual=preds[k].Zip(ramps[k].Real,(a,b)=>a-b).ToArray();
    double mean=residual.Average();
    double central=residual.Sum(x=>(x-mean)*(x-mean));
    // Lag-1 autocorrelation of the residual; the largest absolute value over all ramps is kept.
    double lag=central>1e-25?residual.Skip(1).Zip(residual,(a,b)=>(a-mean)*(b-mean)).Sum()/central:0;
    correlation=Math.Max(correlation,Math.Abs(lag));
    var imaginary=ramps[k].Imaginary;
    // The symmetric model predicts no imaginary part, so the whole imaginary signal counts as
    // residual.
    complex=Math.Max(complex,residual.Select((v,i)=>v*v+(allComplex?imaginary![i]*imaginary[i]:0)).Average());
  }
  // A compact endpoint of the search box is non-regular for likelihood and
  // confidence computations. Whether below the lower decay limit or above the
  // nominal upper practical limit, it is not an interior optimum.
  bool boundary=param![0] < lo[0]*1.02 || param[0] > hi[0]/1.02 || param.Where((v,i)=>i>0&&v>hi[i]/1.02).Any();
  return new(model,param,amplitudes,preds,Math.Sqrt(best),allComplex?Math.Sqrt(complex):double.NaN,correlation,converged,boundary,[],double.NaN,double.NaN,double.NaN);}
 /// <summary>
 /// Nelder–Mead over log parameters. Each start vertex is offset by 0.35 in one coordinate, about a
 /// 42% change in scale.
 /// </summary>
 internal static (double[] Point,bool Converged)Simplex(double[] seed,Func<double[],double>f,CancellationToken ct)
 {int n=seed.Length;var v=new double[n+1][];v[0]=(double[])seed.Clone();for(int i=0;i<n;i++){v[i+1]=(double[])seed.Clone();v[i+1][i]+=.35;}var values=v.Select(f).ToArray();
  // Sorting values together with v keeps vertices ordered best-first, with the worst last.
  for(int it=0;it<1200;it++){ct.ThrowIfCancellationRequested();Array.Sort(values,v);
   // Convergence needs more than 30 iterations, a value spread below 1e-13 and vertices within
   // 1e-5 of the best.
   if(it>30 && values[^1]-values[0]<1e-13 && v.Skip(1).Max(a=>a.Zip(v[0],(x,y)=>Math.Abs(x-y)).Max())<1e-5)return(v[0],true);
   var center=Enumerable.Range(0,n).Select(j=>v.Take(n).Average(a=>a[j])).ToArray();
   double[] Candidate(double a)=>center.Zip(v[n],(c,w)=>c+a*(c-w)).ToArray();
   var r=Candidate(1);double fr=f(r);
   // A reflection better than the best tries a doubled step. Otherwise the code accepts the
   // reflection, contracts, or shrinks everything toward the best.
   if(fr<values[0]){var e=Candidate(2);double fe=f(e);v[n]=fe<fr?e:r;values[n]=Math.Min(fe,fr);}
   else if(fr<values[^2]){v[n]=r;values[n]=fr;}
   else{var c=Candidate(fr<values[n]?.5:-.5);double fc=f(c);if(fc<Math.Min(fr,values[n])){v[n]=c;values[n]=fc;}else for(int i=1;i<=n;i++){v[i]=v[i].Zip(v[0],(a,b)=>(a+b)/2).ToArray();values[i]=f(v[i]);}}
  }Array.Sort(values,v);return(v[0],false);}
 /// <summary>
 /// An empty sequence makes Average throw InvalidOperationException.
 /// </summary>
 public static double Rms(IEnumerable<double>values)=>Math.Sqrt(values.Select(x=>x*x).Average());
 /// <summary>
 /// Infinite when no leave-outs exist, so such fits never set the held-out limit unless all lack
 /// them.
 /// </summary>
 internal static double HeldRms(FlowModelFit m)=>m.LeaveOut.Length==0?double.PositiveInfinity:Rms(m.LeaveOut.Select(l=>l.HeldRmse));
}
