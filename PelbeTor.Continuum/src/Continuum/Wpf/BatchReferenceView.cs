/*
 * Decides which archived local TTMS references fit a batch member, and classifies the state of
 * each member's proposal. IsCompatibleLocalSource is the shared gate that every other method
 * filters through. Where a reference must belong to the member itself, the other methods also
 * require a matching ramp id, source hash and evidence hash. TransferScope builds a deterministic
 * text key from a source and its chosen targets.
 */
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Wpf;

public static class BatchReferenceView
{
    public enum ProposalState { Missing, NotAdmissible, NewUnconfirmed, Archived, ActiveArchivedLocal }

    /// <summary>
    /// The source must carry this exact schema string, a confirmed identity, an accepted proposal,
    /// a non-default confirmation time, an archive hash and a finite positive factor. After that,
    /// all eight identity fields must equal the target's. The blank checks on SampleId and
    /// DatasetId stop two empty ids from counting as a match. A null target gives false.
    /// </summary>
    public static bool IsCompatibleLocalSource(AcceptedTtmsReference source, BatchMember target) =>
        target is not null
        && source.Schema == "pelbetor.continuum.local-ttms.v1"
        && source.IdentityConfirmed
        && source.Proposal is { Accepted: true }
        && source.ConfirmedUtc != default
        && !string.IsNullOrWhiteSpace(source.ArchiveHash)
        && double.IsFinite(source.ReferenceFactor) && source.ReferenceFactor > 0
        && !string.IsNullOrWhiteSpace(source.SampleId)
        && !string.IsNullOrWhiteSpace(source.DatasetId)
        && source.SampleId == target.SampleId && source.DatasetId == target.DatasetId
        && source.ProcessNumber == target.ProcessNumber && source.Solvent == target.Solvent
        && source.Probe == target.Probe && source.CalibrationId == target.CalibrationId
        && source.EncodingProtocol == target.EncodingProtocol && source.DataKind == target.DataKind;

    public static AcceptedTtmsReference[] CompatibleSources(
        IEnumerable<AcceptedTtmsReference> sources, BatchMember selected) =>
        sources.Where(source => IsCompatibleLocalSource(source, selected)).ToArray();

    /// <summary>
    /// Ids are matched ordinally and case-sensitively. A compatible member that is not among
    /// selectedIds is dropped, and so is the member whose Id equals the source's RampId, so a
    /// reference is never transferred back onto its own ramp.
    /// </summary>
    public static BatchMember[] TransferTargets(
        AcceptedTtmsReference source, IEnumerable<BatchMember> members, IEnumerable<string> selectedIds)
    {
        var selected = selectedIds.ToHashSet(StringComparer.Ordinal);
        return members
            .Where(target => selected.Contains(target.Id)
                && target.Id != source.RampId && IsCompatibleLocalSource(source, target))
            .ToArray();
    }

    /// <summary>
    /// A match needs an accepted proposal with a non-blank evidence hash. When several archived
    /// references match, LastOrDefault returns the last one in enumeration order.
    /// </summary>
    public static AcceptedTtmsReference? MatchingCurrentProposal(
        BatchMember member, IEnumerable<AcceptedTtmsReference> sources) =>
        member?.TtmsProposal is { Accepted: true } proposal && !string.IsNullOrWhiteSpace(proposal.EvidenceHash)
            ? sources.LastOrDefault(source => IsCompatibleLocalSource(source, member)
                && source.RampId == member.Id && source.SourceHash == member.SourceHash
                && source.Proposal.EvidenceHash == proposal.EvidenceHash)
            : null;

    /// <summary>
    /// The checks run in order: no proposal gives Missing, an unaccepted proposal gives
    /// NotAdmissible, and no archived reference for this ramp, source hash and evidence hash gives
    /// NewUnconfirmed.
    /// </summary>
    public static ProposalState State(BatchMember member, IEnumerable<AcceptedTtmsReference> sources)
    {
        if (member?.TtmsProposal is null) return ProposalState.Missing;
        if (!member.TtmsProposal.Accepted) return ProposalState.NotAdmissible;
        var matches = sources.Where(source =>
            IsCompatibleLocalSource(source, member) && source.RampId == member.Id
            && source.SourceHash == member.SourceHash
            && source.Proposal.EvidenceHash == member.TtmsProposal.EvidenceHash).ToArray();
        if (matches.Length == 0) return ProposalState.NewUnconfirmed;
        // ActiveArchivedLocal needs a confirmed "local" decision whose SourceReferenceId names one
        // of the matching references. Any other decision leaves the state as Archived.
        return member.ReferenceDecision is { Mode: "local", Confirmed: true } decision
            && matches.Any(source => source.Id == decision.SourceReferenceId)
            ? ProposalState.ActiveArchivedLocal
            : ProposalState.Archived;
    }

    /// <summary>
    /// Targets are sorted by ordinal Id, so their input order does not change the key. Temperatures
    /// use round-trip "R" formatting in the invariant culture. Example: source "r1" with hash "h"
    /// and targets b (300, 310.5) and a (295) gives "r1|h|a:295;b:300,310.5".
    /// </summary>
    public static string TransferScope(
        AcceptedTtmsReference source, IEnumerable<BatchMember> targets) =>
        source.Id + "|" + source.ArchiveHash + "|"
        + string.Join(";", targets.OrderBy(m => m.Id, StringComparer.Ordinal).Select(
            member => member.Id + ":" + string.Join(",", member.TemperaturesK.Select(
                t => t.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))));
}
