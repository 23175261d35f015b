/*
 * Fits one zero-offset exponential decay to signed intensities measured at several b values, and
 * seals the result in a record whose hashes cover both the inputs and the record itself. Fit
 * checks the inputs, applies noise and attenuation gates, calls NativeScience.Fit and then rejects
 * fits that are non-finite or imprecise. Validate recomputes each stored count and hash from the
 * arrays it is given, refits, and compares the two fits within fixed tolerances.
 */
using System.Runtime.InteropServices;
namespace PelbeTor.Core;
public sealed record SharedMonoFitResult(string Schema,string Protocol,double SigmaProxy,
 int ObservationCount,int DistinctBLevels,int PointsAboveThreeSigma,string BSiSha256,
 string SignalSha256,MonoFit Fit,string EvidenceSha256)
{ public string Model=>"I=A*exp(-b*D); A>=0; D>0; offset=0; equal intensity weights; all signed points";
  public string Units=>"b:s/m^2; D and conditional SE:10^-9 m^2/s"; public string NoiseCompatibility=>
 "unknown; original-one-point operational sigma proxy, no regional square-root reduction";
  public string PrecisionScope=>
 "conditional Jacobian residual covariance, n-2 degrees of freedom; not total experimental uncertainty"; }
/// <summary>Exact common grid-free fitter for multi-b DOSY. No baseline, imag, peak removal or refitting.</summary>
public static class SharedMonoFitPolicy
{ public const string Protocol="signed-nonlinear-zero-offset-equal-weight-all-v1",Schema="pelbetor.shared-mono-fit.v1";
  public const double RelativeComparisonTolerance=1e-12,AbsoluteComparisonTolerance=1e-12;
  public static SharedMonoFitResult Fit(double[] bSi,double[] signal,double sigmaProxy,CancellationToken ct=default)
  { ct.ThrowIfCancellationRequested();RequireInputs(bSi,signal,sigmaProxy);
    // The count uses a strict greater-than, so a point exactly at 3 sigma does not count; with
    // sigma 1 the gate needs at least four points above 3 and a maximum of at least 10.
    int distinct=bSi.Distinct().Count(),above=signal.Count(y=>y>3*sigmaProxy);double max=signal.Max(),span=max-signal.Min();
    if(above<4||max<10*sigmaProxy)throw new InvalidOperationException("Common mono fit requires at least four original points above 3 sigma and a maximum at least 10 sigma. No points are removed or substituted.");
    // The required span grows with the signal: for max 100 and sigma 1 it is max(10, 5) = 10, and
    // for max 1000 it is max(10, 50) = 50.
    if(span<Math.Max(10*sigmaProxy,.05*max))
      throw new InvalidOperationException("Common mono fit has insufficient observed attenuation: require span at least max(10 sigma,5% of maximum). No flat-curve D is forced.");
    // b is scaled by 1e-9 before fitting, so the fitted decay comes out in the 10^-9 m^2/s units
    // given by the result's Units text.
    MonoFit fit=NativeScience.Fit(bSi.Select(b=>b*1e-9).ToArray(),signal,true);ct.ThrowIfCancellationRequested();
    if(!double.IsFinite(fit.Decay)||fit.Decay<=0||!double.IsFinite(fit.DecaySE)||fit.DecaySE<0||!double.IsFinite(fit.R2)||
       fit.Prediction.Length!=signal.Length||fit.Prediction.Any(p=>!double.IsFinite(p)))
      throw new InvalidOperationException("Common mono fit requires finite positive D, finite nonnegative conditional SE, finite intensity R-squared and a complete prediction.");
    // Relative precision gate: D = 2 with SE 1.2 gives 0.6, which is rejected, while SE 1.0 gives
    // exactly 0.5, which passes.
    if(fit.DecaySE/fit.Decay>.5)throw new InvalidOperationException("Common mono fit conditional SE/D exceeds 0.5. This guard is not relaxed to obtain a saved result.");
    // The draft is built with an empty evidence hash so that EvidenceHash hashes the same
    // blank-field form that Validate recomputes later.
    var draft=new SharedMonoFitResult(Schema,Protocol,sigmaProxy,signal.Length,distinct,above,Hash(bSi),Hash(signal),fit,"");
    return draft with{EvidenceSha256=EvidenceHash(draft)}; }
  public static void Validate(SharedMonoFitResult evidence,double[] bSi,double[] signal,CancellationToken ct=default)
  { ArgumentNullException.ThrowIfNull(evidence);RequireInputs(bSi,signal,evidence.SigmaProxy);
    if(evidence.Schema!=Schema||evidence.Protocol!=Protocol||evidence.ObservationCount!=signal.Length||
       evidence.DistinctBLevels!=bSi.Distinct().Count()||evidence.PointsAboveThreeSigma!=signal.Count(y=>y>3*evidence.SigmaProxy)||
       evidence.BSiSha256!=Hash(bSi)||evidence.SignalSha256!=Hash(signal)||evidence.EvidenceSha256!=EvidenceHash(evidence)||evidence.Fit is null)
      throw new System.IO.InvalidDataException("Common mono evidence has an unknown protocol or changed signed observations, encoding, policy or content hash.");
    // Matching hashes alone are not accepted; the fit is rerun, and any gate in Fit can still
    // throw here.
    SharedMonoFitResult rebuilt=Fit(bSi,signal,evidence.SigmaProxy,ct);RequireSameFit(evidence.Fit,rebuilt.Fit,
      "Common mono result does not reproduce its original signed observations.");}
  static void RequireInputs(double[] bSi,double[] signal,double sigma)
  { if(bSi is null||signal is null||signal.Length<4||bSi.Length!=signal.Length||bSi.Any(b=>!double.IsFinite(b)||b<0)||
       bSi.Distinct().Count()<3||signal.Any(y=>!double.IsFinite(y))||!double.IsFinite(sigma)||sigma<=0)
      throw new ArgumentException("Common mono fitting requires complete finite signed observations, at least four rows and three distinct nonnegative finite b levels, and a positive finite original-one-point sigma proxy.");}
  /// <summary>
  /// Decay and its SE are compared relative to their size, while R-squared and each prediction are
  /// compared with an absolute tolerance of 1e-12.
  /// </summary>
  internal static void RequireSameFit(MonoFit actual,MonoFit expected,string message)
  { if(actual is null||expected is null||!NearRelative(actual.Decay,expected.Decay)||!NearRelative(actual.DecaySE,expected.DecaySE)||!NearAbsolute(actual.R2,expected.R2)||
       actual.Prediction is null||expected.Prediction is null||actual.Prediction.Length!=expected.Prediction.Length||
       actual.Prediction.Where((v,i)=>!NearAbsolute(v,expected.Prediction[i])).Any())throw new System.IO.InvalidDataException(message);}
  /// <summary>
  /// The exact-equality branch accepts two zeros, where the relative bound would otherwise be zero;
  /// any non-finite value fails.
  /// </summary>
  internal static bool NearRelative(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&(a==b||Math.Abs(a-b)<=RelativeComparisonTolerance*Math.Max(Math.Abs(a),Math.Abs(b)));
  internal static bool NearAbsolute(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=AbsoluteComparisonTolerance;
  /// <summary>
  /// Hashes depend on JSON serialization under NativeAnalysisService.StateOptions, so changing
  /// those options changes every stored hash.
  /// </summary>
  internal static string Hash<T>(T value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value,NativeAnalysisService.StateOptions)));
  static string EvidenceHash(SharedMonoFitResult result)=>Hash(result with{EvidenceSha256=""});
}
/// <summary>
/// Links a mono-fit result to a pinned parent state and run, together with the peak and the
/// one-based original point it concerns.
/// </summary>
public sealed record NativeMonoRevisionEvidence(string Schema,string Protocol,string ParentStateSha256,Guid ParentRunId,string Authorization,
 int PeakNumber,int OriginalPointIndexOneBased,string Label,string Suffix,double Ppm,string InvariantStateSha256,string ReferenceContextSha256,
 string PhysicalBResolution,SharedMonoFitResult Result,string EvidenceSha256)
{ public string Scope=>"mono-only derivative of pinned parent; no new TTMS result, ILT, map, component acceptance or experimental validation"; }
