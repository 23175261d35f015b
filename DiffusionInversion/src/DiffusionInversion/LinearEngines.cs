/*
 * Fits every observation column on its own against a dense dictionary with one of seven engines
 * picked by a method string: block-dual Kaczmarz for nonnegative ridge, a log-barrier
 * interior-point method for L1, projected FISTA for nonnegative Tikhonov, a residual-minimising
 * projection scheme, orthogonal matching pursuit and IRLS. Fit checks the dictionary, data and
 * options first, then runs the engine per column. It recomputes a method-specific objective from
 * each final iterate and gathers a diagnostics dictionary per column. The overall success flag
 * holds only if every column ends with status "converged" or "discrepancy_reached".
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace DiffusionInversion;
/// <summary>Dense linear engines for scalar decay dictionaries.</summary>
public static class LinearEngines {
  static readonly MatrixBuilder<double> M=Matrix<double>.Build;
  static readonly VectorBuilder<double> V=Vector<double>.Build;
  /// <summary>
  /// Double machine epsilon, 2^-52; plss_r uses it to scale its test for nearly dependent
  /// directions.
  /// </summary>
  static readonly double Eps=2.220446049250313e-16;
  /// <summary>Clamps negative entries to zero.</summary>
  static Vector<double> Pos(Vector<double> x) => x.Map(v => Math.Max(0,v));
  /// <summary>
  /// xorshift32 with shifts 13, 17 and 5 drives a Fisher–Yates shuffle. The state is passed by ref,
  /// so each sweep gets a new order and one seed replays the same orders. A zero state would stay
  /// zero, which is why Fit swaps seed 0 for a nonzero default. Example: for n=3 it starts from
  /// [0,1,2], and at i=2 swaps o[2] with o[state%3].
  /// </summary>
  static int[] Permutation(int n,ref uint state){var o=Enumerable.Range(0,n).ToArray();for(var i=n-1;i>0;i--){state^=state<<13;state^=state>>17;state^=state<<5;var j=(int)(state%(uint)(i+1));(o[i],o[j])=(o[j],o[i]);}return o;}
  /// <summary>Fits a supplied scalar decay dictionary with the selected dense linear engine.</summary>
  /// <param name="dictionary">Scalar decay dictionary whose columns are candidate signals.</param>
  /// <param name="observations">Observation vectors or observation-time matrix.</param>
  /// <param name="options">Linear engine options; defaults are supplied when omitted.</param>
  /// <param name="initial">Optional scalar decay initialization.</param>
  /// <param name="rowOrders">Optional explicit Kaczmarz row permutations.</param>
  /// <returns>Sequential scalar decay reconstructions and diagnostics.</returns>
  public static LinearResult Fit(double[,] dictionary,double[,] observations,LinearOptions? options=null,double[,]? initial=null,int[,]? rowOrders=null){
    // The dictionary is d by n, with d measurements and n atoms; the observations need the same d
    // rows and at least one column.
    var sw=Stopwatch.StartNew();options??=new LinearOptions();var a=M.DenseOfArray(dictionary);var y=M.DenseOfArray(observations);int d=a.RowCount,n=a.ColumnCount;double lam=options.Regularization,tol=options.Tolerance;var method=options.Method;if(d==0||n==0||y.RowCount!=d||y.ColumnCount==0||(a.Enumerate().Concat(y.Enumerate()).Any(v=>!double.IsFinite(v))))throw new ArgumentException("Finite compatible dictionary and data required");
    // P must lie in [0,2] and Epsilon must be positive for the IRLS weights, while NoiseRadius
    // only feeds the OMP stopping test.
    if(!new[]{"kaczmarz","l1_ls_nonnegative","l1_ls","flint_fista","plss_r","omp","irls"}.Contains(method)||new[]{lam,tol,options.NoiseRadius,options.P,options.Epsilon}.Any(v=>!double.IsFinite(v))||lam<0||tol<=0||options.NoiseRadius<0||options.P<0||options.P>2||options.Epsilon<=0||options.MaxIterations<1||options.BlockSize<1||options.InnerIterations<1)throw new ArgumentException("Invalid linear engine options");
    // These four engines divide by lam or rely on it as a strictly positive penalty, so zero is
    // refused only for them.
    if(new[]{"kaczmarz","l1_ls","l1_ls_nonnegative","irls"}.Contains(method)&&lam<=0)throw new ArgumentException("Positive regularization required");
    // k defaults to min(d,n), and only OMP reads it, as its cap on support size.
    int k=options.Sparsity??Math.Min(d,n);if(k<1||k>n)throw new ArgumentException("Invalid sparsity");
    // One row of rowOrders per sweep, and sorting each row must give exactly 0..d-1, so every row
    // is a true permutation.
    if(rowOrders!=null){if(method!="kaczmarz"||rowOrders.GetLength(0)!=options.MaxIterations||rowOrders.GetLength(1)!=d)throw new ArgumentException("Invalid row permutations");for(int i=0;i<options.MaxIterations;i++)if(!Enumerable.Range(0,d).Select(j=>rowOrders[i,j]).Order().SequenceEqual(Enumerable.Range(0,d)))throw new ArgumentException("Invalid row permutation");}
    // Only plss_r and flint_fista accept a start. flint_fista needs it nonnegative because it
    // projects onto that orthant. Other methods start from zero or set their own start.
    var init=initial==null?null:M.DenseOfArray(initial);if(init!=null&&(!new[]{"plss_r","flint_fista"}.Contains(method)||init.RowCount!=n||init.ColumnCount!=y.ColumnCount||init.Enumerate().Any(v=>!double.IsFinite(v)||(method=="flint_fista"&&v<0))))throw new ArgumentException("Invalid initialization");
    var output=M.Dense(n,y.ColumnCount);var its=new List<Dictionary<string,object?>>();double obj=0;int total=0;bool ok=true;
    // status stays "iteration_limit" unless an engine sets it. extra becomes this column's
    // diagnostics entry.
    for(int c=0;c<y.ColumnCount;c++){var target=y.Column(c);var x0=init?.Column(c)??V.Dense(n);var trace=new List<object>();string status="iteration_limit";double dual=0,primal=0;int it=0;var extra=new Dictionary<string,object?>();
      // u is the dual over all d rows and v tracks a^T u. Each sweep handles blocks of BlockSize
      // rows in permuted order. The inner Newton Hessian adds only columns with v_j >= 0, the
      // active set of Pos, and Armijo backtracking halves the step up to 45 times. A failed search
      // sets breakdown and ends the inner loop for that block only.
      if(method=="kaczmarz"){var u=V.Dense(d);var v=V.Dense(n);uint state=options.Seed==0?2463534242:options.Seed;bool breakdown=false;for(it=1;it<=options.MaxIterations;it++){var order=rowOrders==null?Permutation(d,ref state):Enumerable.Range(0,d).Select(j=>rowOrders[it-1,j]).ToArray();for(int b=0;b<d;b+=options.BlockSize){var idx=order.Skip(b).Take(options.BlockSize).ToArray();var A=M.Dense(idx.Length,n,(i,j)=>a[idx[i],j]);var ub=V.Dense(idx.Length,i=>u[idx[i]]);var yb=V.Dense(idx.Length,i=>target[idx[i]]);
        // Newton steps on the block dual u; the primal is Pos(v)/lam with v = A^T u.
        for(int inner=0;inner<options.InnerIterations;inner++){var alpha=Pos(v)/lam;var grad=ub-yb+A*alpha;if(grad.InfinityNorm()<=tol*.01)break;var hess=M.DenseIdentity(idx.Length);for(int j=0;j<n;j++)if(v[j]>=0)hess+=A.Column(j).OuterProduct(A.Column(j))/lam;var dub=hess.Solve(-grad);var dv=A.TransposeThisAndMultiply(dub);double f0=.5*ub.DotProduct(ub)-yb.DotProduct(ub)+.5*lam*alpha.DotProduct(alpha),step=1;bool accepted=false;for(int ls=0;ls<45;ls++){var trial=ub+step*dub;var tv=v+step*dv;var tha=Pos(tv)/lam;if(.5*trial.DotProduct(trial)-yb.DotProduct(trial)+.5*lam*tha.DotProduct(tha)<=f0+1e-4*step*grad.DotProduct(dub)+1e-14*Math.Max(1,Math.Abs(f0))){accepted=true;ub=trial;v=tv;break;}step/=2;}if(!accepted){breakdown=true;break;}}
        // After the block duals are written back, v is rebuilt from the full u so it matches the
        // dual exactly.
        for(int j=0;j<idx.Length;j++)u[idx[j]]=ub[j];}v=a.TransposeThisAndMultiply(u);
        // At the optimum u equals the negated residual, so half of ||r+u||^2 measures the dual
        // mismatch and is compared with tol·max(1,primal). The loop can exit with it one past
        // MaxIterations, hence the clamp.
        x0=Pos(v)/lam;var primalResidual=a*x0-target;primal=.5*primalResidual.DotProduct(primalResidual)+.5*lam*x0.DotProduct(x0);var uShift=.5*(primalResidual+u).DotProduct(primalResidual+u);trace.Add(new{iteration=it,primal,dual=uShift});if(uShift<=tol*Math.Max(1,primal)){status="converged";break;}}it=Math.Min(it,options.MaxIterations);dual=target.DotProduct(u)-.5*u.DotProduct(u)-.5/lam*Pos(v).DotProduct(Pos(v));extra["dual_bound"]=dual;extra["primal_dual_gap"]=primal-dual;extra["line_search_failed"]=breakdown;extra["row_policy"]=rowOrders==null?"xorshift32 Fisher-Yates":"explicit permutations";
      }else if(method=="l1_ls"||method=="l1_ls_nonnegative"){
        // Log-barrier interior-point method; the Newton systems are solved densely.
        bool signed=method=="l1_ls";x0=signed?V.Dense(n):V.Dense(n,1);var nu=V.Dense(n,1);double t=Math.Min(Math.Max(1,1/lam),n/1e-3),step=1,D=double.PositiveInfinity;var q=2*a.TransposeThisAndMultiply(a);
        // The loop runs to MaxIterations inclusive so the last iterate's gap is still checked. The
        // gradient is scaled so a^T g meets the dual constraint, and dual keeps the best bound so
        // far. t changes only after a step of at least 0.5, never decreases and at most doubles.
        // Example: signed, n=10, gap 4 gives a target of 2·10·2/4=10.
        for(it=0;it<=options.MaxIterations;it++){var v=a*x0-target;var grad=2*v;var atg=a.TransposeThisAndMultiply(grad);var dual_scale=signed?atg.AbsoluteMaximum():Math.Max(0,-atg.Minimum());if(dual_scale>lam)grad*=lam/dual_scale;dual=Math.Max(dual,-.25*grad.DotProduct(grad)-grad.DotProduct(target));primal=v.DotProduct(v)+lam*x0.L1Norm();D=primal-dual;trace.Add(new{iteration=it,objective=primal,gap=D});if(D<=tol*Math.Max(1,Math.Abs(dual))){status="converged";break;}if(it==options.MaxIterations)break;if(step>=.5)t=Math.Max(Math.Min((signed?2:1)*n*2/Math.Max(D,1e-300),2*t),t);
          // The signed form solves a 2n Newton system in (x, nu) with barriers on nu-x and nu+x;
          // the nonnegative form adds diag 1/(t x^2) to 2a^T a. primal is reassigned to the
          // barrier objective that the line search compares against.
          Vector<double> phi,psi,rhs,step_vector;if(signed){var num=nu-x0;var den=nu+x0;var dd=V.Dense(n,j=>(1/Math.Pow(num[j],2)+1/Math.Pow(den[j],2))/t);var dn=V.Dense(n,j=>(-1/Math.Pow(num[j],2)+1/Math.Pow(den[j],2))/t);var grad_x=2*a.TransposeThisAndMultiply(v);rhs=V.Dense(2*n,j=>j<n?grad_x[j]+(1/num[j]-1/den[j])/t:lam-(1/num[j-n]+1/den[j-n])/t);var big=M.Dense(2*n,2*n,(i,j)=>i<n&&j<n?q[i,j]:0);for(int j=0;j<n;j++){big[j,j]+=dd[j];big[n+j,n+j]=dd[j];big[j,n+j]=big[n+j,j]=dn[j];}step_vector=big.Solve(-rhs);phi=step_vector.SubVector(0,n);psi=step_vector.SubVector(n,n);primal=v.DotProduct(v)+lam*nu.Sum()-((num.Map(Math.Log).Sum()+den.Map(Math.Log).Sum())/t);}else{rhs=2*a.TransposeThisAndMultiply(v)+V.Dense(n,j=>lam-1/(t*x0[j]));step_vector=(q+M.Diagonal(n,n,j=>1/(t*x0[j]*x0[j]))).Solve(-rhs);phi=step_vector;psi=V.Dense(n);primal=primal-x0.Map(Math.Log).Sum()/t;}
          // A trial must stay strictly inside the barrier domain, then pass an Armijo test with
          // slope factor 0.01. After 100 halvings the column stops with "line_search_failed".
          bool accepted=false;step=1;Vector<double> n1=x0,nu1=nu;for(int ls=0;ls<100;ls++){n1=x0+step*phi;nu1=signed?nu+step*psi:nu;bool interior=signed?Enumerable.Range(0,n).All(j=>nu1[j]>Math.Abs(n1[j])):n1.Minimum()>0;if(interior&&(a*n1-target).DotProduct(a*n1-target)+lam*(signed?nu1.Sum():n1.Sum())-((signed?(nu1-n1).Map(Math.Log).Sum()+(nu1+n1).Map(Math.Log).Sum():n1.Map(Math.Log).Sum())/t)<=primal+.01*step*rhs.DotProduct(step_vector)){accepted=true;break;}step/=2;}if(!accepted){status="line_search_failed";break;}x0=n1;nu=nu1;}
        extra["dual_bound"]=dual;extra["primal_dual_gap"]=D;extra["barrier_parameter"]=t;extra["newton"]="dense exact linear solve; not upstream PCG";
      }else if(method=="flint_fista"){
        // Projected FISTA on the nonnegative Tikhonov problem with a step from the largest singular value and a KKT stopping test.
        if(init==null)x0=V.Dense(n,1);var at=a.TransposeThisAndMultiply(a);var aty=a.TransposeThisAndMultiply(target);var w=2d*(Math.Pow(a.Svd(false).S[0],2)+lam);var z=x0.Clone();double tk=1;if(w==0){x0.Clear();status="converged";}else{
          // w = 2(σmax^2 + lam) is the Lipschitz constant of the gradient 2(a^T a x − a^T y + lam
          // x), so each step is 1/w followed by projection. The KKT measure w·||x − Pos(x −
          // grad/w)|| is zero only at the nonnegative optimum. The trace logs the first iteration
          // and every 25th.
          for(it=1;it<=options.MaxIterations;it++){var novo=Pos(z-2*(at*z-aty+lam*z)/w);var tnext=(1+Math.Sqrt(1+4*tk*tk))/2;z=novo+((tk-1)/tnext)*(novo-x0);x0=novo;tk=tnext;var grad=2*(at*x0-aty+lam*x0);var grad_x=w*(x0-Pos(x0-grad/w)).L2Norm();if(it==1||it%25==0)trace.Add(new{iteration=it,kkt=grad_x});if(grad_x<=tol*Math.Max(1,(2d*aty).L2Norm())){status="converged";break;}}}it=Math.Min(it,options.MaxIterations);extra["lipschitz"]=w;extra["engine"]="positive quadratic FISTA; exact spectral step and KKT stopping";
      }else if(method=="plss_r"){
        // Directions combine the projected residual with the previous step; the iterate with the smallest residual is returned.
        var best=x0.Clone();var bestRes=(a*x0-target).L2Norm();Vector<double>? dir=null;for(it=0;it<=options.MaxIterations;it++){var r=a*x0-target;double rn=r.L2Norm();trace.Add(new{iteration=it,residual=rn});if(rn<bestRes){best=x0.Clone();bestRes=rn;}if(rn<=tol){status="converged";break;}if(it==options.MaxIterations)break;var p=a.TransposeThisAndMultiply(r/rn);var pp=p.DotProduct(p);if(pp<=2.2250738585072014e-308){status="breakdown_zero_projection";break;}Vector<double> dd;if(dir==null)dd=-rn/pp*p;else{double dTd=dir.DotProduct(dir),pTd=dir.DotProduct(p),dd2=Math.Sqrt(dTd*pp),cos2=(dd2-pTd)*(dd2+pTd);if(cos2<=32*Eps*dTd*pp){status="breakdown_dependent_directions";break;}dd=rn*pTd/cos2*dir-rn*dTd/cos2*p;}var next=x0+dd;if(next.Any(v=>!double.IsFinite(v))){status="breakdown_nonfinite";break;}dir=dd;x0=next;}x0=best;extra["best_residual_norm"]=bestRes;extra["warning"]="consistent linear systems; signed; no regularization or positivity";
      }else if(method=="omp"){
        // OMP picks the column most correlated with the residual and refits on the support, nonnegatively when requested.
        var support=new List<int>();for(it=0;it<=options.MaxIterations;it++){var r=target-a*x0;if(r.L2Norm()<=options.NoiseRadius){status="discrepancy_reached";break;}if(it==options.MaxIterations||support.Count==k){status="support_or_iteration_limit";break;}var corr=a.TransposeThisAndMultiply(r);if(!options.Positive)corr=corr.Map(Math.Abs);foreach(var chosen in support)corr[chosen]=double.NegativeInfinity;int which=corr.MaximumIndex();if(corr[which]<=0){status="no_improving_atom";break;}support.Add(which);
          // The coefficients are refit on the whole support each round, by NNLS when Positive and
          // otherwise by SVD least squares. Clearing x0 first keeps entries off the support at
          // zero.
          var US=M.Dense(d,support.Count,(i,j)=>a[i,support[j]]);var coef=options.Positive?Solvers.Nnls(US,target.ToColumnMatrix()).Column(0):US.Svd(true).Solve(target);x0.Clear();for(int j=0;j<support.Count;j++)x0[support[j]]=coef[j];trace.Add(new{iteration=it+1,atom=which,residual=(a*x0-target).L2Norm()});
        }extra["support"]=support;extra["positive"]=options.Positive;extra["column_normalization"]="none; dictionary scaling affects selection";
      }else{
        // Iteratively reweighted regularized least squares with weights |x|^(2-p) + epsilon^(2-p).
        x0=a.TransposeThisAndMultiply(target);for(it=1;it<=options.MaxIterations;it++){var weights=x0.Map(v=>Math.Pow(Math.Abs(v),2-options.P)+Math.Pow(options.Epsilon,2-options.P));var aw=M.Dense(d,n,(i,j)=>a[i,j]*weights[j]);var novo=aw.TransposeThisAndMultiply((aw*a.Transpose()+lam*M.DenseIdentity(d)).Solve(target));double delta=(novo-x0).L2Norm()/Math.Max(1,x0.L2Norm());x0=novo;trace.Add(new{iteration=it,delta});if(delta<=tol){status="iterate_stable";break;}}it=Math.Min(it,options.MaxIterations);extra["p"]=options.P;extra["epsilon"]=options.Epsilon;extra["warning"]="signed dictionary IRLS; stability is not global optimality; no automatic epsilon heuristic";}
      
      // The objectives differ in scaling. Example: residual norm 2, lam 0.5, x=(1,1): kaczmarz
      // gives .5·4+.5·.5·2=2.5, flint_fista gives 4+.5·2=5, and l1_ls gives 4+.5·2=5.
      var residual=a*x0-target;double objFinal=residual.DotProduct(residual);double value=method=="kaczmarz"?.5*objFinal+.5*lam*x0.DotProduct(x0):method=="flint_fista"?objFinal+lam*x0.DotProduct(x0):method.StartsWith("l1_ls")?objFinal+lam*x0.L1Norm():.5*objFinal;
      // A nonfinite iterate or objective throws instead of being stored. obj and total add up over
      // columns.
      if(x0.Any(v=>!double.IsFinite(v))||!double.IsFinite(value))throw new ArithmeticException("Nonfinite engine output not replaced with zero");output.SetColumn(c,x0);extra["status"]=status;extra["iterations"]=it;extra["objective"]=value;extra["residual_norm"]=residual.L2Norm();extra["trace"]=trace;its.Add(extra);obj+=value;total+=it;ok&=status is "converged" or "discrepancy_reached";}
    // Returns the coefficients, the fitted data a·X, the residuals a·X−Y, the summed objective,
    // the success flag, the total iteration count, per-column diagnostics and elapsed seconds.
    return new(method,output.ToArray(),(a*output).ToArray(),(a*output-y).ToArray(),obj,ok,total,its.ToArray(),sw.Elapsed.TotalSeconds);
  }
}
