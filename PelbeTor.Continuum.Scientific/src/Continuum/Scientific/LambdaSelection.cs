namespace PelbeTor.Continuum.Scientific;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelbeTor.Continuum.Contracts;

/// <summary>
/// One fixed grid and one three-fold b-group rule, applied identically to every
/// decay of one run. The folds come from the rank of the distinct b level,
/// which is arithmetic on the data’s shape and not a personal choice. A fold
/// that cannot all be scored disqualifies the candidate rather than becoming a
/// silent no-op.
/// </summary>
public sealed record LambdaCandidate(double Lambda, double? RelativePredictionError, bool Eligible, string Status);

public sealed record LambdaProposal(string Protocol, double Lambda,
 int DistinctLevels, int[] FoldByRow, LambdaCandidate[] Candidates)
{
 // A proposal built only from its positional fields carries an empty evidence status.
 public string EvidenceStatus { get; init; }= "";
}

public static class LambdaSelection
{
 public const string Protocol= "continuum-tikhonov-lambda-bgroup-cv3-v1";
 static readonly double[] FrozenLambdas= [0.0,1e-7,1e-5,1e-3,0.1];

 public static LambdaProposal Propose(AnalysisRequest training,
  CancellationToken cancellationToken= default)
 {
  cancellationToken.ThrowIfCancellationRequested();
  if(ScientificEngine.Validate(training).Any(issue=> issue.Severity=="error"))
   throw new ArgumentException("Lambda selection requires a valid reviewed analysis request.", nameof(training));
  if(training.Plan.Method!="tikhonov"||training.Data.Signals.Length!=1)
   throw new ArgumentException("A lambda proposal applies to one signed signal and a positive Tikhonov plan.", nameof(training));
  double[] coordinates=[..training.Data.BValues];
  // The values are copied so that later per-fold slicing works on a snapshot of the request's
  // signal.
  var signal=training.Data.Signals[0] with {Values=[..training.Data.Signals[0].Values]};
  double[] levels=[..coordinates.Distinct().Order()];
  if(levels.Length<6) throw new ArgumentException("At least six distinct training b levels are needed for three internal folds.", nameof(training));
  double scale=signal.Values.Max(Math.Abs);
  if(scale==0) throw new ArgumentException("An all-zero signal cannot inform the choice of regularization.", nameof(training));

  // Level rank, not the held-out fraction of rows, decides the fold: a heavier
  // group must not change which repeat the other groups are trained against.
  int[] rankByRow=[..coordinates.Select(value=> Array.BinarySearch(levels,value))];
  // Folds cycle over sorted distinct b levels, so ranks 0,3,6 share fold 0. Six or more levels
  // leave each fold at least two levels to hold out.
  int[] foldByRow=[..rankByRow.Select(rank=> rank%3)];
  var counts=new int[levels.Length];
  foreach(int rank in rankByRow) counts[rank]++;
  // Each row is weighted by one over the number of rows at its level, so every level adds the same
  // total weight. For example, three repeats at one level each count a third.
  double exposure=signal.Values.Select((value,index)=> Math.Pow(value/scale,2)/counts[rankByRow[index]]).Sum();

  var candidates=new List<LambdaCandidate>();
  // The request's own lambda is tried first, then the fixed grid. Distinct drops a repeated value,
  // so no candidate is scored twice.
  foreach(double candidateLambda in FrozenLambdas.Prepend(training.Plan.Lambda).Distinct())
  {
   double error=0; string status="qualified-inner-solves";
   for(int fold=0;fold<3;fold++)
   {
    cancellationToken.ThrowIfCancellationRequested();
    int[] trainingRows=[..Enumerable.Range(0,coordinates.Length).Where(index=> foldByRow[index]!=fold)];
    var inner=training with {Plan=training.Plan with {Lambda=candidateLambda},
     Data=training.Data with {BValues=[..trainingRows.Select(index=> coordinates[index])],
      Signals=[signal with {Values=[..trainingRows.Select(index=> signal.Values[index])]}]}};
    AnalysisRevision solved;
    // A solver or arithmetic failure on any fold ends that candidate with a recorded status,
    // rather than skipping the fold.
    try{ solved=ScientificEngine.Analyze(inner,cancellationToken); }
    catch(InvalidOperationException){ status="inner-solver-failure"; break; }
    catch(ArithmeticException){ status="inner-arithmetic-failure"; break; }
    if(!solved.Signals[0].Converged){ status="inner-kkt-failed"; break; }
    double[] innerAmplitudes=solved.Signals[0].IntegratedAmplitudes;
    for(int index=0;index<coordinates.Length;index++)
    {
     if(foldByRow[index]!=fold) continue;
     double prediction=0;
     for(int diffusionIndex=0;diffusionIndex<innerAmplitudes.Length;diffusionIndex++)
      prediction+= Math.Exp(-coordinates[index]*solved.DiffusionAxis[diffusionIndex])
       *(innerAmplitudes[diffusionIndex]/scale);
     double residual=signal.Values[index]/scale-prediction;
     error+= residual*residual/counts[rankByRow[index]];
    }
   }
   // The score is a weighted RMS of held-out residuals relative to the weighted energy of the
   // signal. Both use the same per-level weights, and the zero-scale check above keeps the
   // denominator positive.
   double score=Math.Sqrt(error/exposure);
   // A candidate qualifies only when all three folds were solved and its score is finite.
   bool eligible=status=="qualified-inner-solves"&&double.IsFinite(score);
   if(status=="qualified-inner-solves"&&!eligible) status="nonfinite-prediction-score";
   candidates.Add(new LambdaCandidate(candidateLambda,eligible?score:null,eligible,status));
  }
  // OrderBy is stable, so a tie at the minimum keeps the earlier candidate. That is the request's
  // lambda when it tied, then the smaller grid value.
  var chosen=candidates.Where(candidate=>candidate.Eligible)
   .OrderBy(candidate=>candidate.RelativePredictionError).FirstOrDefault();
  if(chosen is null) throw new InvalidOperationException("No candidate qualified on all internal folds; no lambda was proposed.");

  // The evidence status records what the choice rests on: no positive
  // observation, a single qualified candidate, a tie at the minimum score, or
  // only the inner predictive preference. Non-qualifying candidates are
  // excluded from this comparison as well as from the choice.
  var qualifiedScores=candidates.Where(candidate=>candidate.Eligible)
   .Select(candidate=> candidate.RelativePredictionError!.Value).ToArray();
  // The first matching condition wins, so a signal with no positive value is flagged before the
  // comparison of scores.
  string evidence= !signal.Values.Any(value=>value>0) ? "uninformative-no-positive-observation" :
   qualifiedScores.Length==1 ? "only-one-qualified-no-comparison" :
   qualifiedScores.Count(score=> score==chosen.RelativePredictionError)>1 ? "minimum-predictive-score-tied" :
   "inner-predictive-preference-only";
  return new LambdaProposal(Protocol,chosen.Lambda,levels.Length,foldByRow,[..candidates])
  {EvidenceStatus=evidence};
 }
}
