/*
 * Carries the residual checks for one slope fit. It holds a record per input point with nullable
 * per-point values, summary statistics over the residuals and free-text diagnostics. Its defaults
 * state what the conditional standard errors cover and which sources they leave out.
 */
namespace PelbeTor.Core.Analysis;

public sealed record ResidualDiagnosticPoint(int Index, bool Included, double? GradientSquared, double? LogRatio, double? PredictedLogRatio, double? Residual, double? Leverage, double? StandardizedResidual);

public sealed class FitDiagnostics
{
    public bool InputsConsistent { get; init; }
    public int Count { get; init; }
    public int DegreesOfFreedom { get; init; }
    public double? ResidualStandardDeviation { get; init; }
    public double? MaximumAbsoluteResidual { get; init; }
    public double? MaximumAbsoluteStandardizedResidual { get; init; }
    public int ResidualSignRuns { get; init; }
    public double? LagOneResidualCorrelation { get; init; }
    public double? ConditionalRelativeStandardError { get; init; }
    public double? ConditionalDiffusionStandardError { get; init; }
    public double? ConditionalRadiusStandardErrorAngstrom { get; init; }
    public IReadOnlyList<ResidualDiagnosticPoint> Points { get; init; } = [];
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
    /// <summary>
    /// By default the conditional standard errors are described as one standard error of the
    /// unweighted least-squares slope. Calibration, reference, temperature, viscosity and
    /// correction factors are held fixed, so the value is neither a total uncertainty nor a
    /// confidence interval.
    /// </summary>
    public string UncertaintyBasis { get; init; } =
        "1 SE de la pendiente OLS no ponderada; calibración, referencia, temperatura, viscosidad y factores de corrección fijos. No es incertidumbre experimental total ni intervalo de confianza.";
    public IReadOnlyList<string> UnquantifiedSources { get; init; } =
    [
        "Gradiente/calibración",
        "Referencia y patrón",
        "Temperatura",
        "Viscosidad/composición",
        "Preparación y repetibilidad",
        "Solapamiento, ruido y modelo de atenuación",
        "Modelo hidrodinámico y modelo de masa"
    ];
}
