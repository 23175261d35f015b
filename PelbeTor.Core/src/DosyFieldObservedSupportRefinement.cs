/*
 * Defines an observed support interval on a log10 Q axis, recorded with its valley and
 * half-decline measurements, and options for the coefficient QP used with it. Validation of those
 * options pins the QP tolerance to one exact value.
 */
namespace PelbeTor.Core;

public sealed record DosyFieldObservedBoundarySupport
{
    public string Protocol { get; init; } = "observed-boundary-shape-v1";
    public int PpmIndex { get; init; }
    public int BoundaryAxisIndex { get; init; }
    public int ValleyAxisIndex { get; init; }
    public string Boundary { get; init; } = "";
    public string Kind { get; init; } = "censored-boundary";
    public int? OtherValleyAxisIndex { get; init; }
    public double? OtherHalfDeclineLog10 { get; init; }
    public double MinimumLog10Q { get; init; }
    public double MaximumLog10Q { get; init; }
    public double ObservedHalfDeclineLog10 { get; init; }
    public double ObservedHalfDeclineSigmaLog10 { get; init; }
    public double ValleyDensity { get; init; }
    public double? OtherValleyDensity { get; init; }
    public double HalfProminenceDensity { get; init; }
    public bool ResolutionFloorApplied { get; init; }
    public string WidthPolicy { get; init; } =
        "measured-half-prominence-resolution-floor-reject-above-global-v1";

    /// <summary>
    /// Both ends are inclusive, and NaN or infinities are never contained; with bounds -10 and -9,
    /// both -10 and -9 are inside while -8.99 is not.
    /// </summary>
    public bool Contains(double logQ) => double.IsFinite(logQ) &&
        logQ >= MinimumLog10Q && logQ <= MaximumLog10Q;
}

public sealed class DosyFieldObservedSupportOptions
{
    public DosyFieldPeakRefinementOptions CoefficientQp { get; set; } = new();

    public void Validate()
    {
        CoefficientQp.Validate();
        // This is an exact floating-point equality check, so any other tolerance, however close,
        // throws; it runs only after the wrapped options pass their own Validate.
        if (CoefficientQp.OptimalityTolerance != 1e-10)
            throw new ArgumentException(
                "Observed-support QP requires the unchanged 1e-10 certificate tolerance.");
    }
}
