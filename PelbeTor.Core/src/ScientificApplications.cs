/*
 * Keeps an append-only ledger of decisions that apply or withdraw accepted scientific review
 * results at a destination: a local signal, a local map or a report. Each entry is sealed with a
 * hash of its own fields. Validate replays the whole history in order, checks each entry against
 * its review, and chains it to the latest entry of its group. Append and Withdraw check the
 * existing history, build one new linked and sealed entry, recheck the extended history and return
 * the entry without storing it. Active returns each group's last entry when it is an apply that
 * still holds for the current context.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
namespace PelbeTor.Core; public sealed record ScientificReviewApplication{public const string CurrentSchema="pelbetor.scientific-review-application.v1";public string Schema{get;init;}=CurrentSchema;public string Id{get;init;}=Guid.NewGuid().ToString("N");public string ReviewId{get;init;}="";public string Kind{get;init;}="";public string ResultHash{get;init;}="";public string AcquisitionFingerprint{get;init;}="";public string SourceFingerprint{get;init;}="";public string? OriginalContentHash{get;init;}public string Target{get;init;}="local-signal";public string TargetFingerprint{get;init;}="";public string Operation{get;init;}="apply";public string? PreviousId{get;init;}public DateTimeOffset CreatedUtc{get;init;}=DateTimeOffset.UtcNow;public string ReviewerNote{get;init;}="";public string IntegrityHash{get;init;}="";public string ContentHash()=>ScientificReliability.Hash(new{Schema,Id,ReviewId,Kind,ResultHash,AcquisitionFingerprint,SourceFingerprint,OriginalContentHash,Target,TargetFingerprint,Operation,PreviousId,CreatedUtc,ReviewerNote});}
public static class ScientificReviewApplications
{
 /// <summary>
 /// Needs exactly 64 hex digits of either case; \A and \z anchor the whole string, so a trailing
 /// newline fails.
 /// </summary>
 static bool Hash(string? value)=>value is not null&&Regex.IsMatch(value,@"\A[0-9A-Fa-f]{64}\z");
 /// <summary>
 /// Chain key: entries with the same acquisition, target, target fingerprint and kind form one
 /// chain, so a later review of that kind at that destination supersedes the earlier one.
 /// </summary>
 static string Group(ScientificReviewApplication a)=>a.AcquisitionFingerprint+"/"+a.Target+"/"+a.TargetFingerprint+"/"+a.Kind;
 /// <summary>
 /// Checks a single entry alone: id and hash formats, the allowed operation and target values, a
 /// set creation time, and a note of 15 to 10,000 characters. IntegrityHash must equal the
 /// recomputed ContentHash, which leaves IntegrityHash itself out, so a field edited after sealing
 /// throws.
 /// </summary>
 internal static void ValidateEnvelope(ScientificReviewApplication a){
  if(a is null||a.Schema!=ScientificReviewApplication.CurrentSchema||!Guid.TryParseExact(a.Id,"N",out _)||!Guid.TryParseExact(a.ReviewId,"N",out _)||!Hash(a.IntegrityHash)||a.IntegrityHash!=a.ContentHash()||!Hash(a.ResultHash)||!Hash(a.AcquisitionFingerprint)||!Hash(a.SourceFingerprint)||!Hash(a.TargetFingerprint)||a.OriginalContentHash!=null&&!Hash(a.OriginalContentHash)||a.PreviousId!=null&&!Guid.TryParseExact(a.PreviousId,"N",out _)||a.Operation is not "apply" and not "withdraw"||a.Target is not "local-signal" and not "map-local" and not "report"||a.CreatedUtc==default||string.IsNullOrWhiteSpace(a.ReviewerNote)||a.ReviewerNote.Trim().Length<15||a.ReviewerNote.Length>10000)throw new InvalidDataException("Invalid scientific application envelope or integrity.");
 }
 /// <summary>
 /// Validate on the review runs first and throws on a malformed review. The review must be
 /// accepted, real and of a permitted kind, and the context must be a hash equal to its acquisition
 /// fingerprint. Non-report targets also need signal scope with a snapshot. A null content hash
 /// skips the original-content match.
 /// </summary>
 public static bool CanApply(ScientificReviewRecord review,string currentContext,string target,string? currentOriginalContentHash=null){
  review.Validate();
  bool method=review.IsAccepted&&!review.Synthetic&&!review.IsIndependentDesignSimulation&&!review.IsIndependentSampleStudy&&!review.Kind.StartsWith("spectral-mn-",StringComparison.Ordinal)&&review.Kind is not "exchange-replay" and not "scientific-benchmark" and not "resolution-benchmark" and not "uncertainty-coverage" and not "joint-reconstruction-pilot",basis=Hash(currentContext)&&review.AcquisitionFingerprint==currentContext,destination=target is "report" or "local-signal" or "map-local";
  return method&&basis&&destination&&(target=="report"||review.SourceScope=="signal"&&review.SignalSnapshot is not null)&&(currentOriginalContentHash==null||(Hash(currentOriginalContentHash)&&review.OriginalContentHash!=null&&string.Equals(review.OriginalContentHash,currentOriginalContentHash,StringComparison.OrdinalIgnoreCase)));
 }
 public static void Validate(IEnumerable<ScientificReviewApplication> applications,IEnumerable<ScientificReviewRecord> reviews)
 {
  if(applications is null||reviews is null)throw new InvalidDataException("Missing scientific application history or reviews.");
  // Inputs are materialized once so every pass sees the same items. ToDictionary throws on
  // duplicate review ids. active maps each group key to the latest entry seen so far.
  var apps=applications.ToArray();var reviewsArr=reviews.ToArray();ScientificReviewReporting.Validate(reviewsArr);if(apps.Length>100_000)throw new InvalidDataException("Scientific application history exceeds the bounded ledger.");var byId=reviewsArr.ToDictionary(r=>r.Id,StringComparer.Ordinal);HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal),identities=new HashSet<string>(StringComparer.Ordinal);var active=new Dictionary<string,ScientificReviewApplication>(StringComparer.Ordinal);
  foreach(var a in apps){
   ValidateEnvelope(a);
   // Ids must be unique and the review must exist. The lifted comparison is false when AcceptedUtc
   // is null, so that time check only applies to acceptances that carry a time. Copied fields must
   // equal the review's. The target fingerprint is the acquisition fingerprint for report,
   // otherwise the source fingerprint.
   if(a is null||a.Schema!=ScientificReviewApplication.CurrentSchema||!Guid.TryParseExact(a.Id,"N",out _)||!ids.Add(a.Id)||!byId.TryGetValue(a.ReviewId,out var review)||!Hash(a.IntegrityHash)||a.IntegrityHash!=a.ContentHash()||a.CreatedUtc<review.Acceptance?.AcceptedUtc||string.IsNullOrWhiteSpace(a.ReviewerNote)||a.ReviewerNote.Trim().Length<15||a.ReviewerNote.Length>10_000||a.Operation is not "apply" and not "withdraw"||!CanApply(review,a.AcquisitionFingerprint,a.Target)||a.Kind!=review.Kind||a.ResultHash!=review.ResultHash||a.SourceFingerprint!=review.SourceFingerprint||a.OriginalContentHash!=review.OriginalContentHash||a.TargetFingerprint!=(a.Target=="report"?a.AcquisitionFingerprint:review.SourceFingerprint))throw new InvalidDataException("Invalid scientific application identity, integrity, source, acceptance or destination.");
   // PreviousId must name the group's latest entry, or be null for the first one, and time must
   // not run backward. Example: apply A, then apply B with PreviousId A; a withdraw must then
   // point at B and share B's review id. Numerical evidence is checked once per review.
   string key=Group(a);active.TryGetValue(key,out var prior);if(a.PreviousId!=prior?.Id||(prior!=null&&a.CreatedUtc<prior.CreatedUtc)||(a.Operation=="withdraw"&&(prior==null||prior.Operation!="apply"||prior.ReviewId!=a.ReviewId)))throw new InvalidDataException("Scientific application chain was reordered, rebound or withdrawn without an active application.");active[key]=a;if(identities.Add(review.Id))ScientificWorkflowPresentation.ValidateNumericalEvidence(review);
  }
 }
 public static ScientificReviewApplication Append(IEnumerable<ScientificReviewApplication> existing,IEnumerable<ScientificReviewRecord> reviews,ScientificReviewRecord review,string currentContext,string target,string note,string? currentOriginalContentHash=null,CancellationToken ct=default)
 {
  // The review must equal a retained one by full hash, not only by id, so an altered copy is
  // refused. CreatedUtc is clamped to no earlier than the group's current entry, so clock skew
  // cannot break the ordering rule. The hash is computed after every other field is set.
  ct.ThrowIfCancellationRequested();var apps=existing.ToArray();var arr=reviews.ToArray();Validate(apps,arr);if(!arr.Any(r=>r.Id==review.Id&&ScientificReliability.Hash(r)==ScientificReliability.Hash(review))||!CanApply(review,currentContext,target,currentOriginalContentHash))throw new InvalidOperationException("Only an exact retained accepted non-synthetic review of this context can be explicitly applied; local supplements never replace a map.");ScientificWorkflowPresentation.ValidateNumericalEvidence(review);var a=new ScientificReviewApplication{ReviewId=review.Id,Kind=review.Kind,ResultHash=review.ResultHash,AcquisitionFingerprint=currentContext,SourceFingerprint=review.SourceFingerprint,OriginalContentHash=review.OriginalContentHash,Target=target,TargetFingerprint=target=="report"?currentContext:review.SourceFingerprint,ReviewerNote=note?.Trim()??""};var current=apps.LastOrDefault(p=>Group(p)==Group(a));if(current?.Operation=="apply"&&current.ReviewId==review.Id)throw new InvalidOperationException("This exact supplement is already applied to this destination.");a=a with{PreviousId=current?.Id,CreatedUtc=current!=null&&DateTimeOffset.UtcNow<current.CreatedUtc?current.CreatedUtc:DateTimeOffset.UtcNow};a=a with{IntegrityHash=a.ContentHash()};Validate(apps.Append(a),arr);ct.ThrowIfCancellationRequested();return a;}
 public static ScientificReviewApplication Withdraw(IEnumerable<ScientificReviewApplication> existing,IEnumerable<ScientificReviewRecord> reviews,string applicationId,string note,CancellationToken ct=default)
 {
  // The withdraw copies the applied entry under a new id, so its review-bound fields still match.
  // Only the group's last entry, and only if it is an apply, can be withdrawn.
  ct.ThrowIfCancellationRequested();var apps=existing.ToArray();var arr=reviews.ToArray();Validate(apps,arr);var prior=apps.SingleOrDefault(a=>a.Id==applicationId)??throw new InvalidOperationException("Application not found.");if(prior.Operation!="apply"||apps.Last(a=>Group(a)==Group(prior)).Id!=prior.Id)throw new InvalidOperationException("Only a current applied decision can be withdrawn; the previous review remains accessible.");var a=prior with{Id=Guid.NewGuid().ToString("N"),Operation="withdraw",PreviousId=prior.Id,CreatedUtc=DateTimeOffset.UtcNow<prior.CreatedUtc?prior.CreatedUtc:DateTimeOffset.UtcNow,ReviewerNote=note?.Trim()??"",IntegrityHash=""};a=a with{IntegrityHash=a.ContentHash()};Validate(apps.Append(a),arr);ct.ThrowIfCancellationRequested();return a;
 }
 /// <summary>
 /// byReview lookups cannot miss, because Validate has already required every ReviewId to exist.
 /// CanApply is rerun with the current context and content hash, so entries for another acquisition
 /// or changed content drop out.
 /// </summary>
 public static ScientificReviewApplication[] Active(IEnumerable<ScientificReviewApplication> applications,IEnumerable<ScientificReviewRecord> reviews,string currentContext,string? currentOriginalContentHash=null,string? target=null){var apps=applications.ToArray();var arr=reviews.ToArray();Validate(apps,arr);var byReview=arr.ToDictionary(r=>r.Id);return apps.GroupBy(Group).Select(g=>g.Last()).Where(a=>a.Operation=="apply"&&(target==null||a.Target==target)&&CanApply(byReview[a.ReviewId],currentContext,a.Target,currentOriginalContentHash)).ToArray();}
}
public static partial class ScientificReviewProvenance
{
 /// <summary>
 /// True only for an accepted, real review with an original content hash whose acquisition matches
 /// the project's resin context and whose hash equals the run's, ignoring case. It is false when no
 /// run hash is obtained.
 /// </summary>
 public static bool MatchesRun(ScientificReviewRecord review,AnalysisProject project,RunRecord run)
 {
  review.Validate();
  return review.IsAccepted&&!review.Synthetic&&review.OriginalContentHash!=null&&review.AcquisitionFingerprint==ScientificReviewReporting.ResinContext(project)
   &&TryRunContentHash(run,out var current)&&string.Equals(review.OriginalContentHash,current,StringComparison.OrdinalIgnoreCase);
 }
 static bool IsHash(string? value)=>value!=null&&Regex.IsMatch(value,@"\A[0-9A-Fa-f]{64}\z",RegexOptions.CultureInvariant);
}
/// <summary>
/// AcceptedUtc is the earliest creation time that Validate allows for an application of the review.
/// </summary>
public sealed record ScientificReviewAcceptance(DateTimeOffset AcceptedUtc,string ReviewerNote);
