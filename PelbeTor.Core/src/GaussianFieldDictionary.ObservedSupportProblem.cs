/*
 * Builds a weighted least-squares problem that fits Gaussian atoms to the positive map density
 * over visible cells, then supplies residual checks and linear constraints for a solver. The
 * constructor turns each cell's weight into a density and scales it to unit weighted norm. It
 * normalizes each component's sampled Gaussian column the same way and accumulates their Gram
 * matrix and correlation with the target. Worst and Constraints reuse the same operator, target
 * and cell list afterward, so coefficients passed to them live in that scaled space.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    private sealed class ObservedSupportProblem
    {
        /// <summary>
        /// Hessian is N×N row-major and Correlation has one entry per component; a coefficient u_k
        /// times AmplitudeScale[k] gives the component amplitude.
        /// </summary>
        public readonly double[] Hessian, Correlation, AmplitudeScale, Initial;
        public readonly int N;
        public readonly int Cells;
        /// <summary>
        /// op is Cells×N row-major, with row g holding each component's normalized value at cell g;
        /// cells not in physical stay zero in every array.
        /// </summary>
        private readonly double[] op, target, measure, raw;
        private readonly int[] physical;
        private readonly double root, maximum;
        private readonly CancellationToken ct;
        public readonly double PeakTarget;

        public double MaximumDensity => maximum;

        public ObservedSupportProblem(DosyMapResult map, double[] axis,
            DosyGaussianField geometry, DosyFieldOptions options,
            CancellationToken ct)
        {
            this.ct = ct;
            N = geometry.Components.Length;
            Cells = checked(map.Ppm.Length * axis.Length);
            // The product is taken as long so it cannot overflow before the check; passing the
            // check also keeps Cells*N within int range for the allocation below.
            if ((long)Cells * N > 8_000_000)
                throw new InvalidDataException
                    ("V7 explicit original-cell operator budget exceeded " +
                     "(8million doubles); no silent grouping or capacity " +
                     "change.");
            op = new double[Cells * N];
            target = new double[Cells]; measure = new double[Cells];
            raw = new double[Cells];
            var widths = DosyGaussianField.LogWidths(axis);
            var visible = Enumerable.Range(0, map.Ppm.Length).Where
                (j => !DosyGaussianField.SkipFit(map, j))
                .OrderByDescending(j => map.Ppm[j]);
            var support = Enumerable.Range(0, axis.Length)
                .Where(i => widths[i] > 0)
                .OrderBy(i => axis[i]).ToArray();
            // A cell index is ppm row times axis length plus axis index; visible rows run from
            // high to low ppm, and within each row the support runs by ascending axis value.
            physical = visible.SelectMany(j => support.Select(i =>
                j * axis.Length + i)).ToArray();
            double scale = 0;
            foreach (int g in physical)
            {
                ct.ThrowIfCancellationRequested();
                int h = g / axis.Length, i = g % axis.Length;
                raw[g] = map.Weights[g] / widths[i];
                measure[g] = map.WidthPpm[h] * widths[i];
                scale += raw[g] * raw[g] * measure[g];
                maximum = Math.Max(maximum, raw[g]);
            }
            if (!(maximum > 0 && scale > 0))
                throw new InvalidDataException
                    ("No positive original continuous support.");
            // Since root = sqrt(scale)/maximum, target = raw/sqrt(scale) has unit weighted norm.
            // For raw values 2 and 1 with unit measure: scale 5, root ≈1.118, targets ≈0.894 and
            // 0.447.
            root = Math.Sqrt(scale) / maximum;
            foreach (int g in physical) target[g] = raw[g] / maximum / root;
            // For example, a peak fraction of 0.01 and a relative error of 0.05 give max(0.02,
            // 0.01) = 0.02.
            PeakTarget = Math.Max(2 * options.MinimumPeakFraction,
                .2 * options.TargetRelativeError);
            Initial = new double[N]; AmplitudeScale = new double[N];
            Hessian = new double[N * N]; Correlation = new double[N];
            for (int k = 0; k < N; k++)
            {
                ct.ThrowIfCancellationRequested();
                var c = geometry.Components[k];
                double norm2 = 0;
                foreach (int g in physical)
                {
                    int j = g / axis.Length, i = g % axis.Length;
                    double a = (map.Ppm[j] - c.Ppm) / c.SigmaPpm;
                    double s = Math.Log10(axis[i]);
                    // Cells outside the component's ppm range, more than 8 sigma away in ppm, or
                    // outside its boundary support in log10 axis keep a zero entry.
                    if (map.Ppm[j] < c.MinimumPpm ||
                        map.Ppm[j] > c.MaximumPpm || Math.Abs(a) > 8)
                        continue;
                    var boundary = c.ObservedBoundarySupport;
                    if (boundary != null && !boundary.Contains(s)) continue;
                    double v = Math.Exp(-.5 * a * a) *
                        Math.Exp(-.5 * Math.Pow((s - c.Log10Q) /
                            c.SigmaLog10Q, 2));
                    op[g * N + k] = v; norm2 += measure[g] * v * v;
                }
                if (!(norm2 > 0))
                    throw new InvalidDataException
                        ("Zero-norm observed-support atom.");
                double n = Math.Sqrt(norm2);
                // After the column is divided by n, u_k = Amplitude/AmplitudeScale adds the same
                // share to target that Amplitude adds to raw density.
                AmplitudeScale[k] = maximum * root / n;
                Initial[k] = c.Amplitude / AmplitudeScale[k];
                foreach (int g in physical) op[g * N + k] /= n;
            }
            foreach (int g in physical)
            {
                ct.ThrowIfCancellationRequested();
                for (int a = 0; a < N; a++)
                {
                    double va = op[g * N + a];
                    Correlation[a] += measure[g] * va * target[g];
                    if (va == 0) continue;
                    // Only the lower triangle is summed here; the loop after this one mirrors it
                    // into the upper triangle.
                    for (int b = 0; b <= a; b++)
                        Hessian[a * N + b] += measure[g] * va * op[g * N + b];
                }
            }
            for (int a = 0; a < N; a++)
                for (int b = 0; b < a; b++) Hessian[b * N + a] = Hessian[a * N + b];
        }

        /// <summary>
        /// Returns the cell with the largest positive underfit, measured as (target − model)·root,
        /// which is raw/maximum minus model·root, a fraction of peak density. It returns (-1, 0)
        /// when the model meets or exceeds the target everywhere.
        /// </summary>
        public (int Cell, double Value) Worst(double[] u)
        {
            int cell = -1; double value = 0;
            foreach (int g in physical)
            {
                ct.ThrowIfCancellationRequested();
                double model = 0;
                for (int k = 0; k < N; k++) model += op[g * N + k] * u[k];
                double v = (target[g] - model) * root;
                if (v > value) { value = v; cell = g; }
            }
            return (cell, value);
        }

        public (double[] Rows, double[] Bounds) Constraints(
            List<int> cuts, double margin)
        {
            // The rows are laid out as N rows of +e_k with bound 0, then N rows of −e_k with bound
            // −1, then one row per cut. Read as row·u ≥ bound, the first 2N rows keep each u_k in
            // [0,1].
            var rows = new double[(2 * N + cuts.Count) * N];
            var bounds = new double[2 * N + cuts.Count];
            for (int k = 0; k < N; k++)
            {
                rows[k * N + k] = 1; rows[(N + k) * N + k] = -1;
                bounds[N + k] = -1;
            }
            for (int q = 0; q < cuts.Count; q++)
            {
                int g = cuts[q], r = 2 * N + q;
                double norm = 0;
                for (int k = 0; k < N; k++) norm += op[g * N + k] * op[g * N + k];
                norm = Math.Sqrt(norm);
                if (!(norm > 0))
                    throw new InvalidDataException
                        ("Observed peak cell still has zero operator support.");
                // Each cut row is the cell's operator row scaled to unit length, with its bound
                // scaled alike. Under the same ≥ reading, it keeps that cell's Worst value at most
                // PeakTarget − margin.
                for (int k = 0; k < N; k++)
                    rows[r * N + k] = op[g * N + k] / norm;
                bounds[r] = (target[g] - (PeakTarget - margin) / root) / norm;
            }
            return (rows, bounds);
        }
    }

    /// <summary>
    /// Holds the outcome of a solve: the scaled coefficients, a certificate, the iteration count
    /// and whether it converged.
    /// </summary>
    private sealed record QpSolution(double[] Coefficients,
        QpCertificate Certificate, int Iterations, bool Converged);

    /// <summary>
    /// Bundles a fit's field, coefficients, final constraint rows and bounds with their cut cells,
    /// certification flags, stop reason, metrics, trace, and call and iteration counts.
    /// </summary>
    private sealed record ResidualFit(DosyGaussianField Field,
        PeakProblem Problem, double[] Coefficients,
        QpCertificate Certificate, double[] Rows, double[] Bounds,
        int[] Cuts, int CertificateRound, bool Certified, bool StrictPass,
        bool BoxFallback, string Stop, DosyFieldPeakMetrics Metrics,
        DosyFieldPeakStep[] Trace, int Calls, int Iterations);
}
