/*
 * Inverts decay signals into distributions over a diffusion axis, with one of two paths chosen by
 * the settings. The train path builds one kernel and fits each signal on its own, leaving the
 * alpha-search arrays empty. The other path hands all signals to the diffusion-inversion engine as
 * columns of one data matrix. It either fits a single alpha or picks one by L-curve corner search.
 * It then clips, re-predicts and checks the result per signal. Both paths accept an explicit
 * observation operator in place of the exponential kernel.
 */
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Static entry points for batch inversion and L-curve corner selection.
/// </summary>
public static class NativeInversion
{
    /// <summary>
    /// Signals are parallel to x, and each fitted distribution has one entry per axis value;
    /// explicitKernelRows, when given, has one row per x entry and one column per axis entry.
    /// </summary>
    public static InversionBatch Solve(double[] axis, double[] x, double[][] signals,
        double baseCoefficient, AnalysisSettings s, CancellationToken ct, double[]? physicalB = null,
        double[][]? explicitKernelRows = null) {
        InversionSettings.Validate(s);
        // Checks the operator shape before any branch, so both paths can index it without bounds
        // surprises.
        if (explicitKernelRows is not null && (explicitKernelRows.Length != x.Length ||
            explicitKernelRows.Any(r => r is null || r.Length != axis.Length || r.Any(v => !double.IsFinite(v)))))
            throw new ArgumentException("Explicit observation operator dimensions/values are invalid.");
        if (!InversionSettings.UsesTrain(s))
            return Api(axis, x, signals, baseCoefficient, s, ct, explicitKernelRows);
        if (!double.IsFinite(baseCoefficient) || baseCoefficient <= 0)
            throw new ArgumentException("Positive finite encoding coefficient required.");
        // The 1e9 here and the 1e-9 on D cancel inside the kernel: with x=2, coefficient=4 and
        // axis=3, b=5e8 and D=1.2e-8, whose product is 6, the same as x times axis.
        var b = physicalB ?? x.Select(v => v / baseCoefficient * 1e9).ToArray();
        // A supplied physicalB must also match x in length and hold finite, non-negative values.
        if (b.Length != x.Length || b.Any(v => !double.IsFinite(v) || v < 0))
            throw new ArgumentException("Invalid physical b axis.");
        var k = explicitKernelRows is null
            ? DosyNativeMath.Kernel(b, axis.Select(v => v * baseCoefficient * 1e-9).ToArray())
            : Matrix<double>.Build.Dense(x.Length, axis.Length, (i, j) => explicitKernelRows[i][j]);
        // Each signal is fitted independently against the shared kernel; the train path performs
        // no alpha search, so every search entry is an empty array.
        var fits = new InversionFit[signals.Length]; var search = new AlphaCandidate[signals.Length][];
        for (int i = 0; i < signals.Length; i++) {
            fits[i] = SignedSignalInversion.Train(k, signals[i], s, s.TrainTerminationFactor, ct);
            search[i] = [];
        }
        return new InversionBatch(fits, search, "native",
            "resinatonce-train-shared-signed-maxabs-v4-descent-checked");
    }
    /// <summary>
    /// Log-spaced alphas from minimum to maximum inclusive; with minimum 1e-3, maximum 10 and count
    /// 5 this yields 1e-3, 1e-2, 1e-1, 1 and 10.
    /// </summary>
    static IEnumerable<double> AlphaGrid(AnalysisSettings s) => Enumerable.Range(0, s.AlphaSearchCount)
        .Select(i => Math.Exp(Math.Log(s.AlphaSearchMinimum) + (Math.Log(s.AlphaSearchMaximum) - Math.Log(s.AlphaSearchMinimum)) * i / (s.AlphaSearchCount - 1)));
    /// <summary>
    /// Scores each interior point by the Menger curvature of its triple in log(residual),
    /// log(penalty) space and returns the index with the largest positive curvature. The endpoints
    /// are never chosen, and on ties the first wins.
    /// </summary>
    public static (int Index, AlphaCandidate[] Candidates) SelectCorner(AlphaCandidate[] candidates) {
        // Curvatures are written into a copy, so the caller's array keeps its original values.
        var c = (AlphaCandidate[])candidates.Clone(); int best=-1; double bestCurvature=0;
        for (int i=1;i<c.Length-1;i++) {
            var p=c[(i-1)..(i+2)];
            // A triple is skipped, and its middle point keeps its incoming curvature, if any of
            // its three points is unconverged or has a non-positive or non-finite value, since
            // logarithms need positive inputs.
            if (p.Any(q=>!q.Converged || q.Residual<=0 || q.Penalty<=0 || !double.IsFinite(q.Residual + q.Penalty))) continue;
            var x=p.Select(q=>Math.Log(q.Residual)).ToArray();
            var y=p.Select(q=>Math.Log(q.Penalty)).ToArray();
            double Distance(int left,int right) => Math.Sqrt(Math.Pow(x[left]-x[right],2)+Math.Pow(y[left]-y[right],2));
            var cross=Math.Abs((x[1]-x[0])*(y[2]-y[0])-(y[1]-y[0])*(x[2]-x[0])); var product=Distance(0,1)*Distance(1,2)*Distance(0,2);
            // Curvature is 2·|cross| over the product of the side lengths; for points
            // (0,0),(1,1),(2,0) that is 2·2/4 = 1, a circle of radius 1. Near-collinear or
            // coincident triples with a side-length product of at most 1e-15 score 0.
            var curvature=product>1e-15?2*cross/product:0; c[i]=c[i] with { Curvature=curvature };
            if (curvature>bestCurvature) { bestCurvature=curvature; best=i; }
        }
        // The exception carries the annotated candidates so callers can still inspect the curve.
        if (best<0) throw new AlphaSearchException(c);
        return (best,c);
    }
    /// <summary>
    /// Fits all signals in one engine call with a shared alpha and method; every returned fit
    /// shares that alpha, diagnostics and curve.
    /// </summary>
    static InversionBatch Api(double[] axis,double[] x,double[][] signals,double coefficient,AnalysisSettings s,CancellationToken ct,double[][]? explicitKernelRows=null) {
        // Transposes signals into an x-by-signal matrix, one column per signal.
        var data=new double[x.Length,signals.Length]; for(int j=0;j<signals.Length;j++)for(int i=0;i<x.Length;i++)data[i,j]=signals[j][i];
        var b=x.Select(v=>v/coefficient*1e9).ToArray();var p=explicitKernelRows is null ? new DiffusionInversion.DiffusionProblem(b,data)
            : DiffusionInversion.DiffusionProblem.FromOperator(b, data);var measuredD=axis.Select(v=>v*coefficient*1e-9).ToArray();
        var suppliedKernel=explicitKernelRows is null?null:Matrix<double>.Build.Dense(x.Length,axis.Length,(i,j)=>explicitKernelRows[i][j]);
        // Dispatches on the method name: "maxent" and "omp" have their own solvers, and any other
        // name goes to the grid solver, or the operator solver when a kernel was supplied.
        // Cancellation is checked before each fit and after the omp and grid/operator solves.
        DiffusionInversion.FitResult Fit(double alpha){ct.ThrowIfCancellationRequested();if(s.InversionMethod=="maxent")return EntropyInversion.Fit(p,measuredD,alpha,s.MaxIterations,s.InversionTolerance,ct,suppliedKernel); if(s.InversionMethod=="omp"){var k=suppliedKernel??DiffusionInversion.Solvers.Kernel(p.B,measuredD);var result=DiffusionInversion.LinearEngines.Fit(k.ToArray(),data,new DiffusionInversion.LinearOptions("omp",.001,s.MaxIterations,s.InversionTolerance,1,8,15,s.NoiseRadius,s.ApiSparsity,true,1,1e-5));var c=Matrix<double>.Build.DenseOfArray(result.Coefficients);var prediction=k*c;ct.ThrowIfCancellationRequested();return new DiffusionInversion.FitResult("omp",measuredD,result.Coefficients,prediction.ToArray(),(prediction-p.Y).ToArray(),result.Objective,result.Converged,result.Iterations,new Dictionary<string,object>{["columns"]=result.Columns,["support_limit"]=s.ApiSparsity,["noise_radius_per_curve"]=s.NoiseRadius,["truth_used"]=false},"atoms");}var o=new DiffusionInversion.GridOptions(s.InversionMethod,alpha,s.RegularizationOrder,s.SparsePenalty,s.MaxIterations,s.InversionTolerance,s.NoiseRadius,s.EntropyWeight,s.OuterIterations,s.LowRankPenalty);var r=suppliedKernel is null?DiffusionInversion.Solvers.FitGrid(p,measuredD,o):DiffusionInversion.Solvers.FitOperator(p,measuredD,suppliedKernel.ToArray(),o);ct.ThrowIfCancellationRequested();return r;}
        // Takes RegularizationOrder successive differences of each column, or none when the method
        // has no order, and returns the root of the summed squares over all columns, giving one
        // batch-wide value.
        double Roughness(DiffusionInversion.FitResult r) { double sum=0; for(int j=0;j<signals.Length;j++){var v=Enumerable.Range(0,axis.Length).Select(i=>r.Masses[i,j]).ToArray();for(int d=0;d<(InversionSettings.UsesOrder(s.InversionMethod)?s.RegularizationOrder:0);d++)v=v.Zip(v.Skip(1),(a,q)=>q-a).ToArray();sum+=v.Sum(z=>z*z);} return Math.Sqrt(sum); }
        DiffusionInversion.FitResult fit; double alpha = s.RegularizationAlpha;
        var curve = Array.Empty<AlphaCandidate>();
        if (s.AlphaMode=="lcurve") {
            var alphas=AlphaGrid(s).ToArray();var alphaFits=alphas.Select(Fit).ToArray();
            // Residual per candidate is the Frobenius norm of the whole residual matrix, paired
            // with the batch roughness as the penalty.
            var selected=SelectCorner(alphaFits.Select((r,i)=>new AlphaCandidate(alphas[i],Math.Sqrt(r.Residual.Cast<double>().Sum(z=>z*z)),Roughness(r),r.Converged,0)).ToArray());
            fit=alphaFits[selected.Index];alpha=alphas[selected.Index];curve=selected.Candidates;
        } else fit=Fit(alpha);
        // Masses below -1e-12 are rejected outright; smaller negatives count as round-off.
        if(fit.Masses.Cast<double>().Any(v=>!double.IsFinite(v)||v<-1e-12)) throw new InvalidDataException($"API {s.InversionMethod} returned a nonfinite or negative distribution (converged={fit.Converged}, iterations={fit.Iterations}). Review the iteration/noise settings; no other algorithm was substituted.");
        // Sums the tolerated round-off negatives for the diagnostics; the cast below assumes
        // Diagnostics is a Dictionary at runtime.
        var clippedMass=fit.Masses.Cast<double>().Where(v=>v<0).Sum(v=>-v);
        ((Dictionary<string,object>)fit.Diagnostics)["adapter_clipped_roundoff_mass_below_1e_minus12"]=clippedMass;
        ((Dictionary<string,object>)fit.Diagnostics)["vendor_source_commit"]="1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";
        ((Dictionary<string,object>)fit.Diagnostics)["local_vendor_patch"]="pelbetor-palma-shadow-primal-v1";
        // Serialized once and attached to every per-signal fit.
        var apiDiagnostics=System.Text.Json.JsonSerializer.SerializeToElement((Dictionary<string,object>)fit.Diagnostics,NativeAnalysisService.StateOptions);
        var fits=Enumerable.Range(0,signals.Length).Select(j=>{
            // Negative round-off is clipped to zero before the prediction is recomputed.
            var mass=Enumerable.Range(0,axis.Length).Select(i=>Math.Max(0,fit.Masses[i,j])).ToArray();
            // exp(-x·d) uses the raw axes directly, which matches the engine's scaled b and D
            // because the coefficient cancels in their product.
            var pred=suppliedKernel is null
                ?x.Select(v=>Enumerable.Sum(axis.Select((d,i)=>Math.Exp(-v*d)*mass[i]))).ToArray()
                :Enumerable.Range(0,x.Length).Select(row=>Enumerable.Sum(mass.Select((value,i)=>value*suppliedKernel[row,i]))).ToArray();
            // Residual is this signal's own L2 norm against the clipped prediction, while
            // roughness is the batch-wide value; alpha is NaN for methods without a penalty.
            return new InversionFit(mass,pred,Math.Sqrt(pred.Zip(signals[j],(a,b)=>(a-b)*(a-b)).Sum()),
                InversionSettings.SupportsLcurve(s) ? Roughness(fit) : double.NaN,
                InversionSettings.UsesPenalty(s.InversionMethod) ? alpha : double.NaN,
                fit.Iterations,fit.Converged?"apiConverged":"apiNotConverged",fit.Converged,double.NaN,[]) {
                ApiDiagnostics = apiDiagnostics, ApiObjective = fit.Objective, Representation = fit.Representation,
                ParameterName = InversionSettings.ParameterName(s)};
        }).ToArray();
        // Rechecks after recomputation, since the engine's masses passed the finiteness check but
        // the new predictions were not yet checked.
        if (fits.Any(f=>f.Prediction.Any(v=>!double.IsFinite(v)))) throw new InvalidDataException("API returned a nonfinite prediction.");
        // Every signal references the same curve array, which is empty unless the L-curve was
        // used.
        return new InversionBatch(fits, signals.Select(_ => curve).ToArray(), "diffusion-inversion@1d2656377a95833c4f7b0b5da2e3b6aca908f9f0+pelbetor-palma-primal-v1", s.InversionMethod);
    }
}
