/*
 * Fits a nonnegative coefficient matrix to each column of the data matrix y against the design
 * matrix a, using one of four regularized solvers. Each solver hands Result its coefficients, an
 * objective total, an all-columns-converged flag, an iteration count and a diagnostics dictionary.
 * DualGrid covers an L1 penalty, solved by a primal-dual loop, and a ridge penalty, solved by
 * Newton steps on a per-column dual. EntropyGrid covers a KL penalty, solved by an
 * observation-space dual Newton method, and an entropy objective under a noise-ball constraint,
 * solved by proximal splitting. Every column is solved independently, with per-column traces
 * collected along the way.
 */
namespace DiffusionInversion;

using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using static Solvers;
using M = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using V = MathNet.Numerics.LinearAlgebra.Vector<double>;

internal static class DualGrid
{
 /// <summary>
 /// Only the exact Method string "pdhg_l1" takes the L1 loop; any other value falls through to the
 /// ridge dual path, which needs alpha&gt;0.
 /// </summary>
 internal static FitResult Fit(DiffusionProblem p,double[]d,M k,M a,M y,GridOptions o,System.Diagnostics.Stopwatch clock){
  M c=MM.Dense(a.ColumnCount,y.ColumnCount);double alpha=o.Regularization;
  if(o.Method=="pdhg_l1"){
   // Using tau=0.99/||a|| for both the primal and the dual step gives tau*tau*||a||^2=0.98<1, the
   // Chambolle-Pock step condition. x is the extrapolated primal point and z the dual variable.
   var op=a.Svd(false).S[0];double tau=.99/op,u=double.PositiveInfinity;var x=c.Clone();var z=MM.Dense(y.RowCount,y.ColumnCount);bool yf=false;int it=1;
   for(;it<=o.MaxIterations;it++){
    // This is the prox of the conjugate of the squared loss shifted by y, and dividing by 1+tau is
    // its closed form.
    z=(z+tau*(a*x-y))/(1+tau);
    // The L1 penalty's gradient is alpha in every entry, and clipping at zero enforces c>=0.
    var old=(c-tau*(a.TransposeThisAndMultiply(z)+MM.Dense(c.RowCount,c.ColumnCount,alpha))).Map(v=>Math.Max(0,v));
    // The extrapolation 2*c_new-c_old needs the old c, so it must come before c is overwritten.
    x=2*old-c;c=old;
    // u is the distance from c to its projected-gradient step for 0.5||ac-y||^2+alpha*sum(c) on
    // c>=0. It is zero only at a minimizer.
    var grad=a.TransposeThisAndMultiply(a*c-y)+MM.Dense(c.RowCount,c.ColumnCount,alpha);u=(c-(c-grad).Map(v=>Math.Max(0,v))).FrobeniusNorm();
    // If the loop never breaks, it ends at MaxIterations+1, so Math.Min reports MaxIterations.
    if(u<=o.Tolerance*Math.Max(1,a.TransposeThisAndMultiply(y).FrobeniusNorm()))
     {yf=true;break;}
   }return Result(p,o.Method,d,c,k,.5*SumSquares(a*c-y)+alpha*c.Enumerate().Sum(),
    yf,Math.Min(it,o.MaxIterations),clock,new(){["projected_gradient_norm"]=u,["step"]=tau,
    ["engine"]="Chambolle-Pock positive L1; not upstream PDHGM2"});
  }
  if(!double.IsFinite(alpha)||alpha<=0)throw new ArgumentException("BRD needs positive regularization");
  bool all=true;int total=0;double dual=0;var traces=new List<object>();
  for(int j=0;j<y.ColumnCount;j++)
  {
   // x is the dual vector, with one entry per row of a, and it starts at zero.
   var x=VV.Dense(a.RowCount);var target=y.Column(j);
   // This is the convex, once-differentiable ridge dual; its gradient is r below.
   double Objective(V v){var g=a.TransposeThisAndMultiply(v).Map(t=>Math.Max(0,t));
    return .5*alpha*v.DotProduct(v)+.5*g.DotProduct(g)-target.DotProduct(v);}
   bool yf=false;var trace=new List<object>();int it=0;V r;
   // The pass at it==MaxIterations only tests the gradient, so at most MaxIterations Newton steps
   // are taken.
   for(;it<=o.MaxIterations;it++)
   {
    var pos=a.TransposeThisAndMultiply(x);r=alpha*x+a*pos.Map(t=>Math.Max(0,t))-target;
    if(r.L2Norm()<=o.Tolerance*Math.Max(1,target.L2Norm())){yf=true;break;}
    if(it==o.MaxIterations)break;
    var h=alpha*MM.DenseIdentity(a.RowCount);for(int i=0;i<a.ColumnCount;i++)if(pos[i]>0)
     h+=a.Column(i).OuterProduct(a.Column(i));
    // Because h is positive definite, r·step is negative, which is what the Armijo test below
    // requires.
    var step=h.Cholesky().Solve(-r);double f=Objective(x),tstep=1;bool accepted=false;V next=x;
    // Backtracking halves the step up to 60 times; if no step is accepted, the column stops
    // unconverged.
    for(int bt=0;bt<60;bt++)
    {
     next=x+tstep*step;if(Objective(next)<=f+1e-4*tstep*r.DotProduct(step)){accepted=true;break;}
     tstep*=.5;
    }
    if(!accepted)break;x=next;
    // A trace entry is recorded at it=0, 10, 20 and so on, with one-based iteration numbers.
    if(it%10==0)trace.Add(new{iteration=it+1,gradient_norm=r.L2Norm(),step=tstep});
   }
   c.SetColumn(j,a.TransposeThisAndMultiply(x).Map(t=>Math.Max(0,t)));
   // By weak duality, the ridge dual value at multiplier density=-alpha*x bounds the primal from
   // below for any x.
   var density=-alpha*x;var positivePart=a.TransposeThisAndMultiply(-density).Map(t=>Math.Max(0,t));
   dual+=-.5*density.DotProduct(density)-density.DotProduct(target)-.5/alpha*positivePart.DotProduct(positivePart);
   all&=yf;total+=it;traces.Add(trace);
  }
  // Primal ridge objective; g is its gradient, used for the projected-gradient norm.
  var primal=.5*SumSquares(a*c-y)+.5*alpha*SumSquares(c);
  var g=a.TransposeThisAndMultiply(a*c-y)+alpha*c;
  return Result(p,o.Method,d,c,k,primal,all,total,clock,new(){
   ["dual_bound"]=dual,["primal_dual_gap"]=primal-dual,["projected_gradient_norm"]=(c-(c-g).Map(v=>Math.Max(0,v))).FrobeniusNorm(),
   ["trace"]=traces,["engine"]="BRD dual damped semismooth Newton; fixed alpha; identity penalty"});
 }

