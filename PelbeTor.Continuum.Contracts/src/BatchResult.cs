/*
 * Immutable records for a batch project that System.Text.Json can serialize. A project document
 * holds the members, reference archives and run revisions. Each run revision pairs an analysis
 * plan with per-member results. BatchProgress is a small positional record that carries a finished
 * count against a total.
 */
using System;

namespace PelbeTor.Continuum.Contracts
{
    /// <summary>
    /// One member's outcome in a run. Status starts as "pending". The array properties default to
    /// empty arrays rather than null.
    /// </summary>
    public sealed record BatchMemberResult
    {
        public string MemberId { get; init; } = "";
        public string Status { get; init; } = "pending";
        public Diagnostic[] Diagnostics { get; init; } = [];
        public BatchMember Member { get; init; } = new();
        public AnalysisRevision? MeasuredRevision { get; init; }
        public CorrectionReceipt? Correction { get; init; }
        public double[] CorrectedDiffusionAxis { get; init; } = [];
        public double[] CorrectedCellEdges { get; init; } = [];
        public CorrectedSignalDescriptor[] Signals { get; init; } = [];
    }
    /// <summary>
    /// Records one run: its plan, the member ids chosen for it, their results, the reference
    /// archives and a hash string.
    /// </summary>
    public sealed record BatchRunRevision
    {
        public string Schema { get; init; } = "pelbetor.continuum.batch-run.v1";
        public string Id { get; init; } = "";
        public DateTimeOffset CreatedUtc { get; init; }
        public AnalysisPlan Plan { get; init; } = new();
        public string[] SelectedMemberIds { get; init; } = [];
        public BatchMemberResult[] Results { get; init; } = [];
        public AcceptedTtmsReference[] ReferenceArchives { get; init; } = [];
        public string ScientificHash { get; init; } = "";
    }
    public sealed record BatchProjectDocument
    {
        /// <summary>
        /// JsonRequired makes deserialization throw when the property is missing. Properties
        /// without the attribute keep their initializer values.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired]
        public string Schema { get; init; } = "pelbetor.continuum.batch-project.v1";

        [System.Text.Json.Serialization.JsonRequired]
        public string ProjectId { get; init; } = "";

        [System.Text.Json.Serialization.JsonRequired]
        public string ProjectName { get; init; } = "Continuum batch";

        [System.Text.Json.Serialization.JsonRequired]
        public string ImportId { get; init; } = "";

        [System.Text.Json.Serialization.JsonRequired]
        public string ImportHash { get; init; } = "";
        public string ImportReaderVersion { get; init; } = "continuum-bruker-signed-fv-v1";
        public string CalibrationSha256 { get; init; } = "";
        public BrukerSourceFile[] SourceFiles { get; init; } = [];

        [System.Text.Json.Serialization.JsonRequired]
        public BatchMember[] Members { get; init; } = [];

        [System.Text.Json.Serialization.JsonRequired]
        public AcceptedTtmsReference[] ReferenceArchives { get; init; } = [];

        [System.Text.Json.Serialization.JsonRequired]
        public BatchRunRevision[] Revisions { get; init; } = [];

        /// <summary>
        /// The property is required but nullable. The key must appear in the JSON, even when its
        /// value is null.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired]
        public string? ActiveRevisionId { get; init; }
        public string DocumentHash { get; init; } = "";
    }
    /// <summary>
    /// Finished counts members done out of Total, alongside one member's id and status.
    /// </summary>
    public sealed record BatchProgress(int Finished, int Total, string MemberId, string Status);
}
