/*
 * Fits a nonnegative factorization raw ≈ K·S·A, where K[i,j] = exp(−b[i]·d[j]), each column of S
 * is a profile over the d grid held on the probability simplex, and A holds nonnegative amplitudes
 * per data column. DosyNativeMf.Solve validates the options and either hands off to
 * DosyNativeMfRevision or runs SolveFixed. SolveFixed rescales the data to unit RMS and builds
 * several starting S matrices. It improves each start by alternating exact subset NNLS for A with
 * a simplex-constrained quadratic solve per column of S, and keeps the lowest loss.
 * DosyNativeMfRank.Select runs a caller-supplied solver at one rank or at increasing ranks,
 * stopping at the first passing status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.Json;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

internal static class DosyNativeMath
{
    public const double Eps = 2.220446049250313e-16;
    /// <summary>
    /// Squared Frobenius norm, the sum of squares of all entries; every loss term uses it.
    /// </summary>
    public static double Sq(Matrix<double> x) { var n = x.FrobeniusNorm(); return n * n; }
    /// <summary>
    /// Rows follow b and columns follow d; for b = 2 and d = 0.5 the entry is exp(−1) ≈ 0.368.
    /// </summary>
    public static Matrix<double> Kernel(double[] b, double[] d) => DenseMatrix.Create(b.Length, d.Length, (i, j) => Math.Exp(-b[i] * d[j]));
    /// <summary>
    /// Finds the NNLS minimum of ||k·x − y_j||² + ridge·||x||² for each column j by trying every
    /// nonempty subset of k's columns and keeping the best unconstrained solution that is already
    /// nonnegative. This costs 2^p − 1 solves, hence the cap of 8 factors (255 subsets).
    /// </summary>
    public static Matrix<double> Amplitudes(Matrix<double> k, Matrix<double> y, double ridge = 0, bool[,]? support = null)
    {
        int p = k.ColumnCount, n = y.ColumnCount;
        var result = DenseMatrix.Create(p, n, 0);
        if (p == 0) return result;
        if (p > 8) throw new ArgumentException("Small-factor NNLS supports at most 8 factors.");
        // Each starting best is the column's squared norm, the error of the all-zero solution, so
        // a column that no subset improves stays zero.
        var best = Enumerable.Range(0, n).Select(j => y.Column(j).DotProduct(y.Column(j))).ToArray();
        for (int mask = 1; mask < (1 << p); mask++)
        {
            var ids = Enumerable.Range(0, p).Where(i => (mask & (1 << i)) != 0).ToArray();
            var a = DenseMatrix.Create(k.RowCount + (ridge > 0 ? ids.Length : 0), ids.Length, (i, j) => i < k.RowCount ? k[i, ids[j]] : i - k.RowCount == j ? Math.Sqrt(ridge) : 0);
            var b = DenseMatrix.Create(a.RowCount, n, (i, j) => i < y.RowCount ? y[i, j] : 0);
            var sol = a.Svd(true).Solve(b);
            var res = a * sol - b;
            for (int j = 0; j < n; j++)
            {
                // A round-off tolerance of −1e−12 admits tiny negatives, which are clamped to zero
                // when stored; support[i, j] == false forbids factor i for column j.
                if (ids.Any(i => support is not null && !support[i, j]) || !sol.Column(j).All(v => v >= -1e-12)) continue;
                var sse = res.Column(j).DotProduct(res.Column(j));
                // Only a strictly lower error replaces the best, so ties keep the earlier mask;
                // the column is wiped first so entries from an older subset don't linger.
                if (sse >= best[j]) continue; best[j] = sse;
                for (int i = 0; i < p; i++) result[i, j] = 0;
                for (int t = 0; t < ids.Length; t++) result[ids[t], j] = Math.Max(0, sol[t, j]);
            }
        }
        return result;
    }
    public static Vector<double> Simplex(Vector<double> v)
    {
        var u = v.OrderByDescending(x => x).ToArray(); double c = 0, theta = 0;
        // theta ends as (prefix sum − 1)/count for the longest sorted prefix whose smallest value
        // exceeds it. For v = (0.5, 0.5, 0.5) the steps give −0.5, 0 and then 1/6, so every entry
        // becomes 1/3.
        for (int i = 0; i < u.Length; i++) { c += u[i]; if (u[i] > (c - 1) / (i + 1)) theta = (c - 1) / (i + 1); }
        return v.Map(x => Math.Max(0, x - theta));
    }
    public static Matrix<double> Project(Matrix<double> s) { var m = s.Clone(); for (int j = 0; j < m.ColumnCount; j++) m.SetColumn(j, Simplex(m.Column(j))); return m; }
    /// <summary>
    /// Active-set minimization of ½xᵀh x − rhsᵀx over x ≥ 0 with Σx = 1. Only indices in free may
    /// be nonzero, and free starts as the positive entries of initial.
    /// </summary>
    public static Vector<double> QuadraticSimplex(Matrix<double> h, Vector<double> rhs, Vector<double> initial, CancellationToken ct)
    {
        var x = initial.Clone(); var free = Enumerable.Range(0, x.Count).Where(i => x[i] > 1e-14).ToHashSet();
        for (int it = 0; it < 4 * x.Count; it++)
        {
            ct.ThrowIfCancellationRequested(); var ids = free.Order().ToArray();
            var a = DenseMatrix.Create(ids.Length, ids.Length, (i, j) => h[ids[i], ids[j]]);
            var b = DenseVector.OfEnumerable(ids.Select(i => rhs[i])); var ones = DenseVector.Create(ids.Length, 1);
            Vector<double> unc, dir;
            // If MathNet's Cholesky rejects the subproblem with an ArgumentException, the SVD
            // pseudo-solve is used instead.
            try { var c = a.Cholesky(); unc = c.Solve(b); dir = c.Solve(ones); } catch (ArgumentException) { var s = a.Svd(true); unc = s.Solve(b); dir = s.Solve(ones); }
            // lam is chosen so that Σz = 1 exactly, which makes z the stationary point on the free
            // indices.
            var lam = (unc.Sum() - 1) / dir.Sum(); var z = unc - lam * dir;
            double alpha = 1;
            // Ratio test: for x = 0.2 and z = −0.3, alpha = 0.2/0.5 = 0.4, which lands that entry
            // exactly on zero.
            for (int i = 0; i < ids.Length; i++) if (z[i] < 0) alpha = Math.Min(alpha, x[ids[i]] / (x[ids[i]] - z[i]));
            for (int i = 0; i < ids.Length; i++) x[ids[i]] = Math.Max(0, x[ids[i]] + alpha * (z[i] - x[ids[i]]));
            // A blocked step pins every entry that reached zero and retries on the smaller set
            // without testing optimality.
            if (alpha < 1) { foreach (var i in ids.Where(i => x[i] <= 1e-14)) { x[i] = 0; free.Remove(i); } continue; }
            var grad = h * x - rhs; var threshold = free.Average(i => grad[i]);
            var active = Enumerable.Range(0, x.Count).Where(i => !free.Contains(i)).DefaultIfEmpty(-1).MinBy(i => i < 0 ? double.PositiveInfinity : grad[i]);
            // At the subproblem optimum the mean free gradient is the multiplier; the loop stops
            // once no zero index lies below it by more than the rhs-scaled tolerance, and
            // otherwise the lowest-gradient index is freed.
            if (active < 0 || grad[active] >= threshold - 1e-10 * Math.Max(1, rhs.AbsoluteMaximum())) break; free.Add(active);
        }
        return x / x.Sum();
    }
    /// <summary>
    /// ||L·s||² approximates the integral over log d of the squared second derivative of s/dd, so
    /// entries are treated as masses and smoothed as densities; every d must be positive.
    /// </summary>
    public static Matrix<double> Curvature(double[] d)
    {
        int n = d.Length; var log = d.Select(x => Math.Log(x)).ToArray(); var du = log.Zip(log.Skip(1), (a, b) => b - a).ToArray();
        // Trapezoid widths: log spacings (1, 1) give (0.5, 1, 0.5).
        var dd = Enumerable.Range(0, n).Select(i => i == 0 ? du[0] / 2 : i == n - 1 ? du[^1] / 2 : (du[i - 1] + du[i]) / 2).ToArray();
        var result = DenseMatrix.Create(n - 2, n, 0);
        for (int k = 1; k < n - 1; k++)
        {
            // Dividing by sqrt(weight) rather than weight leaves one spacing factor in each
            // squared row, which acts as its quadrature weight.
            var weight = (du[k - 1] + du[k]) / 2;
            result[k - 1, k - 1] = 1 / (du[k - 1] * Math.Sqrt(weight) * dd[k - 1]);
            result[k - 1, k] = (-1 / du[k - 1] - 1 / du[k]) / (Math.Sqrt(weight) * dd[k]);
            result[k - 1, k + 1] = 1 / (du[k] * Math.Sqrt(weight) * dd[k + 1]);
        }
        return result;
    }
    public static Vector<double> Nnls(Matrix<double> k, Vector<double> y, CancellationToken ct)
    {
        var result = MatlabCompatibleNnls.Solve(k, y, ct);
        // Any exit flag other than 1 raises an exception, so no partial solution is returned.
        if (result.ExitFlag != 1) throw new InvalidOperationException("Native NNLS did not finish; no noise level fabricated.");
        return DenseVector.OfArray(result.X);
    }
}

public static class DosyNativeMf
{
    public static DosyNativeFit Solve(Matrix<double> raw, double[] b, double[] d, DosyOptions o, IProgress<string>? progress, CancellationToken ct)
    {
        o.Validate();
        if (o.IsRevisedMf) return DosyNativeMfRevision.Solve(raw, b, d, o, progress, ct);
        return SolveFixed(raw, b, d, o, progress, ct);
    }

    internal static DosyNativeFit SolveFixed(Matrix<double> raw, double[] b, double[] d, DosyOptions o, IProgress<string>? progress, CancellationToken ct, Matrix<double>? initial = null)
    {
        var k = DosyNativeMath.Kernel(b, d);
        // For a 2×2 matrix of 3s the norm is 6 and the RMS is 3, so y becomes all ones; the
        // negated test also rejects NaN.
        var rms = raw.FrobeniusNorm() / Math.Sqrt(raw.RowCount * raw.ColumnCount);
        if (!(rms > 0)) throw new ArgumentException("Zero MF signal.");
        var y = raw / rms;
        var l = DosyNativeMath.Curvature(d);
        var lt = l.TransposeThisAndMultiply(l);
        var r = Math.Min(o.Rank, raw.ColumnCount);
        int nd = d.Length, nf = y.ColumnCount;
        Matrix<double>? chosenS = null; double chosen = double.MaxValue, chosenKkt = double.MaxValue; int chosenIterations = 0;
        var attempts = new List<object>();
        for (int start = 0; start < o.Starts; start++)
        {
            ct.ThrowIfCancellationRequested();
            Matrix<double> s = DenseMatrix.Create(nd, r, 0);
            var rng = new Random(o.Seed + 104729 * start);
            var residual = y.Clone();
            var taken = new HashSet<int>();
            if (start == 0 && initial is not null) s = initial.Clone();
            else for (int fi = 0; fi < r; fi++)
            {
                if (start == 0)
                {
                    // Greedy start: each unused d index is scored by its squared positive
                    // correlations with the residual over its squared column norm. The best index
                    // becomes a delta profile, then all chosen amplitudes are refit and the
                    // residual is updated.
                    var score = k.TransposeThisAndMultiply(residual);
                    var index = Enumerable.Range(0, nd).Where(i => !taken.Contains(i)).MaxBy(i => score.Row(i).Sum(v => Math.Pow(Math.Max(0, v), 2)) / k.Column(i).DotProduct(k.Column(i)));
                    taken.Add(index); s[index, fi] = 1;
                    var xk = k * s.SubMatrix(0, nd, 0, fi + 1);
                    residual = y - xk * DosyNativeMath.Amplitudes(xk, y, o.LambdaA);
                }
                else
                {
                    // Factor fi's bump sits in the fi-th of r equal log-d segments, with a width
                    // of 2.5–12.5% of the log range.
                    var center = Math.Log(d[0]) + (Math.Log(d[^1] / d[0]) * (fi + rng.NextDouble()) / r);
                    var width = Math.Log(d[^1] / d[0]) * (0.025 + 0.1 * rng.NextDouble());
                    var newColumn = DenseVector.Create(nd, i => (i == 0 || i == nd - 1 ? .5 : 1) * Math.Exp(-.5 * Math.Pow((Math.Log(d[i]) - center) / width, 2)));
                    s.SetColumn(fi, (Vector<double>)(newColumn / newColumn.Sum()));
                }
            }
            (double loss, Matrix<double> amp, Matrix<double> grad, double kkt) Eval(Matrix<double> ss)
            {
                // Loss = ||K S A − y||²/(2nf) + λS||L S||²/2 + λA||A||²/(2nf), with A refit
                // exactly for ss.
                var x = k * ss; var amp = DosyNativeMath.Amplitudes(x, y, o.LambdaA);
                var res = x * amp - y;
                var grad = k.TransposeThisAndMultiply(res * amp.Transpose() / nf) + o.LambdaS * (initial is null ? lt * ss : l.TransposeThisAndMultiply(l * ss));
                var loss = DosyNativeMath.Sq(res) / (2 * nf) + o.LambdaS * DosyNativeMath.Sq(l * ss) / 2 + o.LambdaA * DosyNativeMath.Sq(amp) / (2 * nf);
                double e = 0;
                var f = k.TransposeThisAndMultiply(y * amp.Transpose() / nf);
                for (int i = 0; i < r; i++)
                {
                    // m = s·g estimates the simplex multiplier. t = g − m must be nonnegative and
                    // vanish wherever s is positive, so −t and |s·t| both count as violations.
                    var m = ss.Column(i).DotProduct(grad.Column(i)); var scale = Math.Max(1, f.Column(i).AbsoluteMaximum());
                    for (int q = 0; q < nd; q++) { var t = grad[q, i] - m; e = Math.Max(e, Math.Max(Math.Max(-t, 0), Math.Abs(ss[q, i] * t)) / scale); }
                }
                if (initial is not null)
                {
                    // left is nf times the gradient with respect to A, checked the same way,
                    // together with how far each column of ss sums away from one.
                    var left = x.TransposeThisAndMultiply(res) + o.LambdaA * amp;
                    var right = x.TransposeThisAndMultiply(y);
                    for (int sp = 0; sp < nf; sp++)
                    {
                        var ds = Math.Max(1, right.Column(sp).AbsoluteMaximum()); var da = Math.Max(1, amp.Column(sp).Maximum());
                        for (int q = 0; q < r; q++) e = Math.Max(e, Math.Max(Math.Max(-left[q, sp], 0), Math.Abs(amp[q, sp] * left[q, sp]) / da) / ds);
                    }
                    e = Math.Max(e, Enumerable.Range(0, r).Max(j => Math.Abs(ss.Column(j).Sum() - 1)));
                }
                return (loss, amp, grad, e);
            }
            var status = Eval(s); var xt = k.Transpose(); var xtx = xt * k;
            int iterations = 0; var history = new List<double> { status.loss };
            for (; iterations < o.MaxIterations; iterations++)
            {
                ct.ThrowIfCancellationRequested();
                var previous = s.Clone();
                // Each factor's contribution is added back before its column is re-solved and
                // removed afterwards, so later factors in the sweep see the updated columns.
                var blockResidual = y - k * previous * status.amp;
                for (int q = 0; q < r; q++)
                {
                    var row = status.amp.Row(q); var norm = row.DotProduct(row) / nf;
                    if (norm <= 1e-24) continue;
                    blockResidual += (k * previous.Column(q)).ToColumnMatrix() * row.ToRowMatrix();
                    // With the other factors fixed, the loss in s_q is ½sᵀ(norm·KᵀK + λS LᵀL)s −
                    // sᵀKᵀR a_q/nf plus a constant.
                    var h = norm * xtx + o.LambdaS * lt;
                    var rhs = xt * (blockResidual * row) / nf;
                    previous.SetColumn(q, DosyNativeMath.QuadraticSimplex(h, rhs, previous.Column(q), ct));
                    blockResidual -= (k * previous.Column(q)).ToColumnMatrix() * row.ToRowMatrix();
                }
                var candidate = Eval(previous);
                // The sweep holds A fixed and Eval then refits it, so a rise above a relative
                // 1e−10 ends the iterations without accepting the sweep.
                if (candidate.loss > status.loss + 1e-10 * Math.Max(1, status.loss)) break;
                s = previous;
                status = candidate;
                history.Add(status.loss);
                if (iterations % 10 == 0) progress?.Report($"MF C# · inicio {start + 1}/{o.Starts} · {iterations + 1}/{o.MaxIterations} · KKT {status.kkt:G3}");
                if (status.kkt <= 1e-6) break;
            }
            attempts.Add(new { start, loss = status.loss, kkt = status.kkt, iterations = iterations + 1, history });
            // The stored result is the nd×nf product S·A scaled back to raw units, not S itself.
            if (status.loss < chosen) { chosenS = s * status.amp * rms; chosen = status.loss; chosenKkt = status.kkt; chosenIterations = iterations + 1; }
        }
        return new DosyNativeFit(chosenS!, chosenKkt <= 1e-6 ? "converged" : "profile_not_stationary", new { engine = "native-csharp", algorithmVersion = "mf-nnls256", algorithm = "Simplex quadratic active-set block descent with exact subset NNLS; same objective, not MATLAB SQP", loss = chosen, kkt = chosenKkt, iterations = chosenIterations, attempts, originalSignalRms = rms, lambdaS = o.LambdaS, lambdaA = o.LambdaA });
    }
}

internal static class DosyNativeMfRank
{
    public static DosyNativeFit Select(Matrix<double> raw, DosyOptions o, IProgress<string>? progress, CancellationToken ct, Func<DosyOptions, DosyNativeFit> solve)
    {
        var attempts = new List<object>();
        DosyNativeFit? selected = null;
        int selectedRank = 0;
        // With MfAutoRank, the ranks run 1..min(Rank, columns); if none passes, the last and
        // highest-rank fit is kept.
        foreach (var rank in o.MfAutoRank ? Enumerable.Range(1, Math.Min(o.Rank, raw.ColumnCount)) : new[] { Math.Min(o.Rank, raw.ColumnCount) })
        {
            ct.ThrowIfCancellationRequested();
            var candidateOptions = AnalysisRunner.Clone(o);
            candidateOptions.Rank = rank;
            progress?.Report($"MF revisado · comprobando rango {rank}/{o.Rank}");
            var fit = solve(candidateOptions);
            selected = fit;
            selectedRank = rank;
            var passed = fit.Status is "mf_discrepancy_reached" or "train_mf_discrepancy_reached";
            attempts.Add(new { rank, accepted = passed, fit.Status, fit.Diagnostics });
            if (passed) break;
        }
        var acceptedTarget = selected!.Status is "mf_discrepancy_reached" or "train_mf_discrepancy_reached";
        var diagnosticsElement = JsonSerializer.SerializeToElement(selected.Diagnostics, JsonDefaults.Options);
        // The value is read by serializing the diagnostics to JSON and stays null when the
        // property is absent.
        double? selectedLambda = diagnosticsElement.TryGetProperty("selectedLambdaS", out var lambda) ? lambda.GetDouble() : null;
        return new DosyNativeFit(selected.Weights, selected.Status, new
        {
            selectionMethod = "signed-v2",
            selectedRank,
            selectedLambdaS = selectedLambda,
            rule = o.MfAutoRank ? acceptedTarget ? "smallest tested rank passing discrepancy/convergence" : "no tested rank passed; maximum tested rank retained for review" : "fixed rank",
            attempts,
            note = "Predictive shared-factor count, not number of molecules. The original data and calibration are unchanged."
        });
    }
}
