/*
 * Builds a descriptive review of how a fitted forward model's signed residuals and integrated
 * weights sit against the measured b and D grids, and returns it as a ResidualSupportReview. The
 * first overload only forwards to ForwardModelDiagnostics.Analyze. The second validates its inputs
 * and computes the residual. It then derives endpoint amplitude fractions, a tail ratio, endpoint
 * attenuation figures, correlations and sign runs, plus an optional covariance quadratic form.
 * Each threshold that is crossed adds a text warning. Cancellation is checked before the residual
 * work, around the eigen decomposition, per eigenvector and before the result is built.
 */
using System.Linq;

namespace PelbeTor.Core;

public static class ForwardResidualDiagnostics
{
    /// <summary>
    /// Passes null in the fourth position of ForwardModelDiagnostics.Analyze and does no checks of
    /// its own.
    /// </summary>
    public static ResidualSupportReview Analyze(ForwardObservationModel model, double[] weights, double[] prediction, CancellationToken ct = default) => ForwardModelDiagnostics.Analyze(model, weights, prediction, null, ct);
    public static ResidualSupportReview Analyze(double[] bSi, double[] observed, double[] prediction, double[] measuredD, double[] integratedWeights, double[][]? covariance = null, bool covarianceReviewed = false, string noiseModel = "unknown", string noiseEvidence = "", bool normalizationCovarianceIncluded = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bSi); ArgumentNullException.ThrowIfNull(observed); ArgumentNullException.ThrowIfNull(prediction); ArgumentNullException.ThrowIfNull(measuredD); ArgumentNullException.ThrowIfNull(integratedWeights);
        // Because && binds tighter than ||, the last clause throws only when D is neither strictly
        // ascending nor strictly descending. For example, D = {1, 2, 2} fails both tests and
        // throws, while {5, 3, 1} passes.
        if (bSi.Length == 0 || bSi.Length != observed.Length || bSi.Length != prediction.Length || measuredD.Length < 2 || measuredD.Length != integratedWeights.Length || bSi.Any(x => !double.IsFinite(x) || x < 0) || observed.Concat(prediction).Any(x => !double.IsFinite(x)) || measuredD.Any(x => !double.IsFinite(x) || x <= 0) || integratedWeights.Any(x => !double.IsFinite(x) || x < 0) || !measuredD.Zip(measuredD.Skip(1)).All(p => p.First < p.Second) && !measuredD.Zip(measuredD.Skip(1)).All(p => p.First > p.Second)) throw new ArgumentException("Finite measured coordinates, signed observations/predictions and monotonic positive D with nonnegative integrated weights required.");
        ct.ThrowIfCancellationRequested();
        var residual = observed.Zip(prediction, (y, f) => y - f).ToArray();
        // Two finite inputs can still give an infinite difference, for example 1e308 - (-1e308).
        if (residual.Any(value => !double.IsFinite(value))) throw new InvalidDataException("The signed residual exceeds the finite binary64 range; rescale observations, predictions and noise consistently before creating a new review.");
        // OrderBy is stable, so repeated b values keep their acquisition order in this b-sorted
        // index.
        var order = Enumerable.Range(0, bSi.Length).OrderBy(i => bSi[i]).ToArray();
        // Indexes D in ascending order whatever the input direction, so Take and TakeLast below
        // always pick the smallest and largest D.
        var byD = Enumerable.Range(0, measuredD.Length).OrderBy(i => measuredD[i]).ToArray();
        // nodes is 1 for two or three D values and 2 from four upward, so the lower and upper
        // endpoint sets never share a node. total is nonnegative because the weights were checked.
        int nodes = Math.Min(2, measuredD.Length / 2); double total = integratedWeights.Sum(); if (!double.IsFinite(total)) throw new InvalidDataException("The integrated fitted amplitude exceeds the finite binary64 range; no nonfinite descriptor or named floating-point result is created.");
        double low = byD.Take(nodes).Sum(i => integratedWeights[i]), high = byD.TakeLast(nodes).Sum(i => integratedWeights[i]);
        double bMin = bSi.Min(), bMax = bSi.Max(), dMin = measuredD.Min(), dMax = measuredD.Max();
        // Averages every observation taken at exactly the minimum b, so repeated acquisitions of
        // that b are pooled.
        double observedAtMinB = FiniteMean(Enumerable.Range(0, bSi.Length).Where(i => bSi[i] == bMin).Select(i => observed[i]).ToArray());
        double observedAtMaxB = FiniteMean(Enumerable.Range(0, bSi.Length).Where(i => bSi[i] == bMax).Select(i => observed[i]).ToArray());
        // The ratio is left null unless the pooled minimum-b signal is positive. For example,
        // means of 10 at bMin and 3 at bMax give 0.3, which triggers the persistent-signal warning
        // below.
        double? persistent = observedAtMinB > 0 ? observedAtMaxB / observedAtMinB : null;
        // A tiny positive denominator can push the ratio to infinity; it is then dropped and only
        // reported through a warning.
        bool persistentOutOfRange = persistent is not null && !double.IsFinite(persistent.Value);
        if (persistentOutOfRange) persistent = null;
        // slow is the drop of the smallest-D decay between the minimum and maximum b, and fast is
        // the largest-D decay at the minimum b. For example, bMin = 0, bMax = 1000 and dMin = 1e4
        // give an exponent of 0.01 and slow ≈ 0.00995, which is below 0.05.
        double slow = Math.Exp(-bMin * dMin * 1e-9) - Math.Exp(-bMax * dMin * 1e-9), fast = Math.Exp(-bMin * dMax * 1e-9);
        // Null when every weight is zero; the lifted comparison against .02 below is then false,
        // so no warning is added.
        double? endpointFraction = total > 0 ? (low + high) / total : null;
        var warnings = new List<string>();
        if (persistentOutOfRange) warnings.Add("persistent-tail-ratio-outside-numeric-range: final/initial signed response ratio is not representable as a finite binary64 value; raw amplitudes are retained and no value is clamped or written as Infinity");
        if (bSi.Distinct().Count() < 9) warnings.Add("short-train: fewer than nine distinct measured b; prediction/resolution checks are limited");
        if (endpointFraction > .02) warnings.Add("endpoint-censoring: >2% of integrated fitted response assigned to endpoint nodes; external components/amplitudes are not identifiable");
        if (persistent > .2) warnings.Add("persistent-signal: final signed signal >20% of initial mean; slow external component, baseline, evolution or noise require separate controls");
        if (slow < .05) warnings.Add("slow-support-insensitivity: lower endpoint changes <5% across acquired b; extending D downward cannot establish a distinct external component");
        if (fast < .01) warnings.Add("fast-support-invisibility: upper endpoint visibility <1% at minimum acquired b; missing fast amplitude cannot be reconstructed uniquely");
        // The same residuals are checked once in acquisition order and once in b-sorted order.
        var acquisitionCorrelation = LagCorrelation(residual); var conditionalCorrelation = LagCorrelation(order.Select(i => residual[i]).ToArray());
        // A null correlation (too few points or constant residuals) counts as 0 here.
        if (Math.Abs(acquisitionCorrelation ?? 0) > .3 || Math.Abs(conditionalCorrelation ?? 0) > .3) warnings.Add("structured-residual: descriptive |lag-1 correlation| >0.3; not a calibrated significance test");
        int? rank = null; double? mahalanobis = null; double? outside = null;
        if (covariance is not null)
        {
            (rank, mahalanobis, outside) = CovarianceResidual(covariance, residual, ct);
            // A null value compares false, so this warning needs a computed component.
            if (outside > 1e-8) warnings.Add("residual-outside-covariance-support: declared singular covariance cannot explain this component; inspect model/provenance");
            // A positive rank with no quadratic means the rescaled form overflowed when converted
            // back to original units.
            if (rank > 0 && mahalanobis is null) warnings.Add("residual-quadratic-outside-numeric-range: the declared covariance quadratic form cannot be represented as a finite binary64 value; statistical compatibility remains unknown");
        }
        // All four conditions must hold; a covariance alone does not make the noise model
        // adequate.
        bool adequate = covariance is not null && covarianceReviewed && normalizationCovarianceIncluded && !string.IsNullOrWhiteSpace(noiseEvidence);
        string compatibility = adequate ? "unknown-fitted-dof-and-prediction-uncertainty-not-established" : "unknown-no-adequate-noise-model";
        // Exactly one of these two notes is appended on every call, so Warnings is never empty.
        warnings.Add(adequate ? "reviewed covariance available: residual quadratic form is descriptive; effective fitted degrees of freedom and prediction uncertainty are not established" : "noise compatibility unknown: covariance, shared-normalization propagation or independent reviewed noise provenance missing");
        ct.ThrowIfCancellationRequested();
        // Lists the D values that carry positive weight, taken in ascending order, for the support
        // range.
        var positive = byD.Where(i => integratedWeights[i] > 0).Select(i => measuredD[i]).ToArray();
        // RepeatedObservations counts the extra samples beyond the first at each distinct b.
        return new() { Observations = bSi.Length, DistinctMeasuredB = bSi.Distinct().Count(), RepeatedObservations = bSi.Length - bSi.Distinct().Count(), MinimumMeasuredD = dMin, MaximumMeasuredD = dMax,
            IntegratedAmplitude = total, EndpointNodesPerSide = nodes, LowerEndpointAmplitude = low, UpperEndpointAmplitude = high, LowerEndpointFraction = total > 0 ? low / total : null, UpperEndpointFraction = total > 0 ? high / total : null, EndpointFraction = endpointFraction,
            MaximumBObservedAmplitude = observedAtMaxB, MaximumBPredictedAmplitude = FiniteMean(Enumerable.Range(0, bSi.Length).Where(i => bSi[i] == bMax).Select(i => prediction[i]).ToArray()), MinimumPositiveSupportD = positive.Length == 0 ? null : positive.Min(), MaximumPositiveSupportD = positive.Length == 0 ? null : positive.Max(),
            ResidualMean = FiniteMean(residual), ResidualRms = FiniteRms(residual), ResidualCorrelationAcquisitionOrder = acquisitionCorrelation, ResidualCorrelationByB = conditionalCorrelation, ResidualCorrelationWithB = Correlation(residual, bSi),
            NonzeroResidualRuns = Runs(residual), PersistentTailFraction = persistent, SlowEndpointAttenuationAcrossB = slow, FastEndpointVisibilityAtMinimumB = fast,
            NoiseModel = noiseModel, NoiseEvidence = noiseEvidence, CovarianceReviewed = covarianceReviewed, NormalizationCovarianceIncluded = normalizationCovarianceIncluded,
            NoiseCovarianceRank = rank, ResidualMahalanobisSquared = mahalanobis, ResidualOutsideCovarianceSupport = outside, NoiseCompatibilityStatus = compatibility, Warnings = warnings.ToArray() };
    }
    /// <summary>
    /// Dividing by the largest magnitude keeps the squared terms from overflowing; the ratio itself
    /// does not change. The numerator has n-1 lag products over the full variance. For example, {1,
    /// -1, 1, -1} gives -3/4 = -0.75.
    /// </summary>
    private static double? LagCorrelation(double[] x) { if (x.Length < 3) return null; double scale = x.Max(Math.Abs); if (!(scale > 0)) return null; var y = x.Select(v => v / scale).ToArray(); var mean = y.Average(); var den = y.Sum(v => (v - mean) * (v - mean)); if (!(den > 0)) return null; return y.Zip(y.Skip(1), (a, b) => (a - mean) * (b - mean)).Sum() / den; }
    /// <summary>
    /// Pearson correlation on scaled copies, null when either series is all zero or constant. The
    /// equal lengths come from the checks in Analyze.
    /// </summary>
    private static double? Correlation(double[] x, double[] y) { double sx = x.Max(Math.Abs), sy = y.Max(Math.Abs); if (!(sx > 0 && sy > 0)) return null; var a = x.Select(v => v / sx).ToArray(); var b = y.Select(v => v / sy).ToArray(); var ma = a.Average(); var mb = b.Average(); var da = a.Sum(v => (v - ma) * (v - ma)); var db = b.Sum(v => (v - mb) * (v - mb)); return da > 0 && db > 0 ? a.Zip(b, (v, w) => (v - ma) * (w - mb)).Sum() / Math.Sqrt(da * db) : null; }
    /// <summary>
    /// Zeros neither start nor end a run. For example, {1, 0, 2, -1, -3, 4} counts three runs.
    /// </summary>
    private static int Runs(double[] x) { int last = 0, runs = 0; foreach (double v in x) { int s = Math.Sign(v); if (s != 0 && s != last) { runs++; last = s; } } return runs; }

    // The additive terms remain finite and descriptive even when the scalar arithmetic
    // overflows because both signs occur. Recenter/rescale only this review statistic.
    private static double FiniteMean(double[] values) { double mean = values.Average(); if (double.IsFinite(mean)) return mean; double scale = values.Max(Math.Abs); if (scale == 0) return 0; return scale * values.Average(value => value / scale); }
    /// <summary>
    /// A zero sum with nonzero inputs means the squares underflowed, as with 1e-200. That case is
    /// redone with rescaled values, just like an overflowing sum.
    /// </summary>
    private static double FiniteRms(double[] values) { double sumSquares = values.Sum(value => value * value); if (double.IsFinite(sumSquares) && (sumSquares > 0 || values.All(value => value == 0))) return Math.Sqrt(sumSquares / values.Length); double scale = values.Max(Math.Abs); if (scale == 0) return 0; return scale * Math.Sqrt(values.Sum(value => Math.Pow(value / scale, 2)) / values.Length); }

    /// <summary>
    /// Returns the number of eigenvalues above tolerance and the squared Mahalanobis distance over
    /// those directions. Outside is the fraction of the residual norm that falls in the remaining
    /// directions.
    /// </summary>
    private static (int Rank, double? Mahalanobis, double? Outside) CovarianceResidual(double[][] covariance, double[] residual, CancellationToken ct)
    {
        // The shape and finiteness checks run before ForwardNoiseModel.ValidateCovariance is
        // called.
        int n = residual.Length; if (n > 1024 || covariance.Length != n || covariance.Any(r => r is null || r.Length != n || r.Any(v => !double.IsFinite(v)))) throw new ArgumentException("Covariance dimensions/values invalid; at most 1024 explicit observations allowed for diagnostics.");
        ForwardNoiseModel.ValidateCovariance(covariance, n, true);
        // Dividing by the largest absolute entry puts every matrix entry in [-1, 1] before the
        // decomposition.
        double scale = covariance.SelectMany(r => r).Select(Math.Abs).DefaultIfEmpty().Max();
        // An all-zero covariance explains nothing, so any nonzero residual is reported as fully
        // outside.
        if (!(scale > 0)) return (0, null, residual.Any(v => v != 0) ? 1 : 0);
        // Each entry is averaged with its transpose to give the symmetric solver a symmetric
        // matrix. Dividing each term before adding avoids overflow in the sum.
        var matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, n, (i, j) => (covariance[i][j] / scale + covariance[j][i] / scale) / 2);
        ct.ThrowIfCancellationRequested(); var eigen = matrix.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric); ct.ThrowIfCancellationRequested();
        // No routine tiny-relative eigenvalue is ridge-stabilized into a precision.
        // A singular covariance can explain only the already represented support;
        // residual components orthogonal to that support are reported as outside it.
        double largest = eigen.EigenValues.Max(x => x.Real); double tolerance = Math.Max(largest * 1e-12, 1e-15);
        double residualScale = residual.Max(Math.Abs);
        // A zero residual has a zero quadratic and no outside part, but the rank is still counted.
        if (residualScale == 0) return (eigen.EigenValues.Count(v => v.Real > tolerance), 0, 0);
        // The eigenvectors are orthonormal, so the squared coefficients below add up to this same
        // scaled squared norm.
        double sumSquares = residual.Sum(v => Math.Pow(v / residualScale, 2));
        double quadratic = 0, outsideSquared = 0; int rank = 0;
        // Each coefficient projects the scaled residual onto one eigenvector. Directions above
        // tolerance add c²/λ to the quadratic, and the rest add c² to the outside part.
        for (int j = 0; j < n; j++) { ct.ThrowIfCancellationRequested(); double coefficient = Enumerable.Range(0, n).Sum(i => eigen.EigenVectors[i, j] * (residual[i] / residualScale)); double lambda = eigen.EigenValues[j].Real; if (lambda > tolerance) { rank++; quadratic += coefficient * coefficient / lambda; } else outsideSquared += coefficient * coefficient; }
        // Undoes both scalings by multiplying by residualScale²/scale, split into two factors to
        // delay overflow. For example, covariance {{4}} and residual {2} give a matrix of 1, a
        // quadratic of 1 and a result of 1·(2/2)² = 1 = 2²/4.
        double normalizedQuadratic = quadratic * (residualScale / Math.Sqrt(scale)) * (residualScale / Math.Sqrt(scale));
        // Outside is a ratio of norms, so it always lies between 0 and 1.
        return (rank, double.IsFinite(normalizedQuadratic) ? normalizedQuadratic : null, sumSquares > 0 ? Math.Sqrt(outsideSquared / sumSquares) : 0);
    }
}