 static readonly MatrixBuilder<double>MM=Matrix<double>.Build;
 static readonly VectorBuilder<double>VV=Vector<double>.Build;
}

internal static class EntropyGrid
{
 /// <summary>
 /// Per column, minimizes 0.5||a c-target||^2+lambda*KL(c|reference) over the dual vector z, which
 /// has one entry per row of a. Regularization 0 uses NNLS instead.
 /// </summary>
 internal static FitResult MaxEnt(DiffusionProblem problem,double[]d,M a,M y,M kernel,GridOptions cfg,System.Diagnostics.Stopwatch clock)
 {
  int n=a.ColumnCount;
  // The reference is null, a single mass broadcast to every bin, or n masses. All masses must be
  // finite and positive because their log is taken.
  if(cfg.EntropyReference!=null&&(cfg.EntropyReference.Length!=1&&cfg.EntropyReference.Length!=n||cfg.EntropyReference.Any(x=>!double.IsFinite(x)||x<=0)))
   throw new ArgumentException("EntropyReference must contain one or n finite positive bin masses");
  var solution=MM.Dense(n,y.ColumnCount);var traces=new List<System.Collections.Generic.Dictionary<string,object>>();
  double dual=0;int iterations=0;bool yf=true;
  for(int col=0;col<y.ColumnCount;col++)
  {
   // The default spreads the column's largest absolute raw value in problem.Y, floored at 1e-12,
   // evenly over n bins. For example, a maximum of 5 with n=50 gives 0.1 per bin.
   double defaultReference=Math.Max(problem.Y.Column(col).Enumerate().Select(Math.Abs).Max(),1e-12)/n;
   double Reference(int i)=>cfg.EntropyReference==null?defaultReference:cfg.EntropyReference[cfg.EntropyReference.Length==1?0:i];
   var reference=VV.Dense(n,Reference);var target=y.Column(col);
   if(cfg.Regularization==0)
   {
    var nonnegative=Nnls(a,target.ToColumnMatrix()).Column(0);
    var residual=a*nonnegative-target;
    var normalResidual=a.TransposeThisAndMultiply(residual);
    // The projected-gradient norm of the least-squares term on c>=0 is zero at the NNLS optimum.
    double prox=(nonnegative-(nonnegative-normalResidual).Map(v=>Math.Max(0,v))).L2Norm();
    bool zeroAccepted=prox<=cfg.Tolerance*Math.Max(1,a.TransposeThisAndMultiply(target).L2Norm());
    double columnDual=.5*residual.DotProduct(residual);
    solution.SetColumn(col,nonnegative);yf&=zeroAccepted;dual+=columnDual;iterations++;
    traces.Add(new(){["converged"]=zeroAccepted,["iterations"]=1,["status"]=
     "zero_regularization_nnls",["projected_gradient_norm"]=prox,
     ["reference_mass_per_bin"]=reference.ToArray()});continue;
   }
   double lambda=cfg.Regularization;
   var z=VV.Dense(a.RowCount);var logReference=reference.Map(Math.Log);
   // Maps z to masses c=reference*exp(-a^T z/lambda) and computes the dual objective. It returns
   // false on overflow so the caller can reject that point.
   bool ComputeMassesRatio(V dual,out V c,out V logRatio,out double objective)
   {
    logRatio=-a.TransposeThisAndMultiply(dual)/lambda;
    c=(logReference+logRatio).Map(Math.Exp);
    objective=.5*dual.DotProduct(dual)+target.DotProduct(dual)+lambda*c.Sum()-lambda*reference.Sum();
    return c.Enumerate().All(double.IsFinite)&&double.IsFinite(objective);
   }
   V masses,logRatio;
   if(!ComputeMassesRatio(z,out masses,out logRatio,out double objective))
    throw new ArgumentException("MaxEnt reference/objective exceeds floating-point range");
   bool accepted=false;string status="iteration_limit";int internalIterations=0;
   double projected=double.PositiveInfinity,gradient=double.PositiveInfinity,gap=double.PositiveInfinity;
   for(int equality=0;equality<=cfg.MaxIterations;equality++)
   {
    // The dual gradient z+target-a c simplifies to z-residual.
    var residual=a*masses-target;var dualGradient=z-residual;
    gradient=dualGradient.L2Norm();projected=.5*dualGradient.DotProduct(dualGradient);
    // gap holds the primal objective. A mass that underflowed to zero contributes its reference,
    // which is the limit of c(log(c/ref)-1)+ref as c goes to 0.
    gap=.5*residual.DotProduct(residual)+lambda*Enumerable.Sum(Enumerable.Range(0,n),
     i=>masses[i]==0?reference[i]:masses[i]*(logRatio[i]-1)+reference[i]);
    if(gradient<=cfg.Tolerance*Math.Max(1,target.L2Norm())&&
     projected<=cfg.Tolerance*Math.Max(1,Math.Abs(gap))){accepted=true;status="primal_dual_converged";break;}
    if(equality==cfg.MaxIterations)break;
    // The dual Hessian I+a diag(c) a^T/lambda is built as q*a^T with q=a*diag(c)/lambda.
    var q=MM.Dense(a.RowCount,n,(i,j)=>a[i,j]*masses[j]/lambda);
    var hessian=MM.DenseIdentity(a.RowCount)+q*a.Transpose();
    if(hessian.Enumerate().Any(v=>!double.IsFinite(v))){status="nonfinite_hessian";break;}
    V step;
    // Cholesky failures end this column with a status instead of propagating.
    try{step=-hessian.Cholesky().Solve(dualGradient);}
    catch(ArgumentException){status="hessian_factorization_failed";break;}
    catch(InvalidOperationException){status="hessian_factorization_failed";break;}
    double directional=dualGradient.DotProduct(step),ts=1.0;bool moved=false;
    if(step.Enumerate().Any(v=>!double.IsFinite(v))||!double.IsFinite(directional)){status="nonfinite_newton_step";break;}
    // A non-negative directional derivative cannot give an Armijo decrease, so the line search is
    // skipped.
    if(directional>=0){status="non_descent_newton_step";break;}
    for(int ls=0;ls<60;ls++)
    {
     // A trial point whose masses or objective overflow is handled like an insufficient decrease,
     // and the step is halved.
     var nextMasses=z+ts*step;V nextLog,nextMass;double nextObjective;
     if(ComputeMassesRatio(nextMasses,out nextMass,out nextLog,out nextObjective) &&
      nextObjective<=objective+1e-4*ts*directional){z=nextMasses;masses=nextMass;logRatio=nextLog;
       objective=nextObjective;moved=true;internalIterations++;break;}
     ts*=.5;
    }
    if(!moved){status="line_search_failed";break;}
   }
   // The final masses are stored even for unconverged columns, and the total adds each column's
   // primal objective.
   solution.SetColumn(col,masses);iterations+=internalIterations;dual+=gap;
   yf&=accepted;
   traces.Add(new(){["converged"]=accepted,["iterations"]=internalIterations,["status"]=status,
    ["primal_objective"]=gap,["dual_lower_bound"]=-objective,["primal_dual_gap"]=projected,
    ["dual_gradient_norm"]=gradient,["reference_mass_per_bin"]=reference.ToArray(),
    ["underflowed_mass_count"]=masses.Count(x=>x==0.0),["dual_bound_valid"]=double.IsFinite(-objective),
    ["numerical_bound_not_interval_certified"]=true});
  }
  return Result(problem,"maxent",d,solution,kernel,dual,yf,iterations,clock,
   new(){["implementation"]="observation-space damped Newton dual",
    ["objective"]="0.5 whitened residual squared + regularization times full KL(c|reference)",
    ["columns"]=traces});
 }

