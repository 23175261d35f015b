/*
 * Solves nonnegative least squares, minimising ||Cx−d|| subject to x ≥ 0, with a Lawson–Hanson
 * active-set loop. It returns the solution, the residual, the dual vector w = Cᵀ(d−Cx) and the
 * iteration counters. Solve moves the zero-set column with the largest positive w into the passive
 * set. It then solves the unconstrained problem on the passive columns through BasicLeastSquares.
 * When a passive coefficient comes out nonpositive, it steps back along the segment from x toward
 * that trial solution. BasicLeastSquares is a column-pivoted Householder QR that stops at a rank
 * tolerance and maps coefficients back to their original column positions.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>Kernel-local MATLAB `lsqnonneg` result. Degenerate/unstable states remain visible.</summary>
public sealed record NnlsResult(
    double[] X,
    double[] Residual,
    double[] Lambda,
    double ResidualSquared,
    int ExitFlag,
    int OuterIterations,
    int InnerIterations,
    double Tolerance);

/// <summary>Deterministic Lawson-Hanson active-set NNLS for equilibrium accounting. No solver recovery.</summary>
public static class MatlabCompatibleNnls
{
    public const double MachineEpsilon = 2.220446049250313e-16;

    /// <summary>Solve min ||Cx-d||. Non-finite/empty input, unstable step, tolerance loss, and cancellation fail.</summary>
    public static NnlsResult Solve(Matrix<double> c, Vector<double> d, CancellationToken ct = default,
        double? tolerance = null, int? maxInnerIterations = null)
    {
        if (c.RowCount != d.Count || c.RowCount == 0 || c.ColumnCount == 0 ||
            c.Enumerate().Concat(d).Any(v => !double.IsFinite(v)))
            throw new ArgumentException("NNLS requires a finite real matrix and matching vector.");
        int n = c.ColumnCount;
        // The default scales with the matrix: L1Norm is the largest absolute column sum, so a 3×2
        // C with norm 4 gives 10·eps·4·3 ≈ 2.66e-14.
        double tol = tolerance ?? 10 * MachineEpsilon * c.L1Norm() * Math.Max(c.RowCount, n);
        int maxInner = maxInnerIterations ?? 3 * n;
        if (!double.IsFinite(tol) || tol < 0 || maxInner < 0) throw new ArgumentException("Invalid NNLS options.");

        var x = Vector<double>.Build.Dense(n);
        var passive = new bool[n];
        Vector<double> residual = d.Clone();
        Vector<double> w = c.TransposeThisAndMultiply(residual);
        int outer = 0, inner = 0;
        NnlsResult Result(int flag, Vector<double> solution) => new(
            solution.ToArray(), residual.ToArray(), w.ToArray(), residual.DotProduct(residual),
            flag, outer, inner, tol);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int t = -1;
            double value = tol;
            // Only zero-set columns whose w exceeds tol can enter. The strict comparison keeps the
            // lowest index on ties.
            for (int j = 0; j < n; j++) if (!passive[j] && w[j] > value) { value = w[j]; t = j; }
            // With no candidate every zero-set multiplier is at most tol, which is the optimality
            // condition, so exit flag 1 is returned.
            if (t < 0) return Result(1, x);
            outer++;
            passive[t] = true;

            Vector<double> Basic()
            {
                var ids = Enumerable.Range(0, n).Where(j => passive[j]).ToArray();
                var z = Vector<double>.Build.Dense(n);
                if (ids.Length == 0) return z;
                // The passive columns keep ascending index order and are fitted against the full
                // d, not against the current residual.
                var sub = Matrix<double>.Build.Dense(c.RowCount, ids.Length, (i, j) => c[i, ids[j]]);
                double[] values = BasicLeastSquares(sub, d, ct);
                for (int i = 0; i < ids.Length; i++) z[ids[i]] = values[i];
                return z;
            }

            var z = Basic();
            while (Enumerable.Range(0, n).Any(j => passive[j] && z[j] <= 0))
            {
                ct.ThrowIfCancellationRequested();
                // When the cap is hit, the trial z is returned, while residual and w still come
                // from the last feasible iterate.
                if (++inner > maxInner) return Result(0, z);
                double alpha = double.PositiveInfinity;
                for (int j = 0; j < n; j++)
                    if (passive[j] && z[j] <= 0) alpha = Math.Min(alpha, x[j] / (x[j] - z[j]));
                // If some x_j equals z_j at zero, 0/0 gives NaN, which Math.Min propagates, so the
                // step is rejected here.
                if (!double.IsFinite(alpha)) throw new ArithmeticException("NNLS passive step is singular; no solver substituted.");
                x += alpha * (z - x);
                // The coordinate that set alpha lands at about zero and leaves the passive set,
                // along with any others below tol.
                for (int j = 0; j < n; j++) if (passive[j] && Math.Abs(x[j]) < tol) passive[j] = false;
                z = Basic();
            }
            x = z;
            // The residual and the multipliers are refreshed only after a fully positive z, and
            // they drive the next column selection.
            residual = d - c * x;
            w = c.TransposeThisAndMultiply(residual);
        }
    }

    /// <summary>Deterministic Householder least-squares for LH subproblems; no Math.NET QR/SVD fallback.</summary>
    static double[] BasicLeastSquares(Matrix<double> input, Vector<double> rhs, CancellationToken ct)
    {
        Matrix<double> a = input.Clone();
        Vector<double> b = rhs.Clone();
        int rows = a.RowCount, cols = a.ColumnCount;
        var order = Enumerable.Range(0, cols).ToArray();
        int rank = 0;
        double tolerance = 0;

        for (int k = 0; k < Math.Min(rows, cols); k++)
        {
            ct.ThrowIfCancellationRequested();
            int pivot = k;
            double pivotNorm = -1;
            for (int j = k; j < cols; j++)
            {
                double norm = a.Column(j).SubVector(k, rows - k).L2Norm();
                if (norm > pivotNorm) { pivotNorm = norm; pivot = j; }
            }
            // The threshold is fixed from the largest column norm at the first step. Later columns
            // whose remaining norm falls at or below it count as dependent and end the
            // factorization, so their coefficients stay zero.
            if (k == 0) tolerance = Math.Max(rows, cols) * MachineEpsilon * pivotNorm;
            if (pivotNorm <= tolerance) break;
            if (pivot != k)
            {
                Vector<double> t = a.Column(k); a.SetColumn(k, a.Column(pivot)); a.SetColumn(pivot, t);
                int ordered = order[k]; order[k] = order[pivot]; order[pivot] = ordered;
            }

            Vector<double> v = a.Column(k).SubVector(k, rows - k);
            // The sign opposite to v[0] avoids cancellation in v[0]−alpha. The reflection maps the
            // column onto alpha times the first unit vector.
            double alpha = -Math.CopySign(v.L2Norm(), v[0]);
            v[0] -= alpha;
            v /= v.L2Norm();
            for (int j = k + 1; j < cols; j++)
            {
                double projection = 0;
                for (int i = k; i < rows; i++) projection += v[i - k] * a[i, j];
                // This applies H = I − 2vvᵀ to each remaining column, and the same reflection is
                // then applied to b.
                for (int i = k; i < rows; i++) a[i, j] -= 2 * v[i - k] * projection;
            }
            double rhsProjection = 0;
            for (int i = k; i < rows; i++) rhsProjection += v[i - k] * b[i];
            for (int i = k; i < rows; i++) b[i] -= 2 * v[i - k] * rhsProjection;
            a[k, k] = alpha;
            for (int i = k + 1; i < rows; i++) a[i, k] = 0;
            rank++;
        }

        var y = new double[cols];
        // Back substitution runs only over the rank×rank upper triangle, so entries of y beyond
        // rank stay zero.
        for (int i = rank - 1; i >= 0; i--)
        {
            double value = b[i];
            for (int j = i + 1; j < rank; j++) value -= a[i, j] * y[j];
            y[i] = value / a[i, i];
        }
        var result = new double[cols];
        // order[i] holds the original column that was pivoted into position i, so each coefficient
        // returns to the caller's column order.
        for (int i = 0; i < cols; i++) result[order[i]] = y[i];
        return result;
    }
}
