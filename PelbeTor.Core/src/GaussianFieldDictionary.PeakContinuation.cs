/*
 * Refits only the amplitudes of an already refined Gaussian field by solving a nonnegative,
 * bounded quadratic program, adding one peak inequality per round for the cell whose residual is
 * worst. ContinueExisting checks that the parent and options are compatible and builds a
 * PeakProblem. It then loops: SolvePeakQp solves with the current cut cells, Certificate scores
 * the result, and the worst cell becomes the next cut, until the peak target is met, the solve is
 * uncertified, a cut repeats, or the round budget runs out. MeasurePeakField computes error, peak,
 * area and residual metrics over the original cells before and after the solve. A new revision is
 * always returned, but it carries the refitted amplitudes only when the candidate is adopted.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System.Collections.Concurrent;
using System.Diagnostics; using System.Globalization; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Xml.Linq;
namespace PelbeTor.Core;
public static partial class GaussianFieldDictionary
{
 public static DosyGaussianField ContinueExisting(DosyMapResult map,double[] axis,string mode,DosyGaussianField parent,DosyFieldOptions options,IProgress<string>? progress=null,CancellationToken ct=default)
 {
  ct.ThrowIfCancellationRequested(); options.Validate(); DosyGaussianField.ValidateFitGrid(map); parent.Validate();
  // A continuation is rejected unless the protocol is the peak-constrained one and the parent is a
  // nonempty refined field bound to this map, axis and mode. The options must also equal the
  // parent's in every setting that the peak stage does not own.
  if(options.Protocol!="dictionary-v5-peak-constrained" || parent.Algorithm!=RefinedAlgorithm || parent.Components.Length==0 || !parent.Matches(map,axis,mode,null) || !PeakOptionsMatch(parent.Options,options)) throw new InvalidDataException("Peak continuation requires the bound nonempty V4 parent and unchanged original recipe/budgets/criteria.");
  var timer=Stopwatch.StartNew(); var p=new PeakProblem(map,axis,parent,options,ct);
  var audit=new DosyFieldPeakRefinementAudit{InputSha256=parent.InputSha256,RecipeSha256=JsonHash(options),ParentSha256=JsonHash(parent),ParentField=AnalysisRunner.Clone(parent),Slots=parent.Components.Length,OriginalPpmCells=map.Ppm.Length,OriginalAxisCells=axis.Length,InitialCoefficientsUnitL2=p.Initial.ToArray(),AmplitudePerUnitCoefficient=p.AmplitudeScale.ToArray(),Hessian=p.Hessian.ToArray(),Correlation=p.Correlation.ToArray()};
  var before=MeasurePeakField(parent,map,axis,p.Initial,options.RegularizationRelative,ct); audit.Before=before;
  // The round-limit reason survives only if the loop runs out of rounds without any break.
  var coeff=p.Initial.ToArray(); var cuts=new List<int>(); var steps=new List<DosyFieldPeakStep>(); QpCertificate? cert=null; string reason="peak_constraint_round_limit"; int solverIterations=0;
  for(int round=0;round<options.PeakRefinement.MaximumConstraintRounds;round++)
  {
   // Constraint rows are rebuilt each round from the whole cut list, so every round adds exactly
   // one more cell inequality.
   ct.ThrowIfCancellationRequested(); audit.ConstraintRounds=round+1; var rows=p.ConstraintRows(cuts,audit.ConstraintInwardMargin);
   var solution=SolvePeakQp(p.Hessian,p.Correlation,options.RegularizationRelative,rows.Rows,rows.Bounds,parent.Components.Length,options.PeakRefinement.MaximumQpIterations,options.PeakRefinement.OptimalityTolerance,ct); solverIterations+=solution.Iterations; coeff=solution.Coefficients; cert=solution.Certificate;
   var metric=p.Metrics(coeff); steps.Add(new(round+1,cuts.Count,solution.Iterations,metric.RelativeError,metric.PositivePeakResidual,cert.Kkt){OptimizerStopReason=solution.Converged?"kkt_optimal":"iteration_budget_no_certificate",OptimizerReviewReason=solution.Converged?null:"QP iteration budget reached without a KKT certificate",PrimalViolation=cert.Primal,DualViolation=cert.Dual,StationarityInfinityNorm=cert.Stationarity,ComplementarityInfinityNorm=cert.Complementarity});
   progress?.Report($"Dictionary-v5 peak QP: round {round+1}, {cuts.Count} peak cuts; original-cell error {metric.RelativeError:P3}; peak {metric.PositivePeakResidual:P3}; QP KKT {cert.Kkt:G4}");
   if(!solution.Converged) { reason="qp_uncertified_requires_review"; break; }
   // Meeting the peak target ends the search, and the reason records whether the global error
   // target was also met.
   var worst=p.WorstCell(coeff); if(worst.Residual<=p.PeakTarget) { reason=metric.RelativeError<=options.TargetRelativeError?"peak_constraints_satisfied":"global_guard_rejects_candidate"; break; }
   // A cell that is already cut, or that has no support, cannot be helped by another row, so the
   // search stops for review.
   if(cuts.Contains(worst.Index) || !p.HasSupport(worst.Index)) { reason="full_cell_feasibility_requires_review"; break; }
   cuts.Add(worst.Index);
  }
  // A cut added in the last round has not yet been solved, so cuts are trimmed back to the count
  // the last step used. For example, if the last step used 3 cuts and 4 are listed, index 3 is
  // dropped, and the rows match the coefficients again.
  int certified=steps.Count>0?steps[^1].Constraints:0; if(cuts.Count>certified) cuts.RemoveRange(certified,cuts.Count-certified);
  // The certificate is null only when no round ran. In that case the initial coefficients are
  // scored with zero multipliers, two per coefficient plus one per cut.
  var finalRows=p.ConstraintRows(cuts,audit.ConstraintInwardMargin); cert??=Certificate(p.Hessian,p.Correlation,options.RegularizationRelative,coeff,finalRows.Rows,finalRows.Bounds,new double[2*coeff.Length+cuts.Count]);
  // Each amplitude is the unit-L2 coefficient times that slot's amplitude-per-unit scale.
  var candidate=AnalysisRunner.Clone(parent); candidate.Components=parent.Components.Select((c,k)=>c with { Amplitude=coeff[k]*p.AmplitudeScale[k] }).ToArray(); RecomputeRefinedMetrics(candidate,map,axis,ct); audit.Candidate=MeasurePeakField(candidate,map,axis,coeff,options.RegularizationRelative,ct);
  audit.QpIterations=solverIterations; audit.HessianPositiveDefinite=PositiveDefiniteGram(p.Hessian,coeff.Length); audit.QpConverged=audit.HessianPositiveDefinite && cert.Kkt<=options.PeakRefinement.OptimalityTolerance; audit.PrimalViolation=cert.Primal; audit.DualViolation=cert.Dual; audit.StationarityInfinityNorm=cert.Stationarity; audit.ComplementarityInfinityNorm=cert.Complementarity; audit.KktResidual=cert.Kkt;
  // A candidate is adopted only when the QP is certified, its worst positive peak residual does
  // not exceed the target, and its global relative error meets the target.
  audit.FullCellPeakViolation=Math.Max(0,audit.Candidate.PositivePeakResidual-p.PeakTarget); audit.FullCellPeakFeasible=audit.FullCellPeakViolation==0; audit.CandidateAdopted=audit.QpConverged && audit.FullCellPeakFeasible && audit.Candidate.RelativeError<=options.TargetRelativeError;
  audit.CandidateCoefficientsUnitL2=coeff.ToArray(); audit.CutCellIndices=[.. cuts]; audit.CutRows=finalRows.Rows; audit.CutBounds=finalRows.Bounds; audit.DualMultipliers=cert.Multipliers; if(reason=="peak_constraints_satisfied" && !audit.CandidateAdopted)reason="original_cell_roundoff_requires_review"; audit.Progress=[.. steps]; audit.StoppingReason=reason;
  var outParent=AnalysisRunner.Clone(parent); outParent.Algorithm=PeakConstrainedAlgorithm; outParent.ProtocolVersion=options.Protocol; outParent.Options=AnalysisRunner.Clone(options); outParent.RefinementAudit=null; outParent.PeakRefinementAudit=audit; outParent.RevisionId=Guid.NewGuid().ToString("N"); outParent.CreatedUtc=DateTimeOffset.UtcNow;
  // When the candidate is not adopted, the parent's amplitudes are kept, and the final metrics
  // fall back to the measurements taken before the solve.
  if(audit.CandidateAdopted) outParent.Components=candidate.Components; outParent.ActiveAtoms=outParent.Components.Count(c=>c.Amplitude>0); audit.PositiveAtoms=outParent.ActiveAtoms; outParent.SolverIterations=solverIterations; RecomputeRefinedMetrics(outParent,map,axis,ct); audit.Final=audit.CandidateAdopted?audit.Candidate:audit.Before;
  audit.GlobalCriterionPassed=outParent.RelativeError<=options.TargetRelativeError; audit.PeakCriterionPassed=outParent.DictionaryAudit.FullResolutionPeakResidual<=p.PeakTarget;
  // The status is target_reached only if the candidate was adopted and the recomputed field passes
  // both the global and the peak criteria.
  outParent.DictionaryAudit.Execution=null; outParent.Status=audit.CandidateAdopted&&audit.GlobalCriterionPassed&&audit.PeakCriterionPassed?"target_reached":"peak_constraints_requires_review"; outParent.ElapsedSeconds=timer.Elapsed.TotalSeconds;
  outParent.CoefficientConvention="Fixed parent-V4 original-cell unit-L2 atoms; nonnegative bounded QP coefficients. Full-cell peak inequalities and QP primal/dual/complementarity/stationarity are separate from the preserved V4 projected-gradient history.";
  outParent.Notice="Explicit V5 fixed-shape peak-constrained QP continuation. Only amplitudes of existing V4 slots may change; parent V4 and V3 histories remain intact. Acceptance still requires original global and positive-peak criteria; an uncertified or globally inadmissible candidate is not adopted. Area and overshoot are audited, not silently rescaled. Numerical shape atoms are not species; not experimental validation.";
  ct.ThrowIfCancellationRequested(); outParent.Validate(); return outParent;
 }
 /// <summary>
 /// The candidate options are normalized to the parent's form: the protocol is reset, the peak and
 /// residual settings are cleared, and the parent's Refinement settings are copied in. The hashes
 /// then match only if every other field is equal.
 /// </summary>
 static bool PeakOptionsMatch(DosyFieldOptions parent,DosyFieldOptions candidate){var p=AnalysisRunner.Clone(candidate);p.Protocol="dictionary-v4-refined";p.PeakRefinement=null;p.ResidualRefinement=null;p.Refinement=AnalysisRunner.Clone(parent.Refinement);return JsonHash(p)==JsonHash(parent);}
 /// <summary>
 /// Each kept ppm row is sampled against the target density, which is the weight divided by the log
 /// width. Each cell has area width × log width, and cells with a nonpositive log width are
 /// skipped. The error is sqrt(err/data); for example, err=1 and data=4 give 0.5 and an objective
 /// of 0.125+λΣu. The peak residual is the largest excess of target over model, divided by the
 /// largest target.
 /// </summary>
 static DosyFieldPeakMetrics MeasurePeakField(DosyGaussianField r,DosyMapResult m,double[] axis,double[] u,double lambda,CancellationToken ct)
 {var lw=DosyGaussianField.LogWidths(axis);var sampler=new DosyGaussianField.Sampler(r,axis);var b=new double[axis.Length];double err=0,data=0,area=0,aa=0,neg=0,pos=0,peak=0,over=0;for(int k=0;k<m.Ppm.Length;k++){ct.ThrowIfCancellationRequested();if(DosyGaussianField.SkipFit(m,k))continue;sampler.Row(m.Ppm[k],b);for(int j=0;j<axis.Length;j++){if(lw[j]<=0)continue;double target=m.Weights[k*axis.Length+j]/lw[j],d=target-b[j],h=m.WidthPpm[k]*lw[j];err+=d*d*h;data+=target*target*h;area+=target*h;aa+=b[j]*h;neg+=Math.Max(0,-d)*h;pos+=Math.Max(0,d)*h;peak=Math.Max(peak,target);over=Math.Max(over,d);}}if(!(data>0&&area>0&&peak>0))throw new InvalidDataException("No original continuous density for peak metrics.");double rel=Math.Sqrt(err/data);return new(rel,over/peak,aa/area-1,neg/area,pos/area,.5*rel*rel+lambda*u.Sum());}
 static QpSolution SolvePeakQp(double[] h,double[] correlation,double lambda,double[] b,double[] bounds,int n,int maximumIterations,double tolerance,CancellationToken ct)
 {
  // The objective is ½uᵀHu − (c−λ)ᵀu subject to Bu ≥ bounds, where c is the correlation vector.
  // Stationarity then gives u = H⁻¹(q + Bᵀμ).
  int p=bounds.Length; var H=Matrix<double>.Build.Dense(n,n,(i,j)=>h[i*n+j]); var q=Vector<double>.Build.Dense(n,k=>correlation[k]-lambda);
  Matrix<double> factorRhs; Vector<double> unconstrained; var B=Matrix<double>.Build.Dense(p,n,(i,j)=>b[i*n+j]);
  // If the Cholesky factorization throws, zero coefficients are returned with zero iterations and
  // marked as not converged.
  try{var chol=H.Cholesky();unconstrained=chol.Solve(q);factorRhs=chol.Solve(B.Transpose());}catch(ArgumentException){var zero=new double[n];var certBad=Certificate(h,correlation,lambda,zero,b,bounds,new double[p]);return new(zero,certBad,0,false);}
  // S = BH⁻¹Bᵀ and e = Bu₀ − bounds, so each row's slack for multipliers μ is e + Sμ.
  var S=B*factorRhs; var e=(B*unconstrained)-Vector<double>.Build.DenseOfArray(bounds); var mult=new double[p]; var active=new List<int>(); var u=unconstrained.ToArray(); int iter=0; var cert=Certificate(h,correlation,lambda,u,b,bounds,mult);
  for(;iter<maximumIterations;iter++)
  {
   ct.ThrowIfCancellationRequested(); int best=-1; double bestNegative=tolerance;
   // The row with the most negative slack beyond the tolerance enters the active set.
   for(int i=0;i<p;i++) if(!active.Contains(i)){double r=e[i];for(int j=0;j<p;j++)r+=S[i,j]*mult[j]; if(-r>bestNegative){bestNegative=-r;best=i;}}
   // When no row is violated, the primal point is rebuilt from the multipliers, clamped to [0,1]
   // and certified.
   if(best<0){u=unconstrained.ToArray();for(int j=0;j<n;j++)for(int k=0;k<p;k++)u[j]+=factorRhs[j,k]*mult[k];for(int j=0;j<n;j++)u[j]=Math.Clamp(u[j],0,1);cert=Certificate(h,correlation,lambda,u,b,bounds,mult);break;}
   active.Add(best);bool boundary=false;
   for(int pass=0;pass<=p;pass++)
   {
    ct.ThrowIfCancellationRequested(); int a=active.Count; if(a==0){boundary=true;break;}
    // The active multipliers are solved so that the active rows hold with equality, with SVD as a
    // fallback. A residual above the tolerance leaves boundary false, which ends the outer loop.
    var Sa=Matrix<double>.Build.Dense(a,a,(i,j)=>S[active[i],active[j]]); var right=Vector<double>.Build.Dense(a,i=>-e[active[i]]); Vector<double> y; try{y=Sa.Cholesky().Solve(right);}catch(ArgumentException){y=Sa.Svd(true).Solve(right);} var residual=(Sa*y-right).InfinityNorm(); if(!double.IsFinite(residual)||residual>tolerance)break;
    if(y.All(v=>v>0)){Array.Clear(mult);for(int i=0;i<a;i++)mult[active[i]]=y[i];boundary=true;break;}
    // θ is the largest step in [0,1] that keeps every multiplier moving toward a nonpositive
    // target at or above zero. For example, μ=0.4 and y=−0.2 give θ=0.4/0.6≈0.667, which sets μ to
    // 0.
    double theta=1; for(int i=0;i<a;i++)if(y[i]<=0&&mult[active[i]]>y[i])theta=Math.Min(theta,mult[active[i]]/(mult[active[i]]-y[i]));
    for(int i=0;i<a;i++)mult[active[i]]+=theta*(y[i]-mult[active[i]]);
    // Multipliers at or below 1e-14 are zeroed and dropped, so the next pass solves a smaller
    // system.
    for(int i=active.Count-1;i>=0;i--)if(mult[active[i]]<=1e-14){mult[active[i]]=0;active.RemoveAt(i);}
   }
   // Clamping can move u away from the exact dual point, and the certificate measures that gap.
   // Incrementing iter counts this round when it ends in success.
   u=unconstrained.ToArray(); for(int j=0;j<n;j++)for(int k=0;k<p;k++)u[j]+=factorRhs[j,k]*mult[k]; for(int j=0;j<n;j++)u[j]=Math.Clamp(u[j],0,1); cert=Certificate(h,correlation,lambda,u,b,bounds,mult); if(cert.Kkt<=tolerance){iter++;break;} if(!boundary)break;
  }
  return new(u,cert,iter,cert.Kkt<=tolerance);
 }
 static QpCertificate Certificate(double[] h,double[] correlation,double lambda,double[] u,double[] b,double[] bounds,double[] multipliers)
 {
  // For each row, g is the constraint slack. The primal value is the worst shortfall, the dual
  // value is the most negative multiplier, and complementarity is the largest |μg|.
  int n=u.Length;double primal=0,dual=0,stat=0,complement=0; for(int i=0;i<bounds.Length;i++){double g=-bounds[i];for(int j=0;j<n;j++)g+=b[i*n+j]*u[j];primal=Math.Max(primal,-g);dual=Math.Max(dual,-multipliers[i]);complement=Math.Max(complement,Math.Abs(multipliers[i]*g));}
  // Stationarity is the infinity norm of Hu + λ − c − Bᵀμ. The KKT residual is the largest of the
  // four measures.
  for(int j=0;j<n;j++){double g=lambda-correlation[j];for(int i=0;i<n;i++)g+=h[j*n+i]*u[i];for(int i=0;i<bounds.Length;i++)g-=b[i*n+j]*multipliers[i];stat=Math.Max(stat,Math.Abs(g));}
  return new(primal,dual,stat,complement,Math.Max(Math.Max(primal,dual),Math.Max(stat,complement)),[.. multipliers]);
 }
}
