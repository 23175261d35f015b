/*
 * Builds and rechecks a signed record stating that a sample ramp goes ahead with no internal
 * reference (fRef=1). Confirm refuses unless the caller acknowledges and gives an actor and a
 * trimmed reason of 15 to 4000 characters, every local reference definition is disabled, and no
 * reference factor transfer exists. It then snapshots the sample's data root, process number,
 * parsed experiment list, a hash of the disabled definitions and the failed assignment
 * diagnostics, seals the record with a self-digest and runs Validate on it. Validate can be rerun
 * later against the current sample, so any edit to those fields or to the sample makes the
 * decision stale.
 */
namespace PelbeTor.Core;

public sealed record NoInternalReferenceDecision
{
    /// <summary>
    /// Validate accepts only this exact schema string, so a record carrying any other value is
    /// rejected as stale.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.no-internal-reference-decision.v1";
    public string SampleIdentity { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public int ProcessNumber { get; init; }
    public int[] ExperimentNumbers { get; init; } = [];
    public string DisabledDefinitionsSha256 { get; init; } = "";
    public Dictionary<string, string> RetainedLocalDiagnostics { get; init; } = new();
    public string Reason { get; init; } = "";
    public string Actor { get; init; } = "";
    /// <summary>
    /// Validate rejects the default value and any time more than five minutes ahead of the current
    /// UTC clock.
    /// </summary>
    public DateTimeOffset ConfirmedUtc { get; init; }
    public bool Acknowledged { get; init; }
    /// <summary>
    /// Hash of the whole record taken with this field set to empty; see Digest.
    /// </summary>
    public string DecisionSha256 { get; init; } = "";

    public void Validate(SampleConfiguration sample, string sampleIdentity)
    {
        NoInternalReferenceChoice.Validate(this, sample, sampleIdentity);
    }

    /// <summary>
    /// Only the exact value "en" selects English; any other value, including "EN", yields the
    /// Spanish text.
    /// </summary>
    public string Describe(string language = "es")
    {
        if (language == "en")
        {
            return
                $"Explicit no-internal-reference choice for this future ramp revision: fRef=1; instrumental encoding and the ramp's own temperature remain required. Local reference definitions and unsuccessful diagnostics are retained, not accepted. Reason: {Reason}";
        }

        return
            $"Decisión explícita sin patrón interno para la próxima revisión de esta rampa: fRef=1; se mantienen la codificación instrumental y la temperatura propia. Se conservan las definiciones y los diagnósticos locales fallidos, sin aceptarlos. Motivo: {Reason}";
    }
}

public static class NoInternalReferenceChoice
{
    static string Root(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    static string Definitions(SampleConfiguration sample) =>
        ScientificReliability.Hash(sample.References);

    /// <summary>
    /// The digest cannot cover itself, so it is computed on a copy with DecisionSha256 blanked.
    /// Validate recomputes it the same way, so any changed init field then mismatches.
    /// </summary>
    static string Digest(NoInternalReferenceDecision decision) =>
        ScientificReliability.Hash(decision with { DecisionSha256 = "" });

    public static NoInternalReferenceDecision Confirm(
        SampleConfiguration sample,
        string sampleIdentity,
        string reason,
        string actor,
        bool acknowledged)
    {
        ArgumentNullException.ThrowIfNull(sample);
        // A reason of "needs review" trims to 12 characters and is refused; nothing is returned
        // when any check fails.
        if (!acknowledged || string.IsNullOrWhiteSpace(sampleIdentity) ||
            string.IsNullOrWhiteSpace(actor) || reason.Trim().Length is < 15 or > 4000 ||
            sample.References.Any(r => r.Enabled) || sample.ReferenceFactorTransfer is not null ||
            sample.ProcessNumber < 1)
        {
            throw new InvalidOperationException(
                "Explicit reason, acknowledgement, disabled local definitions and no competing factor are required; nothing is changed.");
        }

        var decision = new NoInternalReferenceDecision
        {
            SampleIdentity = sampleIdentity,
            DataRoot = Root(sample.DataRoot),
            ProcessNumber = sample.ProcessNumber,
            ExperimentNumbers = ExperimentExpression.Parse(sample.ExperimentExpression),
            DisabledDefinitionsSha256 = Definitions(sample),
            RetainedLocalDiagnostics = sample.ReferenceAssignmentErrors
                .OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value),
            Reason = reason.Trim(),
            Actor = actor.Trim(),
            Acknowledged = true,
            ConfirmedUtc = DateTimeOffset.UtcNow
        };
        decision = decision with { DecisionSha256 = Digest(decision) };
        // Running the full check here means a sample whose experiment expression parses to fewer
        // than three experiments makes Confirm throw InvalidDataException, even after the earlier
        // checks pass.
        Validate(decision, sample, sampleIdentity);
        return decision;
    }

    internal static void Validate(
        NoInternalReferenceDecision decision,
        SampleConfiguration sample,
        string sampleIdentity)
    {
        if (decision.Schema is not "pelbetor.no-internal-reference-decision.v1" ||
            !decision.Acknowledged || decision.Reason.Trim().Length is < 15 or > 4000 ||
            string.IsNullOrWhiteSpace(decision.Actor) || decision.ConfirmedUtc == default ||
            decision.ConfirmedUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
            decision.SampleIdentity != sampleIdentity ||
            !decision.DataRoot.Equals(Root(sample.DataRoot), StringComparison.OrdinalIgnoreCase) ||
            decision.ProcessNumber != sample.ProcessNumber ||
            !decision.ExperimentNumbers.SequenceEqual(ExperimentExpression.Parse(sample.ExperimentExpression)) ||
            decision.ExperimentNumbers.Length < 3 || sample.References.Any(r => r.Enabled) ||
            sample.ReferenceFactorTransfer is not null ||
            decision.DisabledDefinitionsSha256 != Definitions(sample) ||
            ScientificReliability.Hash(decision.RetainedLocalDiagnostics.OrderBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(p => p.Key, p => p.Value)) !=
            ScientificReliability.Hash(sample.ReferenceAssignmentErrors.OrderBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(p => p.Key, p => p.Value)) ||
            decision.DecisionSha256 != Digest(decision))
        {
            throw new InvalidDataException(
                "The explicit no-internal-reference choice is stale, conflicting or belongs to another ramp. Review it again; no previous reference, factor or result is substituted.");
        }
    }
}
