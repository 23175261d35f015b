/*
 * Holds a two-by-two parameter covariance and per-mass-bin sensitivity rows, and propagates them
 * into the covariance between bins and each bin's standard uncertainty.
 */
namespace PelbeTor.Core;

public sealed record FamilyMapCoefficientContribution
{
	public string Protocol { get; init; } = "family-map-coefficient-delta.v1";

	public string EngineFingerprint { get; init; } = "";

	public string ProfileHash { get; init; } = "";

	public ScientificUncertaintyBudget Budget { get; init; } = new ScientificUncertaintyBudget();

	public double[][] ParameterCovariance { get; init; } = Array.Empty<double[]>();

	public double[][] MassBinSensitivities { get; init; } = Array.Empty<double[]>();

	public string Scope { get; init; } = "conditional-first-order-coefficient-only; shared-all-bins-and-ppm-columns; total-unknown";

	public double CovarianceAt(int i, int j)
	{
		var first = MassBinSensitivities[i];
		var second = MassBinSensitivities[j];
		// Computes first·C·second from the first two sensitivity entries and the top-left
		// two-by-two covariance block; rows [1,2] and [3,4] with identity covariance give 11.
		return first[0] * (ParameterCovariance[0][0] * second[0] + ParameterCovariance[0][1] * second[1]) +
			   first[1] * (ParameterCovariance[1][0] * second[0] + ParameterCovariance[1][1] * second[1]);
	}

	public double? StandardUncertaintyAt(int i)
	{
		var variance = CovarianceAt(i, i);
		// Negative, NaN or infinite variance gives null.
		return double.IsFinite(variance) && variance >= 0D
			? Math.Sqrt(variance)
			: null;
	}
}
