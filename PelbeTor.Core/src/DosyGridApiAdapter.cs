/*
 * Turns a signed map, one row per b value and one column per trace, into non-negative amplitudes
 * over the diffusion axis. It checks all inputs against the grid recipe in `options`, then cuts
 * the columns into batches: one batch holding every column for joint methods, or one batch per
 * column otherwise. Each batch is divided by its largest absolute value, solved with
 * `NativeInversion.Solve`, and the amplitudes are multiplied back by that value. Residual energy
 * in original units, per-column diagnostics and a provenance record go into the returned
 * `DosyNativeFit`.
 */
using System.Reflection;
using System.Text.Json;
using DiffusionInversion;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using t=System.Threading;

namespace PelbeTor.Core;

public static class DosyGridApiAdapter{
 public const string Version="shared-signed-grid-map-v1";
 /// <summary>
 /// Joint methods take all columns in one solver call with one shared scale; every other method
 /// string, null included, solves columns one by one.
 /// </summary>
 public static bool IsJoint(string? method){return method is "group_sparse" or "lowrank_sparse" or "reweighted_lowrank_sparse";}
 /// <summary>
 /// `kernelRows`, when given, must be a `bSi.Length` × `measuredDSi.Length` operator, and it is
 /// passed through to the solver unchanged.
 /// </summary>
 public static DosyNativeFit Solve(Matrix<double> signed,double[] bSi,double[] measuredDSi,DosyOptions options,IProgress<string>? progress,t::CancellationToken ct,double[][]? kernelRows=null){
  ct.ThrowIfCancellationRequested(); options.Validate();
  if(!options.IsApiGrid||options.ApiGridSettings is not AnalysisSettings a)throw new ArgumentException("An explicit grid-api numerical recipe is required.");
  // Needs at least three distinct non-negative b values and one row per b value. `measuredDSi`
  // must equal `options.DiffusionAxis()` times 1e-9 element by element, with exact double
  // equality, so the caller must build it with that same multiplication.
  if(signed.RowCount!=bSi.Length||signed.ColumnCount<1||bSi.Length<3||bSi.Distinct().Count()<3||
   bSi.Any(v=>!double.IsFinite(v)||v<0)||signed.Enumerate().Any(v=>!double.IsFinite(v))||measuredDSi.Length!=options.Bins||
   measuredDSi.Any(v=>!double.IsFinite(v)||v<=0)||!measuredDSi.SequenceEqual(options.DiffusionAxis().Select(d=>d*1e-9)))
   throw new ArgumentException("Signed map dimensions or measured SI axes differ from the selected grid recipe.");
  if(kernelRows is not null&&(kernelRows.Length!=bSi.Length||kernelRows.Any(r=>r is null||r.Length!=measuredDSi.Length||r.Any(v=>!double.IsFinite(v)))))
   throw new ArgumentException("The exact measured observation operator has invalid dimensions or values.");
  // `energy` is the sum of squares of the raw signed map. `loss` adds squared prediction residuals
  // in the same raw units, so their ratio is scale-free.
  var output=DenseMatrix.Create(measuredDSi.Length,signed.ColumnCount,0); var col=new List<object?>(); double loss=0,energy=signed.Enumerate().Sum(v=>v*v); int failures=0,done=0;
  if(!double.IsFinite(energy))throw new ArgumentException("Map response energy exceeds finite diagnostic units; rescale explicitly before a new calculation.");
  string m=a.InversionMethod; bool joint=IsJoint(m);
  // With four columns, a joint method gives the single batch {0,1,2,3}. Any other method gives the
  // batches {0},{1},{2},{3}.
  foreach(var s in joint?new[]{Enumerable.Range(0,signed.ColumnCount).ToArray()}:Enumerable.Range(0,signed.ColumnCount).Select(i=>new[]{i})){
   ct.ThrowIfCancellationRequested();
   // Example: a column [-2, 0.5, 4] gets scale 4, and the solver sees [-0.5, 0.125, 1]. A negative
   // peak that is largest in size can therefore set the scale.
   double scale=s.SelectMany(j=>signed.Column(j)).Select(Math.Abs).Max();
   // An all-zero batch is never solved. Its output columns stay at the zeros they were created
   // with, and its convergence is recorded as null, so it does not count toward `failures`.
   if(scale==0){col.Add(new{indices=s,scale,status="null-signal-D-unidentified",converged=(bool?)null}); done+=s.Length;continue;}
   var rows=s.Select(j=>signed.Column(j).Select(v=>v/scale).ToArray()).ToArray();
   // The b values are passed both multiplied by 1e-9 and raw.
   var batch=NativeInversion.Solve(options.DiffusionAxis(),bSi.Select(b=>b*1e-9).ToArray(),rows,1.0,a,ct,bSi,kernelRows);
   if(batch.Fits.Length!=s.Length)throw new InvalidDataException("Grid API returned a different number of signed columns.");
   for(int k=0;k<s.Length;k++){ ct.ThrowIfCancellationRequested(); var f=batch.Fits[k]; int j=s[k];
    if(f.Distribution.Length!=measuredDSi.Length||f.Prediction.Length!=bSi.Length||f.Distribution.Any(v=>!double.IsFinite(v)||v<0)||f.Prediction.Any(v=>!double.IsFinite(v)))
     throw new InvalidDataException("Grid API returned invalid bin amplitudes or predictions; no solver was substituted.");
    // Multiplying by `scale` restores the amplitudes to the units of the input map.
    output.SetColumn(j,f.Distribution.Select(v=>v*scale).ToArray());
    // The residual uses the prediction rescaled by the same factor, compared with the unscaled
    // input entry.
    if(!f.Converged)failures++; loss+=f.Prediction.Select((p,i)=>Math.Pow(p*scale-signed[i,j],2)).Sum();
    col.Add(new{index=j,scale,f.Converged,exitReason=f.ExitReason,iterations=f.Iterations,parameterName=f.ParameterName,alpha=double.IsFinite(f.Alpha)?(double?)f.Alpha:null,diagnostics=f.ApiDiagnostics,objective=f.ApiObjective,representation=f.Representation});}
   done+=s.Length; progress?.Report($"{m} · {done}/{signed.ColumnCount} · C# · {(joint?"shared matrix scale":"independent signed columns")}");
  }
  ct.ThrowIfCancellationRequested();
  if(!double.IsFinite(loss))throw new InvalidDataException("Map residual energy is nonfinite; no finite diagnostic was fabricated.");
  if(output.Enumerate().Any(v=>!double.IsFinite(v)||v<0))throw new InvalidDataException("Map response amplitudes overflowed after restoring the original scale.");
  // All-zero input wins over convergence. Otherwise, one non-converged column is enough to mark
  // the whole map for review.
  string status=energy==0?"null-signal-D-unidentified":failures==0?"converged":"grid_columns_require_review";
  var asm=typeof(Solvers).Assembly;
  // The relative residual is sqrt(loss/energy); for example, loss 0.01 and energy 1 give 0.1. The
  // 1e-300 floor keeps the division defined when the energy is zero.
  return new DosyNativeFit(output,status,new{
   contract=Version,primaryMethod=m,engine="native-csharp-diffusion-inversion",upstreamCommit="1d2656377a95833c4f7b0b5da2e3b6aca908f9f0",
   upstreamAssemblySha256=TraceabilityService.ComputeFileSha256(asm.Location),callerSettingsSha256=ScientificReliability.Hash(a),
   selectedScaleConvention=joint?"one-all-column-maxabs-scale":"independent-column-maxabs-scale",signedMapInput=true,exactOperatorInjected=kernelRows is not null,
   fabricatedNonnegativeCopy=false,relativeMapResidual=Math.Sqrt(loss/Math.Max(energy,1e-300)),nonconvergedColumns=failures,columns=col,
   cancellation="Checked before/after every bounded synchronous vendor call and between independent columns; the vendor inner loop is not interruptible.",
   limitations="Integrated response per D bin; not concentration. Numerical convergence is not noise compatibility, identified species or experimental validation. Noise-radius parameters refer to the explicitly conditioned response units."});
 }
}
