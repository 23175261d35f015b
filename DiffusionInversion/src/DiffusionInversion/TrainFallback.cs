namespace DiffusionInversion;

using MathNet.Numerics.LinearAlgebra;
using System.Linq;

internal static class TrainFallback
{
    private const double Roundoff = 2.220446049250313E-16;

    // Only for a nonnegative kernel: takes the NNLS fit and, when its residual
    // exceeds the noise radius, certifies a lower bound on the residual of
    // every nonnegative coefficient vector.
    internal static ClosestFit? IfTargetIsUnattainable(Matrix<double> kernel, Vector<double> observations, double noiseRadius)
    {
        // The certificate argument needs every kernel entry to be nonnegative.
        if (kernel.Enumerate().Any(value => value < 0.0)) return null;
        Vector<double> nearest;
        try { nearest = Solvers.Nnls(kernel, observations.ToColumnMatrix()).Column(0); }
        catch (InvalidOperationException) { return null; }
        Vector<double> residual = kernel * nearest - observations;
        double residualNorm = residual.L2Norm();
        // The negated form also returns null when the residual norm is NaN.
        if (!(residualNorm > noiseRadius)) return null;
        // Shift the residual by a constant so that K'*(r + shift) is
        // nonnegative; the shifted vector then yields the lower bound below.
        Vector<double> correlation = kernel.TransposeThisAndMultiply(residual);
        Vector<double> columnSums = kernel.ColumnSums();
        double shift = 0.0;
        for (int index = 0; index < columnSums.Count; index++)
            if (columnSums[index] > 0.0)
                shift = Math.Max(shift, -correlation[index] / columnSums[index]);
        double scale = Math.Max(1.0, observations.L2Norm());
        // Rounding margin that grows with the row count and the data size; it is added to the
        // residual and taken off the bound.
        double margin = 8.0 * Roundoff * kernel.RowCount * scale;
        Vector<double> translatedResidual = residual.Map(value => value + shift + margin, Zeros.Include);
        if (kernel.TransposeThisAndMultiply(translatedResidual).Any(value => value < 0.0)) return null;
        // A vector y with K'y >= 0 gives ||K x - d|| >= -y.d / ||y|| for every x >= 0.
        double lowerBound = -translatedResidual.DotProduct(observations) / translatedResidual.L2Norm();
        lowerBound -= margin;
        double tolerance = 1E-10 * scale;
        // The bound is accepted only when it clears the noise radius and matches the NNLS residual
        // within the tolerance.
        return lowerBound > noiseRadius &&
               Math.Abs(residualNorm - lowerBound) <= tolerance
            ? new ClosestFit(nearest, lowerBound) : null;
    }

    internal sealed record ClosestFit(Vector<double> Coefficients, double LowerBound);
}
