/*
 * Fits complex-valued echo ramps against each flow model named by ConvectionDiagnostics and then
 * reviews the result. Each ramp gets its own free complex scale. Analyze fits every model and,
 * when there are at least three ramps, refits each model once with one ramp held out. It picks a
 * converged interior model by held-out shape error, profiles the objective over fixed D values and
 * collects warnings that set the status. Block holds one ramp's whitened [Re, Im] target and
 * solves the complex scale in closed form inside Predict, while Fit searches the shape and phase
 * parameters with ConvectionDiagnostics.Simplex from several starts.
 */
namespace PelbeTor.Core;

using MathNet.Numerics.LinearAlgebra;
using System.Numerics;

public static class FlowComplexAnalysis {
    /// <summary>
    /// Copied into every FlowComplexReview that Analyze returns, including the early exits.
    /// </summary>
    public const string Protocol = "complex-flow.v1;Re-Im-GLS;constant-complex-scale-per-ramp;held-shape-and-independent-scale;profile-not-CI";
    /// <summary>
    /// Checks the model name and the ramps, then wraps each ramp in a Block, whose constructor
    /// rejects missing imaginary data and invalid covariance or scale controls.
    /// </summary>
    public static ComplexFlowFit Fit(FlowRamp[] ramps,string model,CancellationToken ct=default,double[]? seed=null,double? fixedD=null){
        if(!ConvectionDiagnostics.ModelNames.Contains(model))throw new ArgumentException("Unknown flow family.");
        ConvectionDiagnostics.Validate(new FlowSignal("complex",0,false,ramps));
        return Fit(ramps.Select(r=>new Block(r)).ToArray(),model,ct,seed,fixedD);
    }
    static ComplexFlowFit Fit(Block[] blocks,string model,CancellationToken ct,double[]? seed,double? fixedD){
        // shape counts D plus the flow-shape parameters: 1 for diffusion_only, 3 for
        // two_gaussian_flows and uniform_gaussian, 2 otherwise. Every model except diffusion_only
        // adds a trailing phase parameter, so count is 1, 3 or 4.
        int shape=model=="diffusion_only"?1:model is "two_gaussian_flows" or "uniform_gaussian"?3:2,count=shape+(model=="diffusion_only"?0:1);
        var starts=new List<double[]>();
        // A seed supplies its first shape values, and its last value is taken as phase only when
        // its length equals count. A second start with that phase raised by 3 is also tried.
        if(seed is not null){var e=new double[count];Array.Copy(seed,e,Math.Min(shape,seed.Length));if(seed.Length==count)e[^1]=seed[^1];starts.Add(e);if(count>shape){var f=(double[])e.Clone();f[^1]=e[^1]+3;starts.Add(f);}}else{
            // Without a seed, D values of 0.03, 0.15 and 0.7 are crossed with phases of -20, 0 and
            // 20, giving nine starts, or three for diffusion_only.
            foreach(var d in new[]{.03,.15,.7})foreach(var z in model=="diffusion_only"?new[]{0.0}:new[]{-20.0,0,20}){var o=new double[count];o[0]=d;if(shape>1)o[1]=model=="gaussian_velocity"?300:30;if(shape>2)o[2]=100;if(count>shape)o[^1]=z;starts.Add(o);}
        }
        // Maps a search vector to model parameters. Shape values are searched as logarithms and
        // clamped: D to [1e-4, 10], the second value to [1e-8, 1e3] (1e5 for gaussian_velocity)
        // and a third to [1e-8, 1e5]. Phase is linear and clamped to [-200, 200]. A fixed D is
        // inserted directly and uses up no search entry.
        double[] ToParameters(double[] z){var p=new double[count];int i=0;for(int j=0;j<shape;j++)p[j]=j==0&&fixedD is not null?fixedD.Value:Math.Exp(Math.Clamp(z[i++],j==0?Math.Log(1e-4):Math.Log(1e-8),j==0?Math.Log(10):Math.Log(j==1&&model!="gaussian_velocity"?1e3:1e5)));if(count>shape)p[^1]=Math.Clamp(z[i],-200,200);return p;}
        // Whitened sum of squared residuals divided by the number of real plus imaginary points;
        // for example, three ramps of 10 points divide by 60. Cancellation is checked on every
        // evaluation.
        double Objective(double[] z){ct.ThrowIfCancellationRequested();var p=ToParameters(z);return blocks.Sum(b=>b.Predict(model,p).obj)/blocks.Sum(b=>2*b.Ramp.Real.Length);}
        // Inverse of ToParameters: drops D when it is fixed and floors values at 1e-8 before
        // taking the log.
        double[] ToSearch(double[] p)=>p.Take(shape).Where((_,i)=>i!=0||fixedD is null).Select(v=>Math.Log(Math.Max(v,1e-8))).Concat(count>shape?new[]{p[^1]}:Array.Empty<double>()).ToArray();
        double bestObj=double.PositiveInfinity;var best=Array.Empty<double>();bool bc=false;
        // An empty search vector (diffusion_only with D fixed) skips the simplex and counts as
        // converged. Otherwise the start whose result has the lowest objective wins, and its
        // convergence flag is kept.
        foreach(var s in starts){var start=ToSearch(s);(double[] x,bool c) r=start.Length==0?(start,true):ConvectionDiagnostics.Simplex(start,Objective,ct);var o=Objective(r.x);if(o<bestObj){bestObj=o;best=ToParameters(r.x);bc=r.c;}}
        var pred=blocks.Select(b=>b.Predict(model,best,false)).ToArray();
        // Unlike the objective, this RMSE uses unwhitened residuals over both the real and
        // imaginary points of every ramp.
        double rmse=Math.Sqrt(blocks.SelectMany((b,r)=>b.Ramp.Real.Select((_,i)=>Math.Pow(b.Ramp.Real[i]-pred[r].re[i],2)+Math.Pow(b.Ramp.Imaginary![i]-pred[r].im[i],2))).Average());
        // Flags a fit whose D, phase or higher shape values sit at or just inside a clamp bound
        // from ToParameters.
        bool atBoundary=best[0]<=1.0001e-4||best[0]>=9.999||(count>shape&&Math.Abs(best[^1])>=199.99)||best.Take(shape).Where((v,i)=>i>0&&v>=(i==1&&model!="gaussian_velocity"?999.99:99999)).Any();
        return new ComplexFlowFit(model,best,pred.Select(p=>p.scale).ToArray(),pred.Select(p=>p.phase).ToArray(),pred.Select(p=>p.re).ToArray(),pred.Select(p=>p.im).ToArray(),rmse,bestObj,bc,atBoundary,Array.Empty<ComplexFlowFold>());
    }
    /// <summary>
    /// Scores a held-out ramp using a fit's parameters. obj is the RMSE with the ramp's complex
    /// scale refitted; abs is the RMSE using the ramp's independent scale control, or null when the
    /// ramp has none.
    /// </summary>
    public static (double obj,double? abs) ValidateHeld(FlowRamp held,ComplexFlowFit fit){
        var b=new Block(held);
        double HeldRmse(bool fixedScale){var o=b.Predict(fit.Model,fit.Parameters,fixedScale);return Math.Sqrt(held.Real.Select((v,i)=>Math.Pow(v-o.re[i],2)+Math.Pow(held.Imaginary![i]-o.im[i],2)).Average());}
        var obj=HeldRmse(false);
        double? ad=held.ScaleControl is null?null:HeldRmse(true);
        return (obj,ad);    
    }
    public static FlowComplexReview Analyze(FlowSignal input,FlowModelFit[]? legacy=null,CancellationToken ct=default){
        // Returns before any Block is built, because a Block throws on missing imaginary data.
        if(input.Ramps.Any(r=>r.Imaginary is null))return new FlowComplexReview(Protocol,"complex_missing",Array.Empty<ComplexFlowFit>(),"",Array.Empty<FlowProfilePoint>(),null,null,new[]{"complex_signal_missing"},"Recover complex echoes; no imaginary values are fabricated.");
        var blocks=input.Ramps.Select(r=>new Block(r)).ToArray();
        var fits=new List<ComplexFlowFit>();
        foreach(var name in ConvectionDiagnostics.ModelNames){
            var f=Fit(blocks,name,ct,legacy?.FirstOrDefault(m=>m.Model==name)?.Parameters,null);
            // With three or more ramps, each model is refitted once per ramp with that ramp left
            // out and no seed. A fold counts as converged only when its refit converged away from
            // the clamp bounds.
            var folds=new List<ComplexFlowFold>();if(blocks.Length>=3)for(int h=0;h<blocks.Length;h++){var fit=Fit(blocks.Where((_,i)=>i!=h).ToArray(),name,ct,null,null);var held=ValidateHeld(input.Ramps[h],fit);folds.Add(new ComplexFlowFold(input.Ramps[h].Id,fit.D,held.obj,held.abs,fit.Converged&&!fit.AtBoundary));}
            fits.Add(f with{Folds=folds.ToArray()});
        }
        var ok=fits.Where(f=>f.Converged&&!f.AtBoundary).ToArray();
        if(ok.Length==0)return new(Protocol,"requires_review",fits.ToArray(),"",Array.Empty<FlowProfilePoint>(),null,null,new[]{"no_converged_interior_model"},"Inspect signal and model support.");
        // A model scores infinity unless it has one converged fold per ramp. With fewer than three
        // ramps every score is therefore infinite, and the ordering falls to Rmse.
        double ShapeScore(ComplexFlowFit f)=>f.Folds.Length!=input.Ramps.Length||!f.Folds.All(x=>x.Converged)?double.PositiveInfinity:ConvectionDiagnostics.Rms(f.Folds.Select(x=>x.ShapeRmse));
        var best=ok.OrderBy(ShapeScore).ThenBy(f=>f.Rmse).First();
        // Among models within 1e-3 of the leader on both score and Rmse, the one with the fewest
        // parameters is taken.
        best=ok.Where(f=>ShapeScore(f)<=ShapeScore(best)+1e-3&&f.Rmse<=best.Rmse+1e-3).OrderBy(f=>f.Parameters.Length).ThenBy(f=>f.Rmse).FirstOrDefault()??best;
        // Profile acceptance level is the best objective plus the larger of 5% of it and 4 divided
        // by the point count. For example, objective 1.0 over 60 points gives 1.0 + max(0.05,
        // 0.067) ≈ 1.067.
        double threshold=best.Objective+Math.Max(.05*best.Objective,4.0/input.Ramps.Sum(r=>2*r.Real.Length));
        // 31 log-spaced D values from 1e-4 (i=0) to 10 (i=30), plus the best D itself, sorted.
        var grid=Enumerable.Range(0,31).Select(i=>Math.Exp(Math.Log(1e-4)+Math.Log(1e5)*i/30)).Append(best.D).Order().ToArray();
        // Each profile point refits the chosen model with D fixed, seeded by the best parameters.
        // A point is compatible only if the refit converged within the threshold.
        var prof=grid.Select(d=>{var f=Fit(blocks,best.Model,ct,best.Parameters,d);return new FlowProfilePoint(d,f.Objective,f.Converged,f.Converged&&f.Objective<=threshold);}).ToList();
        // On each side of the best D, the incompatible grid point nearest in log D is bisected ten
        // times at geometric midpoints. The inner end moves whenever a midpoint is compatible, and
        // every midpoint is appended to the profile.
        foreach(bool left in new[]{true,false}){double dip=best.D;var edge=prof.Where(p=>!p.Compatible&&(left?p.D<best.D:p.D>best.D)).OrderBy(p=>Math.Abs(Math.Log(p.D/best.D))).FirstOrDefault();if(edge is not null){double dlow=edge.D;for(int k=0;k<10;k++){double mid=Math.Sqrt(dip*dlow);var f=Fit(blocks,best.Model,ct,best.Parameters,mid);bool c=f.Converged&&f.Objective<=threshold;prof.Add(new FlowProfilePoint(mid,f.Objective,f.Converged,c));if(c)dip=mid;else dlow=mid;}}}
        var g=prof.OrderBy(p=>p.D).ToArray();var compat=g.Where(p=>p.Compatible).Select(p=>p.D).ToArray();
        var warnings=new List<string>{"profile_not_confidence_interval","finite_support_1e-4_to_10","shape_validation_profiles_complex_amplitude"};
        if(input.Ramps.Any(r=>r.Covariance is null))warnings.Add("isotropic_working_covariance_not_colored_noise_validation");
        if(input.Ramps.Any(r=>r.Covariance is null&&!r.NoiseVerified))warnings.Add("random_noise_not_verified");
        if(input.Ramps.Any(r=>r.ScaleControl is null))warnings.Add("absolute_prediction_unavailable_no_independent_scale");
        if(input.Ramps.Any(r=>!r.MomentVerified))warnings.Add("gradient_first_moment_not_verified_proxy_only");
        if(input.Ramps.Any(r=>r.AcquisitionSeconds is null))warnings.Add("chronology_unavailable_drift_not_separable");
        else{
            // Pearson correlation. The 1e-30 floor keeps a constant series from dividing by zero,
            // so such a series gives 0.
            double Correlation(double[] x,double[] y){double xm=x.Average(),ym=y.Average();return x.Zip(y,(z,w)=>(z-xm)*(w-ym)).Sum()/Math.Sqrt(Math.Max(1e-30,x.Sum(z=>Math.Pow(z-xm,2))*y.Sum(w=>Math.Pow(w-ym,2))));}
            // Each ramp needs one finite, non-negative time per point. A warning is added once per
            // offending ramp when time correlates strongly with BScaled, or with real residuals
            // whose RMS exceeds the ramp noise. The ramp index matches best.RealPrediction because
            // both follow the input order.
            foreach(var r in input.Ramps){var t=r.AcquisitionSeconds!;if(t.Length!=r.Real.Length||t.Any(v=>!double.IsFinite(v)||v<0))throw new InvalidDataException("Invalid acquisition chronology.");if(Math.Abs(Correlation(t,r.BScaled))>.9)warnings.Add("chronology_encoding_confounded_no_drift_correction");int rr=Array.IndexOf(input.Ramps,r);var resR=r.Real.Zip(best.RealPrediction[rr],(x,y)=>x-y).ToArray();if(Math.Abs(Correlation(t,resR))>.65&&ConvectionDiagnostics.Rms(resR)>r.Noise)warnings.Add("complex_time_structured_residuals");}
        }
        // D counts as unresolved when no point is compatible, when the compatible range touches
        // the D clamp bounds, or when its relative spread exceeds 0.2.
        if(compat.Length==0||compat[0]<=1.0001e-4||compat[^1]>=9.999||ConvectionDiagnostics.RelativeSpread(compat)>.2)warnings.Add("complex_profile_D_not_resolved");
        if(best.Folds.Length<3||best.Folds.Any(f=>!f.Converged)||ConvectionDiagnostics.RelativeSpread(best.Folds.Select(f=>f.D))>.2)warnings.Add("complex_leave_ramp_out_unstable");
        double noise=input.Ramps.Average(r=>r.Noise);
        if(best.Rmse>Math.Max(.015,4*noise)||ShapeScore(best)>Math.Max(.02,4*noise))warnings.Add("complex_model_residuals_require_review");
        if(best.Folds.Any(f=>f.AbsoluteRmse is {} a&&a>Math.Max(.02,4*input.Ramps.Single(r=>r.Id==f.Ramp).Noise)))warnings.Add("independent_absolute_prediction_failed");
        if(ConvectionDiagnostics.RelativeSpread(ok.Where(f=>ShapeScore(f)<=Math.Max(1.25*ShapeScore(best),3*noise)&&f.Rmse<=Math.Max(1.25*best.Rmse,3*noise)).Select(f=>f.D))>.2)warnings.Add("complex_models_disagree_on_D");
        // Only the listed warnings force requires_review. Others, such as missing covariance or
        // chronology, leave the status conditional.
        string status=warnings.Any(w=>w is "complex_profile_D_not_resolved" or "complex_leave_ramp_out_unstable" or "complex_model_residuals_require_review" or "independent_absolute_prediction_failed" or "complex_models_disagree_on_D" or "random_noise_not_verified" or "complex_time_structured_residuals")?"requires_review":"conditional_parametric_D";
        return new FlowComplexReview(Protocol,status,fits.ToArray(),best.Model,g,compat.Length==0?null:compat.Min(),compat.Length==0?null:compat.Max(),warnings.ToArray(),status=="requires_review"?"Do not transfer this fit to molecular masses. Review complex residuals, controls and compensated anchors.":"Conditional parametric D only. Verify encoding, independent controls and distribution stability before molecular reporting.");
    }
    /// <summary>
    /// One ramp prepared for fitting: validated inputs, a whitened target and an optional inverse
    /// Cholesky factor of its covariance.
    /// </summary>
    sealed class Block{
        public FlowRamp Ramp{get;}public double[] Target{get;}readonly Matrix<double>? inverseCholesky;
        /// <summary>
        /// Target is stacked as [Re, Im]. A covariance must be reviewed, sourced, 2N by 2N, finite,
        /// positive on the diagonal and symmetric to 1e-10 relative. Its Cholesky factor L is
        /// inverted so that L⁻¹ maps the data to unit covariance. Target is whitened only after
        /// that factor is set, so it gets the same transform as the predictions.
        /// </summary>
        public Block(FlowRamp r){Ramp=r;int n=r.Real.Length;if(r.Imaginary is null)throw new InvalidDataException("Complex echoes are required; imaginary data cannot be fabricated.");Target=r.Real.Concat(r.Imaginary).ToArray();var cov=r.Covariance;if(cov is not null){if(!cov.Reviewed||string.IsNullOrWhiteSpace(cov.Source)||cov.Matrix is null||cov.Matrix.Length!=2*n||cov.Matrix.Any(row=>row is null||row.Length!=2*n||row.Any(v=>!double.IsFinite(v))))throw new InvalidDataException("Covariance requires reviewed provenance and 2N by 2N finite entries, ordered [Re, Im].");var C=Matrix<double>.Build.DenseOfRowArrays(cov.Matrix);if(C.Diagonal().Any(v=>v<=0)||(C-C.Transpose()).FrobeniusNorm()>1e-10*C.FrobeniusNorm())throw new InvalidDataException("Covariance must be symmetric positive definite.");try{inverseCholesky=C.Cholesky().Factor.Inverse();}catch(ArgumentException){throw new InvalidDataException("Covariance is not positive definite.");}}Target=White(Target);if(r.ScaleControl is not null){var s=r.ScaleControl;if(!s.Reviewed||string.IsNullOrWhiteSpace(s.Source)||!double.IsFinite(s.Real)||!double.IsFinite(s.Imaginary)||Complex.Abs(new Complex(s.Real,s.Imaginary))<=0)throw new InvalidDataException("Independent scale control is incomplete or invalid.");}}
        /// <summary>
        /// Without a covariance, every entry is divided by the ramp's Noise, which acts as an
        /// isotropic working covariance.
        /// </summary>
        public double[] White(double[] y)=>inverseCholesky is null?y.Select(v=>v/Ramp.Noise).ToArray():(inverseCholesky*MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(y)).ToArray();
        public (double[] re,double[] im,double scale,double phase,double obj) Predict(string model,double[] p,bool fixedScale=false){
            int n=Ramp.Real.Length;var raw=new double[2*n];var basisIm=new double[2*n];
            // raw is the unit-scale model signal split into [Re, Im]. basisIm is that signal times
            // i, i.e. [-Im, Re], so a complex scale f+ig yields f*raw+g*basisIm. Phase grows
            // linearly with U; for example, a phase parameter of 10 and U of 0.05 give 0.5 rad.
            for(int i=0;i<n;i++){double phi=model=="diffusion_only"?0:p[^1]*Ramp.U[i];double amp=Math.Exp(-Ramp.BScaled[i]*p[0])*ConvectionDiagnostics.Flow(model,p,Ramp.U[i]);double c=amp*Math.Cos(phi),s=amp*Math.Sin(phi);raw[i]=c;raw[n+i]=s;basisIm[i]=-s;basisIm[n+i]=c;}
            var A=White(raw);var B=White(basisIm);double f,g;
            // A fixed scale takes the control's real and imaginary parts as f and g, with no
            // fitting.
            if(fixedScale){var control=Ramp.ScaleControl??throw new InvalidOperationException("Absolute validation needs an independent scale/phase control.");f=control.Real;g=control.Imaginary;}else{
                double a=0,b=0,c=0,u=0,v=0;
                // Accumulates the 2×2 normal equations for the least-squares complex scale in
                // whitened space.
                for(int i=0;i<raw.Length;i++){a+=A[i]*A[i];b+=B[i]*B[i];c+=A[i]*B[i];u+=A[i]*Target[i];v+=B[i]*Target[i];}
                // A near-singular system, such as an all-zero model signal, returns zero
                // predictions and an objective of 1e100, which any usable candidate beats.
                double det=a*b-c*c;if(det<=1e-25*Math.Max(1,a*b))return(new double[n],new double[n],0,0,1e100);
                // Cramer's rule gives f and g, which are returned in the scale and phase slots.
                f=(u*b-v*c)/det;g=(v*a-u*c)/det;
            }
            double obj=0;var re=new double[n];var im=new double[n];
            // Predictions are returned in data units, while the objective is the whitened sum of
            // squares.
            for(int i=0;i<2*n;i++){double pred=f*raw[i]+g*basisIm[i];if(i<n)re[i]=pred;else im[i-n]=pred;double r=f*A[i]+g*B[i]-Target[i];obj+=r*r;}
            return(re,im,f,g,obj);
        }
    }
}
