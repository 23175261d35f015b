/*
 * Immutable records carry a diffusion analysis from input to output. An AnalysisRequest pairs
 * measured ObservationSet data with an AnalysisPlan, and an AnalysisRevision copies the source and
 * plan fields alongside per-signal results and diagnostics. Every property is init-only, so
 * callers derive variants with `with` expressions instead of mutating; the selector code does this
 * to subset rows or swap the method.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record ObservationSet
{
    public string SourceLabel { get; init; } = "";
    public string SourceKind { get; init; } = "session";
    public bool EncodingReviewed { get; init; }
    public string? EncodingProvenance { get; init; }
    /// <summary>
    /// Each signal's Values are read by the same row index as BValues, so both arrays must have
    /// equal length and matching order.
    /// </summary>
    public double[] BValues { get; init; } = [];
    public SignalSeries[] Signals { get; init; } = [];
}

public sealed record SignalSeries
{
    public string Id { get; init; } = "";
    public double? Ppm { get; init; }
    public double[] Values { get; init; } = [];
}

public sealed record AnalysisPlan
{
    /// <summary>
    /// The defaults describe a 64-point diffusion grid from 1e-11 to 5e-9, with weight 1e-4 and
    /// order 2. The bagged selector overrides Method to nnls and Lambda to 0 for every member fit.
    /// </summary>
    public double MinimumD { get; init; } = 1e-11;
    public double MaximumD { get; init; } = 5e-09;
    public int GridSize { get; init; } = 64;
    public double Lambda { get; init; } = 1e-4;
    public string Method { get; init; } = "tikhonov";
    public int RegularizationOrder { get; init; } = 2;
}

public sealed record AnalysisRequest
{
    public ObservationSet? Data { get; init; }
    public AnalysisPlan Plan { get; init; } = new();
}

public sealed record Diagnostic(string Code, string Severity, string Message);

public sealed record SignalResult
{
    public string Id { get; init; } = "";
    public double? Ppm { get; init; }
    public string DataClass { get; init; } = "liveData";
    public double[] IntegratedAmplitudes { get; init; } = [];
    public double[] Prediction { get; init; } = [];
    public double Rmse { get; init; }
    public double EffectiveDegreesOfFreedom { get; init; }
    public bool BoundaryReview { get; init; }
    public bool Converged { get; init; }
    public double ProjectedGradientNorm { get; init; }
}

/// <summary>
/// Protocol defaults to the contract version. The source and plan fields repeat the request so that
/// a revision can be read on its own next to its hashes.
/// </summary>
public sealed record AnalysisRevision
{
    public PresentationHeader? Presentation { get; init; }

    public string Protocol { get; init; } = ScientificContract.Version;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string SourceLabel { get; init; } = "";
    public string SourceKind { get; init; } = "session";
    public bool EncodingReviewed { get; init; }
    public string? EncodingProvenance { get; init; }
    public string SourceHash { get; init; } = "";
    public string PlanHash { get; init; } = "";
    public string Method { get; init; } = "tikhonov";
    public double DiffusionMinimum { get; init; }
    public double DiffusionMaximum { get; init; }
    public int GridSize { get; init; }
    public double SelectedLambda { get; init; }
    public int RegularizationOrder { get; init; } = 2;
    public string OperatorTopology { get; init; } = "tridiagonal-banded";
    public double[] DiffusionAxis { get; init; } = [];
    public SignalResult[] Signals { get; init; } = [];
    public Diagnostic[] Diagnostics { get; init; } = [];
}
