/*
 * A two-axis Gaussian component over log10 D and log10 T2 contributes only inside its own box and
 * within a cutoff radius. A mutable options class holds fit limits with defaults, and Validate
 * throws ArgumentException when any of them is out of range.
 */
namespace PelbeTor.Core;

public sealed record UfGaussianFieldComponent(
    double Amplitude, double Log10D, double Log10T2,
    double SigmaLog10D, double SigmaLog10T2,
    double MinimumLog10D, double MaximumLog10D,
    double MinimumLog10T2, double MaximumLog10T2, bool BoundaryLimited)
{
    public double Value(double logD, double logT2)
    {
        if (!double.IsFinite(logD) || !double.IsFinite(logT2) ||
            logD < MinimumLog10D || logD > MaximumLog10D ||
            logT2 < MinimumLog10T2 || logT2 > MaximumLog10T2) return 0.0;
        // Distances are scaled by each axis width. For example, dx=3 and dy=4 give z2=25 and a
        // value of Amplitude·exp(-12.5).
        var dx = (logD - Log10D) / SigmaLog10D;
        var dy = (logT2 - Log10T2) / SigmaLog10T2;
        var z2 = dx * dx + dy * dy;
        // A z2 above 64 (a scaled radius of 8) is cut to exactly zero.
        return z2 <= 64.0 ? Amplitude * Math.Exp(-0.5 * z2) : 0.0;
    }
}

public sealed class UfGaussianFieldOptions
{
    public int MaximumComponents { get; set; } = 48;
    public double TargetRelativeError { get; set; } = 0.06;
    public double MinimumPeakFraction { get; set; } = 0.003;
    public double MaximumSigmaLog10D { get; set; } = 0.6;
    public double MaximumSigmaLog10T2 { get; set; } = 0.6;

    public void Validate()
    {
        // The component count must be between 1 and 128, both fractions strictly between 0 and 1,
        // and both widths finite and positive.
        if (MaximumComponents is < 1 or > 128 ||
            !double.IsFinite(TargetRelativeError) || TargetRelativeError <= 0.0 || TargetRelativeError >= 1.0 ||
            !double.IsFinite(MinimumPeakFraction) || MinimumPeakFraction <= 0.0 || MinimumPeakFraction >= 1.0 ||
            !double.IsFinite(MaximumSigmaLog10D) || MaximumSigmaLog10D <= 0.0 ||
            !double.IsFinite(MaximumSigmaLog10T2) || MaximumSigmaLog10T2 <= 0.0)
        {
            throw new ArgumentException(
                "Campo UF: revise número de gaussianas, error, umbral de inicialización y anchuras positivas en ambos ejes logarítmicos.");
        }
    }
}
