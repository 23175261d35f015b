/*
 * Immutable records describe a saved analysis: each signal's fit results sit inside a revision,
 * which also keeps the request, axes, hashes and diagnostics, and a project document holds
 * revisions plus the id of the active one. Every string and array property defaults to empty or a
 * fixed schema tag, so a freshly constructed record holds no null strings or arrays.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record SignalResult
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Ppm, MeanD and ModeD are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public double? Ppm { get; init; }
    public double[] IntegratedAmplitudes { get; init; } = [];
    public double[] Prediction { get; init; } = [];
    public double[] Residual { get; init; } = [];
    public double TotalAmplitude { get; init; }
    public double? MeanD { get; init; }
    public double? ModeD { get; init; }
    public double RelativeResidual { get; init; }
    public double ProjectedGradientNorm { get; init; }
    public bool Converged { get; init; }
    public string StopReason { get; init; } = "";
    public bool BoundaryReview { get; init; }
    public bool NoSignal { get; init; }
}

public sealed record AnalysisRevision
{
    /// <summary>
    /// Schema and EngineVersion keep these defaults only when an object initializer does not set
    /// them.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.continuum.analysis.v1";
    public string RevisionId { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
    public string EngineVersion { get; init; } = "continuum-reference-0.1.0";
    public string AlgorithmVersion { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string PlanHash { get; init; } = "";
    public string ScientificHash { get; init; } = "";
    public AnalysisRequest Request { get; init; } = new();
    public double[] DiffusionAxis { get; init; } = [];
    public double[] CellEdges { get; init; } = [];
    public SignalResult[] Signals { get; init; } = [];
    public Diagnostic[] Diagnostics { get; init; } = [];
}

public sealed record ProjectDocument
{
    public string Schema { get; init; } = "pelbetor.continuum.project.v1";
    public string ProjectName { get; init; } = "Continuum";
    public AnalysisRevision[] Revisions { get; init; } = [];
    /// <summary>
    /// ActiveRevisionId is a plain string; nothing here checks that it matches a RevisionId in
    /// Revisions.
    /// </summary>
    public string ActiveRevisionId { get; init; } = "";
}

/// <summary>
/// As a positional record, its properties come from constructor parameters, so all six must be
/// supplied when constructing it.
/// </summary>
public sealed record AlgorithmInfo(string Id, string Name, bool Available, string Implementation, string LimitationsEs, string LimitationsEn);
