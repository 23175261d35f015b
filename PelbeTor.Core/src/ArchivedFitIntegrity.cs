namespace PelbeTor.Core;

// Recomputes the gradient-based conditional error and the sensitivity coherence for an archived
// positive-rate mono-exponential fit. This is a numerical replay of its residual-fit record,
// not a replacement for an independent raw-data proof.
public static class ArchivedFitIntegrity
{
    public sealed record Metrics(double StandardError, double R2, double RelativeResidual, double InformationRatio);

    // Replays the gradient-based uncertainty and sensitivity coherence for the fixed positive
    // mono-exponential estimate. It verifies the supplied fit metrics; it does not modify them.
    public static Metrics Check(double[] bSi, double[] observed, double[] prediction, int[] rows,
        double rate, double standardError, double r2, double originBSi = 0, double normalization = 1)
    {
        // Rows must be distinct in-range indices, at least three of them, and all data must be
        // finite with non-negative b-values.
        if (bSi is null || observed is null || prediction is null || rows is null ||
            bSi.Length < 3 || observed.Length != bSi.Length || prediction.Length != bSi.Length ||
            rows.Length < 3 || rows.Distinct().Count() != rows.Length ||
            rows.Any(i => i < 0 || i >= bSi.Length) ||
            new[] {bSi, observed, prediction}.SelectMany(v => v).Any(v => !double.IsFinite(v)) ||
            bSi.Any(v => v < 0) || !double.IsFinite(rate) || rate <= 0 ||
            !double.IsFinite(standardError) || standardError < 0 || !double.IsFinite(r2) ||
            !double.IsFinite(originBSi) || !double.IsFinite(normalization) || normalization <= 0)
            throw new InvalidDataException("Archived mono-exponential observations, parameters or dimensions are invalid.");

        // b-values are shifted by the origin and scaled by 1e-9, so the rate must be in matching
        // units.
        var x = bSi.Select(b => (b - originBSi) * 1e-9).ToArray();
        // Replay S0 from the retained row with the lowest b-value and compare every prediction to it.
        var anchor = rows.MinBy(i => bSi[i]);
        var normalizedDecay = Math.Exp(-rate * x[anchor]);
        // The decay can underflow to zero for a large rate·x, which would make S0 infinite.
        if (normalizedDecay <= 0 || prediction[anchor] <= 0)
            throw new InvalidDataException("Archived mono-exponential prediction has no finite positive amplitude anchor.");
        // S0 is solved back from the anchor. For example, a prediction of 500 with normalization 2
        // and decay 0.5 gives S0 = 500.
        var S0 = prediction[anchor] / normalization / normalizedDecay;
        if (!double.IsFinite(S0) || S0 <= 0)
            throw new InvalidDataException("Archived mono-exponential amplitude is invalid.");
        // The tolerance is relative to the largest observed magnitude, with a tiny floor so that
        // all-zero observations don't demand exact equality.
        var tolerance = Math.Max(1e-25, observed.Select(Math.Abs).Max() * 1e-8);
        for (var i = 0; i < prediction.Length; i++)
            if (Math.Abs(prediction[i] - normalization * S0 * Math.Exp(-rate * x[i])) > tolerance)
                throw new InvalidDataException("The archived prediction does not match its stored diffusion rate.");

        var signal = rows.Select(i => observed[i] / normalization).ToArray();
        var expected = rows.Select(i => prediction[i] / normalization).ToArray();
        var residual = signal.Zip(expected, (a, b) => a - b).ToArray();
        var ss = residual.Sum(v => v * v);
        var mean = signal.Average();
        var obsSS = signal.Sum(v => (v - mean) * (v - mean));
        if (!double.IsFinite(ss + obsSS) || obsSS <= 0)
            throw new InvalidDataException("Archived mono-exponential statistics lack finite signal variation.");
        var r2Recomputed = 1 - ss / obsSS;

        // Positive-rate mono-exponential model: S = S0 exp(-rate * x).
        var jac = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(rows.Length, 2,
            (i, j) => j == 0 ? Math.Exp(-rate * x[rows[i]]) : -expected[i] * x[rows[i]]);
        // Residual variance uses n−2 degrees of freedom for the two fitted parameters. Requiring
        // at least three rows keeps this divisor positive. The pseudo-inverse tolerates a singular
        // JᵀJ.
        var covariance = jac.TransposeThisAndMultiply(jac).PseudoInverse() * (ss / (rows.Length - 2));
        var independentStep = Math.Sqrt(Math.Max(0, covariance[1, 1]));
        if (!Near(r2, r2Recomputed, 1e-8, 1e-8) || !Near(standardError, independentStep, 1e-12, 1e-8))
            throw new InvalidDataException("Archived R² or conditional standard error does not match the stored observations and prediction.");

        // At a stationary fit the residual is orthogonal to each Jacobian column.
        for (var column = 0; column < 2; column++)
        {
            var norm = Math.Sqrt(Enumerable.Range(0, rows.Length).Sum(i => jac[i, column] * jac[i, column]));
            var projection = Enumerable.Range(0, rows.Length).Sum(i => jac[i, column] * residual[i]);
            if (norm > 0)
            {
                // The tolerance grows with the column norm and residual norm, in the manner of a
                // Cauchy–Schwarz bound, plus a small absolute term tied to the signal scale.
                var projectionTolerance = 1e-5 * norm * Math.Sqrt(Math.Max(ss, 1e-30)) +
                    1e-12 * Math.Max(1, signal.Select(Math.Abs).Max());
                if (Math.Abs(projection) > projectionTolerance)
                    throw new InvalidDataException("The archived mono-exponential parameters are not stationary for their retained observations.");
            }
        }
        // Information ratio from the cosine between the amplitude and rate sensitivities and their
        // normalized magnitudes.
        var j0 = expected.Select((value, i) => -rate * x[rows[i]] * value).ToArray();
        var normA = Math.Sqrt(expected.Sum(v => v * v));
        var normD = Math.Sqrt(j0.Sum(v => v * v));
        // When either norm is zero, the cosine is taken as 1, which forces the ratio to 0.
        var cosine = normA > 0 && normD > 0 ? expected.Zip(j0, (a, b) => a / normA * (b / normD)).Sum() : 1.0;
        var mmax = Math.Max(normA, normD);
        var u = mmax > 0 ? normA / mmax : 0;
        var v = mmax > 0 ? normD / mmax : 0;
        var scaled = u * u + v * v;
        // The ratio is 4u²v²(1−c²)/(u²+v²)², which stays within 0..1. Equal magnitudes with
        // orthogonal sensitivities (u=v=1, c=0) give 1. A vanishing sensitivity or parallel
        // columns give 0.
        var ratio = scaled > 0 ? Math.Clamp(4 * u * u * v * v * (1 - cosine * cosine) / (scaled * scaled), 0, 1) : 0;
        // The relative residual is the residual norm over the signal norm, with a floor on the
        // denominator against an all-zero signal.
        return new Metrics(independentStep, r2Recomputed, Math.Sqrt(ss / Math.Max(signal.Sum(v => v * v), 1e-300)), ratio);
    }

    /// <summary>
    /// Passes if either the absolute or the relative bound holds. Any non-finite input fails.
    /// </summary>
    public static bool Near(double actual, double expected, double absolute = 1e-12, double relative = 1e-10) =>
        double.IsFinite(actual) && double.IsFinite(expected) && Math.Abs(actual - expected) <= Math.Max(absolute, relative * Math.Abs(expected));
}
