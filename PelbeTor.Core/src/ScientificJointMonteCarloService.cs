namespace PelbeTor.Core;

/// <summary>
/// Deterministic joint Monte-Carlo propagation across an entire registered
/// scientific model bundle. The report keeps raw output rows and covariance.
/// </summary>
public sealed record ScientificJointMonteCarlo(
    string Protocol,
    string Revision,
    string InputHash,
    ScientificUncertaintyBudget Budget,
    ScientificJointMonteCarloQuantity[] Outputs,
    double[][] Covariance,
    int RequestedSamples,
    int AcceptedSamples,
    int RejectedSamples,
    int Seed,
    string[] Missing,
    bool Complete,
    string ModelBiasStatus,
    string EvaluationEvidence,
    string Notice)
{
    /// <summary>Output quantities of the uncertainty model.</summary>
    public ScientificUncertaintyOutput[] OutputModel { get; init; } = [];
    /// <summary>Fingerprint of the implementation used to produce this artefact.</summary>
    public string EngineFingerprint { get; init; } = "";
}

/// <summary>
/// Deterministic Monte-Carlo propagation through a direct scientific model.
/// </summary>
public sealed record MonteCarloUncertainty(
    string Model,
    string Quantity,
    double NominalValue,
    double? Mean,
    double? StandardUncertainty,
    double? Lower95,
    double? Upper95,
    int RequestedSamples,
    int AcceptedSamples,
    int RejectedSamples,
    int Seed,
    string InputHash,
    UncertaintyInput[] Inputs,
    double[][] Correlations,
    string[] Missing,
    bool Complete,
    string Notice);
