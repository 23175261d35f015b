/*
 * Fits each spectral column of a b-sorted decay matrix as a sum of at most four components with
 * shared rates and per-column amplitudes, with exp(z) kept between 0.1 and 15 in units of 1e-9.
 * Solve splits the rows into training and held-out sets. Path grows log-rate vectors of rank 0 to
 * 4 on the training rows. Refine polishes each start with damped steps over the
 * variable-projection Jacobian that Profile builds. Solve then scores unrestricted and screened
 * amplitude supports on the held-out rows, keeps the simplest near-best stationary candidate,
 * refits it on all rows and attaches diagnostic flags.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>Native C# RAI-S and DOME-S routines. Discrete support screening followed by continuous bounded refinement.</summary>
public static class DosyNativeSupport
{
    /// <summary>
    /// Bounds on exp(z), the rate in units of 1e-9; DomeSplits, Exchanges and the acceptance test
    /// compare linear values against these.
    /// </summary>
    private const double Low = 0.1, High = 15;
    /// <summary>
    /// The same bounds on the natural-log scale, which the optimizer clamps z to.
    /// </summary>
    private static readonly double Lo = Math.Log(0.1), Hi = Math.Log(15);

    /// <summary>
    /// A is components × columns and Residual is whitened by sigma. J has one row per residual
    /// entry, row i*P+p to match Flat, and one column per component. Stationarity, Success and
    /// Evaluations are placeholders until Refine fills them.
    /// </summary>
    public sealed record State(double[] Z, Matrix<double> A, Matrix<double> Prediction, Matrix<double> Residual, Matrix<double> J, bool[,] Support,
        double Sse, double Stationarity, bool Success, int Evaluations);
    public sealed record Output(DosyNativeFit Fit, double[] Rates, double[][] Amplitudes, bool[] Accepted, double[] Relative, double HeldoutRelative);

    private static bool[,] Full(int n, int p) { var a = new bool[n,p]; for (int i=0;i<n;i++) for(int c=0;c<p;c++) a[i,c]=true; return a; }

    /// <summary>
    /// Profiles out the amplitudes for fixed log-rates, so SSE depends on z alone. With derivatives
    /// false, J stays zero, which is enough for the cheap SSE rankings in Path.
    /// </summary>
    private static State Profile(double[] z, double[] b, Matrix<double> y, double sigma, bool[,] support, bool derivatives = true)
    {
        int B=b.Length,P=y.ColumnCount,Q=z.Length;
        var rates=z.Select(x=>Math.Exp(x)*1e-9).ToArray();
        var K=DosyNativeMath.Kernel(b,rates);
        var A=DosyNativeMath.Amplitudes(K,y,0,support);
        // With no components the prediction is zero and the residual is -y/sigma.
        var P0=Q==0?DenseMatrix.Create(B,P,0):K*A;
        var residual=(P0-y)/sigma;
        var J=DenseMatrix.Create(B*P,Q,0);
        if(derivatives && Q>0)
        {
            // direct holds -b·rate·K column by column, used as the z-derivative of each kernel
            // column.
            var direct=DenseMatrix.Create(B,Q,(i,j)=>-b[i]*rates[j]*K[i,j]);
            // Amplitudes above 1e-12 of the largest count as active; the 1e-300 floor keeps the
            // threshold positive when all amplitudes are zero.
            double scale=Math.Max(A.Enumerate().DefaultIfEmpty(0).Max(),1e-300), threshold=1e-12*scale;
            // Columns are grouped by the bitmask of their active components, so one pseudo-inverse
            // serves each active set; active components 0 and 2 give key 5.
            foreach(var group in Enumerable.Range(0,P).GroupBy(j=>Enumerable.Range(0,Q).Where(t=>A[t,j]>threshold).Aggregate(0,(mask,t)=>mask|(1<<t))))
            {
                // Columns with no active component keep zero Jacobian rows.
                if(group.Key==0)continue;
                var ids=Enumerable.Range(0,Q).Where(t=>(group.Key&(1<<t))!=0).ToArray();
                var reduced2=DenseMatrix.Create(B,ids.Length,(i,j)=>K[i,ids[j]]);
                var pinv=reduced2.PseudoInverse();
                for(int r=0;r<ids.Length;r++)
                {
                    // proj is the derivative column with its part in the active kernel span
                    // removed.
                    int t=ids[r]; var dd=direct.Column(t); var proj=dd-reduced2*(pinv*dd);
                    foreach(int p in group)
                    {
                        var beta=dd.DotProduct(residual.Column(p));
                        // Each entry combines the projected derivative times the amplitude with a
                        // pseudo-inverse term weighted by beta, the derivative's overlap with the
                        // residual; inactive components get no entry for that column.
                        for(int i=0;i<B;i++) J[i*P+p,t]=proj[i]*A[t,p]/sigma-pinv[r,i]*beta;
                    }
                }
            }
        }
        return new State(z,A,P0,residual,J,support,DosyNativeMath.Sq(residual),0,false,0);
    }

    /// <summary>
    /// Row-major flattening: entry (i,j) goes to i*ColumnCount+j.
    /// </summary>
    private static Vector<double> Flat(Matrix<double> m)=>DenseVector.Create(m.RowCount*m.ColumnCount,i=>m[i/m.ColumnCount,i%m.ColumnCount]);
    /// <summary>Variable-projection KKT residual under simple rate bounds.</summary>
    private static double Stationarity(State s)
    {
        if(s.Z.Length==0)return 0;
        var gradient=s.J.TransposeThisAndMultiply(Flat(s.Residual));
        // gradient is J^T r. A unit projected step is clamped to [Lo,Hi], so a component held at a
        // bound by an outward gradient contributes zero.
        double projected=Enumerable.Range(0,s.Z.Length).Max(i=> Math.Abs(s.Z[i]-Math.Clamp(s.Z[i]-gradient[i],Lo,Hi)));
        // Divides by max(1, ||J||·sqrt(SSE)), so large problems are measured relative and small
        // ones absolute.
        return projected/Math.Max(1,s.J.L2Norm()*Math.Sqrt(s.Sse));
    }

    /// <summary>
    /// Drops components whose support row is all false and clamps the start into bounds. Steps
    /// continue until stationarity reaches 1e-8, 20 attempts in a row fail, or the budget runs out;
    /// the budget counts the starting profile.
    /// </summary>
    private static State Refine(double[] initial,double[] b,Matrix<double> y,double sigma,bool[,] support,int budget,CancellationToken ct)
    {
        var columns=Enumerable.Range(0,initial.Length).Where(i=>Enumerable.Range(0,y.ColumnCount).Any(j=>support[i,j])).ToArray();
        var z=columns.Select(i=>Math.Clamp(initial[i],Lo,Hi)).ToArray();
        var mask=new bool[z.Length,y.ColumnCount];
        for(int i=0;i<z.Length;i++)for(int j=0;j<y.ColumnCount;j++)mask[i,j]=support[columns[i],j];
        var best=Profile(z,b,y,sigma,mask);
        // An empty model has nothing to optimize and counts as converged.
        if(z.Length==0)return best with{Success=true,Evaluations=1};
        double lambda=1e-3;int evaluations=1;bool success=false;
        while(evaluations<budget)
        {
            ct.ThrowIfCancellationRequested();
            var normalMatrix=best.J.TransposeThisAndMultiply(best.J);
            var gradient=best.J.TransposeThisAndMultiply(Flat(best.Residual));
            if(Stationarity(best)<=1e-8){success=true;break;}
            bool improved=false;
            for(int attempt=0;attempt<20&&evaluations<budget;attempt++)
            {
                var damped=normalMatrix.Clone();
                // Marquardt damping scales each diagonal entry, floored at 1e-8 so flat directions
                // are still damped.
                for(int i=0;i<z.Length;i++)damped[i,i]+=lambda*Math.Max(normalMatrix[i,i],1e-8);
                var step=damped.Svd(true).Solve(-gradient);
                // Steps are clamped per coordinate to the bounds, with no line search.
                var candidate=Profile(Enumerable.Range(0,z.Length).Select(i=>Math.Clamp(best.Z[i]+step[i],Lo,Hi)).ToArray(),b,y,sigma,mask);
                evaluations++;
                if(candidate.Sse<best.Sse)
                {
                    best=candidate;
                    // Success divides lambda by 3, down to 1e-14; each failure multiplies it by
                    // 10.
                    lambda=Math.Max(1e-14,lambda/3);
                    improved=true;
                    if(Stationarity(best)<=1e-8){success=true;break;}
                    break;
                }
                lambda*=10;
            }
            if(success||!improved)break;
        }
        // Components are sorted by increasing z with their mask rows and reprofiled, so A and J
        // match that order; the final success test (1e-6) is looser than the loop's.
        var canonical=Enumerable.Range(0,z.Length).OrderBy(i=>best.Z[i]).ToArray();
        var sortedZ=canonical.Select(i=>best.Z[i]).ToArray();
        var sortedMask=new bool[z.Length,y.ColumnCount];
        for(int i=0;i<z.Length;i++)for(int j=0;j<y.ColumnCount;j++)sortedMask[i,j]=mask[canonical[i],j];
        best=Profile(sortedZ,b,y,sigma,sortedMask);
        double final=Stationarity(best);
        return best with{Success=final<=1e-6,Stationarity=final,Evaluations=evaluations};
    }

    /// <summary>
    /// Splits one component into two points, z-(1-alpha)·offset and z+alpha·offset. With weights
    /// alpha and 1-alpha these keep z as the mean and have spread sqrt(alpha(1-alpha))·offset, so
    /// offset = d/sqrt(alpha(1-alpha)) makes d the spread.
    /// </summary>
    private static IEnumerable<double[]> DomeSplits(State state,double[] b,Matrix<double> y,double sigma)
    {
        var A=state.A;
        var z=state.Z.Select(Math.Exp).ToArray();
        var k=DosyNativeMath.Kernel(b,z.Select(x=>x*1e-9).ToArray());
        var pinv=k.PseudoInverse();
        var residual=state.Prediction-y;
        // Jp undoes the whitening to match the unwhitened residual.
        var Jp=state.J*sigma;
        var t=b.Select(x=>x*1e-9).ToArray();
        for(int j=0;j<k.ColumnCount;j++)
        {
            // The second-order term 0.5·t²·k is projected off the kernel span and then off the
            // Jacobian span. Its coefficient fitted against -residual, floored at 0, is used like
            // a variance, so its square root is one candidate spread.
            Vector<double> nonlinearKernel=DenseVector.Create(b.Length,i=>0.5*t[i]*t[i]*k[i,j]);
            nonlinearKernel-=k*(pinv*nonlinearKernel);
            var nonlinear=Flat(nonlinearKernel.ToColumnMatrix()*A.Row(j).ToRowMatrix());
            nonlinear-=Jp*(Jp.PseudoInverse()*nonlinear);
            double nonlinearCoefficient=nonlinear.DotProduct(nonlinear)>1e-25?Math.Max(0,-Flat(residual).DotProduct(nonlinear)/nonlinear.DotProduct(nonlinear)):0;
            // slope, with the kernel span removed, takes a per-column sign from tanh of its
            // normalized correlation with the residual; that pattern's fitted coefficient is a
            // second spread.
            Vector<double> slope=DenseVector.Create(b.Length,i=>-t[i]*k[i,j]);
            slope-=k*(pinv*slope);
            var contrast=residual.TransposeThisAndMultiply(slope);
            var direct=DenseMatrix.Create(b.Length,y.ColumnCount,(i,c)=>slope[i]*A[j,c]*-Math.Tanh(contrast[c]/Math.Max(sigma*slope.L2Norm(),1e-15)));
            double echoCoefficient=DosyNativeMath.Sq(direct)>1e-25?Math.Max(0,-Enumerable.Sum(residual.PointwiseMultiply(direct).Enumerate())/DosyNativeMath.Sq(direct)):0;
            // Besides the fitted spreads, 12%, 40% and 85% of the rate are tried, giving at most
            // 15 candidates per component.
            var scale=new[]{Math.Sqrt(nonlinearCoefficient),echoCoefficient,z[j]*0.12,z[j]*0.4,z[j]*0.85};
            foreach(double d in scale)
            {
                if(!double.IsFinite(d) || d<=1e-10)continue;
                foreach(double alpha in new[]{0.15,0.5,0.85})
                {
                    // Caps the offset so both points stay within 95% of the distance to Low and
                    // High. For z=1, alpha=0.5 and d=0.4 the offset is 0.8, giving points 0.6 and
                    // 1.4.
                    double offset=Math.Min(d/Math.Sqrt(alpha*(1-alpha)),Math.Min(0.95*(z[j]-Low)/(1-alpha),0.95*(High-z[j])/alpha));
                    if(offset<1e-6)continue;
                    yield return z.Where((_,i)=>i!=j).Concat([z[j]-(1-alpha)*offset,z[j]+alpha*offset]).Select(x=>Math.Log(x)).Order().ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Replaces each pair with a new pair that has the same amplitude-weighted mean m and variance
    /// v. With weight alpha on low, the formulas reproduce m and v; alpha=0.5 gives m±sqrt(v).
    /// </summary>
    private static IEnumerable<double[]> Exchanges(State state)
    {
        var z=state.Z.Select(Math.Exp).ToArray();
        for(int j=0;j<z.Length;j++)for(int k=j+1;k<z.Length;k++)
        {
            // Weights are each row's amplitude sum over all columns.
            double aj=state.A.Row(j).Sum(),ak=state.A.Row(k).Sum(),sum=aj+ak;
            if(sum<1e-12)continue;
            double mean=(aj*z[j]+ak*z[k])/sum;
            double variance=(aj*Math.Pow(z[j]-mean,2)+ak*Math.Pow(z[k]-mean,2))/sum;
            foreach(double alpha in new[]{0.08,.2,.5,.8,.92})
            {
                double low=mean-Math.Sqrt(variance*(1-alpha)/alpha);
                double high=mean+Math.Sqrt(variance*alpha/(1-alpha));
                if(Low<low && low<high && high<High)
                    yield return z.Where((_,a)=>a!=j&&a!=k).Concat([low,high]).Select(x=>Math.Log(x)).Order().ToArray();
            }
        }
    }
    /// <summary>
    /// Keeps up to count states in increasing SSE, skipping any within 1e-4 in every coordinate of
    /// a kept one; two empty Z count as duplicates.
    /// </summary>
    private static List<State> Distinct(IEnumerable<State> states, int count) =>
        states.OrderBy(s=>s.Sse).Aggregate(new List<State>(),(list,s)=>{if(list.Count<count&&!list.Any(a=>a.Z.Zip(s.Z,(x,y)=>Math.Abs(x-y)).DefaultIfEmpty(0).Max()<1e-4))list.Add(s);return list;});

    private static List<double[]> Path(double[] b,Matrix<double> y,double sigma,DosyOptions o,IProgress<string>? progress,CancellationToken ct)
    {
        // Index 0 is the empty model; each rank's best state seeds the next, and the loop stops
        // early if a rank gets no starts.
        var path=new List<double[]>{Array.Empty<double>()}; State? previous=null;var current=new List<State>();
        for(int rank=1;rank<=4;rank++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"{o.Algorithm} C# · candidatos {rank}/4");
            var inits=new List<double[]>();
            if(o.Algorithm=="rai-s")
            {
                // rai-s starts with rank evenly spaced points; rank 2 puts them at one and two
                // thirds of the range.
                inits.Add(Enumerable.Range(1,rank).Select(i=>Lo+(Hi-Lo)*i/(rank+1)).ToArray());
                // The previous best plus one of 49 grid points, ranked by SSE without derivatives;
                // the best three are kept.
                if(previous!=null)inits.AddRange(Enumerable.Range(0,49).Select(i=>previous.Z.Append(Lo+(Hi-Lo)*i/48).Order().ToArray()).OrderBy(z=>Profile(z,b,y,sigma,Full(rank,y.ColumnCount),false).Sse).Take(3));
                // A fixed seed per rank makes the random fill to 10 starts repeatable.
                var random=new Random(1729+rank);
                while(inits.Count<10)inits.Add(Enumerable.Range(0,rank).Select(_=>Lo+(Hi-Lo)*random.NextDouble()).Order().ToArray());
            }
            else if(rank==1)
            {
                double a=Lo,c=Hi;
                // Ternary search on one-component SSE, shrinking the interval by (2/3)^65; it
                // finds the minimum only if that SSE is unimodal.
                for(int i=0;i<65;i++)
                {
                    double p=a+(c-a)/3,q=c-(c-a)/3;
                    if(Profile(new[]{p},b,y,sigma,Full(1,y.ColumnCount),false).Sse<Profile(new[]{q},b,y,sigma,Full(1,y.ColumnCount),false).Sse)c=q;else a=p;
                }
                inits.Add([(a+c)/2]);
            }
            else foreach(var z in current.SelectMany(s=>DomeSplits(s,b,y,sigma)).OrderBy(z=>Profile(z,b,y,sigma,Full(rank,y.ColumnCount),false).Sse))
            {
                // A split is kept only if some coordinate differs from every kept start by at
                // least 1% of the log range; at most five are kept.
                if(!inits.Any(old=>z.Zip(old,(a,c)=>Math.Abs(a-c)).Max()<(Hi-Lo)*.01))inits.Add(z);
                if(inits.Count==5)break;
            }
            if(inits.Count==0)break;
            var refined=inits.Select(z=>Refine(z,b,y,sigma,Full(rank,y.ColumnCount),o.SupportMaxEvaluations,ct)).ToArray();
            current=Distinct(refined,2);
            // dome-s also refines the five lowest-SSE exchanges of the best state and reselects
            // the best two.
            if(o.Algorithm=="dome-s" && rank>1)current=Distinct(current.Concat(Exchanges(current[0]).OrderBy(z=>Profile(z,b,y,sigma,Full(rank,y.ColumnCount),false).Sse).Take(5).Select(z=>Refine(z,b,y,sigma,Full(rank,y.ColumnCount),o.SupportMaxEvaluations,ct))),2);
            previous=current[0];path.Add(previous.Z);
        }
        return path;
    }

    /// <summary>Requires at least 12 distinct b rows; selects the support on held-out rows and refits on all rows.</summary>
    public static Output Solve(Matrix<double> raw,double[] b,double[] ppm,double[] axis,DosyOptions o,IProgress<string>? progress,CancellationToken ct)
    {
        if(b.Length<12||b.Distinct().Count()!=b.Length)throw new ArgumentException("RAI-S/DOME-S require 12 distinct b rows.");
        // Data are divided by their largest absolute entry, so NoiseRelative is relative to that
        // peak.
        double scale=raw.Enumerate().Select(Math.Abs).Max(),sigma=o.NoiseRelative;
        var order=Enumerable.Range(0,b.Length).OrderBy(i=>b[i]).ToArray();
        var sorted=order.Select(i=>b[i]).ToArray();
        var y=DenseMatrix.Create(b.Length,raw.ColumnCount,(i,j)=>raw[order[i],j]/scale);
        // Held out are sorted positions 2, 6, 10 and so on, excluding the last; 12 rows give 2, 6
        // and 10, and the first two rows and the last always train.
        var val=Enumerable.Range(0,b.Length).Where(i=>i>=2&&i<b.Length-1&&(i-2)%4==0).ToArray();
        var train=Enumerable.Range(0,b.Length).Except(val).ToArray();
        var dTrain=train.Select(i=>sorted[i]).ToArray(); var dVal=val.Select(i=>sorted[i]).ToArray();
        var yTrain=DenseMatrix.Create(train.Length,y.ColumnCount,(i,j)=>y[train[i],j]);
        var yVal=DenseMatrix.Create(val.Length,y.ColumnCount,(i,j)=>y[val[i],j]);
        var ordered=Enumerable.Range(0,ppm.Length).OrderBy(i=>ppm[i]).ToArray();
        var steps=ordered.Zip(ordered.Skip(1),(i,j)=>ppm[j]-ppm[i]).Order().ToArray();
        if(steps.Any(s=>s<=0))throw new ArgumentException("Distinct ppm required.");
        double rawQuarter=.25*Math.Max(0,steps.Length-1);int lower=(int)rawQuarter;
        // p25 is the interpolated 25th-percentile gap, or 1 with a single ppm.
        double p25=steps.Length==0?1:steps[lower]+(rawQuarter-lower)*(steps[Math.Min(lower+1,steps.Length-1)]-steps[lower]);
        var groups=new int[ppm.Length];int group=0;
        // A gap above 1.6·p25 starts a new group, and group+1 ends as the group count. Gaps 0.01,
        // 0.01, 0.05 give p25 0.01 and two groups.
        for(int i=1;i<ordered.Length;i++){if(ppm[ordered[i]]-ppm[ordered[i-1]]>1.6*p25)group++;groups[ordered[i]]=group;}

        var crossValidated=new List<(State State,Matrix<double> Prediction,double Heldout,string Mode)>();
        foreach(var z in Path(dTrain,yTrain,sigma,o,progress,ct))
        {
            var masks=new List<(bool[,] Mask,string Mode)>{(Full(z.Length,y.ColumnCount),"unrestricted")};
            if(z.Length>0)
            {
                var kernel=DosyNativeMath.Kernel(dTrain,z.Select(Math.Exp).Select(a=>a*1e-9).ToArray());
                var screened=new bool[z.Length,y.ColumnCount];
                // One-sided normal cutoff, Bonferroni-corrected over components and groups.
                // SupportAlpha 0.05 with 2 components and 3 groups gives 1-0.05/6, a cutoff near
                // 2.39.
                double cutoff=Normal.InvCDF(0,1,1-o.SupportAlpha/(z.Length*(group+1)));
                for(int r=0;r<z.Length;r++)
                {
                    // contribution is the part of this component's column that the other
                    // components cannot explain.
                    var residualKernel=DenseMatrix.Create(dTrain.Length,z.Length-1,(i,a)=>kernel[i,a<r?a:a+1]);var contribution=kernel.Column(r);
                    if(residualKernel.ColumnCount>0)contribution-=residualKernel*(residualKernel.PseudoInverse()*contribution);
                    // A component almost inside the others' span cannot be tested and keeps every
                    // column.
                    if(contribution.L2Norm()<1e-10*kernel.Column(r).L2Norm())for(int c=0;c<y.ColumnCount;c++)screened[r,c]=true;
                    else
                    {
                        var score=yTrain.TransposeThisAndMultiply(contribution)/(sigma*contribution.L2Norm());
                        foreach(var sameGroup in Enumerable.Range(0,y.ColumnCount).GroupBy(i=>groups[i]))
                        {
                            // Whitened scores summed over a group and divided by sqrt(group size)
                            // give one decision for all its columns.
                            bool groupAccepted=sameGroup.Sum(i=>score[i])/Math.Sqrt(sameGroup.Count())>cutoff;
                            foreach(int column in sameGroup)screened[r,column]=groupAccepted;
                        }
                    }
                }
                masks.Add((screened,"screened"));
            }
            foreach(var candidate in masks)
            {
                // Refine may drop components whose screened row is empty, so refined.Z can be
                // shorter than z.
                var refined=Refine(z,dTrain,yTrain,sigma,candidate.Mask,o.SupportMaxEvaluations,ct);
                var heldoutPrediction=refined.Z.Length==0?DenseMatrix.Create(dVal.Length,y.ColumnCount,0):DosyNativeMath.Kernel(dVal,refined.Z.Select(x=>Math.Exp(x)*1e-9).ToArray())*refined.A;
                crossValidated.Add((refined,heldoutPrediction,DosyNativeMath.Sq(heldoutPrediction-yVal)/(sigma*sigma),candidate.Mode));
            }
        }
        var stationary=crossValidated.Where(c=>c.State.Success).ToArray();
        if(stationary.Length==0)throw new InvalidOperationException("No stationary discrete candidate.");
        // Among candidates whose held-out whitened misfit is close to the best, prefer fewer components and a smaller support.
        var best=stationary.MinBy(c=>c.Heldout);
        // The tolerance grows with the distance of a candidate's held-out prediction from the
        // best's, 2·||ΔP||/sigma.
        var selectedTuple=stationary.Where(c=>c.Heldout<=best.Heldout+2*(c.Prediction-best.Prediction).FrobeniusNorm()/sigma+1e-10)
            .OrderBy(c=>c.State.Z.Length)
            .ThenBy(c=>c.State.Support.Cast<bool>().Count(v=>v))
            .ThenBy(c=>c.Heldout).First();
        var result=Refine(selectedTuple.State.Z,sorted,y,sigma,selectedTuple.State.Support,o.SupportMaxEvaluations,ct);
        // Degrees of freedom subtract every supported amplitude and every rate, floored at 1.
        int m=result.Z.Length;double dof=Math.Max(1,y.RowCount*y.ColumnCount-result.Support.Cast<bool>().Count(v=>v)-m);
        var flags=new List<string>();
        if(!result.Success)flags.Add("stationarity");
        // Flags SSE above the chi-square mean plus three standard deviations; dof 200 gives 260.
        if(result.Sse>dof+3*Math.Sqrt(2*dof))flags.Add("atomic_model_mismatch");
        if(result.Z.Any(z=>z<=Lo+Math.Log(1.001)||z>=Hi-Math.Log(1.001)))flags.Add("bound_hit");
        // Four is the largest rank Path builds.
        if(m==4)flags.Add("component_search_limit");
        double worstComplementarity=0;
        if(m>0)
        {
            var kernel=DosyNativeMath.Kernel(sorted,result.Z.Select(z=>Math.Exp(z)*1e-9).ToArray());
            // On supported entries, a negative amplitude gradient or a nonzero product with the
            // amplitude breaks the KKT conditions; the result is scaled by max(1, max |K^T y|).
            var complementarity=kernel.TransposeThisAndMultiply(result.Prediction-y);
            double normalizer=Math.Max(1,kernel.TransposeThisAndMultiply(y).Enumerate().Select(Math.Abs).Max());
            for(int j=0;j<m;j++)for(int c=0;c<y.ColumnCount;c++)
                if(result.Support[j,c])worstComplementarity=Math.Max(worstComplementarity,Math.Max(Math.Max(-complementarity[j,c],0),Math.Abs(result.A[j,c]*complementarity[j,c]))/normalizer);
            if(worstComplementarity>1e-6)flags.Add("amplitude_kkt");
        }
        double[] stdv=[];var cond=0.0;
        if(m>0)
        {
            var normal=result.J.TransposeThisAndMultiply(result.J);
            // The squared singular-value ratio of J, the condition of J^T J.
            var singular=result.J.Svd(false).S;cond=Math.Pow(singular[0]/Math.Max(singular[singular.Count-1],1e-150),2);
            // Standard errors of the log-rates; since J is whitened, 0.25 is roughly a 25%
            // relative rate uncertainty.
            stdv=normal.PseudoInverse().Diagonal().Select(x=>Math.Sqrt(Math.Max(0,x))).ToArray();
            if(cond>1e10||stdv.Max()>.25)flags.Add("poor_rate_precision");
        }
        var rates=result.Z.Select(z=>Math.Exp(z)*1e-9).ToArray();
        var amps=Enumerable.Range(0,m).Select(i=>result.A.Row(i).Select(v=>v*scale).ToArray()).ToArray();
        var rel=Enumerable.Range(0,y.ColumnCount).Select(j=>(result.Prediction.Column(j)-y.Column(j)).L2Norm()/Math.Max(y.Column(j).L2Norm(),1e-300)).ToArray();
        // Held-out residual norm of the selected training fit, relative to the held-out data.
        double worstPredictionChange=Math.Sqrt(selectedTuple.Heldout)*sigma/Math.Max(yVal.FrobeniusNorm(),1e-300);
        double dataScale=yVal.FrobeniusNorm()/Math.Sqrt(yVal.RowCount*yVal.ColumnCount);
        // The allowed change is three noise levels over the held-out RMS, kept between Low (0.1)
        // and 0.25.
        bool predOk=worstPredictionChange<=Math.Min(.25,Math.Max(Low,3*sigma/Math.Max(dataScale,1e-300)));
        var accepted=Enumerable.Range(0,y.ColumnCount).Select(j=>flags.Count==0&&predOk&&rel[j]<=Math.Min(.2,Math.Max(.05,3*sigma/Math.Max(y.Column(j).L2Norm()/Math.Sqrt(y.RowCount),1e-300)))&&result.A.Column(j).Sum()>0).ToArray();
        var ampMatrix=DenseMatrix.Create(axis.Length,y.ColumnCount,0);
        // Each rate's amplitudes are split between bracketing axis nodes by log-linear weight, and
        // rates beyond the axis go to the end node. axis is read as ascending and needs two
        // entries, otherwise Math.Clamp throws.
        for(int i=0;i<m;i++){int r=Array.FindIndex(axis,x=>x>=rates[i]);if(r<0)r=axis.Length-1;r=Math.Clamp(r,1,axis.Length-1);int l=r-1;double u=Math.Clamp(Math.Log(rates[i]/axis[l])/Math.Log(axis[r]/axis[l]),0,1);for(int j=0;j<y.ColumnCount;j++)
        {ampMatrix[l,j]+=(1-u)*amps[i][j];ampMatrix[r,j]+=u*amps[i][j];}}
        // Status is converged only without flags; excluded_indices maps held-out positions back to
        // the caller's row order.
        var fit=new DosyNativeFit(ampMatrix,flags.Count==0?"converged":"support_requires_review",new{backend="native-csharp",selected_algorithm=o.Algorithm,
            optimizer="bounded damped variable-projection LM; native port, not bitwise SciPy",rates,amplitudes=amps,accepted=accepted,flags,
            condition=cond,rate_standard_errors=stdv,
            predicted_data_change=worstPredictionChange,
            excluded_indices=val.Select(i=>order[i]),
            cross_validation_misfit=(result.Prediction-y).FrobeniusNorm()/y.FrobeniusNorm(),
            relativeResidual=(result.Prediction-y).FrobeniusNorm()/y.FrobeniusNorm(), // read by DosyNativeRunner
            candidates=crossValidated.Select(c=>new{rates=c.State.Z.Select(z=>Math.Exp(z)*1e-9),mode=c.Mode,heldout=c.Heldout,success=c.State.Success,stationarity=c.State.Stationarity}) });
        return new Output(fit,rates,amps,accepted,rel,worstPredictionChange);
    }
}
