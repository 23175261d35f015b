/*
 * Defines map-related identifier constants and two immutable records: a proposal holds an array of
 * per-member ranges, and each range holds its fits and diagnostics. Properties are init-only, so
 * instances are filled through object initializers or with-expressions.
 */
namespace PelbeTor.Continuum.Contracts;

public static class MapProtocol
{
    public const string Project = "pelbetor.continuum.map-project.v1";
    public const string Run = "pelbetor.continuum.map-run.v1";
    public const string Algorithm = "continuum-ppm-fv-independent-ilt-v1";
}

public sealed record MapSupportRange
{
    public string MemberId { get; init; } = "";
    public string SampleName { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string InputHash { get; init; } = "";
    public int FirstExperiment { get; init; }
    public int LastExperiment { get; init; }
    public int Observations { get; init; }
    public int DistinctB { get; init; }
    /// <summary>
    /// A range created without setting Status reads as blocked.
    /// </summary>
    public string Status { get; init; } = "blocked";
    /// <summary>
    /// Null means the value was never set, since these four D bounds have no default.
    /// </summary>
    public double? MinimumD { get; init; }
    public double? MaximumD { get; init; }
    public double? OperatorMinimumD { get; init; }
    public double? OperatorMaximumD { get; init; }
    public int QualifiedFits { get; init; }
    public int FastUnresolvedColumns { get; init; }
    public int PersistentColumns { get; init; }
    /// <summary>
    /// Empty-array defaults keep these non-null, but record equality compares the array references,
    /// not their elements.
    /// </summary>
    public MapSupportFit[] Fits { get; init; } = [];
    public Diagnostic[] Diagnostics { get; init; } = [];
    public string BoundHash { get; init; } = "";
}

public sealed record MapSupportProposal
{
    public string Protocol { get; init; } =
        "continuum-measured-b-multisignal-support-v1";
    public string SourceBatchProjectId { get; init; } = "";
    public string SourceBatchDocumentHash { get; init; } = "";
    public string SourceImportHash { get; init; } = "";
    public double MinimumPpm { get; init; }
    public double MaximumPpm { get; init; }
    public int Columns { get; init; }
    public string PreprocessingHash { get; init; } = "";
    public MapSupportRange[] Ranges { get; init; } = [];
    /// <summary>
    /// Reads as unknown unless an initializer sets it.
    /// </summary>
    public string NoiseCompatibility { get; init; } = "unknown";
    public bool ExperimentalAcceptance { get; init; }
    public string ProposalHash { get; init; } = "";
}
