/*
 * Holds iteration, history and tolerance settings with range checks, plus a record carrying four
 * numbers for each refinement iteration.
 */
namespace PelbeTor.Core;

public sealed class DosyFieldRefinementOptions
{
    public int MaximumIterations { get; set; } = 3000;
    public int HistoryLength { get; set; } = 20;
    public double GradientTolerance { get; set; } = 1e-8;

    public void Validate()
    {
        // Bounds are inclusive; a NaN or infinite tolerance is rejected before the range test, and
        // the defaults 3000, 20 and 1e-8 all pass.
        if (MaximumIterations is < 1 or > 20000 || HistoryLength is < 1 or > 40
            || !double.IsFinite(GradientTolerance) || GradientTolerance is < 1e-12 or > 1e-3)
            throw new ArgumentException("Invalid bounded field refinement budget/tolerance.");
    }
}

public sealed record DosyFieldRefinementStep(
    int Iteration,
    double Objective,
    double RelativeError,
    double PositivePeakResidual);
