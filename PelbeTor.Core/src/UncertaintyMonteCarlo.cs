/*
 * Immutable records holding measured outputs, their joint uncertainty budget with covariance
 * matrices, and Monte Carlo summary statistics.
 */
namespace PelbeTor.Core;

public sealed record ScientificJointQuantity(
    string Id,
    string Quantity,
    string Unit,
    double Value,
    double? StandardUncertainty);

/// <summary>
/// Record equality compares the array members by reference, so equal matrix contents in separate
/// arrays still compare unequal.
/// </summary>
public sealed record ScientificJointUncertainty(
    string Protocol,
    string Revision,
    string InputHash,
    ScientificUncertaintyBudget Budget,
    ScientificJointQuantity[] Outputs,
    double?[][] Covariance,
    double?[][] ScaleCovariance,
    double?[][] ShapeCovariance,
    double?[][] ModelBiasCovariance,
    double?[][] CrossEffectCovariance,
    string[] Missing,
    bool Complete,
    string ModelBiasStatus,
    string Notice)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor and keep their defaults
    /// unless an object initializer sets them.
    /// </summary>
    public string ShapeStatus { get; init; } = "not-declared";
    public ScientificUncertaintyOutput[] OutputModel { get; init; } = [];
    public string EngineFingerprint { get; init; } = "";
}

/// <summary>
/// NominalValue is required, while each sampled statistic is nullable.
/// </summary>
public sealed record ScientificJointMonteCarloQuantity(
    string Id,
    string Quantity,
    string Unit,
    double NominalValue,
    double? Mean,
    double? StandardUncertainty,
    double? Lower95,
    double? Upper95);
