/*
 * Plain data carriers for overlap analysis. The input holds observations, an axis kind, a
 * component limit and an optional noise level. The result holds fit diagnostics, fitted
 * components, curvature measures and text evidence and warnings. Every property is init-only, so
 * instances are set once in an object initializer. The result does not store its resolved
 * component count or resolved flag; it derives both from its status.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>
/// A variable-position diffusion observation.
/// </summary>
public sealed class OverlapObservation
{
    public int Index { get; init; }
    public double X { get; init; }
    public double Intensity { get; init; }
    /// <summary>
    /// Defaults to true, so an observation built without setting this flag counts as included.
    /// </summary>
    public bool Included { get; init; } = true;
}

/// <summary>
/// Input to deterministic, non-interactive monomodal/multimodal overlap analysis.
/// The maximum number of components defaults to two.
/// </summary>
public sealed class OverlapAnalysisInput
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a consumer can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<OverlapObservation> Observations { get; init; } = Array.Empty<OverlapObservation>();
    public OverlapAxisKind AxisKind { get; init; }
    public int MaximumComponents { get; init; } = 2;
    /// <summary>
    /// Nullable, so the input can carry no noise level at all.
    /// </summary>
    public double?   NoiseStandardDeviation { get; init; }
}

/// <summary>
/// One fitted component: a rate and a fraction, each with an optional standard error, plus an
/// amplitude and an optional diffusion value.
/// </summary>
public sealed class OverlapComponent
{
    public double Rate { get; init; }
    public double? RateStandardError { get; init; }
    public double Fraction { get; init; }
    public double? FractionStandardError { get; init; }
    public double Amplitude { get; init; }
    public double? Diffusion { get; init; }
}

public sealed class OverlapFitDiagnostics
{
    public int ComponentCount     { get; init; }
    public int Count              { get; init; }
    public int ParameterCount     { get; init; }
    public double SSE             { get; init; }
    public double RMSE            { get; init; }
    public double? AICc           { get; init; }
    public double? BIC            { get; init; }
    public double? ConditionNumber { get; init; }
    public double? MaximumStandardizedResidual { get; init; }
    public double[] Rates { get; init; } = Array.Empty<double>();
    public double[] Amplitudes { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Nullable entries allow individual points to carry no predicted intensity or residual.
    /// </summary>
    public double?[] PredictedIntensities { get; init; } = Array.Empty<double?>();
    public double?[] Residuals { get; init; } = Array.Empty<double?>();
}

public sealed class OverlapCurvature
{
    public double? NormalizedCurvature { get; init; }
    public double? StandardError { get; init; }
    public double? Significance { get; init; }
    public double? EvaluationX { get; init; }
    public double? EarlyLogSlope { get; init; }
    public double? LateLogSlope { get; init; }
    public double? SlopeContrast { get; init; }
    public double? SlopeContrastStandardError { get; init; }
    public double? ObservedQuadraticCurvature { get; init; }
    public double? ObservedQuadraticStandardError { get; init; }
}

public sealed class OverlapAnalysisResult
{
    public OverlapAnalysisStatus Status { get; init; }
    public OverlapAxisKind AxisKind { get; init; }
    public int RequestedMaximumComponents { get; init; }
    /// <summary>
    /// Maps status to a count: triexponential gives 3, biexponential 2, monoexponential-compatible
    /// 1, and any other status 0. It is recomputed on each read, not stored.
    /// </summary>
    public int ResolvedComponentCount =>
        Status switch
        {
            OverlapAnalysisStatus.TriexponentialEvidence         => 3,
            OverlapAnalysisStatus.BiexponentialEvidence          => 2,
            OverlapAnalysisStatus.MonoexponentialCompatible      => 1,
            _                                                   => 0,
        };
    /// <summary>
    /// True only for biexponential or triexponential evidence, so a monoexponential-compatible
    /// result has ResolvedComponentCount 1 yet IsResolved false.
    /// </summary>
    public bool IsResolved =>
        Status is OverlapAnalysisStatus.BiexponentialEvidence or OverlapAnalysisStatus.TriexponentialEvidence;

    /// <summary>The analysis supports component orders up to three.</summary>
    public bool HigherOrderEvaluationSupported => true;
    public double? ReferenceX { get; init; }
    public double? AxisSpan { get; init; }
    public int IncludedPointCount { get; init; }
    public int DistinctXCount { get; init; }
    public double? NoiseStandardDeviation { get; init; }
    public string NoiseSource { get; init; } = "";
    /// <summary>
    /// These four fit properties are initialised with null!, so they stay null unless set at
    /// construction, even though the type is declared non-nullable.
    /// </summary>
    public OverlapFitDiagnostics MonoFit { get; init; } = null!;
    public OverlapFitDiagnostics MultiFit { get; init; } = null!;
    public OverlapFitDiagnostics BiexponentialFit { get; init; } = null!;
    public OverlapFitDiagnostics TriexponentialFit { get; init; } = null!;
    public double? DeltaAICc { get; init; }
    public double? DeltaBIC { get; init; }
    /// <summary>AICc(best three-component) − AICc(best two-component), when both were evaluated.</summary>
    public double? DeltaAICcThreeVsTwo { get; init; }
    public double? DeltaBICThreeVsTwo { get; init; }
    public IReadOnlyList<OverlapComponent> Components { get; init; } = Array.Empty<OverlapComponent>();
    public double? MaximumLeaveOneOutRateRelativeChange { get; init; }
    public double? MaximumLeaveOneOutFractionChange { get; init; }
    /// <summary>
    /// Defaults to a new instance whose values are all null, so Curvature itself is non-null when
    /// not supplied.
    /// </summary>
    public OverlapCurvature Curvature { get; init; } = new OverlapCurvature();
    public string Diagnostic { get; init; } = "";
    public string[] Evidence { get; init; } = Array.Empty<string>();
    public string[] Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Default method tag, kept unless the initializer sets another value.
    /// </summary>
    public string SourceMethodVersion { get; init; } = "positive-exp-varpro-curvature-v1";
}
