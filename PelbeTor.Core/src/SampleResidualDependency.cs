/*
 * Immutable record for one coordinate's fit: coefficients, covariance, observed, predicted and
 * residual values, optional chi-square, degrees of freedom and failed controls.
 */
namespace PelbeTor.Core;

public sealed record SampleResidualDependency(
    string Coordinate,
    string[] PreparationIds,
    SampleResidualCoefficient[] Coefficients,
    double[][] ParameterCovariance,
    double[] ObservedLogD,
    double[] PredictedLogD,
    double[] ResidualLogD,
    double? ChiSquare,
    int DegreesOfFreedom,
    string Execution,
    string NoiseCompatibility,
    string Identifiability,
    string[] FailedControls,
    string Notice)
{
    /// <summary>
    /// Set only through initializers, outside the positional constructor; defaults apply when
    /// omitted.
    /// </summary>
    public string ChannelId { get; init; } = "";
    public string Role { get; init; } = "analyte";
    public string ReferenceIdentity { get; init; } = "";
}
