/*
 * Solves min ‖Cx − d‖ subject to x ≥ 0 with the Lawson–Hanson active-set method. The outer loop
 * moves the free variable with the largest positive gradient into the passive set. SolvePassive
 * then fits the passive columns by unconstrained least squares via BasicLeastSquares, the pivoted
 * Householder QR below. An inner loop steps x back toward the feasible region and drops variables
 * that reach zero. The result carries exit flag 1 when no variable can enter and 0 when the
 * inner-iteration budget is exhausted.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public static class MatlabCompatibleNnls
{
    /// <summary>
    /// This is 2^-52, the spacing of doubles near 1. It is not .NET's double.Epsilon, which is the
    /// smallest subnormal.
    /// </summary>
    public const double MachineEpsilon = 2.220446049250313e-16;

    public static NnlsResult Solve(Matrix<double> c, Vector<double> d, CancellationToken ct = default,
        double? tolerance = null, int? maxInnerIterations = null)
    {
        if (c.RowCount != d.Count || c.RowCount == 0 || c.ColumnCount == 0
            || c.Enumerate().Concat(d).Any(v => !double.IsFinite(v)))
            throw new ArgumentException("NNLS requires a finite real matrix and matching vector.");
        int n = c.ColumnCount;
        // The default is 10·eps × the L1 norm (largest absolute column sum) × max(rows, columns).
        // For a 3×2 matrix with L1 norm 4 that gives 2.22e-15·4·3 ≈ 2.7e-14.
        double tol = tolerance ?? 2.220446049250313e-15 * c.L1Norm() * Math.Max(c.RowCount, n);
        // This budget counts inner steps across all outer iterations combined, since inner is
        // never reset. With 4 columns it allows 12.
        int maxInner = maxInnerIterations ?? 3 * n;
        if (!double.IsFinite(tol) || tol < 0 || maxInner < 0)
            throw new ArgumentException("Invalid NNLS options.");

        var x = Vector<double>.Build.Dense(n);
        var passive = new bool[n];
        var residual = d.Clone();
        // w = Cᵀ(d − Cx) is the negative gradient of half the squared residual. A positive entry
        // means increasing that variable lowers the residual.
        var w = c.TransposeThisAndMultiply(residual);
        int outer = 0, inner = 0;

        NnlsResult Result(int flag, Vector<double> solution) =>
            new(solution.ToArray(), residual.ToArray(), w.ToArray(), residual.DotProduct(residual), flag, outer, inner, tol);

        // Columns outside the passive set are fixed at zero, and only passive columns enter the
        // least-squares fit.
        Vector<double> SolvePassive()
        {
            int[] ids = Enumerable.Range(0, n).Where(j => passive[j]).ToArray();
            var z = Vector<double>.Build.Dense(n);
            if (ids.Length == 0) return z;
            double[] partial = BasicLeastSquares(
                Matrix<double>.Build.Dense(c.RowCount, ids.Length, (i, j) => c[i, ids[j]]), d, ct);
            for (int k = 0; k < ids.Length; k++) z[ids[k]] = partial[k];
            return z;
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int entering = -1;
            // Starting at tol means only gradients strictly above tolerance qualify. Ties keep the
            // lowest index.
            double best = tol;
            for (int k = 0; k < n; k++)
            {
                if (!passive[k] && w[k] > best)
                {
                    best = w[k];
                    entering = k;
                }
            }
            // No free variable can lower the residual, which meets the optimality conditions, so x
            // is returned with flag 1.
            if (entering < 0) return Result(1, x);

            outer++;
            passive[entering] = true;
            var z = SolvePassive();
            while (Enumerable.Range(0, n).Any(j => passive[j] && z[j] <= 0))
            {
                ct.ThrowIfCancellationRequested();
                if (++inner > maxInner) return Result(0, z);
                double alpha = double.PositiveInfinity;
                for (int k = 0; k < n; k++)
                    if (passive[k] && z[k] <= 0) alpha = Math.Min(alpha, x[k] / (x[k] - z[k]));
                // When x and z are both zero for some k the ratio is NaN, which propagates through
                // Math.Min and triggers this exception.
                if (!double.IsFinite(alpha))
                    throw new ArithmeticException("NNLS passive step is singular; no solver substituted.");
                x += alpha * (z - x);
                for (int k = 0; k < n; k++)
                    if (passive[k] && Math.Abs(x[k]) < tol) passive[k] = false;
                z = SolvePassive();
            }
            // z is strictly positive on the passive set here, so it becomes the new iterate, and
            // the residual and gradient are refreshed for the next entering choice.
            x = z;
            residual = d - c * x;
            w = c.TransposeThisAndMultiply(residual);
        }
    }

    // Householder QR with column pivoting; columns below the rank threshold get zero.
    private static double[] BasicLeastSquares(Matrix<double> input, Vector<double> rhs, CancellationToken ct)
    {
        // Works on copies so the caller's matrix and vector stay unchanged.
        var a = input.Clone();
        var b = rhs.Clone();
        int rows = a.RowCount, cols = a.ColumnCount;
        int[] permutation = Enumerable.Range(0, cols).ToArray();
        int rank = 0;
        double threshold = 0;
        for (int j = 0; j < Math.Min(rows, cols); j++)
        {
            ct.ThrowIfCancellationRequested();
            int pivot = j;
            double largest = -1;
            for (int p = j; p < cols; p++)
            {
                // Pivots on the remaining column with the largest norm below row j.
                double norm = a.Column(p).SubVector(j, rows - j).L2Norm();
                if (norm > largest)
                {
                    largest = norm;
                    pivot = p;
                }
            }
            // The rank threshold is fixed from the first and largest column norm. Factorization
            // stops once every remaining column norm falls to it, and rank counts the completed
            // steps.
            if (j == 0) threshold = Math.Max(rows, cols) * MachineEpsilon * largest;
            if (largest <= threshold) break;

            if (pivot != j)
            {
                var column = a.Column(j);
                a.SetColumn(j, a.Column(pivot));
                a.SetColumn(pivot, column);
                (permutation[j], permutation[pivot]) = (permutation[pivot], permutation[j]);
            }

            var v = a.Column(j).SubVector(j, rows - j);
            // The sign is chosen opposite to v[0] so v[0] − alpha cannot cancel. This also keeps v
            // nonzero before normalizing.
            double alpha = -Math.CopySign(v.L2Norm(), v[0]);
            v[0] -= alpha;
            v /= v.L2Norm();
            for (int k = j + 1; k < cols; k++)
            {
                double dot = 0;
                // Applies the reflector I − 2vvᵀ to each remaining column, restricted to rows j
                // and below.
                for (int i = j; i < rows; i++) dot += v[i - j] * a[i, k];
                for (int i = j; i < rows; i++) a[i, k] -= 2 * v[i - j] * dot;
            }
            double rhsDot = 0;
            for (int i = j; i < rows; i++) rhsDot += v[i - j] * b[i];
            for (int i = j; i < rows; i++) b[i] -= 2 * v[i - j] * rhsDot;
            // The reflected column becomes (alpha, 0, …, 0), so R's diagonal entry is alpha.
            a[j, j] = alpha;
            for (int i = j + 1; i < rows; i++) a[i, j] = 0;
            rank++;
        }

        var y = new double[cols];
        // Back-substitutes only over the leading rank×rank block of R. Entries of y beyond rank
        // stay zero.
        for (int i = rank - 1; i >= 0; i--)
        {
            double sum = b[i];
            for (int k = i + 1; k < rank; k++) sum -= a[i, k] * y[k];
            y[i] = sum / a[i, i];
        }
        var result = new double[cols];
        // Undoes the column pivoting so each coefficient lands at its input column index.
        for (int k = 0; k < cols; k++) result[permutation[k]] = y[k];
        return result;
    }
}
