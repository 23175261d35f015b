/*
 * Holds the outcome of a fit of ln(I) against b and mid-interval time, with a diffusion term and a
 * response decay term, in a sealed record whose init-only defaults describe a fit that was never
 * requested. Snapshot makes a copy through a with expression and gives it new arrays, including
 * each covariance row, so writes to one copy's arrays do not reach the other.
 */
namespace PelbeTor.Core;

public sealed record SampleKineticLogModel
{
    /// <summary>
    /// With a negative k the formula makes ln(I) rise after the origin, because -k*(t_mid-t_origin)
    /// is then positive.
    /// </summary>
    public string Equation { get; init; } =
        "ln(I)=c-D*b-k*(t_mid-t_origin); D measured m2/s, k apparent signed response decay s^-1";

    /// <summary>
    /// The default status goes with the nullable results below left null and the arrays left empty.
    /// </summary>
    public string Status { get; init; } = "not-requested";
    public int[] RetainedObservationIndices { get; init; } = [];
    public int[] IncompatibleObservationIndices { get; init; } = [];
    public string[] FailedControls { get; init; } = [];
    public double? MeasuredDiffusionM2PerSecond { get; init; }
    public double? ApparentResponseDecayPerSecond { get; init; }
    public double? Intercept { get; init; }
    public double? TimeOriginSeconds { get; init; }
    public double? EffectiveAmplitude { get; init; }
    public double? IntervalAverageAmplitudeAtTimeOrigin { get; init; }
    public double? PointAmplitudeAtTimeOrigin { get; init; }
    /// <summary>
    /// Snapshot copies these jagged arrays row by row, since copying only the outer array would
    /// still share each row.
    /// </summary>
    public double[][]? ConditionalParameterCovariance { get; init; }
    public double[][]? LogResponseCovariance { get; init; }
    public double[] Prediction { get; init; } = [];
    public double[] LogResidual { get; init; } = [];
    public double? R2DescriptiveLog { get; init; }
    public double? ChiSquared { get; init; }
    public int? DegreesOfFreedom { get; init; }
    public bool? NoiseCompatible { get; init; }
    public string NoiseCompatibilityStatus { get; init; } = "unknown-no-adequate-noise-model";

    public string IntervalScope { get; init; } =
        "conditional first-order log-GLS covariance; fixed monoexponential diffusion and multiplicative exponential response model, fixed measured b/t and reviewed Gaussian covariance; excludes temperature, viscosity, pulse timing, calibration and model uncertainty";

    /// <summary>Copy whose arrays are not shared with this model.</summary>
    public SampleKineticLogModel Snapshot() => this with
    {
        RetainedObservationIndices = [.. RetainedObservationIndices], IncompatibleObservationIndices = [.. IncompatibleObservationIndices],
        FailedControls = [.. FailedControls], Prediction = [.. Prediction], LogResidual = [.. LogResidual],
        ConditionalParameterCovariance = ConditionalParameterCovariance?.Select(row => row.ToArray()).ToArray(),
        LogResponseCovariance = LogResponseCovariance?.Select(row => row.ToArray()).ToArray()
    };
}
