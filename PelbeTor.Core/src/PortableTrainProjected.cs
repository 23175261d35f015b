/*
 * Fits a nonnegative distribution so that kernel times distribution approximates a signal. An
 * active-set nonnegative least-squares solve, using compensated sums and exact product splits,
 * runs first; its residual norm sets the target residual. A trust-region loop then minimizes the
 * squared residual with the distribution written as the square of a vector eta, taking truncated
 * conjugate-gradient steps until the residual falls to termFac times that target. SolveSignedTrain
 * and SolveBDisplay wrap this: the first rescales the signal by its largest magnitude, and the
 * second builds the kernel first.
 */
using System.Globalization; using System.Text;

namespace PelbeTor.Core;

public static class PortableTrainProjected {
    public const string Protocol="pelbetor-train-portable-projected-v5";
    private const double Eps=2.2204460492503131e-16;  // IEEE binary64 machine epsilon
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static double Product(double a,double b)=>a*b;
    private static double Dot(double[] a,double[] b){double s=0;for(int i=0;i<a.Length;i++)s+=Product(a[i],b[i]);return s;}
    /// <summary>
    /// Scales by the larger magnitude so the squares cannot overflow: for a=3, b=4 the second
    /// branch gives t=0.75 and 4*sqrt(1.5625)=5. Two zeros return 0.
    /// </summary>
    private static double Hypot(double a,double b){
        if(Math.Abs(a)>Math.Abs(b)){double t=b/a;return Math.Abs(a)*Math.Sqrt(1+t*t);}
        if(b!=0){double t=a/b;return Math.Abs(b)*Math.Sqrt(1+t*t);}
        return 0;
    }
    /// <summary>
    /// Builds the Euclidean norm one entry at a time through Hypot, so no square of a large entry
    /// is ever formed.
    /// </summary>
    private static double Norm(double[] a){double s=0;foreach(var v in a)s=Hypot(s,v);return s;}
    private static double[] Subtract(double[] a,double[] b)=>a.Select((v,i)=>v-b[i]).ToArray();
    private static double[] Multiply(double[][] a,double[] x)=>a.Select(row=>Dot(row,x)).ToArray();
    /// <summary>
    /// Computes the transpose of a times x; the output length comes from the first row, so a needs
    /// at least one row.
    /// </summary>
    private static double[] TransposeMultiply(double[][] a,double[] x){var y=new double[a[0].Length];for(int j=0;j<y.Length;j++)for(int i=0;i<a.Length;i++)y[j]+=Product(a[i][j],x[i]);return y;}
    private static double CompensatedSum(IEnumerable<double> values){
        // c gathers the low bits each addition drops and is added back at the end: for 1e16, 1,
        // -1e16 the plain sum is 0 but this returns 1.
        double s=0,c=0;foreach(double v in values){var t=s+v;c+=Math.Abs(s)>=Math.Abs(v)?s-t+v:v-t+s;s=t;}return s+c;
    }
    private static IEnumerable<double> ProductParts(double a,double b){
        // The rounding error of the product is taken from a single fused multiply-add, which
        // rounds only once, so e is exact; p plus e then recovers a*b without rounding loss.
        double p=Product(a,b);
        double e=Math.FusedMultiplyAdd(a,b,-p);yield return p;yield return e;
    }
    /// <summary>
    /// Rounding-error growth factor q*eps/(1-q*eps); for q=2 it is about 4.44e-16.
    /// </summary>
    private static double Gamma(int q)=>q*Eps/(1-q*Eps);
    /// <summary>
    /// Sums -y[i] with the exact split of every product and negates the result, so each entry is
    /// y[i] minus row i times x.
    /// </summary>
    private static double[] CompensatedResidual(double[][] a,double[] x,double[] y)=>
        a.Select((row,i)=>-CompensatedSum(new[]{-y[i]}.Concat(row.SelectMany((v,j)=>ProductParts(v,x[j]))))).ToArray();
    /// <summary>
    /// Transpose of a times x, with each column's exact product parts gathered by one compensated
    /// sum.
    /// </summary>
    private static double[] CompensatedTranspose(double[][] a,double[] x)=>
        Enumerable.Range(0,a[0].Length).Select(j=>CompensatedSum(Enumerable.Range(0,a.Length).SelectMany(i=>ProductParts(a[i][j],x[i])))).ToArray();

