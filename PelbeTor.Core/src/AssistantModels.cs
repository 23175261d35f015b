/*
 * Immutable records that bundle a question, its context, evidence documents and candidates for an
 * assistant, plus a selection of chosen evidence and candidate IDs with a status.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record AssistantInput(
    string Language,
    string Question,
    string Context,
    IReadOnlyList<AssistantDocument> Evidence,
    IReadOnlyList<AssistantCandidate> Candidates);

public sealed record AssistantCandidate(
    string Id,
    string Title,
    string State,
    double[] ObservedPpm,
    string Source,
    string[] Warnings);

/// <summary>
/// The property: target puts each JSON name on the generated property, so its key is snake_case.
/// </summary>
public sealed record AssistantSelection(
    [property: JsonPropertyName("evidence_ids")] string[] EvidenceIds,
    [property: JsonPropertyName("candidate_ids")] string[] CandidateIds,
    [property: JsonPropertyName("status")] string Status);
