/*
 * Reads, writes and checks batch project documents stored as JSON, with a byte budget on both
 * input and output. Parse and Serialize both run Validate before returning. Validate checks the
 * top-level shape, source-file provenance and the document hash, then every member, reference
 * archive, reference decision and stored run revision in turn. Seal writes DocumentHash by hashing
 * a copy whose hash field is blank, which is the same form Validate recomputes, so any edited
 * document must be resealed before it will validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
namespace PelbeTor.Continuum.Batch;
/// <summary>
/// Every check reports failure by throwing InvalidDataException. The member, window, decision and
/// run validators are public, so parts of a document can be checked on their own.
/// </summary>
public static class BatchProjectCodec {
 /// <summary>
 /// MaximumBytes is 16,777,216 and is compared with the UTF-8 byte count rather than the string
 /// length, so text with multi-byte characters reaches the limit with fewer characters.
 /// </summary>
 public const int MaximumBytes=16*1024*1024,MaximumMembers=64,MaximumRevisions=20;
 /// <summary>Historical fixed Rh convention (T=293 K, η in Pa·s) that BatchFrozenReport prints.</summary>
 public const double YmazPaS=TtmsReferenceService.HistoricalViscosityPaS,YmazTemperatureK=293;
 /// <summary>
 /// The size check runs before deserialization, so oversized input is rejected without being
 /// parsed. A JSON literal null deserializes to null and is rejected as a missing project.
 /// </summary>
 public static BatchProjectDocument Parse(string json){ if(System.Text.Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new InvalidDataException("Batch exceeds 16 MiB compact archive budget.");var value=JsonSerializer.Deserialize<BatchProjectDocument>(json,BatchJson.Options)??throw new InvalidDataException("Missing batch project."); Validate(value); return value; }
 /// <summary>
 /// The output size is checked after serializing, so a valid document whose JSON exceeds the budget
 /// still throws rather than being written.
 /// </summary>
 public static string Serialize(BatchProjectDocument value){Validate(value);string json=JsonSerializer.Serialize(value,BatchJson.Options);if(System.Text.Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new InvalidDataException("Batch exceeds 16 MiB compact archive budget.");return json;}
 /// <summary>
 /// The hash is computed over a copy with DocumentHash set to an empty string, so the stored hash
 /// never covers itself; Validate repeats the same blanking when it checks the hash.
 /// </summary>
 public static BatchProjectDocument Seal(BatchProjectDocument value)=>value with{DocumentHash=""} is var b?value with{DocumentHash=BatchJson.Hash(b)}:value;
 /// <summary>
 /// This first gate requires the exact schema string, a project name of at most 240 characters, 1
 /// to 64 members, at most 20 revisions, at most 8000 source files and no null array entries.
 /// ReferenceArchives may be empty.
 /// </summary>
 public static void Validate(BatchProjectDocument value){ if(value is null||value.Schema!="pelbetor.continuum.batch-project.v1"||string.IsNullOrWhiteSpace(value.ProjectId)||string.IsNullOrWhiteSpace(value.ProjectName)||value.ProjectName.Length>240||value.Members is null||value.Members.Length<1||value.Members.Length>MaximumMembers||value.Members.Any(m=>m is null)||value.ReferenceArchives is null||value.ReferenceArchives.Any(r=>r is null)||value.Revisions is null||value.Revisions.Any(r=>r is null)||value.Revisions.Length>MaximumRevisions||value.SourceFiles is null||value.SourceFiles.Any(s=>s is null)||value.SourceFiles.Length>8000)throw new InvalidDataException("Unsupported or incomplete batch archive.");
  // Each source file needs a non-blank path, a 64-character hex digest and a size from 0 to 256
  // MiB. Paths must be unique ignoring case, so "a.fid" and "A.FID" count as duplicates.
  if(value.SourceFiles.Any(s=>string.IsNullOrWhiteSpace(s.Path)||s.Sha256?.Length!=64||!s.Sha256.All(Uri.IsHexDigit)||s.Bytes<0||s.Bytes>256L*1024*1024)||value.SourceFiles.Select(s=>s.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=value.SourceFiles.Length)throw new InvalidDataException("Invalid or duplicate source-file provenance.");
  // Placed after the shape checks, so a hash mismatch is only reported for structurally complete
  // documents.
  if(value.DocumentHash!=BatchJson.Hash(value with{DocumentHash=""}))throw new InvalidDataException("Batch document hash mismatch.");
  // Member ids are compared case-sensitively, unlike source paths.
  if(value.Members.Select(m=>m.Id).Distinct(StringComparer.Ordinal).Count()!=value.Members.Length)throw new InvalidDataException("Duplicate batch member.");
  foreach(var m in value.Members)ValidateMember(m);
  if(value.ReferenceArchives.Select(r=>r.Id).Distinct(StringComparer.Ordinal).Count()!=value.ReferenceArchives.Length)throw new InvalidDataException("Duplicate reference archive.");
  foreach(var r in value.ReferenceArchives)TtmsReferenceService.ValidateArchive(r);
  // Decisions are checked only after every archive has passed its own validation, because
  // ValidateDecision resolves archives by id.
  foreach(var m in value.Members)ValidateDecision(m,value.ReferenceArchives);
  var revisionIds=new HashSet<string>(StringComparer.Ordinal); foreach(var r in value.Revisions){if(!revisionIds.Add(r.Id))throw new InvalidDataException("Duplicate batch revision.");ValidateRun(r);}
  // With no revisions, ActiveRevisionId must be null; otherwise it must name one of the listed
  // revisions.
  if(value.Revisions.Length==0?value.ActiveRevisionId is not null:value.ActiveRevisionId is null||!revisionIds.Contains(value.ActiveRevisionId))throw new InvalidDataException("Invalid active batch revision.");
 }
 /// <summary>
 /// n is the experiment count, capped at 512. BValues, TemperaturesK and each of up to 16 signals
 /// must have exactly n finite values, and b-values and temperatures cannot be negative. Windows
 /// pair with signals by position: index i must share the Id and have Ppm exactly equal to
 /// CenterPpm. The TTMS proposal is only checked when present.
 /// </summary>
 public static void ValidateMember(BatchMember m){if(m is null||string.IsNullOrWhiteSpace(m.Id)||string.IsNullOrWhiteSpace(m.SampleId)||string.IsNullOrWhiteSpace(m.DatasetId)||m.ProcessNumber<1||m.SourceHash?.Length!=64||m.Experiments is null||m.AcquisitionExperiments is null||m.RowLabels is null||m.BValues is null||m.TemperaturesK is null||m.Signals is null||m.Signals.Any(s=>s is null)||m.SignalWindows is null||m.SignalWindows.Any(w=>w is null)||m.ImportDiagnostics is null||m.ImportDiagnostics.Any(d=>d is null)||m.ReferenceDecision is null||m.DataKind is null) throw new InvalidDataException("Incomplete batch member metadata."); int n=m.Experiments.Length;if(n>512||m.BValues.Length!=n||m.TemperaturesK.Length!=n||m.BValues.Any(v=>!double.IsFinite(v)||v<0)||m.TemperaturesK.Any(v=>!double.IsFinite(v)||v<0)||m.Signals.Length>16||m.Signals.Any(s=>s.Values is null||s.Values.Length!=n||s.Values.Any(v=>!double.IsFinite(v))))throw new InvalidDataException("Inconsistent batch observation arrays.");if(m.SignalWindows.Length!=m.Signals.Length||m.Signals.Select(s=>s.Id).Distinct().Count()!=m.Signals.Length)throw new InvalidDataException("Signal window and extracted signal mismatch.");foreach(var w in m.SignalWindows)ValidateWindow(w);for(int i=0;i<m.Signals.Length;i++)if(m.Signals[i].Id!=m.SignalWindows[i].Id||m.Signals[i].Ppm!=m.SignalWindows[i].CenterPpm)throw new InvalidDataException("Extracted signal identity/ppm differs from its declared window.");var p=m.TtmsProposal;if(p is not null)TtmsReferenceService.ValidateProposal(p,m);}
 /// <summary>
 /// HalfWidthPpm must lie in (0,1], so a window spans at most 2 ppm.
 /// </summary>
 public static void ValidateWindow(SignalWindow w){ if(w is null||string.IsNullOrWhiteSpace(w.Id)||w.Id.Length>200||!double.IsFinite(w.CenterPpm)||!double.IsFinite(w.HalfWidthPpm)||w.HalfWidthPpm<=0||w.HalfWidthPpm>1)throw new InvalidDataException("Invalid explicit ppm window."); }
 /// <summary>
 /// A "pending" decision must be unconfirmed and skips all later checks. Every other mode needs
 /// confirmation, an actor, a reason of at least 10 characters, a timestamp and a hash matching the
 /// decision with DecisionHash blanked. "manual" also needs a factor in (0,100]. "local" must come
 /// from an archive for this same ramp and raw source hash, while "transferred" must come from a
 /// different ramp. "none" needs only the common checks.
 /// </summary>
 public static void ValidateDecision(BatchMember member,IEnumerable<AcceptedTtmsReference> references){var d=member.ReferenceDecision;if(d.Mode=="pending"){if(d.Confirmed)throw new InvalidDataException("Pending reference cannot be confirmed.");return;}if((d.Mode!="local"&&d.Mode!="transferred"&&d.Mode!="manual"&&d.Mode!="none")||!d.Confirmed||string.IsNullOrWhiteSpace(d.Actor)||string.IsNullOrWhiteSpace(d.Reason)||d.Reason.Length<10||d.ConfirmedUtc==default||d.DecisionHash!=BatchJson.Hash(d with{DecisionHash=""}))throw new InvalidDataException("Reference decision is unconfirmed or changed.");if(d.Mode=="manual"&&(!d.ManualFactor.HasValue||!double.IsFinite(d.ManualFactor.Value)||d.ManualFactor.Value<=0||d.ManualFactor.Value>100))throw new InvalidDataException("Manual factor outside the supported explicit budget (0,100].");if(d.Mode is "local" or "transferred"){var r=references.SingleOrDefault(x=>x.Id==d.SourceReferenceId)??throw new InvalidDataException("Accepted local reference source missing.");TtmsReferenceService.ValidateCompatibility(r,member);if(d.Mode=="local"&&r.RampId!=member.Id)throw new InvalidDataException("Local factor belongs to a different ramp.");if(d.Mode=="local"&&r.SourceHash!=member.SourceHash)throw new InvalidDataException("Local reference raw source hash changed.");if(d.Mode=="transferred"&&r.RampId==member.Id)throw new InvalidDataException("Self-transfer is not a local reference decision.");}}
 /// <summary>
 /// Each stored result is checked against the run's own archives and plan, not the document's.
 /// Non-completed results must carry no solution. Completed results must match the plan hash and
 /// signals, and the correction is recomputed and compared by hash. Corrected axes must equal the
 /// measured values times TotalFactor exactly, element by element, so storing any other rounding
 /// fails. The run hash is checked last, over the results that passed.
 /// </summary>
 public static void ValidateRun(BatchRunRevision run){ if(run is null||run.Schema!="pelbetor.continuum.batch-run.v1"||string.IsNullOrWhiteSpace(run.Id)||run.CreatedUtc==default||run.Plan is null||run.Results is null||run.Results.Any(r=>r is null)||run.ReferenceArchives is null||run.ReferenceArchives.Any(r=>r is null)||run.SelectedMemberIds is null||run.Results.Length!=run.SelectedMemberIds.Length||run.Results.Select(r=>r.MemberId).Distinct().Count()!=run.Results.Length)throw new InvalidDataException("Invalid batch revision shape."); foreach(var r in run.ReferenceArchives)TtmsReferenceService.ValidateArchive(r); foreach(var result in run.Results){if(result.Diagnostics is null||result.Diagnostics.Any(d=>d is null)||result.CorrectedDiffusionAxis is null||result.CorrectedCellEdges is null||result.Signals is null||result.Signals.Any(s=>s is null))throw new InvalidDataException("Incomplete stored member result.");ValidateMember(result.Member);ValidateDecision(result.Member,run.ReferenceArchives);if(result.MemberId!=result.Member.Id||!run.SelectedMemberIds.Contains(result.MemberId)||result.Status is not "completed" and not "blocked" and not "failed" and not "cancelled")throw new InvalidDataException("Invalid batch member result state.");if(result.Status!="completed"){if(result.MeasuredRevision is not null||result.Correction is not null||result.CorrectedDiffusionAxis.Length!=0||result.CorrectedCellEdges.Length!=0||result.Signals.Length!=0)throw new InvalidDataException("Blocked/cancelled result contains a scientific solution.");continue;}var revision=result.MeasuredRevision??throw new InvalidDataException("Measured revision missing.");ScientificEngine.VerifyRevision(revision);if(revision.PlanHash!=ScientificEngine.ComputePlanHash(run.Plan)||BatchJson.Hash(revision.Request.Data.Signals)!=BatchJson.Hash(result.Member.Signals))throw new InvalidDataException("Measured revision recipe or signed observations differ from this batch member.");var expected=TtmsReferenceService.ResolveCorrection(result.Member,run.ReferenceArchives);if(BatchJson.Hash(expected)!=BatchJson.Hash(result.Correction))throw new InvalidDataException("Stored correction differs from its archived decision.");if(!revision.Request.Data.BValues.SequenceEqual(result.Member.BValues)||!revision.DiffusionAxis.Select(d=>d*expected.TotalFactor).SequenceEqual(result.CorrectedDiffusionAxis)||!revision.CellEdges.Select(d=>d*expected.TotalFactor).SequenceEqual(result.CorrectedCellEdges))throw new InvalidDataException("Corrected full axis is not measured axis times fRef*fT exactly once.");if(BatchJson.Hash(BatchWorkspaceService.CorrectedDescriptors(revision,expected))!=BatchJson.Hash(result.Signals))throw new InvalidDataException("Corrected descriptors differ from archived measured coordinates.");}if(run.ScientificHash!=ScientificHash(run))throw new InvalidDataException("Batch scientific hash mismatch."); }
 /// <summary>
 /// The plan's Mode is blanked, so runs differing only in Mode hash alike. The run's id, creation
 /// time, selected ids and archives are left out, while per-result data, the revision's scientific
 /// hash, correction values and corrected outputs are included.
 /// </summary>
 public static string ScientificHash(BatchRunRevision run)=>BatchJson.Hash(new{run.Schema,Plan=run.Plan with{Mode=""},Results=run.Results.Select(r=>new{r.MemberId,r.Status,r.Member.SourceHash,r.Member.BValues,r.Member.TemperaturesK,r.Member.SignalWindows,r.Member.Signals,r.Member.SignalWindowsReviewed,ScientificHash=r.MeasuredRevision?.ScientificHash,Correction=r.Correction is null?null:new{r.Correction.Protocol,r.Correction.ReferenceMode,r.Correction.ReferenceFactor,r.Correction.TemperatureK,r.Correction.TemperatureFactor,r.Correction.TotalFactor,r.Correction.ReferenceTemperatureK},r.CorrectedDiffusionAxis,r.CorrectedCellEdges,CorrectedSignals=r.Signals,r.Diagnostics}).ToArray()});
}