    private static void AssertKernel(double[][] k,double[] y){
        // Requires one row per observation, at least three observations, 2 to 512 columns, equal
        // row lengths and finite values. The y.Length check runs before k[0] is read, so an empty
        // kernel still throws ArgumentException.
        if(k.Length!=y.Length||y.Length<3||k[0].Length<2||k[0].Length>512||k.Any(row=>row.Length!=k[0].Length||row.Any(v=>!double.IsFinite(v)))||y.Any(v=>!double.IsFinite(v)))
            throw new ArgumentException("Invalid finite signed TRAIn kernel/observations.");
    }
    // Column-pivoted Householder QR; columns whose remaining norm falls to the rank cutoff are left at zero.
    private static double[] BasicLeastSquares(double[][] input,double[] rhs,CancellationToken ct){
        // Works on copies, so the caller's matrix and right-hand side are not changed.
        var a=input.Select(row=>(double[])row.Clone()).ToArray();var b=(double[])rhs.Clone();
        int rows=a.Length,cols=a[0].Length,rank=0;double cutoff=0;var permutation=Enumerable.Range(0,cols).ToArray();
        for(int pivot=0;pivot<Math.Min(rows,cols);pivot++){
            ct.ThrowIfCancellationRequested();
            int best=pivot;double bestNorm=-1;
            // Picks the remaining column with the largest norm below the pivot row; on ties the
            // earlier column stays.
            for(int col=pivot;col<cols;col++){double s=0;for(int r=pivot;r<rows;r++)s=Hypot(s,a[r][col]);if(s>bestNorm){bestNorm=s;best=col;}}
            // The cutoff is fixed from the first pivot's norm: max(rows,cols)*eps times the
            // largest column norm. An all-zero matrix gives cutoff 0, stops at once, and returns
            // zeros.
            if(pivot==0)cutoff=Math.Max(rows,cols)*Eps*bestNorm;
            if(bestNorm<=cutoff)break;
            if(best!=pivot){
                // Swaps whole columns and records the swap in permutation so the solution can be
                // put back in input order.
                for(int r=0;r<rows;r++)(a[r][pivot],a[r][best])=(a[r][best],a[r][pivot]);
                (permutation[pivot],permutation[best])=(permutation[best],permutation[pivot]);
            }
            var reflector=Enumerable.Range(pivot,rows-pivot).Select(r=>a[r][pivot]).ToArray();
            // beta takes the sign opposite to the leading entry, so reflector[0]-beta adds
            // magnitudes. For the column (3,4): beta=-5, reflector (8,4), and the reflection maps
            // the column to (-5,0). Negative zero counts as negative.
            double beta=-(double.IsNegative(reflector[0])?-1:1)*Norm(reflector);
            reflector[0]-=beta;
            // This norm is at least |reflector[0]|+|beta| before the shift, so it is positive
            // whenever the cutoff test passed.
            double vectorScale=Norm(reflector);
            for(int i=0;i<reflector.Length;i++)reflector[i]/=vectorScale;
            // Applies the reflection I-2vv^T to the remaining columns.
            for(int col=pivot+1;col<cols;col++){
                double dot=0;
                for(int r=pivot;r<rows;r++)dot+=Product(reflector[r-pivot],a[r][col]);
                for(int r=pivot;r<rows;r++)a[r][col]-=Product(2*reflector[r-pivot],dot);
            }
            double rhsDot=0;
            // Applies the same reflection to b, so b ends as Q transposed times the right-hand
            // side.
            for(int r=pivot;r<rows;r++)rhsDot+=Product(reflector[r-pivot],b[r]);
            for(int r=pivot;r<rows;r++)b[r]-=Product(2*reflector[r-pivot],rhsDot);
            a[pivot][pivot]=beta;
            for(int r=pivot+1;r<rows;r++)a[r][pivot]=0;
            rank++;
        }
        var factorSolution=new double[cols];
        // Back-substitutes on the leading rank-by-rank triangle only; entries past rank stay zero.
        for(int i=rank-1;i>=0;i--){
            double value=b[i];
            for(int k=i+1;k<rank;k++)value-=Product(a[i][k],factorSolution[k]);
            factorSolution[i]=value/a[i][i];
        }
        var solution=new double[cols];
        // Factor position j belongs to original column permutation[j].
        for(int j=0;j<cols;j++)solution[permutation[j]]=factorSolution[j];
        return solution;
    }
    private static double[] RefinedLeastSquares(double[][] a,double[] rhs,CancellationToken ct){
        var x=BasicLeastSquares(a,rhs,ct);
        // Makes two fixed correction passes, each solving against the compensated residual rhs
        // minus a times x; it does not test for convergence.
        for(int pass=0;pass<2;pass++){
            ct.ThrowIfCancellationRequested();
            var correction=BasicLeastSquares(a,CompensatedResidual(a,x,rhs),ct);
            x=x.Select((v,j)=>v+correction[j]).ToArray();
        }
        return x;
    }
    public static Nnls MatlabCompatibleNnls(double[][] c,double[] d,CancellationToken ct=default){
        // Keeps a passive set of free columns with x>=0. w is the transpose of c times the
        // residual; a column enters when its w beats a rounding-error certificate. Returns flag 1
        // on convergence, 0 after 3n inner steps.
        ct.ThrowIfCancellationRequested();AssertKernel(c,d);int m=c.Length,n=c[0].Length;
        // colMax is the largest column sum of absolute values, the 1-norm of c.
        double colMax=0;for(int col=0;col<n;col++){double s=0;for(int r=0;r<m;r++)s+=Math.Abs(c[r][col]);colMax=Math.Max(colMax,s);}
        // tol is ten times machine epsilon times that norm times max(m,n).
        double tol=2.2204460492503131e-15*colMax*Math.Max(m,n);int maxIter=3*n,outer=0,inner=0;
        // x starts at zero, so the residual starts as d and w as the transpose of c times d.
        var x=new double[n];var stagedResidual=(double[])d.Clone();var w=CompensatedTranspose(c,stagedResidual);
        var passive=new bool[n];var rhsInf=d.Max(Math.Abs);
        string projectionKey="not-initialized";var projectionNorm=new double[n];var remainderNorm=new double[n];
        // For each column, finds its least-squares coefficients on the passive columns and records
        // the 1-norm of those coefficients and of what is left. The passive indices joined by
        // commas form the key; "not-initialized" matches no key, so the first call always
        // computes. Other calls recompute only after the passive set changes, with n refined
        // solves each time.
        void SyncProjection(){
            var ids=Enumerable.Range(0,n).Where(j=>passive[j]).ToArray();var key=string.Join(",",ids);
            if(key==projectionKey)return;
            var sub=c.Select(row=>ids.Select(j=>row[j]).ToArray()).ToArray();
            for(int j=0;j<n;j++){
                ct.ThrowIfCancellationRequested();var dj=c.Select(row=>row[j]).ToArray();
                // With no passive columns there are no coefficients, and the whole column is the
                // remainder.
                var bj=ids.Length==0?Array.Empty<double>():RefinedLeastSquares(sub,dj,ct);
                double pn=0;foreach(var v in bj)pn+=Math.Abs(v);projectionNorm[j]=pn;
                var rem=ids.Length==0?dj:CompensatedResidual(sub,bj,dj);double rn=0;foreach(var v in rem)rn+=Math.Abs(v);remainderNorm[j]=rn;
            }
            projectionKey=key;
        }
        double[] CurrentProjectionState(){
            // Gives each column the bound its w must exceed to count as positive. error[i] bounds
            // the rounding error of residual entry i; columnError carries it into w. defect is the
            // largest |w|+error on passive columns; relative is tol scaled by the residual-to-d
            // ratio of infinity norms.
            if(x.Concat(stagedResidual).Concat(w).Any(v=>!double.IsFinite(v)))throw new ArithmeticException("NNLS certified arithmetic is nonfinite; no fallback.");
            int p=c.Length,k=x.Count(v=>v!=0);double e=Gamma(2*k+2),f=Gamma(2*p+2);
            double[] error=new double[p];
            for(int i=0;i<p;i++){
                double a=0;
                for(int j=0;j<n;j++)a+=Math.Abs(Product(c[i][j],x[j]));
                error[i]=Eps*Math.Abs(stagedResidual[i])+e*e*(Math.Abs(d[i])+a)+(2*k+2)*double.Epsilon;
            }
            double[] columnError=new double[n];
            for(int j=0;j<n;j++){
                double left=0,right=0;
                for(int i=0;i<p;i++){left+=Math.Abs(c[i][j])*error[i];right+=Math.Abs(Product(c[i][j],stagedResidual[i]));}
                columnError[j]=left+Eps*Math.Abs(w[j])+f*f*right+(2*p+2)*double.Epsilon;
            }
            double defect=Enumerable.Range(0,n).Where(j=>passive[j]).Select(j=>Math.Abs(w[j])+columnError[j]).DefaultIfEmpty(0).Max(),
                relative=rhsInf==0?0:tol*(stagedResidual.Max(Math.Abs)/rhsInf);
            SyncProjection();double maxer=error.Max();
            return columnError.Select((v,j)=>Math.Max(relative,v+projectionNorm[j]*defect+remainderNorm[j]*maxer)).ToArray();
        }
        // Returns clones of the current state; the tolerance field is the largest certificate
        // bound, found by one more CurrentProjectionState call.
        Nnls Result(int flag)=>new((double[])x.Clone(),(double[])stagedResidual.Clone(),(double[])w.Clone(),Dot(stagedResidual,stagedResidual),flag,outer,inner,CurrentProjectionState().Max());
        double[] Stage(){
            // Solves unconstrained least squares on the passive columns only; all other entries of
            // z are zero.
            var ids=Enumerable.Range(0,n).Where(j=>passive[j]).ToArray();var z=new double[n];
            if(ids.Length==0)return z;
            var local=RefinedLeastSquares(c.Select(row=>ids.Select(j=>row[j]).ToArray()).ToArray(),d,ct);
            for(int k=0;k<ids.Length;k++)z[ids[k]]=local[k];
            return z;
        }
        while(true){
            ct.ThrowIfCancellationRequested();
            var certificate=CurrentProjectionState();
            int entering=-1;double enteringValue=double.NegativeInfinity;
            // Strict comparisons mean that among equal w values the lowest index enters.
            for(int j=0;j<n;j++)if(!passive[j]&&w[j]>certificate[j]&&w[j]>enteringValue){enteringValue=w[j];entering=j;}
            if(entering<0)return Result(1);outer++;passive[entering]=true;
            var z=Stage();
            // Runs while any passive entry of z is not positive.
            while(Enumerable.Range(0,n).Any(j=>passive[j]&&z[j]<=0)){
                ct.ThrowIfCancellationRequested();inner++;
                // Swaps z in for x only while Result builds its snapshot, then returns flag 0.
                if(inner>maxIter){var saved=x;x=z;var r=Result(0);x=saved;return r;}
                double fraction=double.PositiveInfinity;
                // Moves as far toward z as keeps every passive x nonnegative: x=2, z=-1 gives 2/3.
                for(int j=0;j<n;j++)if(passive[j]&&z[j]<=0)fraction=Math.Min(fraction,x[j]/(x[j]-z[j]));
                // A 0/0 term makes the fraction NaN, and the solve stops with an exception.
                if(!double.IsFinite(fraction))throw new InvalidOperationException("NNLS passive step is singular; no solver substituted.");
                x=x.Select((v,j)=>v+fraction*(z[j]-v)).ToArray();
                // Columns pushed below tol leave the passive set before z is solved again.
                for(int j=0;j<n;j++)if(passive[j]&&Math.Abs(x[j])<tol)passive[j]=false;
                z=Stage();
            }
            x=z;
            // Recomputes residual and w with compensated sums for the next certificate.
            stagedResidual=CompensatedResidual(c,x,d);w=CompensatedTranspose(c,stagedResidual);
        }
    }
    /// <summary>
    /// Truncated conjugate gradient on the model g·s+½s·Hs within the radius. It stops on the
    /// boundary when curvature is not positive or a step would leave the region, and after at most
    /// 100 steps.
    /// </summary>
    private static double[] Steihaug(double[] gradient,Func<double[],double[]> hv,double radius,CancellationToken ct){
        var step=new double[gradient.Length];var r=(double[])gradient.Clone();
        var direction=r.Select(v=>-v).ToArray();
        double[] Boundary(){
            double b=Dot(step,direction),c=Dot(direction,direction);
            // l is the positive root of |step+l*direction|=radius; a negative discriminant is
            // clamped to zero.
            if(c==0)return step;double l=(Math.Sqrt(Math.Max(0,b*b-c*(Dot(step,step)-radius*radius)))-b)/c;
            return step.Select((v,j)=>v+Product(l,direction[j])).ToArray();
        }
        for(int k=0;k<100;k++){
            ct.ThrowIfCancellationRequested();var hd=hv(direction);double curvature=Dot(direction,hd);
            if(curvature<=0)return Boundary();
            double alpha=-Dot(r,direction)/curvature;var trial=step.Select((v,j)=>v+Product(alpha,direction[j])).ToArray();
            if(Dot(trial,trial)>=radius*radius)return Boundary();
            var newR=r.Select((v,j)=>v+Product(alpha,hd[j])).ToArray();double rr=Dot(r,r);
            // The next direction follows the Fletcher–Reeves ratio of squared residual norms.
            if(rr==0)return step;double ratio=Dot(newR,newR)/rr;direction=newR.Select((v,j)=>-v+Product(ratio,direction[j])).ToArray();
            step=trial;r=newR;
        }
        return step;
    }
    public static Fit SolveTrainKernel(double[][] k,double[] y,double termFac,int maxIterations,CancellationToken ct=default){
        ct.ThrowIfCancellationRequested();AssertKernel(k,y);
        if(!double.IsFinite(termFac)||termFac<1.02||termFac>1.05||maxIterations<1||maxIterations>10000)
            throw new ArgumentException("TRAIn termFac1.02–1.05 and iteration budget1–10000 required.");
        var nnls=MatlabCompatibleNnls(k,y,ct);
        // NNLS budget exhaustion returns flag 0: there is no valid noise level.
        if(nnls.exitFlag!=1)throw new InvalidOperationException("TRAIn NNLS exceeded3*n inner iterations; no valid noise level and no fallback solution.");
        double nnlsResidual=Math.Sqrt(nnls.residualSquared);
        // Any zero in y makes eps zero, and the method throws instead of starting.
        double eps=1e-10*y.Select(Math.Abs).Min()/k[0].Length;if(eps==0)throw new InvalidOperationException("Original TRAIn initialization is zero (min(abs(signal))=0); no different initialization substituted.");
        double[] eta=Enumerable.Repeat(Math.Sqrt(eps),k[0].Length).ToArray();
        // The radius starts at 0.01*sqrt(norm of y), is capped there, and may not shrink below
        // 1e-12 of it.
        double[] delta=eta.Select(v=>v*v).ToArray();double initialTrust=.01*Math.Sqrt(Norm(y));double maxDelta=initialTrust,minDelta=1e-12*initialTrust;
        var initialResidual=Subtract(Multiply(k,delta),y);double fit=Dot(initialResidual,initialResidual);
        var history=new List<double>();string exit="maximumIterations";int iterations=0;
        // Gauss–Newton product for f(eta)=|K eta²-y|²: the Jacobian is K·diag(2eta), so 2JᵀJv
        // equals 8·eta·Kᵀ·K·(eta·v). The gradient below, 4·eta·Kᵀr, matches it.
        double[] Hv(double[] v){var inner=TransposeMultiply(k,Multiply(k,eta.Select((e,j)=>e*v[j]).ToArray()));return eta.Select((e,j)=>8*e*inner[j]).ToArray();}
        for(int iter=0;iter<maxIterations;iter++){
            ct.ThrowIfCancellationRequested();
            var kt=TransposeMultiply(k,Subtract(Multiply(k,delta),y));
            var gradient=eta.Select((v,j)=>4*v*kt[j]).ToArray();
            var step=Steihaug(gradient,Hv,maxDelta,ct);
            var candidateEta=eta.Select((v,j)=>Math.Abs(v+step[j])).ToArray();
            var candidateDelta=candidateEta.Select(v=>v*v).ToArray();
            var candidateResidual=Subtract(Multiply(k,candidateDelta),y);
            double candidateFit=Dot(candidateResidual,candidateResidual);
            // Change predicted by the quadratic model; ratio compares it with the actual change in
            // fit.
            double predicted=Dot(gradient,step)+.5*Dot(step,Hv(step));
            double ratio=(candidateFit-fit)/predicted;
            if(!double.IsFinite(ratio)||step.Any(v=>!double.IsFinite(v))){exit="numericalBreakdown";break;}
            bool decreases=predicted<0,safe=candidateFit<=fit;
            // A step is taken only if the model predicts a decrease, ratio exceeds 0.01 and the
            // fit does not grow.
            if(decreases&&ratio>.01&&safe){eta=candidateEta;delta=candidateDelta;fit=candidateFit;}
            // Halves the radius on a poor or rejected step and doubles it when ratio>=0.75,
            // staying within [minDelta, initialTrust].
            if(!decreases||!safe||ratio<=.25)maxDelta=Math.Max(.5*maxDelta,minDelta);else if(ratio>=.75)maxDelta=Math.Min(2*maxDelta,initialTrust);
            // Records the residual norm even after a rejected step, so values can repeat.
            history.Add(Math.Sqrt(fit));iterations=iter+1;
            // With termFac 1.03 and an NNLS residual of 0.2, the loop stops once the residual is
            // at most 0.206.
            if(history[^1]<=termFac*nnlsResidual){exit="residualTarget";break;}
        }
        // Sets entries below 1e-6 of the largest to zero, then recomputes prediction and residual.
        double threshold=1e-6*delta.Max();delta=delta.Select(v=>v<threshold?0:v).ToArray();
        var prediction=Multiply(k,delta);double final=Norm(Subtract(prediction,y));
        double target=termFac*nnlsResidual;
        double verificationTolerance=64*Eps*
            Math.Max(Norm(y),Math.Max(Math.Abs(target),1e-300));
        // If pruning pushes the residual past the target by more than 64 eps times the larger of
        // |y| and the target, the exit changes and converged becomes false.
        if(exit=="residualTarget"&&final-target>verificationTolerance)exit="postPruneResidualTargetMissed";
        return new(delta,prediction,final,null,termFac,iterations,exit,exit=="residualTarget",nnlsResidual,history.ToArray(),
            "TRAIn alpha = termFac","signal mass per bin",nnls,1,Protocol);
    }
    // Max-normalizes the signed attenuation before solving, then restores distribution, prediction,
    // residual, noise level and residual history to the physical scale.
    public static Fit SolveSignedTrain(double[][] k,double[] y,double termFac,int maxIterations,CancellationToken ct=default){
        ct.ThrowIfCancellationRequested();
        if(y.Length==0||y.Any(v=>!double.IsFinite(v)))throw new ArgumentException("Invalid signed attenuation.");
        // For y=(-2,1,4) the scale is 4 and the kernel fit sees (-0.5,0.25,1).
        double scale=y.Max(Math.Abs);if(!(scale>0))throw new ArgumentException("Empty signed attenuation.");
        var output=SolveTrainKernel(k,y.Select(v=>v/scale).ToArray(),termFac,maxIterations,ct);
        // nnlsDiagnostics stay on the normalized scale; only the listed fields are multiplied
        // back.
        return output with{
            inputNormalizationScale=scale,distribution=output.distribution.Select(v=>v*scale).ToArray(),
            prediction=output.prediction.Select(v=>v*scale).ToArray(),residualNorm=output.residualNorm*scale,
            noiseLevel=output.noiseLevel*scale,residualHistory=output.residualHistory.Select(v=>v*scale).ToArray()
        };
    }
    /// <summary>
    /// Multiplies the axis values by 1e-9 before building the kernel.
    /// </summary>
    public static Fit SolveBDisplay(double[] bSi,double[] axisDisplay,double[] y,double termFac,int maxIterations,CancellationToken ct=default)=>
        SolveSignedTrain(PortableKernelGrid.PhysicalKernel(bSi,axisDisplay.Select(v=>v*1e-9).ToArray()),y,termFac,maxIterations,ct);
    public static object Probe(){
        // a*b is exactly 1-2^-54, which rounds to 1, so product and dot come out 0 when each
        // product is rounded on its own. The fused multiply-add returns the exact -2^-54.
        double a=1+Math.Pow(2,-27),b=1-Math.Pow(2,-27);
        return new{product=Product(a,b)-1,dot=Dot(new[]{a,-1.0},new[]{b,1.0}),fusedMultiplyAdd=Math.FusedMultiplyAdd(a,b,-1)};
    }
    /// <summary>
    /// lambda holds w, the transpose of c times the residual; tolerance is the largest certificate
    /// bound.
    /// </summary>
    public record Nnls(double[] x,double[] residual,double[] lambda,double residualSquared,int exitFlag,int outerIterations,int innerIterations,double tolerance);
    public record Fit(double[] distribution,double[] prediction,double residualNorm,object? penaltyNorm,double alpha,int iterations,string exitReason,bool converged,
        double noiseLevel,double[] residualHistory,string parameterName,string representation,Nnls nnlsDiagnostics,double inputNormalizationScale,string numericBackend);
}
