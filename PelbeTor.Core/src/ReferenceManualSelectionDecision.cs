/*
 * Holds a confirmed manual choice of reference experiments and checks that it still stands.
 * Validate checks the record on its own: the format tag, accepted evidence that matches its ids
 * and input hash, distinct ids, the note, a UTC time, hex hashes and recomputed hashes.
 * ValidateBinding then ties the record to review data and reruns the assessment.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
namespace PelbeTor.Core;
public sealed record ReferenceManualSelectionDecision
{
 /// <summary>
 /// Version defaults to this tag, and Validate rejects any other value.
 /// </summary>
 const string Format = "reference-points-manual-v1";
 public string Version { get; init; } = Format;
 public string InputSha256 { get; init; } = "";
 public string InputSetSha256 { get; init; } = "";
 public string BaseFootprintSha256 { get; init; } = "";
 public int[] SelectedExperimentIds { get; init; } = Array.Empty<int>();
 public string Note { get; init; } = "";
 public DateTimeOffset ConfirmedUtc { get; init; }
 public ReferenceManualPointSelectionEvidence Evidence { get; init; } = new();
 public string DecisionSha256 { get; init; } = "";
 public void Validate()
 {
  Evidence.Policy.Validate();
  // For example, a note of "  ok done  " trims to 7 characters and fails. A time at +02:00 also
  // fails, even for the same instant. Each hash must be exactly 64 hex digits.
  if (Version!=Format||Evidence is not { Accepted:true }||Evidence.Version!=Version||!SelectedExperimentIds.AsSpan().SequenceEqual(Evidence.SelectedExperimentIds)||SelectedExperimentIds.Distinct().Count()!=SelectedExperimentIds.Length||Note.Trim().Length<10||Note.Length>4000||ConfirmedUtc==default||ConfirmedUtc.Offset!=TimeSpan.Zero||InputSha256!=Evidence.InputSha256||new[]{InputSha256,InputSetSha256,BaseFootprintSha256,DecisionSha256}.Any(v=>v.Length!=64||!v.All(Uri.IsHexDigit))||Evidence.EvidenceSha256!=ReferenceManualPointSelection.EvidenceHash(Evidence)||DecisionSha256!=ReferenceManualPointSelection.DecisionHash(this))
   throw new InvalidDataException("Manual reference decision is incomplete, rejected, changed or not explicitly confirmed.");
 }
 public void ValidateBinding(ReferenceAttenuationReviewData data,CancellationToken ct=default,bool verifyInputFiles=true)
 {
  // Self-checks run first, so the binding below never compares against a malformed record.
  Validate();data.Validate();ct.ThrowIfCancellationRequested();
  if(InputSha256!=data.InputSha256||InputSetSha256!=data.InputSetSha256||BaseFootprintSha256!=data.FootprintSha256) throw new InvalidDataException("Manual reference confirmation belongs to different inputs, window or ramp; review this ramp again.");
  if(verifyInputFiles) SharedReferenceAttenuation.VerifyInputs(data.InputHashes,ct);
  // The assessment reruns with the evidence's own note, so its hash matches only if the data, ids
  // and criteria reproduce.
  var fresh=ReferenceManualPointSelection.Assess(data,SelectedExperimentIds,Evidence.Note,ct);
  if(!fresh.Accepted||fresh.EvidenceSha256!=Evidence.EvidenceSha256)
   throw new InvalidDataException("Manual reference decision does not reproduce its original observations, mask and unchanged acceptance criteria.");
 }
 public void ValidateArchiveBinding(ReferenceAttenuationReviewData data) =>
  ArchivedReferenceValidation.Manual(this,data);
}
