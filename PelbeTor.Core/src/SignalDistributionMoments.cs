namespace PelbeTor.Core;

/// <summary>
/// Signal-weighted descriptors of one distribution on its D axis: the modal D, the arithmetic
/// mean and the harmonic mean (the one Stokes-Einstein radii are taken from). Bins below
/// relativeThreshold of the largest weight are left out; a threshold of 0 keeps the full support.
/// A distribution with no positive weight has NaN moments.
/// </summary>
public sealed record SignalDistributionMoments(double Peak, double Mean, double HarmonicMean, double RelativeThreshold, int Points)
{
    public static SignalDistributionMoments Calculate(double[] axis, double[] weights, double relativeThreshold = 0.01)
    {
        ArgumentNullException.ThrowIfNull(axis); ArgumentNullException.ThrowIfNull(weights);
        if (axis.Length != weights.Length) throw new ArgumentException("Axis and weights must have the same length.");
        if (!double.IsFinite(relativeThreshold) || relativeThreshold < 0 || relativeThreshold >= 1) throw new ArgumentOutOfRangeException(nameof(relativeThreshold));
        double max = weights.Where(double.IsFinite).DefaultIfEmpty(0).Max();
        if (!(max > 0)) return new(double.NaN, double.NaN, double.NaN, relativeThreshold, 0);
        double floor = relativeThreshold * max, mass = 0, first = 0, inverse = 0; int points = 0, peak = 0;
        for (int i = 0; i < axis.Length; i++)
        {
            if (weights[i] > weights[peak]) peak = i;
            if (!(weights[i] > 0) || weights[i] < floor || !(axis[i] > 0)) continue;
            mass += weights[i]; first += weights[i] * axis[i]; inverse += weights[i] / axis[i]; points++;
        }
        return new(axis[peak], first / mass, mass / inverse, relativeThreshold, points);
    }
}
