/*
 * Maximizes c·x subject to a·x ≤ b and x ≥ 0 with a two-phase dense-tableau simplex. It yields
 * null if the problem is infeasible, unbounded, runs past 50000 pivots across both phases, or
 * fails a final feasibility check. The local Pivot and Iterate functions share the tableau and the
 * basic/nonbasic index arrays.
 */
namespace PelbeTor.Core;

internal static class FlowLinearBounds
{
    public static (double Objective, double[] Point)? Maximize(
        double[][] a,
        double[] b,
        double[] c,
        CancellationToken ct)
    {
        int m = b.Length, n = c.Length;
        var basic = Enumerable.Range(n, m).ToArray();
        var nonbasic = Enumerable.Range(0, n).Append(-1).ToArray();
        // Rows hold the m constraints, then the phase-2 costs, then the phase-1 cost; column n is
        // the auxiliary variable (index -1) and column n+1 the right-hand side.
        var t = new double[m + 2, n + 2];
        int steps = 0;

        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++)
                t[i, j] = a[i][j];
            t[i, n] = -1d;
            t[i, n + 1] = b[i];
        }

        for (int j = 0; j < n; j++)
            t[m, j] = -c[j];
        t[m + 1, n] = 1d;
        // Pivoting the auxiliary into the row with the most negative b makes every right-hand side
        // nonnegative; for example, b = {4, -2} picks row 1 and turns the right-hand sides into
        // {6, 2}.
        int row = Enumerable.Range(0, m).MinBy(i => t[i, n + 1]);
        if (t[row, n + 1] < -1e-10)
        {
            Pivot(row, n);
            // A nonzero phase-1 optimum means no point satisfies the constraints.
            if (!Iterate(1) || Math.Abs(t[m + 1, n + 1]) > 1e-8)
                return null;
            // An auxiliary variable still basic at zero is pivoted out so that phase 2 can skip
            // its column.
            for (int i = 0; i < m; i++)
                if (basic[i] == -1)
                {
                    int column = Enumerable
                        .Range(0, n + 1)
                        .OrderByDescending(j => Math.Abs(t[i, j]))
                        .First();
                    if (Math.Abs(t[i, column]) > 1e-10) Pivot(i, column);
                }
        }

        if (!Iterate(2)) return null;
        var x = new double[n];
        for (int i = 0; i < m; i++)
            if (basic[i] >= 0 && basic[i] < n)
                x[basic[i]] = t[i, n + 1];
        // Rejects negative or non-finite coordinates, and any constraint violated by more than
        // 1e-7, before reporting c·x.
        return x.Any(v => !double.IsFinite(v) || v < -1e-8)
            || a.Where((row, i) => row.Zip(x, (u, v) => u * v).Sum() > b[i] + 1e-7)
            .Any()
                ? null
                : (c.Zip(x, (u, v) => u * v).Sum(), x);

        // Puts the reciprocal at the pivot, scales the pivot row by it and the pivot column by its
        // negation, and updates every other entry by the rank-one rule.
        void Pivot(int r, int s)
        {
            double pivot = 1 / t[r, s];
            for (int i = 0; i < m + 2; i++)
                if (i != r)
                    for (int j = 0; j < n + 2; j++)
                        if (j != s) t[i, j] -= t[r, j] * t[i, s] * pivot;
            for (int j = 0; j < n + 2; j++)
                if (j != s) t[r, j] *= pivot;
            for (int i = 0; i < m + 2; i++)
                if (i != r) t[i, s] *= -pivot;
            t[r, s] = pivot;
            (basic[r], nonbasic[s]) = (nonbasic[s], basic[r]);
        }

        bool Iterate(int phase)
        {
            int limit = phase == 1 ? m + 1 : m;
            while (++steps < 50000)
            {
                ct.ThrowIfCancellationRequested();
                int column = -1;
                // The column with the most negative reduced cost enters, with ties going to the
                // lowest variable index; phase 2 excludes the auxiliary.
                for (int j = 0; j <= n; j++)
                    if ((phase != 2 || nonbasic[j] != -1)
                        && (column < 0 || t[limit, j] < t[limit, column] - 1e-10
                            || Math.Abs(t[limit, j] - t[limit, column]) <= 1e-10
                                && nonbasic[j] < nonbasic[column]))
                        column = j;
                if (column < 0 || t[limit, column] >= -1e-10) return true;
                int pivotRow = -1;
                // Minimum-ratio test over positive column entries, with ties going to the lowest
                // basic index.
                for (int i = 0; i < m; i++)
                    if (t[i, column] > 1e-10
                        && (pivotRow < 0
                            || t[i, n + 1] / t[i, column]
                                < t[pivotRow, n + 1] / t[pivotRow, column] - 1e-10
                            || Math.Abs(
                                    t[i, n + 1] / t[i, column]
                                        - t[pivotRow, n + 1] / t[pivotRow, column]) <= 1e-10
                                && basic[i] < basic[pivotRow]))
                        pivotRow = i;
                // No positive entry means the objective is unbounded along this column.
                if (pivotRow < 0) return false;
                Pivot(pivotRow, column);
            }
            return false;
        }
    }
}