 static readonly MatrixBuilder<double>MM=Matrix<double>.Build;
 static readonly VectorBuilder<double>VV=Vector<double>.Build;

 /// <summary>
 /// This is the entrywise prox, with unit step, of (1-weight)*t+weight*t*log t, the per-entry term
 /// that Palma's Objective sums. Its optimality condition is the equation below.
 /// </summary>
 static double EntropyProx(double value,double weight)
 {
  // Solve w*log t+t=value-1 with t=w*exp(l), by Newton steps on exp(l)+l=target.
  double target=(value-1)/weight-Math.Log(weight);
  // For a large target exp(l) dominates, so the start is log(target); otherwise l dominates. For
  // example, value=1 and weight=1 give target 0, l converges to about -0.567, and t≈0.567
  // satisfies log t+t=0.
  double l=target>1?Math.Log(target):target;
  for(int i=0;i<60;i++)
  {
   double e=Math.Exp(l),delta=(e+l-target)/(e+1);l-=delta;
   if(Math.Abs(delta)<=2e-14*Math.Max(1,Math.Abs(l)))break;
  }
  double t=weight*Math.Exp(l);
  if(!double.IsFinite(t)||t<0)throw new InvalidOperationException("Entropy prox exceeds floating-point range; check entropy weight and scaling");
  return t;
 }

