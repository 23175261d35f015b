/*
 * Fits one shared nonnegative mixture of decays exp(-b·D), over a log-spaced D grid, to several
 * ramps at once, with a separate nonnegative scale for each ramp. Fit alternates a nonnegative
 * least-squares solve for the weights with per-ramp amplitude projection. SelectLambda picks the
 * ridge strength by leave-one-ramp-out error. Analyze nests that inside an outer leave-one-out,
 * then refits on the narrow signal and on a 128-bin grid.
 */
using System.Threading;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public sealed record FlowNullFold(string Ramp, double Lambda, double HeldRmse, bool Converged);
/// <summary>
/// ExtractionRmse comes from the NarrowReal refit and GridRmse from the 128-bin refit, both at the
/// full fit's lambda.
/// </summary>
public sealed record FlowNullComparison(FlowNullFit Fit,FlowNullFold[] LeaveOut,double HeldRmse,double ExtractionRmse,
    double GridRmse,bool Reliable,string Protocol);

public static class FlowDiffusionNull
{
    public const string Protocol="common-nonnegative-D.v1;64 bins;1e-4..100;lambda=0,1e-5,1e-3;inner-ramp-CV;profiled-held-amplitude";
    static readonly double[]Lambdas=[0,1e-5,1e-3];
    public static double[]Predict(FlowRamp ramp,FlowNullFit fit)
    {
        // The scale is refitted to this ramp's own Real values, so a held-out ramp is scored on
        // shape alone.
        var shape=ramp.BScaled.Select(b=>fit.Axis.Zip(fit.Weights,(d,w)=>w*Math.Exp(-b*d)).Sum()).ToArray();
        double a=Amplitude(shape,ramp.Real);return shape.Select(v=>a*v).ToArray();
    }
    /// <summary>
    /// Least-squares scale &lt;shape,y&gt;/&lt;shape,shape&gt;, clamped at zero; the 1e-25 floor
    /// avoids division by zero for an all-zero shape.
    /// </summary>
    static double Amplitude(double[]shape,double[]y)=>Math.Max(0,shape.Zip(y,(a,b)=>a*b).Sum()/Math.Max(1e-25,shape.Sum(v=>v*v)));
    public static FlowNullFit Fit(FlowRamp[]ramps,double lambda,CancellationToken ct=default,int bins=64)
    {
        if(ramps.Length==0||lambda<0||!double.IsFinite(lambda)||bins<16||bins>128)
            throw new ArgumentException("Invalid diagnostic null model settings.");
        // i=0 gives 1e-4 and i=bins-1 gives 1e-4·1e6=100.
        var axis=Enumerable.Range(0,bins).Select(i=>Math.Exp(Math.Log(1e-4)+Math.Log(1e6)*i/(bins-1))).ToArray();
        var basis=ramps.Select(r=>Matrix<double>.Build.Dense(r.Real.Length,bins,(i,j)=>Math.Exp(-r.BScaled[i]*axis[j]))).ToArray();
        var amplitudes=ramps.Select(r=>Math.Max(1e-6,r.Real.Max())).ToArray();
        var w=new double[bins];var preds=ramps.Select(r=>new double[r.Real.Length]).ToArray();
        bool ok=false;double prev=double.PositiveInfinity,rmse=prev;
        for(int iter=0;iter<60;iter++)
        {
            ct.ThrowIfCancellationRequested();int n=ramps.Sum(r=>r.Real.Length);
            var qa=Matrix<double>.Build.Dense(n+(lambda>0?bins:0),bins);var qy=Vector<double>.Build.Dense(qa.RowCount);
            int row=0;
            for(int k=0;k<ramps.Length;k++)
            {
                // Independent ramps should constrain the shape equally without
                // changing an eight-step ramp merely by repeating its samples.
                double block=1/Math.Sqrt(ramps.Length*ramps[k].Real.Length);
                // For example, with 3 ramps of 8 samples each, block=1/√24, so each ramp adds its
                // mean squared error divided by 3.
                for(int i=0;i<ramps[k].Real.Length;i++,row++)
                {qy[row]=ramps[k].Real[i]*block;for(int j=0;j<bins;j++)qa[row,j]=basis[k][i,j]*amplitudes[k]*block;}
            }
            // Rows of sqrt(lambda) add lambda·Σw² to the objective, a ridge penalty.
            if(lambda>0)
                for(int j=0;j<bins;j++)qa[row+j,j]=Math.Sqrt(lambda);
            // A failed solve stops with Converged false and keeps the last weights; if it is the
            // first solve, these are all zero and the RMSE stays infinite.
            var sol=MatlabCompatibleNnls.Solve(qa,qy,ct);if(sol.ExitFlag!=1)break;
            if(sol.X.Any(v=>!double.IsFinite(v)||v<0)||sol.X.Sum()<=0)break;
            double s=sol.X.Sum();w=sol.X.Select(v=>v/s).ToArray();
            for(int k=0;k<ramps.Length;k++)
            {
                var shape=basis[k]*Vector<double>.Build.DenseOfArray(w);amplitudes[k]=Amplitude(shape.ToArray(),ramps[k].Real);
                preds[k]=shape.Select(v=>v*amplitudes[k]).ToArray();
            }
            // Each ramp counts equally, whatever its length.
            rmse=ramps.Select((r,i)=>preds[i].Zip(r.Real,(a,b)=>(a-b)*(a-b)).Average()).Average();
            // Needs at least three iterations, then a change below 1e-10 plus 1e-5 of the current
            // value.
            if(iter>1&&Math.Abs(prev-rmse)<1e-10+1e-5*rmse){ok=true;break;}prev=rmse;
        }
        // Weight at both ends of the grid; Analyze rejects fits where this reaches 5%.
        double edge=w.Take(2).Sum()+w.TakeLast(2).Sum();
        return new FlowNullFit(axis,w,amplitudes,preds,Math.Sqrt(rmse),lambda,ok,edge);
    }
    public static double SelectLambda(FlowRamp[]training,CancellationToken ct=default)
    {
        if(training.Length<2)return Lambdas[0];
        var scores=Lambdas.Select(lambda=>
        {
            double sum=0;bool ok=true;
            for(int h=0;h<training.Length;h++)
            {var f=Fit(training.Where((_,i)=>i!=h).ToArray(),lambda,ct);ok&=f.Converged;
             sum+=Predict(training[h],f).Zip(training[h].Real,(a,b)=>(a-b)*(a-b)).Average();}
            // A single non-converged fold makes this lambda unusable.
            return (Lambda:lambda,Rmse:ok?Math.Sqrt(sum/training.Length):double.PositiveInfinity);
        }).ToArray();
        double best=scores.Min(s=>s.Rmse);
        // Prefers the strongest ridge within 1e-5 of the best; if all scores are infinite, this
        // yields 1e-3.
        return scores.Where(s=>s.Rmse<=best+1e-5).OrderByDescending(s=>s.Lambda).First().Lambda;
    }
    public static FlowNullComparison Analyze(FlowSignal signal,CancellationToken ct=default)
    {
        var ramps=signal.Ramps;var folds=new List<FlowNullFold>();
        for(int h=0;h<ramps.Length;h++)
        {
            // With fewer than three ramps the loop stops at once, so folds stay empty, held is NaN
            // and the result is unreliable.
            var training=ramps.Where((_,i)=>i!=h).ToArray();if(training.Length<2)break;
            double lambda=SelectLambda(training,ct);var fit=Fit(training,lambda,ct);
            folds.Add(new(ramps[h].Id,lambda,ConvectionDiagnostics.Rms(Predict(ramps[h],fit).Zip(ramps[h].Real,(a,b)=>a-b)),fit.Converged));
        }
        var all=Fit(ramps,SelectLambda(ramps,ct),ct);
        var narrow=Fit(ramps.Select(r=>r with {Real=r.NarrowReal}).ToArray(),all.Lambda,ct);
        var fine=Fit(ramps,all.Lambda,ct,128);
        double held=folds.Count>0?ConvectionDiagnostics.Rms(folds.Select(f=>f.HeldRmse)):double.NaN;
        bool reliable=all.Converged&&narrow.Converged&&fine.Converged&&folds.Count==ramps.Length&&
            folds.All(f=>f.Converged)&&all.EdgeWeight<.05&&double.IsFinite(held);
        return new(all,folds.ToArray(),held,narrow.Rmse,fine.Rmse,reliable,Protocol);
    }
}
public sealed record FlowFigureSeries(string Label,string Color,double[]X,double[]Y,bool Points,bool Line,bool Dashed=false);
