/*
 * Fits a nonnegative two-dimensional distribution H on log-spaced grids so that A·H·Bᵀ matches a
 * measured signal matrix, where A and B are one-dimensional kernels built per experiment. Solve
 * first runs an active-set NNLS (Nnls with SolveActive) to get a reference residual. It then
 * minimizes the squared misfit over H = η∘η with a trust-region loop whose steps come from
 * Steihaug. SeparableOperator supplies every product with the Kronecker design matrix without
 * forming it, and its column-major vectorization is shared by both solvers. The result carries
 * fitted data, residuals, a scaled KKT measure, the residual history and diagnostics.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System.Linq;

namespace PelbeTor.Core;

public static class NativeTrain2D
{
    /// <summary>
    /// The protocol string is hashed together with the inputs at the end of Solve, so changing it
    /// changes every result identity.
    /// </summary>
    public const string Protocol="train2d-csharp-adapted-v1";
    /// <summary>
    /// Double-precision machine epsilon, used in both NNLS tolerances.
    /// </summary>
    private const double Eps=2.220446049250313E-16;
    public static Train2DResult Solve(double[][] signal,double[] samples1,double[] samples2,Train2DAxis range1,Train2DAxis range2,Train2DSettings settings,CancellationToken ct=default,IProgress<Train2DProgress>? progress=null)
    {
        // Each axis has Count points evenly spaced in log10 from Minimum to Maximum inclusive;
        // e.g. Minimum 0.001, Maximum 10, Count 5 gives 0.001, 0.01, 0.1, 1, 10. Validate must run
        // first because the logs need a positive Minimum and the division needs Count ≥ 2.
        double[] Axis(Train2DAxis range)=>Enumerable.Range(0,range.Count).Select(dy=>Math.Pow(10,Math.Log10(range.Minimum)+dy*(Math.Log10(range.Maximum)-Math.Log10(range.Minimum))/(range.Count-1))).ToArray();
        Validate(signal,samples1,samples2,range1,range2,settings);ct.ThrowIfCancellationRequested();
        double[] axis1=Axis(range1),axis2=Axis(range2);
        var A=Kernel(samples1,axis1,range1.Experiment);
        var B=Kernel(samples2,axis2,range2.Experiment);
        var op=new SeparableOperator(A,B);
        // n is the number of grid cells, range1.Count × range2.Count, and the length of every
        // vectorized H.
        int n=op.Columns;
        var observed=Matrix<double>.Build.Dense(samples1.Length,samples2.Length,(i,j)=>signal[i][j]);
        double signalNorm=observed.FrobeniusNorm();
        // A zero norm leaves nothing to fit, and testing the square for finiteness rejects signals
        // whose energy overflows.
        if(!(signalNorm>0)||!double.IsFinite(signalNorm*signalNorm))throw new ArgumentException("TRAIn2D: señal nula o escala fuera de precisión numérica. No se genera un resultado convergido vacío.");
        // rhs = Aᵀ·Y·B is the negative gradient of ½‖A·H·Bᵀ − Y‖² at H = 0; it seeds the NNLS dual
        // and later scales the reported KKT value.
        var rhs=op.Adjoint(observed);
        progress?.Report(new Train2DProgress("NNLS de referencia",0,signalNorm));
        var reference=Nnls(op,observed,rhs,settings.NnlsMaximumIterations,ct,progress);
        // Example: an NNLS residual of 0.5 with TermFac 1.05 gives a target of 0.525 for the
        // trust-region fit.
        double rDatabase=reference.ResidualNorm;double target=settings.TermFac*rDatabase;
        if(!(reference.Weights.Sum()>0))throw new InvalidOperationException("TRAIn2D: NNLS no encuentra soporte positivo. Revise señal y kernel; no se inventa una distribución.");
        double [] obsAbs=observed.Enumerate().Select(Math.Abs).ToArray();
        double minAbs=obsAbs.Min();bool zeroFloorRepaired=minAbs==0;
        // The positive signal norm guarantees a nonzero entry, so this minimum always has an
        // element; only the initialization uses it, and observed is left unchanged.
        if(zeroFloorRepaired)minAbs=obsAbs.Where(v=>v>0).Min();
        // Example: smallest |y| 0.002 and n = 4096 give epsilon ≈ 4.9e−17, so η starts near 7e−9
        // in every cell; η = 0 would make the gradient 4η∘… vanish and stall the loop.
        double epsilon=1e-10*minAbs/n;
        if(!(epsilon>0)||!double.IsFinite(epsilon))throw new ArithmeticException("TRAIn2D: inicialización fuera de precisión numérica.");
        var eta=Matrix<double>.Build.Dense(range1.Count,range2.Count,Math.Sqrt(epsilon));
        var H=eta.PointwiseMultiply(eta);
        // Gauss-Newton curvature in η: the Jacobian maps v to 2A(η∘v)Bᵀ, and 2JᵀJ yields the
        // factor 8. The lambda captures the variable eta, so it follows each accepted step.
        Matrix<double> Normal(Matrix<double> v)=>8*eta.PointwiseMultiply(op.Normal(eta.PointwiseMultiply(v)));
        // The initial radius is also the upper cap; e.g. a signal norm of 100 gives 0.1.
        double radius=0.01*Math.Sqrt(signalNorm),radius0=radius;
        var residual=op.Forward(H)-observed;
        double f2=Squared(residual);
        var history=new List<double>{Math.Sqrt(f2)};
        string stop="maximumIterations";int iterationsUsed=0;
        for(int iter=0;iter<settings.MaximumIterations;iter++)
        {
            ct.ThrowIfCancellationRequested();
            // Chain rule: ∂f/∂H = 2Aᵀ(AHBᵀ − Y)B, multiplied by ∂H/∂η = 2η.
            var gradient=4*eta.PointwiseMultiply(op.Adjoint(residual));
            var step=Steihaug(gradient,Normal,radius,ct);
            // A zero step means the model offers no descent, and the label records whether the
            // target was already met.
            if(Squared(step)==0){stop=Math.Sqrt(f2)<=target?"residualTarget":"stationaryBeforeTarget";break;}
            // Taking |η| keeps η nonnegative without changing H = η², so the trial misfit equals
            // that of eta + step.
            var etaTrial=(eta+step).Map(Math.Abs);var Htrial=etaTrial.PointwiseMultiply(etaTrial);var residualTrial=op.Forward(Htrial)-observed;
            double trialSquared=Squared(residualTrial);
            // Change predicted by the quadratic model; it must be negative for a descent step,
            // otherwise the loop stops as a breakdown.
            double predicted=Dot(gradient,step)+.5*Dot(step,Normal(step));
            if(!double.IsFinite(trialSquared)||!double.IsFinite(predicted)||predicted>=0){stop="numericalModelBreakdown";break;}
            // Both changes are negative on success, so a ratio near 1 means the model tracked the
            // true misfit.
            double ratio=(trialSquared-f2)/predicted;
            if(!double.IsFinite(ratio)){stop="numericalModelBreakdown";break;}
            // A step is kept only with over 1% agreement and a real decrease; rejected steps still
            // count as iterations and repeat the old residual in history.
            if(ratio>0.01&&trialSquared<f2){eta=etaTrial;H=Htrial;residual=residualTrial;f2=trialSquared;}
            // The radius halves when ratio ≤ 0.25, but not below 1e−12 of its start. It doubles
            // when ratio ≥ 0.75, capped at the start value, and otherwise stays the same.
            if(ratio<=0.25)radius=Math.Max(.5*radius,1e-12*radius0); else if(ratio>=.75)radius=Math.Min(2*radius,radius0);
            iterationsUsed=iter+1;history.Add(Math.Sqrt(f2));
            if((iterationsUsed%10)==0) progress?.Report(new Train2DProgress("TRAIn2D",iterationsUsed,Math.Sqrt(f2)));
            if(Math.Sqrt(f2)<=target){stop="residualTarget";break;}
        }
        double removedMass=0;
        if(settings.HistoricalPruning)
        {
            // Example: a maximum cell of 2.0 zeroes every cell below 2e−6 and adds their sum to
            // removedMass.
            double threshold=H.Enumerate().Max()*1e-6;
            for(int yl=0;yl<H.ColumnCount;yl++)for(int yu=0;yu<H.RowCount;yu++)if(H[yu,yl]<threshold){removedMass+=H[yu,yl];H[yu,yl]=0;}
        }
        var fitted=op.Forward(H);var finalResidual=observed-fitted;double RSS=Squared(finalResidual);double residualNorm=Math.Sqrt(RSS);
        // Pruning happens after the loop and can push the residual back above target, so
        // convergence is rechecked and the label changed.
        bool converged=stop=="residualTarget"&&residualNorm<=target;
        if(stop=="residualTarget"&&!converged)stop="historicalPruningMissedTarget";
        // −Aᵀ(Y − fitted)B is the gradient of ½‖AHBᵀ − Y‖²; the next line scales it by max|rhs|,
        // with 1e−300 guarding division by zero.
        double kktRaw=KktMaximum(H,-op.Adjoint(finalResidual));
        double kkt=kktRaw/Math.Max(1e-300,rhs.Enumerate().Select(Math.Abs).Max());
        if(!double.IsFinite(RSS)||!double.IsFinite(kkt)||H.Enumerate().Concat(fitted.Enumerate()).Any(v=>!double.IsFinite(v)))throw new ArithmeticException("TRAIn2D: resultado no finito; no se conserva como solución.");
        if(progress is not null)progress.Report(new Train2DProgress(stop,iterationsUsed,residualNorm));
        // 8 × Rows × Columns is the byte size of the dense double design matrix that
        // SeparableOperator avoids building.
        var diagnostics=new Train2DDiagnostics(settings,stop,rDatabase,RSS,rDatabase>0?residualNorm/rDatabase:null,reference.Outer,reference.Inner,reference.OriginalTolerance,reference.Tolerance,reference.Kkt,zeroFloorRepaired,removedMass,8L*op.Rows*op.Columns);
        return new Train2DResult(ScientificReliability.Hash(new{signal,samples1,samples2,range1,range2,settings,Protocol}),axis1,axis2,Rows(H),Rows(fitted),Rows(finalResidual),iterationsUsed,converged,residualNorm/signalNorm,kkt,history.ToArray(),diagnostics,
 $"TRAIn2D · adaptación C# de train2d.py del usuario, con correcciones propias documentadas. η² no negativa, región de confianza, subproblema Steihaug (100 pasos), term_fac × residuo NNLS. NNLS usa columnas activas del Kronecker implícito, tolerancia de precisión finita y certificado KKT; no es FISTA ni un sustituto automático. "+(converged?"Objetivo de residuo TRAIn alcanzado; NO validación física. ":"REVISAR: "+stop+"; no se declara convergencia. ")+(zeroFloorRepaired?"Inicialización corregida por mínimo nulo: se usa mínimo positivo sólo para η inicial, sin eliminar ni cambiar observaciones. ":"")+(settings.HistoricalPruning?"Recorte histórico <10⁻⁶ del máximo ACTIVADO; RSS y parada se revisan después. ":"Sin recorte final: se conserva toda la amplitud. ")+"El residuo NNLS incluye posible error del modelo y no es ruido instrumental medido independientemente. La parada por discrepancia no requiere KKT nulo en la distribución TRAIn.");
    }
    private static void Validate(double[][] s,double[] x1,double[] x2,Train2DAxis a,Train2DAxis b,Train2DSettings o)
    {
        // An axis needs finite, positive, increasing bounds, 2–256 bins and one of the four kernel
        // names.
        bool Axis(Train2DAxis r)=>double.IsFinite(r.Minimum)&&double.IsFinite(r.Maximum)&&r.Minimum>0&&r.Maximum>r.Minimum&&r.Count>=2&&r.Count<=256&&r.Experiment is "D" or "T2" or "T1" or "T1sat";
        // NnlsMaximumIterations may be 0, which Nnls turns into its default budget.
        if(!Axis(a)||!Axis(b)||a.Count*(long)b.Count>65536||x1.Length<3||x2.Length<3||x1.Length*(long)x2.Length>8192||
           x1.Concat(x2).Any(v=>!double.IsFinite(v)||v<0)||x1.Distinct().Count()<3||x2.Distinct().Count()<3||
           s.Length!=x1.Length||s.Any(r=>r.Length!=x2.Length||r.Any(v=>!double.IsFinite(v)))||!double.IsFinite(o.TermFac)||o.TermFac<=1||o.TermFac>2||o.MaximumIterations is<1 or>100000||o.NnlsMaximumIterations is<0 or>500000)throw new ArgumentException("TRAIn2D: ejes positivos de 2–256 bins (≤65536 celdas), D/T2/T1/T1sat, ≥3 valores por dimensión, ≤8192 observaciones finitas, term_fac en (1,2], 1–100000 iteraciones.");
    }
    /// <summary>
    /// D uses exp(−s·d) and T2 uses exp(−t/T2). T1 uses 1 − 2exp(−t/T1), which runs from −1 to 1,
    /// and T1sat uses 1 − exp(−t/T1), which runs from 0 to 1.
    /// </summary>
    private static Matrix<double> Kernel(double[] samples,double[] axis,string experiment)=>Matrix<double>.Build.Dense(samples.Length,axis.Length,(i,j)=>experiment switch
    {"D"=>Math.Exp(-samples[i]*axis[j]),"T2"=>Math.Exp(-samples[i]/axis[j]),"T1"=>1-2*Math.Exp(-samples[i]/axis[j]),"T1sat"=>1-Math.Exp(-samples[i]/axis[j]),_=>throw new ArgumentException("Unknown kernel")});
    private static double Squared(Matrix<double> m){double n=m.FrobeniusNorm();return n*n;}
    /// <summary>
    /// Frobenius inner product of two equal-sized matrices.
    /// </summary>
    private static double Dot(Matrix<double> a,Matrix<double> b){double s=0;for(int c=0;c<a.ColumnCount;c++)for(int r=0;r<a.RowCount;r++)s+=a[r,c]*b[r,c];return s;}
    private static double[][] Rows(Matrix<double> m)=>Enumerable.Range(0,m.RowCount).Select(i=>m.Row(i).ToArray()).ToArray();
    private static double KktMaximum(Matrix<double> h,Matrix<double> gradient)
    {
        double residual=0;
        // At a positive cell the gradient must vanish, so |g| counts; at a zero cell only a
        // negative gradient violates. Example: h = 0 with g = 0.3 adds 0, while h = 0 with g =
        // −0.3 adds 0.3.
        for(int column=0;column<h.ColumnCount;column++)for(int row=0;row<h.RowCount;row++)residual=Math.Max(residual,h[row,column]>0?Math.Abs(gradient[row,column]):Math.Max(0,-gradient[row,column]));
        return residual;
    }
    private static Matrix<double> Steihaug(Matrix<double> gradient,Func<Matrix<double>,Matrix<double>> hv,double radius,CancellationToken ct)
    {
        // Conjugate gradients on g·s + ½s·Hs start from s = 0 with residual r = g and direction p
        // = −g.
        var step=Matrix<double>.Build.Dense(gradient.RowCount,gradient.ColumnCount);var r=gradient.Clone();var p=-r;
        for(int inner=0;inner<100;inner++)
        {
            ct.ThrowIfCancellationRequested();
            // Boundary returns step + τp with τ ≥ 0 as the positive root of pp·τ² + 2sp·τ − c = 0.
            // It uses c/(q + sp) when sp > 0 to avoid cancellation.
            double pp=Squared(p);Matrix<double> Boundary(){double sp=Dot(step,p);double c=Math.Max(0,radius*radius-Squared(step));double q=Math.Sqrt(Math.Max(0,sp*sp+pp*c));double tau=sp>0?c/(q+sp):(q-sp)/pp;return step+tau*p;}
            // Nonpositive curvature makes the model unbounded along p, so the step goes to the
            // trust boundary.
            if(pp==0)return step;var Ap=hv(p);double curvature=Dot(p,Ap);if(curvature<=0)return Boundary();
            // A full CG step that leaves the region is cut back to the boundary.
            double alpha=-Dot(r,p)/curvature;var newStep=step+alpha*p;if(Squared(newStep)>=radius*radius)return Boundary();
            // The 1e−30 term keeps the Fletcher-Reeves ratio finite when r is zero.
            var newR=r+alpha*Ap;double beta=Squared(newR)/(Squared(r)+1e-30);p=-newR+beta*p;step=newStep;r=newR;
        }
        // Reached only after 100 interior CG steps; the partial step is returned.
        return step;
    }
    /// <summary>
    /// Lawson–Hanson active set on vec(H): passive indices may be positive, while all others are
    /// held at zero.
    /// </summary>
    private static NnlsReference Nnls(SeparableOperator op,Matrix<double> observed,Matrix<double> rhs,int requestedBudget,CancellationToken ct,IProgress<Train2DProgress>? progress)
    {
        // The budget bounds the outer and inner counters separately, and 0 selects 3n.
        int n=op.Columns;
        // Paridad con scipy.optimize.nnls(maxiter=None), principal y interno, y salvaguardas observadas de LAPACK n*m.
        // Este certificado añade un techo puramente computacional; no cambia resultados dentro del presupuesto.
        int budget=requestedBudget==0?3*n:requestedBudget;
        // data is column-major so it lines up with Vec, Unvec and the row layout of Active.
        double[] x=new double[n];var passive=new bool[n];var data=Vector<double>.Build.DenseOfArray(op.Vec(observed));
        double[] SolvePassive()=>SolveActive(Enumerable.Range(0,n).Where(j=>passive[j]).ToArray(),data,op,passive,ct);
        // The tolerance scales with the 1-norm of the Kronecker matrix and its larger dimension.
        double scaleTolerance=10*Eps*op.Norm1*Math.Max(op.Rows,n);
        // SciPy añade n·eps·max(|rhs|). El límite absoluto siguiente sólo absorbe el
        // error SVD/multiplicación y se reporta; no puede habilitar columnas físicas
        // pequeñas sin incrementar residuo o soporte.
        double tolerance=Math.Max(scaleTolerance,14.210854715202004e-15*Math.Max(op.Rows,n)*rhs.Enumerate().Select(Math.Abs).Max());
        if(!(tolerance>=0)||!double.IsFinite(tolerance))throw new ArithmeticException("TRAIn2D NNLS: tolerancia no finita.");
        // At x = 0 the residual is the observed signal and the dual equals rhs.
        var residual=observed.Clone();var dual=op.Vec(rhs);
        int outer=0,inner=0;
        while(true)
        {
            ct.ThrowIfCancellationRequested();
            int entering=-1;double limit=tolerance;
            // Picks the largest dual above tolerance among zero-held indices; with strict >, ties
            // keep the lowest index.
            for(int j=0;j<n;j++)if(!passive[j]&&dual[j]>limit){entering=j;limit=dual[j];}
            if(entering<0)
            {
                // −dual is the gradient at x, and up to 10× tolerance is accepted as a
                // certificate.
                double kkt=KktMaximum(op.Unvec(x),-op.Unvec(dual));
                if(kkt>10*tolerance)throw new InvalidOperationException("TRAIn2D: NNLS sin certificado KKT suficiente. No se usa su residuo para una falsa parada.");
                return new NnlsReference(x,residual.FrobeniusNorm(),outer,inner,scaleTolerance,tolerance,kkt);
            }
            if(++outer>budget)throw new InvalidOperationException("TRAIn2D: NNLS alcanzó el límite de iteraciones; no se continúa con ruido de referencia no resuelto.");
            passive[entering]=true;var z=SolvePassive();
            // Any passive coefficient that the unconstrained least-squares solve makes nonpositive
            // forces a partial move toward z.
            while(Enumerable.Range(0,n).Any(j=>passive[j]&&z[j]<=0))
            {
                ct.ThrowIfCancellationRequested();
                if(++inner>budget)throw new InvalidOperationException("TRAIn2D: NNLS alcanzó el límite interno; no se sustituye por otro método.");
                double alpha=double.PositiveInfinity;
                // alpha is the largest fraction of the move from x to z that keeps passive x
                // nonnegative. Example: x = 0.4, z = −0.1 gives 0.8, and x = 0 gives 0.
                for(int j=0;j<n;j++)if(passive[j]&&z[j]<=0)alpha=Math.Min(alpha,x[j]==0?0:x[j]/(x[j]-z[j]));
                if(!double.IsFinite(alpha))throw new ArithmeticException("TRAIn2D: paso NNLS singular.");
                double nearZero=14.210854715202004e-15*Math.Max(1,x.Max());
                // Coefficients that reach zero, or have z ≤ 0 and fall below a small bound
                // relative to max(1, max x), leave the passive set and are pinned at zero.
                for(int j=0;j<n;j++){x[j]+=alpha*(z[j]-x[j]);if(passive[j]&&(x[j]<=0||(z[j]<=0&&x[j]<nearZero))){passive[j]=false;x[j]=0;}}
                z=SolvePassive();
            }
            // All passive z are now positive, so z is accepted and the residual and dual are
            // recomputed.
            x=z;residual=observed-op.Forward(op.Unvec(x));dual=op.Vec(op.Adjoint(residual));
            if(outer%10==0)if(progress is not null)progress.Report(new Train2DProgress("NNLS de referencia",outer,residual.FrobeniusNorm()));
        }
    }
    private sealed record NnlsReference(double[]Weights,double ResidualNorm,int Outer,int Inner,double OriginalTolerance,double Tolerance,double Kkt);
    /// <summary>Model operator without materializing the (Nx·Ny)x(Wx·Wy) matrix.</summary>
    private sealed class SeparableOperator
    {
        private readonly Matrix<double>a,b,at,bt,ata,btb;
        /// <summary>
        /// Transposes and Gram matrices are formed once because Forward, Adjoint and Normal run on
        /// every iteration.
        /// </summary>
        public SeparableOperator(Matrix<double>a,Matrix<double>b){this.a=a;this.b=b;at=a.Transpose();bt=b.Transpose();ata=a.TransposeThisAndMultiply(a);btb=b.TransposeThisAndMultiply(b);}
        public int Rows=>a.RowCount*b.RowCount;public int Columns=>a.ColumnCount*b.ColumnCount;
        /// <summary>
        /// Equals (B⊗A)·vec(H) with column-major vec; Adjoint applies its transpose, and Normal
        /// applies AᵀA·H·BᵀB.
        /// </summary>
        public Matrix<double>Forward(Matrix<double>h)=>a*h*bt;
        public Matrix<double>Adjoint(Matrix<double>y)=>at*y*b;
        public Matrix<double>Normal(Matrix<double>h)=>ata*h*btb;
        /// <summary>
        /// Index i + Wx·j is the inverse of ToColumnMajorArray.
        /// </summary>
        public Matrix<double>Unvec(double[]x)=>Matrix<double>.Build.Dense(a.ColumnCount,b.ColumnCount,(i,j)=>x[i+a.ColumnCount*j]);
        public double[]Vec(Matrix<double>m)=>m.ToColumnMajorArray();
        /// <summary>
        /// The 1-norm of B⊗A equals the product of the factors' maximum column sums.
        /// </summary>
        public double Norm1=>a.ColumnAbsoluteSums().Maximum()*b.ColumnAbsoluteSums().Maximum();
        /// <summary>Dense matrix containing only active columns, without storing the full design matrix.</summary>
        public Matrix<double>Active(int[]columns,CancellationToken ct)
        {
            // Caps the passive set by count and by the Rows × columns element total of the dense
            // block.
            if(columns.Length>Math.Min(Rows,512)||(long)Rows*columns.Length>4194304)throw new InvalidOperationException("TRAIn2D: demasiadas columnas NNLS activas para el presupuesto. Reduzca la rejilla o revise la identificabilidad; no se cambia de método.");
            var matrix=Matrix<double>.Build.Dense(Rows,columns.Length);
            // Column k is grid cell (k mod Wx, k div Wx), and row r + Nx·row matches the
            // column-major vec of observed.
            for(int column=0;column<columns.Length;column++){ct.ThrowIfCancellationRequested();int ix=columns[column]%a.ColumnCount,iy=columns[column]/a.ColumnCount;for(int row=0;row<b.RowCount;row++)for(int r=0;r<a.RowCount;r++)matrix[r+a.RowCount*row,column]=a[r,ix]*b[row,iy];}return matrix;
        }
    }
    private static double[] SolveActive(int[]columns,Vector<double>data,SeparableOperator op,bool[]passive,CancellationToken ct)
    {
        // An empty passive set yields the zero vector.
        var full=new double[passive.Length];if(columns.Length==0)return full;
        var active=op.Active(columns,ct);
        // Thin QR of the active columns, then a rank-truncated SVD of R for the least-squares solution.
        var qr=active.QR(QRMethod.Thin);var qtb=qr.Q.TransposeThisAndMultiply(data);ct.ThrowIfCancellationRequested();
        var rankFactorization=qr.R.Svd(true);
        // Singular values at or below this level are treated as zero; if S[0] is 0, nothing passes
        // and zeros are returned.
        double tolerance=Math.Max(op.Rows,columns.Length)*Eps*rankFactorization.S[0];
        var rankRhs=Vector<double>.Build.Dense(columns.Length);
        var temporary=rankFactorization.U.TransposeThisAndMultiply(qtb);
        // Accumulates V·S⁻¹·Uᵀ·Qᵀb over the kept singular values; indices outside columns stay
        // zero.
        for(int i=0;i<rankFactorization.S.Count;i++)
            if(rankFactorization.S[i]>tolerance)
                for(int j=0;j<columns.Length;j++)rankRhs[j]+=rankFactorization.VT[i,j]*temporary[i]/rankFactorization.S[i];
        for(int i=0;i<columns.Length;i++)full[columns[i]]=rankRhs[i];
        if(full.Any(v=>!double.IsFinite(v)))throw new ArithmeticException("TRAIn2D NNLS: subproblema no finito.");
        return full;
    }
}