 internal static FitResult Palma(DiffusionProblem problem,double[]d,M a,M y,M kernel,
  GridOptions cfg,System.Diagnostics.Stopwatch clock)
 {
  // PPXA+ splitting; the graph {(x,Ax)} is projected onto with a thin QR of [I;A].
  if(cfg.NoiseRadius is not > 0||cfg.EntropyWeight is not (>0 and <=1))
   throw new ArgumentException("PALMA requires positive whitened noise radius and 0<entropy weight<=1");
  // The operator norm is only checked and reported; the operator is used unscaled (operatorScale
  // stays 1).
  double operatorNorm=a.Svd(false).S[0];
  if(!double.IsFinite(operatorNorm))
   throw new ArgumentException("PALMA requires a finite operator");
  var operatorScale=1.0;
  var b=a;
  // Solving with this QR in least squares gives the x minimizing ||x-top||^2+||a x-bottom||^2, so
  // Prox returns the x part of the projection onto the graph.
  QR<double> graph=Stack(MM.DenseIdentity(a.ColumnCount),b).QR(QRMethod.Thin);
  var x=MM.Dense(a.ColumnCount,y.ColumnCount);var columns=new List<System.Collections.Generic.Dictionary<string,object>>();
  double dual=0;int iterations=0;bool all=true;
  Vector<double> Prox(Vector<double> top,Vector<double> bottom)=>graph.Solve(VV.Dense(top.Count+bottom.Count,i=>
   i<top.Count?top[i]:bottom[i-top.Count]));
  double weight=cfg.EntropyWeight;
  double Objective(Vector<double> v)=>v.Sum()*(1-weight)+weight*v.Enumerate().Sum(t=>t>0?t*Math.Log(t):0);

  int[]leastIndices=Enumerable.Range(0,problem.B.Length).Where(i=>problem.B[i]==problem.B.Min()).ToArray();
  for(int col=0;col<y.ColumnCount;col++)
  {
   // For example, B={0,0,1000} with raw column {0.9,1.1,0.4} gives scale 1.0 from the two b=0
   // entries. EntropyScale overrides this for every column.
   double physicalScale=cfg.EntropyScale??leastIndices.Average(i=>problem.Y[i,col]);
   if(!double.IsFinite(physicalScale)||physicalScale<=0)
    throw new ArgumentException("PALMA needs positive raw signal scale at minimum b; provide EntropyScale explicitly for signed/blank data");
   double scale=physicalScale;
   if(!double.IsFinite(scale)||scale<=0)throw new ArgumentException("PALMA physical/operator normalization exceeds floating-point range");
   double eta=cfg.NoiseRadius.Value/scale;var target=y.Column(col)/scale;
   if(!double.IsFinite(eta)||eta<=0||target.Enumerate().Any(v=>!double.IsFinite(v)))
    throw new ArgumentException("PALMA normalized target/radius exceeds floating-point range");
   // Projects onto the ball of radius eta around target, so a point at distance 2*eta is pulled
   // halfway. The 1e-300 floor avoids dividing by zero at the center.
   Vector<double>Ball(Vector<double>value){var e=value-target;return target+e*Math.Min(1,eta/Math.Max(e.L2Norm(),1e-300));}
   // The start is uniform and sums to 1. w and az feed the entropy and ball proxes, and s tracks
   // the graph projection.
   var z=VV.Dense(a.ColumnCount,1.0/a.ColumnCount);var az=b*z;var s=Prox(z,az);var w=z;
   var recovery=w.Map(t=>EntropyProx(t,weight));
   double residual=double.PositiveInfinity,graphError=double.PositiveInfinity;
   double gap=double.PositiveInfinity,allowedGapRoundoff=0,fStar=double.NegativeInfinity;
   double columnDual=Objective(recovery);
   bool accepted=false,dualFeasible=false;string status="iteration_limit";int stepCount=0;
   for(int it=0;it<=cfg.MaxIterations;it++)
   {
    // residual is rescaled to original units so it can be compared with NoiseRadius.
    recovery=w.Map(t=>EntropyProx(t,weight));Vector<double>v=Ball(az),e=az-v;residual=(b*recovery-target).L2Norm()*scale;
    // Distance from the prox outputs (recovery, v) to the graph point (s, a s).
    graphError=Math.Sqrt((recovery-s).DotProduct(recovery-s)+(v-b*s).DotProduct(v-b*s));
    columnDual=Objective(recovery);
    // The ball radius is already converted to whitened/canonical coordinates.
    Vector<double>pGradient=(-b.TransposeThisAndMultiply(e)-VV.Dense(a.ColumnCount,1.0))/weight;
    // Fenchel dual value at multiplier e: minus the entropy conjugate weight*sum exp((-a^T
    // e-1)/weight), minus the ball support function target·e+eta||e||.
    fStar=-(weight*pGradient.Map(Math.Exp).Sum())-target.DotProduct(e)-eta*e.L2Norm();
    dualFeasible=double.IsFinite(fStar);
    gap=columnDual-fStar;
    // A negative gap down to 5e-13 of the larger objective magnitude counts as roundoff.
    allowedGapRoundoff=5e-13*Math.Max(1,Math.Max(Math.Abs(columnDual),dualFeasible?Math.Abs(fStar):0));
    if(residual<=cfg.NoiseRadius+cfg.Tolerance*Math.Max(1,cfg.NoiseRadius.Value)&&
     graphError<=cfg.Tolerance*Math.Max(1,recovery.L2Norm())&&
     dualFeasible&&gap>=-allowedGapRoundoff&&
     gap<=cfg.Tolerance*Math.Max(1,Math.Max(Math.Abs(columnDual),Math.Abs(fStar)))){accepted=true;status="numerical_primal_dual_tolerance";break;}
    if(it==cfg.MaxIterations)break;

    // Relaxed PPXA+ proximal update.
    var pg=Prox(recovery,v);var qw=2*pg-s;
    // Uses the reflection 2*pg-s with relaxation 1.99, which lies inside (0,2). s is updated last
    // because qw uses its old value.
    w+=1.99*(qw-recovery);az+=1.99*(b*qw-v);s+=1.99*(pg-s);stepCount++;
    // Non-finite splitting variables throw and abort every column.
    if(w.Enumerate().Any(double.IsNaN)||w.Enumerate().Any(double.IsInfinity)||
     az.Enumerate().Any(double.IsNaN)||az.Enumerate().Any(double.IsInfinity))throw new InvalidOperationException("Nonfinite PALMA splitting iterate");
   }
   // The total sums each column's entropy objective of the scaled recovery.
   x.SetColumn(col,scale*recovery);dual+=columnDual;iterations+=stepCount;all&=accepted;
   columns.Add(new(){["converged"]=accepted,["iterations"]=stepCount,["status"]=status,
    ["physical_entropy_scale"]=scale,
    ["operator_norm"]=operatorNorm,["operator_scale"]=operatorScale,
    ["graph_projection"]="thin QR of [I; whitened A]",
    ["whitened_residual_norm"]=residual,
    ["primal_feasible"]=residual<=cfg.NoiseRadius!.Value,
    ["feasibility_within_tolerance"]=residual<=cfg.NoiseRadius.Value+cfg.Tolerance*Math.Max(1,cfg.NoiseRadius.Value),
    ["certified_primal_dual"]=false,["constraint_slack"]=cfg.NoiseRadius.Value-residual,
    ["feasibility_violation"]=Math.Max(0,residual-cfg.NoiseRadius.Value),
    ["splitting_residual"]=graphError,
    ["candidate_regularizer"]=columnDual,
    ["primal_upper_bound"]=residual<=cfg.NoiseRadius.Value?(double?)columnDual:null,
    ["dual_lower_bound"]=dualFeasible?(double?)fStar:null,
    ["primal_dual_gap"]=residual<=cfg.NoiseRadius.Value&&dualFeasible?(double?)gap:null,
    ["candidate_minus_dual"]=dualFeasible?(double?)gap:null,
    ["gap_roundoff_allowance"]=allowedGapRoundoff,
    ["finite_dual_evaluation"]=dualFeasible,
    ["dual_bound_valid"]=dualFeasible,
    ["numerical_bound_not_interval_certified"]=true});
  }
  return Result(problem,"palma",d,x,kernel,dual,all,iterations,clock,
   new(){["implementation"]="PPXA+ with thin QR graph projection; final positive prox shadow",
    ["objective"]="(1-weight)*sum(x)+weight*sum(x log x); x=c/physical_entropy_scale",
    ["noise_radius_per_curve"]=cfg.NoiseRadius,
    ["columns"]=columns});
 }
}
