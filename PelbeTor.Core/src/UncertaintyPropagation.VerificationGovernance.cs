/*
 * Declares immutable records for uncertainty work: named inputs with optional standard
 * uncertainties, an estimate that can carry its inputs, sensitivities and correlations, a
 * scientific output, and a coverage simulation result with seeds and replicate counts.
 */
namespace PelbeTor.Core;

public sealed record UncertaintyInput(string Name, double Value, double? StandardUncertainty, string Evidence);

public sealed record UncertaintyEstimate(string Quantity, double Value, double? StandardUncertainty, string[] Missing, string Notice)
{
    /// <summary>
    /// These three arrays default to empty rather than null when an initializer leaves them unset.
    /// </summary>
    public UncertaintyInput[] Inputs { get; init; } = Array.Empty<UncertaintyInput>();
    public double[] Sensitivities { get; init; } = Array.Empty<double>();
    public double[][] Correlations { get; init; } = Array.Empty<double[]>();
}

public sealed record ScientificUncertaintyOutput(string Id, string Quantity, string Unit, double Value, double[] Sensitivities);

public sealed record CoverageSimulationResult
{
    public string Schema { get; init; } = "pelbetor.simulated-coverage.v1";
    /// <summary>
    /// Each instance not given a revision gets a fresh GUID as 32 hex digits without hyphens, so
    /// results built from identical data still differ here.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string InputHash { get; init; } = "";
    public string EngineFingerprint { get; init; } = "";
    /// <summary>
    /// Null until an initializer sets it; null! only silences the nullable warning.
    /// </summary>
    public CoverageSimulationRequest FrozenRequest { get; init; } = null!;
    public int DataSeed { get; init; }
    public int ResamplingSeed { get; init; }
    public int RequestedReplicates { get; init; }
    public int CompletedReplicates { get; init; }
    public int IncompleteReplicates { get; init; }
    /// <summary>
    /// Defaults to true unless the creator sets it otherwise.
    /// </summary>
    public bool Synthetic { get; init; } = true;
    public bool ExperimentalValidation { get; init; }
    public CoverageQuantity[] Quantities { get; init; } = Array.Empty<CoverageQuantity>();
    public CoverageSimulationTrial[] Trials { get; init; } = Array.Empty<CoverageSimulationTrial>();
    public string Evidence { get; init; } = "";
    public string Notice { get; init; } = "";
}
