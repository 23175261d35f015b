/*
 * Chooses between an NNLS fit and a fit of at most two positive exponential atoms on the same
 * diffusion axis for one signal. Fit scores both methods by three-fold held-out prediction on
 * interior b levels. It adopts the two-atom model only when that model wins and does not newly
 * load an axis end. The local Package builds every result and stamps it with hashes, comparisons
 * and the fold map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelbeTor.Continuum.Contracts;
namespace PelbeTor.Continuum.Scientific;
/// <summary>
/// Endpoint b levels get fold -1, so every inner fit keeps them; interior ranks cycle through folds
/// 0, 1, 2. With eight levels, ranks 1 to 6 map to 0,1,2,0,1,2. An all-zero signal returns the
/// baseline before any scaling.
/// </summary>
public static class TwoGridAtomSelector{public const string Protocol="continuum-two-grid-atoms-interior-cv3-v4";const string Pair="at-most-two-grid-atoms";public static PredictiveSelection Fit(AnalysisRequest training,CancellationToken token=default){token.ThrowIfCancellationRequested();if(ScientificEngine.Validate(training).Any(issue=>issue.Severity=="error")||training.Plan.Method!="tikhonov"||training.Data.Signals.Length!=1)throw new ArgumentException("Expected a reviewed Tikhonov comparison plan and one signed training signal.");double[] coordinates=training.Data.BValues;SignalSeries signal=training.Data.Signals.Single();double[] levels=coordinates.Distinct().Order().ToArray();if(levels.Length<8)throw new ArgumentException("At least eight distinct training b levels are required.");int[] rank=coordinates.Select(value=>Array.BinarySearch(levels,value)).ToArray();int[] level=new int[levels.Length];foreach(int value in rank)level[value]++;int[] folds=rank.Select(value=>value==0||value==levels.Length-1?-1:(value-1)%3).ToArray();var baseline=Nnls(training,token);List<PredictiveCandidate> comparisons=new();double scale=signal.Values.Max(Math.Abs);if(scale==0)return Package(baseline,false,false,"zero-signal-no-preference");foreach(bool exact in new[]{false,true})
{List<double> losses=new();try{for(int fold=0;fold<3;fold++){int[] inner=Enumerable.Range(0,coordinates.Length).Where(index=>folds[index]!=fold).ToArray();var innerTraining=training with{Data=training.Data with{BValues=inner.Select(index=>coordinates[index]).ToArray(),Signals=[signal with{Values=inner.Select(index=>signal.Values[index]).ToArray()}]}};var fit=exact?Exhaustive(innerTraining,baseline.Axis,token):Nnls(innerTraining,token);double fold_error=0;for(int row=0;row<coordinates.Length;row++){if(folds[row]!=fold)continue;double predicted=fit.Axis.Zip(fit.Amplitudes,(diffusion,amplitude)=>amplitude/scale*Math.Exp(-diffusion*coordinates[row])).Sum();fold_error+=Math.Pow(predicted-signal.Values[row]/scale,2)/level[rank[row]];}
if(!double.IsFinite(fold_error))throw new ArithmeticException("Nonfinite predictive loss.");losses.Add(fold_error);}
// Only arithmetic failures in the two-atom pass are caught, recording partial losses with no
// total.
if(!double.IsFinite(losses.Sum()))throw new ArithmeticException("Nonfinite total predictive loss.");comparisons.Add(new(exact?Pair:"nnls",exact?null:0d,losses.ToArray(),losses.Sum(),"qualified-inner-fits"));}catch(ArithmeticException error)when(exact){comparisons.Add(new(Pair,null,losses.ToArray(),null,error.Message));return Package(baseline,false,false,"unqualified-inner-fit");}}
// The candidate needs a strictly lower total and wins in at least two of three folds. Even then, a
// full fit that newly loads an axis end is vetoed.
var candidate=comparisons[1];var control=comparisons[0];if(!(candidate.ErrorSum<control.ErrorSum)||candidate.FoldErrors.Zip(control.FoldErrors,(trial,control_value)=>trial<control_value).Count(win=>win)<2)return Package(baseline,false,false,"no-supported-predictive-improvement");try{var preferred=Exhaustive(training,baseline.Axis,token);if(preferred.Edge&&!baseline.Edge)return Package(baseline,false,true,"new-boundary-veto");return Package(preferred,true,true,"preferred-by-inner-predictions");}catch(ArithmeticException error){return Package(baseline,false,true,"unqualified-full-fit: "+error.Message);}
// preferred records what the comparison favoured even when applied is false and the baseline is
// returned.
PredictiveSelection Package(Model model,bool applied,bool preferred,string reason)=>new(Protocol,ScientificEngine.ComputeSourceHash(training.Data),ScientificEngine.ComputePlanHash(training.Plan),applied?Pair:"nnls",applied?null:0,model.Axis,model.Amplitudes,model.Prediction,model.Edge,baseline.Edge,model.Kkt,comparisons.ToArray(),reason,folds,preferred?Pair:"nnls",preferred?null:0);}
private sealed record Model(double[] Axis,double[] Amplitudes,double[] Prediction,bool Edge,double? Kkt);
/// <summary>
/// A non-converged result throws InvalidOperationException, which Fit does not catch.
/// </summary>
private static Model Nnls(AnalysisRequest request,CancellationToken token){var revision=ScientificEngine.Analyze(request with{Plan=request.Plan with{Method="nnls",Lambda=0}},token);var result=revision.Signals.Single();if(!result.Converged)throw new InvalidOperationException("Original NNLS KKT gate failed.");return new(revision.DiffusionAxis,result.IntegratedAmplitudes,result.Prediction,result.BoundaryReview,result.ProjectedGradientNorm);}
private static double Dot(double[] left,double[] right){double value=0;for(int index=0;index<left.Length;index++)value+=left[index]*right[index];return value;}
/// <summary>
/// Scaling the response to peak 1 and using offsets from the smallest b keeps every column at 1
/// there. The loss starts at the all-zero model.
/// </summary>
private static Model Exhaustive(AnalysisRequest request,double[] axis,CancellationToken token){var signal=request.Data.Signals.Single().Values;double scale=signal.Max(Math.Abs);double[] response=signal.Select(value=>scale==0?0:value/scale).ToArray();double minimum=request.Data.BValues.Min();double[] offsets=request.Data.BValues.Select(value=>value-minimum).ToArray();double[][] columns=axis.Select(diffusion=>offsets.Select(offset=>Math.Exp(-diffusion*offset)).ToArray()).ToArray();double[] diagonal=new double[axis.Length];double[] squares=new double[axis.Length];double loss=Dot(response,response);double[] best=new double[axis.Length];for(int index=0;index<axis.Length;index++){squares[index]=Dot(columns[index],columns[index]);diagonal[index]=Dot(columns[index],response)/squares[index];if(diagonal[index]>0)Accept(index,index,diagonal[index],0);}
// residual removes the first atom's single-column fit, so each pair only solves along the part of
// the second column orthogonal to it.
double[] column=new double[response.Length],residual=new double[response.Length];for(int first=0;first<axis.Length;first++)
{token.ThrowIfCancellationRequested();var row=columns[first];for(int index=0;index<response.Length;index++)residual[index]=response[index]-diagonal[first]*row[index];
// ExpM1 forms the second column minus the first precisely when the diffusion values are close.
for(int second=first+1;second<axis.Length;second++)
{for(int index=0;index<response.Length;index++)column[index]=row[index]*double.ExpM1(-offsets[index]*(axis[second]-axis[first]));
double alpha=Dot(row,column)/squares[first];for(int index=0;index<response.Length;index++)column[index]-=alpha*row[index];
double scaleColumn=column.Max(Math.Abs);
// A zero difference adds no direction and is skipped.
if(scaleColumn==0)continue;
for(int index=0;index<response.Length;index++)column[index]/=scaleColumn;
// The second column is (1+alpha) times the first plus the orthogonal part. So y is its amplitude,
// and x is the single-atom coefficient less y's share; dividing by scaleColumn undoes the
// rescaling.
double y=Dot(column,residual)/Dot(column,column)/scaleColumn,x=diagonal[first]-y*(1+alpha);
if(double.IsFinite(y)&&double.IsFinite(x)&&y>0&&x>0)Accept(first,second,x,y);}}
// Multiplying by the peak and dividing by exp(-bmin·D) converts amplitudes back to raw b values.
double[] amplitudes=best.Select((value,index)=>value==0?0:scale*value/Math.Exp(-minimum*axis[index])).ToArray();double[] prediction=request.Data.BValues.Select(value=>amplitudes.Zip(axis,(amplitude,diffusion)=>amplitude*Math.Exp(-value*diffusion)).Sum()).ToArray();
// That division can overflow for large diffusion values.
if(amplitudes.Concat(prediction).Any(value=>!double.IsFinite(value)))throw new ArithmeticException("Unrepresentable two-atom solution.");
double maximum=amplitudes.Max();
// Either axis end holding at least 1% of the largest amplitude sets the edge flag.
return new(axis,amplitudes,prediction,maximum>0&&(amplitudes[0]>=.01*maximum||amplitudes[^1]>=.01*maximum),null);
// Only a strict drop in the recomputed residual is kept. The += preserves the amount when first
// equals second.
void Accept(int first,int second,double firstAmount,double secondAmount){double squared=0;for(int index=0;index<response.Length;index++){double miss=response[index]-firstAmount*columns[first][index]-secondAmount*columns[second][index];squared+=miss*miss;}if(squared<loss){loss=squared;Array.Clear(best);best[first]=firstAmount;best[second]+=secondAmount;}}}
}
