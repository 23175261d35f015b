/*
 * Immutable records for map runs. A project document holds its revisions, an optional active
 * revision id and a document hash. Each revision records its source batch and import hashes, plan,
 * selected member ids, reference archives, per-member results, sample averages and a scientific
 * hash. A positional record reports progress. Arrays default to empty rather than null.
 */
using System;

namespace PelbeTor.Continuum.Contracts;

public sealed record MapProjectDocument
{
    public string Schema { get; init; } = "pelbetor.continuum.map-project.v1";
    public string ProjectId { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string SourceBatchProjectId { get; init; } = "";
    public string SourceImportHash { get; init; } = "";
    public MapRunRevision[] Revisions { get; init; } = Array.Empty<MapRunRevision>();
    /// <summary>
    /// Null means no revision is active, and nothing here checks that it matches an Id in
    /// Revisions.
    /// </summary>
    public string? ActiveRevisionId { get; init; }
    public string DocumentHash { get; init; } = "";
}

public sealed record MapRunRevision
{
    public string Schema { get; init; } = "pelbetor.continuum.map-run.v1";
    public string Algorithm { get; init; } = "continuum-ppm-fv-independent-ilt-v1";
    public string Id { get; init; } = "";
    /// <summary>
    /// Holds default(DateTimeOffset) unless it is set at initialization.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }
    public string SourceBatchProjectId { get; init; } = "";
    public string SourceBatchDocumentHash { get; init; } = "";
    public string SourceImportHash { get; init; } = "";
    public MapPlan Plan { get; init; } = new();
    public string[] SelectedMemberIds { get; init; } = Array.Empty<string>();
    public AcceptedTtmsReference[] ReferenceArchives { get; init; } = Array.Empty<AcceptedTtmsReference>();
    public MapMemberResult[] Results { get; init; } = Array.Empty<MapMemberResult>();
    public MapSampleAverage[] SampleAverages { get; init; } = Array.Empty<MapSampleAverage>();
    public string ScientificHash { get; init; } = "";
}

/// <summary>
/// Finished counts completed members out of Total, and MemberId and Status name the member and its
/// state.
/// </summary>
public sealed record MapProgress(int Finished, int Total, string MemberId, string Status);
