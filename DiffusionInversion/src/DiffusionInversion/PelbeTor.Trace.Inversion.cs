/*
 * Fits nonnegative distributions over diffusion coefficients to one or more decay curves (the
 * columns of p.Y). Kernel or LogCellKernel builds the forward operator; FitGrid and FitOperator
 * pass it to FitGridCore, which checks the configuration, whitens the operator and data through
 * p.Whiten, and then uses config.Method to pick a solver: stacked Tikhonov NNLS, proximal
 * gradient, a trust-region solve on squared variables, curvature-reweighted NNLS, low-rank+sparse
 * ADMM, or other engines. Each in-file branch ends in Result, which evaluates the fit with the
 * unwhitened operator against p.Y. Nnls is shared by several branches, and Steihaug serves only
 * the "train" branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
namespace DiffusionInversion;
/// <summary>
/// Dense solvers for the ill-posed Laplace-type diffusion inversion: nonnegative
/// least squares, Tikhonov, sparse and group-sparse penalties, local-curvature
/// weighting, palma/maxent, and low-rank+sparse ADMM.
/// </summary>
public static class Solvers
{
    /// <summary>
    /// Shared shorthand builders for every dense matrix and vector made here.
    /// </summary>
    internal static readonly MatrixBuilder<Double> M = Matrix<Double>.Build;
    internal static readonly VectorBuilder<Double> V = Vector<Double>.Build;

    /// <summary>Dense kernel matrix A_ij = exp(-b_i * d_j).</summary>
    public static Matrix<Double> Kernel(Double[] b, Double[] d)
    {
        // b = 0 is allowed and gives a row of ones, while D must be strictly positive.
        if (b.Any(x => !Double.IsFinite(x) || x < 0) || d.Any(x => !Double.IsFinite(x) || x <= 0))
            throw new ArgumentException("Nonnegative b and positive D, finite SI vectors required");
        // Example: b = 1e9 s/m² and D = 1e-9 m²/s give exp(-1) ≈ 0.368.
        return M.Dense(b.Length, d.Length, (i, j) => Math.Exp(-b[i] * d[j]));
    }
    /// <summary>
    /// Squared Frobenius norm, used in every reported cost.
    /// </summary>
    internal static double SumSquares(Matrix<double> a) => a.Enumerate().Sum(x => x * x);
    /// <summary>
    /// Projects onto the nonnegative orthant; used as the prox base and in the KKT check.
    /// </summary>
    internal static Matrix<double> Positive(Matrix<double> a) => a.Map(x => Math.Max(0, x));
    /// <summary>
    /// Stacks a over b, so b needs at least a.ColumnCount columns; this turns a penalty ||Lc||²
    /// into extra least-squares rows.
    /// </summary>
    internal static Matrix<double> Stack(Matrix<double> a, Matrix<double> b) =>
        M.Dense(a.RowCount + b.RowCount, a.ColumnCount, (i, j) => i < a.RowCount ? a[i, j] : b[i - a.RowCount, j]);
    /// <summary>
    /// Forward-difference operator of the given order, of size (n-order)×n; order 0 returns the
    /// identity, and for order 2 each row is 1,-2,1.
    /// </summary>
    internal static Matrix<double> Difference(int n, int order)
    {
        Matrix<double> r = M.DenseIdentity(n);
        for (int k = 0; k < order; k++)
            r = M.Dense(r.RowCount - 1, n, (i, j) => r[i + 1, j] - r[i, j]);
        return r;
    }

    /// <summary>
    /// Active-set NNLS for each curve; the passive subproblem is solved by SVD least squares.
    /// </summary>
    public static Matrix<double> Nnls(Matrix<double> a, Matrix<double> y)
    {
        // One column of coefficients per curve, each solved independently.
        Matrix<double> x = M.Dense(a.ColumnCount, y.ColumnCount);
        int n = a.ColumnCount;
        for (int col = 0; col < y.ColumnCount; col++)
        {
            var b = y.Column(col);
            var z = V.Dense(n);
            var passive = new bool[n];
            // The budget counts inner subproblem solves for the current curve, and running past it
            // throws.
            int budget = Math.Max(1000, 30 * n), iterations = 0;
            // The zero threshold scales with ||A||₁·||b||, so it follows the units of the data.
            double tol = 1e-12 * Math.Max(1, a.L1Norm() * b.L2Norm());
            // g = Aᵀ(b - Az) is the negative gradient of 0.5||Az-b||².
            var g = a.TransposeThisAndMultiply(b - a * z);
            while (true)
            {
                // Frees the zero-held variable with the largest gradient above tol; if none
                // exceeds it, the KKT conditions hold and the curve is done.
                int add = -1; double best = tol;
                for (int j = 0; j < n; j++)
                    if (!passive[j] && g[j] > best) { best = g[j]; add = j; }
                if (add < 0) break;
                passive[add] = true;
                while (true)
                {
                    if (++iterations > budget) throw new InvalidOperationException("NNLS active-set budget exhausted; no silent fallback");
                    int[] ids = Enumerable.Range(0, n).Where(i => passive[i]).ToArray();
                    var sub = M.Dense(a.RowCount, ids.Length, (i, j) => a[i, ids[j]]);
                    // Unconstrained least squares over the free columns; SVD copes with
                    // rank-deficient subsets.
                    var s = sub.Svd(true).Solve(b);
                    var candidate = V.Dense(n);
                    for (int j = 0; j < ids.Length; j++) candidate[ids[j]] = s[j];
                    // An all-positive solution is feasible and is taken directly.
                    if (ids.All(j => candidate[j] > 0)) { z = candidate; break; }
                    double alpha = Double.PositiveInfinity;
                    // Picks the largest step from z toward candidate that keeps every free
                    // variable nonnegative; for example z_j = 0.2 and candidate_j = -0.2 give
                    // alpha 0.5. The 1e-300 term guards a zero denominator.
                    foreach (int j in ids) if (candidate[j] <= 0) alpha = Math.Min(alpha, z[j] / (z[j] - candidate[j] + 1e-300));
                    z += alpha * (candidate - z);
                    // Variables driven to about zero go back to the zero-held set, and the
                    // subproblem is solved again.
                    foreach (int j in ids) if (z[j] <= tol) { z[j] = 0; passive[j] = false; }
                }
                g = a.TransposeThisAndMultiply(b - a * z);
            }
            x.SetColumn(col, z);
        }
        return x;
    }

    /// <summary>
    /// c and k must be non-null. The fitted signal and residuals use k and p.Y as given, not the
    /// whitened pair, and fixed keys overwrite any caller entries of the same name.
    /// </summary>
    internal static FitResult Result(DiffusionProblem p, string method, double[] d, Matrix<double>? c, Matrix<double>? k,
        double cost, bool ok, int iterations, System.Diagnostics.Stopwatch watch, Dictionary<string, object?>? details = null)
    {
        Matrix<double> fit = k! * c!;
        details ??= new();
        details["seconds"] = watch.Elapsed.TotalSeconds;
        details["truth_used"] = false;
        details["b_unit"] = "s/m2";
        details["diffusion_unit"] = "m2/s";
        return new FitResult(method, d, c!.ToArray(), fit.ToArray(), (fit - p.Y).ToArray(), cost, ok, iterations, details, "atoms");
    }

    /// <summary>
    /// Cell masses for y(b)=∫exp(-bD)μ(dD) over cells bounded by the given edges,
    /// integrated by Gauss-Legendre quadrature in log D.
    /// </summary>
    public static Matrix<double> LogCellKernel(double[] b, double[] edges, int order = 24)
    {
        // At least three edges, so at least two cells.
        if (edges.Length < 3 || edges.Any(x => !Double.IsFinite(x) || x <= 0) ||
            edges.Zip(edges.Skip(1)).Any(x => x.Item2 <= x.Item1) || order < 2)
            throw new ArgumentException("Increasing positive edges and quadrature order >=2 required");
        double[] nodes = new double[order], weights = new double[order];
        for (int i = 0; i < order; i++)
        {
            // Initial guess for the i-th root of the Legendre polynomial of degree order, refined
            // by Newton steps.
            double x = Math.Cos(Math.PI * (i + .75) / (order + .5)), pp = 0;
            for (int iter = 0; iter < 30; iter++)
            {
                double p0 = 1, p1 = x;
                // Three-term recurrence; it leaves P_order(x) in p1 and P_order-1(x) in p0.
                for (int k = 2; k <= order; k++) { double p2 = ((2 * k - 1) * x * p1 - (k - 1) * p0) / k; p0 = p1; p1 = p2; }
                // Derivative of P_order from the standard identity, used both by Newton and by the
                // weight.
                pp = order * (x * p1 - p0) / (x * x - 1);
                double dx = p1 / pp; x -= dx;
                if (Math.Abs(dx) < 2e-16) break;
            }
            // Gauss-Legendre weights on [-1,1], which sum to 2.
            nodes[i] = x; weights[i] = 2 / ((1 - x * x) * pp * pp);
        }
        return M.Dense(b.Length, edges.Length - 1, (i, j) =>
        {
            double l = Math.Log(edges[j]), u = Math.Log(edges[j + 1]), s = 0;
            // Maps the nodes onto [log lower, log upper] and uses weight/2 without the interval
            // length, so each entry is the average of exp(-bD) over the cell uniformly in log D;
            // at b = 0 an entry is 1.
            for (int k = 0; k < order; k++) s += weights[k] / 2 * Math.Exp(-b[i] * Math.Exp((l + u) / 2 + nodes[k] * (u - l) / 2));
            return s;
        });
    }
    /// <summary>uniform_log_cells supplies explicit Gauss-Legendre cell edges in m^2/s.</summary>
    public static FitResult FitGrid(DiffusionProblem p, double[] d, GridOptions? config = null, double[]? cellEdges = null)
    {
        // With no edges, uses the point kernel at d; with edges, uses the cell kernel, in
        // TrainArithmetic's form when the method is "train".
        Matrix<double> a = cellEdges is null ? Kernel(p.B, d) : config?.Method == "train" ?
            TrainArithmetic.LogCellKernel(p.B, cellEdges) : LogCellKernel(p.B, cellEdges);
        // With edges, the column count is edges-1 and must equal the number of grid values.
        if (a.ColumnCount != d.Length) throw new ArgumentException("Need edges count = grid count+1");
        var f = FitGridCore(p, d, config, a);
        if (cellEdges is not null)
        {
            f.Diagnostics["cell_edges_m2_s"] = cellEdges;
            // Largest change in predicted signal when the operator used is replaced by a 48-point
            // cell kernel, weighted by the fitted masses.
            f.Diagnostics["quadrature_change_prediction_max"] = ((LogCellKernel(p.B, cellEdges, 48) - a) * M.DenseOfArray(f.Masses)).Enumerate().Max(Math.Abs);
            f.Diagnostics["quadrature_certified"] = false;
            f = f with { Representation = "uniform_log_cells" };
        }
        return f;
    }
    /// <summary>Fits with an explicit measured operator (rows = acquisitions, columns = D nodes) in place of the b kernel.</summary>
    public static FitResult FitOperator(DiffusionProblem p, double[] d, double[,] kernel, GridOptions? config = null)
    {
        var a = M.DenseOfArray(kernel);
        // Rows must match the observations and columns the D nodes, with every entry finite.
        if (a.RowCount != p.Y.RowCount || a.ColumnCount != d.Length || a.Enumerate().Any(v => !Double.IsFinite(v)))
            throw new ArgumentException("Explicit operator must match measured observations and D nodes");
        return FitGridCore(p, d, config, a);
    }
    static FitResult FitGridCore(DiffusionProblem p, double[] d, GridOptions? config, Matrix<double> kernel)
    {
        // A null configuration falls back to default GridOptions.
        config ??= new(); var watch = System.Diagnostics.Stopwatch.StartNew();
        // d must hold at least two strictly increasing positive finite values; weights and
        // tolerances must be finite, with the stated sign limits.
        int n = d.Length; if (n < 2 || d.Any(x => !Double.IsFinite(x) || x <= 0) ||
            d.Zip(d.Skip(1)).Any(t => t.Item2 <= t.Item1) ||
            config.Order is < 0 or > 2 || !Double.IsFinite(config.Regularization) || config.Regularization < 0 ||
            !Double.IsFinite(config.L1) || config.L1 < 0 || config.MaxIterations < 1 || !Double.IsFinite(config.Tolerance) || config.Tolerance <= 0 ||
            !Double.IsFinite(config.EntropyWeight) || !Double.IsFinite(config.LowRank) || config.LowRank < 0 || config.OuterIterations < 1 ||
            (config.NoiseRadius is { } noise && (!Double.IsFinite(noise) || noise < 0)) ||
            (config.EntropyScale is { } scale && (!Double.IsFinite(scale) || scale <= 0))) throw new ArgumentException("Invalid finite grid/configuration");
        // Solvers work on the whitened pair (a, y); l is the difference operator of config.Order,
        // and c starts at zero.
        var (a, y) = p.Whiten(kernel); Matrix<double> l = Difference(n, config.Order), c = M.Dense(n, y.ColumnCount);
        double lambda = config.Regularization; bool ok = false; int iterations = 0;
        if (config.Method is "kaczmarz" or "l1_ls_nonnegative" or "flint_fista" or "omp")
        {
            // Engine results are reported through Result against the unwhitened kernel.
            var res = LinearEngines.Fit(a.ToArray(), y.ToArray(),
                new LinearOptions(config.Method, lambda, config.MaxIterations, config.Tolerance, 1, 8, 15, config.NoiseRadius ?? 0, null, true, 1, 1e-5));
            return Result(p, config.Method, d, M.DenseOfArray(res.Coefficients), kernel, res.Objective, res.Converged, res.Iterations,
                watch, new() { ["columns"] = res.Columns, ["engine_seconds"] = res.Seconds });
        }
        if (config.Method is "brd" or "pdhg_l1") return DualGrid.Fit(p, d, kernel, a, y, config, watch);
        // Minimizing ||Ac-y||² + λ||Lc||² with c ≥ 0 equals NNLS on [A; √λL] against [y; 0], so
        // one Nnls call solves the whole block.
        if (config.Method is "nnls" or "tikhonov" or "flint" or "gnat_ilt_nnls")
        {
            // "nnls" zeroes λ, so the stacked rows are all zero; "flint" penalizes c itself, and
            // "gnat_ilt_nnls" treats Regularization as √λ.
            if (config.Method == "nnls") lambda = 0;
            if (config.Method == "flint") l = M.DenseIdentity(n);
            if (config.Method == "gnat_ilt_nnls") lambda *= lambda;
            c = Nnls(Stack(a, Math.Sqrt(lambda) * l), Stack(y, M.Dense(l.RowCount, y.ColumnCount)));
            // Gradient of 0.5||Ac-y||² + 0.5λ||Lc||² at the solution.
            var grad = a.TransposeThisAndMultiply(a * c - y) + lambda * l.TransposeThisAndMultiply(l * c);
            // c - max(0, c - grad) is zero exactly at a nonnegative optimum, so its largest entry
            // measures optimality.
            double kkt = (c - Positive(c - grad)).Enumerate().Max(Math.Abs);
            // The tolerance is floored at 1e-6 and scaled by ||Aᵀy||; the iteration count is
            // reported as 1.
            return Result(p, config.Method, d, c, kernel, .5 * SumSquares(a * c - y) + .5 * lambda * SumSquares(l * c), kkt <= Math.Max(config.Tolerance, 1e-6) * Math.Max(1, a.TransposeThisAndMultiply(y).FrobeniusNorm()), 1, watch,
                new() { ["kkt_inf"] = kkt });
        }
        if (config.Method is "itamed" or "elastic_net" or "group_sparse")
        {
            // ITAMED minimizes ||Ac-y||²+λ||c||₁ over c≥0. elastic_net minimizes
            // 0.5||Ac-y||²+0.5λ||Lc||² with its own L1 weight.
            // group_sparse applies a row-wise group-lasso penalty.
            double fit = config.Method == "itamed" ? 2.0 : 1.0;
            // Only elastic_net keeps both a ridge term (λ) and a separate L1 weight.
            double penalty = config.Method is "itamed" or "group_sparse" ? lambda : config.L1;
            double ridge = config.Method is "itamed" or "group_sparse" ? 0 : lambda;
            // With these, the gradient of the smooth part is gram·c - rhs; the factor 2 matches
            // ITAMED's unhalved squared norm.
            Matrix<double> gram = fit * a.TransposeThisAndMultiply(a) + ridge * l.TransposeThisAndMultiply(l), rhs = fit * a.TransposeThisAndMultiply(y);
            // Accelerated proximal gradient (FISTA) on the nonnegative orthant.
            double lip = gram.Evd(Symmetricity.Symmetric).EigenValues.Max(v => v.Real); double t = 1, proxGap = Double.PositiveInfinity;
            // lip is the largest eigenvalue of the symmetric gram, the step Lipschitz constant; a
            // zero gram is set to 1 to avoid dividing by zero.
            var z = c.Clone(); if (lip == 0) lip = 1;
            if (!Double.IsFinite(lip) || lip < 0) throw new ArgumentException("Finite nonnegative FISTA curvature required");
            Func<Matrix<double>, Matrix<double>> prox = v =>
            {
                // Nonnegative soft-threshold at penalty/lip, or a row shrink for group_sparse.
                var out_ = Positive(v);
                if (config.Method == "group_sparse")
                    // Row (grid point) group proximal map: a positive-orthant group lasso.
                    for (int i = 0; i < n; i++) { var r = out_.Row(i); out_.SetRow(i, r * Math.Max(0, 1 - penalty / lip / Math.Max(r.L2Norm(), 1e-300))); }
                else out_ = out_.Map(g => Math.Max(0, g - penalty / lip));
                return out_;
            };
            for (iterations = 1; iterations <= config.MaxIterations; iterations++)
            {
                // Proximal step from the extrapolated point z, followed by the standard FISTA
                // momentum update.
                var next = prox(z - (gram * z - rhs) / lip); double tn = (1 + Math.Sqrt(1 + 4 * t * t)) / 2;
                // Extrapolates from the previous iterate c before c is replaced.
                z = next + (t - 1) / tn * (next - c); c = next; t = tn;
                // Gradient-mapping norm at c, scaled by lip, used as the stopping measure.
                proxGap = lip * (prox(c - (gram * c - rhs) / lip) - c).FrobeniusNorm();
                if (proxGap <= config.Tolerance * Math.Max(1, rhs.FrobeniusNorm())) { ok = true; break; }
            }
            // Entries are nonnegative, so their plain sum is the L1 norm; the group penalty sums
            // row norms.
            double sparsePenalty = config.Method == "group_sparse" ? Enumerable.Range(0, n).Sum(i => c.Row(i).L2Norm()) : c.Enumerate().Sum();
            return Result(p, config.Method, d, c, kernel, fit * .5 * SumSquares(a * c - y) + ridge * .5 * SumSquares(l * c) + penalty * sparsePenalty, ok, Math.Min(iterations, config.MaxIterations), watch, new() { ["proximal_gradient_norm"] = proxGap });
        }
        if (config.Method == "train")
        {
            // A positive residual-norm target per curve is required.
            if (config.NoiseRadius is not { } radius || !(radius > 0))
                throw new ArgumentException("Explicit per-curve noise radius required");
            ok = true;
            var outcome = new string[y.ColumnCount];
            double?[] floor = new double?[y.ColumnCount];
            for (int curve = 0; curve < y.ColumnCount; curve++)
            {
                var target = y.Column(curve);
                // Curves whose noise target cannot be met get the closest fit instead.
                var closest = TrainFallback.IfTargetIsUnattainable(a, target, radius);
                if (closest is not null)
                {
                    outcome[curve] = "noise_target_unattainable";
                    floor[curve] = closest.LowerBound;
                    ok = false;
                    c.SetColumn(curve, closest.Coefficients);
                    continue;
                }
                // c = eta^2 is TRAIN's nonnegativity substitution; trust-region steps are
                // accepted only when they reduce the residual.
                var eta = V.Dense(n, Math.Sqrt(Math.Max(1e-12, p.Y.Column(curve).Maximum()) / n));
                double trust = Math.Max(.1 * eta.L2Norm(), 1e-8); bool converged = false;
                int jj;
                // Runs up to MaxIterations+1 times so the last iterate still gets its residual
                // test.
                for (jj = 0; jj <= config.MaxIterations; jj++)
                {
                    var residual = a * eta.PointwiseMultiply(eta) - target; double old = residual.DotProduct(residual);
                    // Stops once the residual norm is within the radius.
                    if (Math.Sqrt(old) <= radius) { converged = true; break; }
                    if (jj == config.MaxIterations) break;
                    // Gradient and Gauss-Newton Hessian product of ||A(eta∘eta)-y||².
                    var g = 4 * eta.PointwiseMultiply(a.TransposeThisAndMultiply(residual));
                    Vector<double> Hv(Vector<double> v) => 8 * eta.PointwiseMultiply(a.TransposeThisAndMultiply(a * eta.PointwiseMultiply(v)));
                    var correction = Steihaug(g, Hv, trust, Math.Min(100, n));
                    // Decrease predicted by the quadratic model; a non-positive value ends the
                    // loop with outcome "stalled".
                    double predicted = -g.DotProduct(correction) - .5 * correction.DotProduct(Hv(correction));
                    if (predicted <= 1e-30) break;
                    // Taking absolute values leaves c = η² unchanged but keeps η nonnegative.
                    var candidate = (eta + correction).Map(Math.Abs);
                    var next = a * candidate.PointwiseMultiply(candidate) - target;
                    double newCost = next.DotProduct(next), ratio = (old - newCost) / predicted;
                    if (ratio > .01 && newCost < old) eta = candidate;
                    // Shrinks the region after a poor model match, and doubles it only after a
                    // good match with a step near the boundary.
                    if (ratio < .25) trust *= .5; else if (ratio > .75 && correction.L2Norm() >= .9 * trust) trust *= 2;
                }
                // Iterations add up over curves, and ok requires every curve to converge.
                iterations += jj; ok &= converged;
                outcome[curve] = converged ? "converged" : jj == config.MaxIterations ? "iteration_limit" : "stalled";
                c.SetColumn(curve, eta.PointwiseMultiply(eta));
            }
            // The cost is the unhalved squared residual.
            return Result(p, "train", d, c, kernel, SumSquares(a * c - y), ok, iterations, watch,
                new() { ["noise_radius_per_curve"] = radius, ["outcomes"] = outcome, ["minimum_residual_bounds"] = floor });
        }
        if (config.Method == "curvature_reweighted")
        {
            // Weights adapt to the local curvature of the current estimate.
            c = Nnls(a, y); Matrix<double> w = M.Dense(l.RowCount, y.ColumnCount, lambda);
            for (int outer = 1; outer <= config.OuterIterations; outer++)
            {
                var old = c.Clone();
                for (int curve = 0; curve < y.ColumnCount; curve++)
                {
                    var curvature = l * c.Column(curve); var fidelity = a * c.Column(curve) - y.Column(curve);
                    // Mean squared residual per observation, floored at 1e-16.
                    double residualScale = Math.Max(fidelity.DotProduct(fidelity) / a.RowCount, 1e-16);
                    var lw = l.Clone();
                    for (int r = 0; r < l.RowCount; r++)
                    {
                        // Weight is λσ²/(1e-8 + curvature²), so flat regions are smoothed harder;
                        // with λ = 1, σ² = 0.01 and curvature 0.1, the weight is about 1.
                        w[r, curve] = lambda * residualScale / (1e-8 + curvature[r] * curvature[r]);
                        // Scaling row r by √w_r makes ||lw·c||² equal Σ w_r (Lc)_r², so NNLS
                        // solves the weighted Tikhonov problem.
                        lw.SetRow(r, l.Row(r) * Math.Sqrt(w[r, curve]));
                    }
                    c.SetColumn(curve, Nnls(Stack(a, lw), Stack(y.Column(curve).ToColumnMatrix(), M.Dense(l.RowCount, 1))).Column(0));
                }
                // Stops when the relative change of all coefficients falls below Tolerance.
                if ((c - old).FrobeniusNorm() < config.Tolerance * Math.Max(1, old.FrobeniusNorm())) { ok = true; iterations = outer; break; }
                iterations = outer;
            }
            // The cost uses the weights from the last update.
            return Result(p, "curvature_reweighted", d, c, kernel, .5 * SumSquares(a * c - y) + .5 * w.PointwiseMultiply((l * c).PointwisePower(2)).Enumerate().Sum(), ok, Math.Min(iterations, config.OuterIterations), watch,
                new() { ["implementation"] = "local-curvature reweighted positive Tikhonov" });
        }
        if (config.Method == "palma") return EntropyGrid.Palma(p, d, a, y, kernel, config, watch);
        if (config.Method == "maxent") return EntropyGrid.MaxEnt(p, d, a, y, kernel, config, watch);
        if (config.Method is "lowrank_sparse" or "reweighted_lowrank_sparse")
        {
            // ADMM splits c = z (nonnegative L1) and c = xs (nuclear norm), with scaled duals u
            // and v; rho is fixed.
            double rho = 1.0;
            c = M.Dense(n, y.ColumnCount);
            Matrix<double> z = c.Clone(), u = c.Clone(), xs = c.Clone(), v = c.Clone(), prevOut = c.Clone(), prevZ = c.Clone();
            // The c-update solves (AᵀA + 2ρI)c = Aᵀy + ρ(z-u + xs-v); with fixed ρ, one LU
            // factorization serves all iterations.
            var solve = (a.TransposeThisAndMultiply(a) + 2 * rho * M.DenseIdentity(n)).LU();
            Matrix<double> atY = a.TransposeThisAndMultiply(y);
            double primal = 0, dual = 0;
            for (iterations = 1; iterations <= config.MaxIterations; iterations++)
            {
                c = solve.Solve(atY + rho * ((z - u) + (xs - v)));
                prevOut = z.Clone(); prevZ = xs.Clone();
                // Nonnegative soft-threshold at L1/ρ.
                z = (c + u).Map(t => Math.Max(0, t - config.L1 / rho));
                var svd = (c + v).Svd(true);
                int terms = svd.S.Count;
                xs = M.Dense(n, y.ColumnCount);
                for (int j = 0; j < terms; j++) // singular value thresholding
                {
                    // The reweighted variant divides the threshold by σ_j; with LowRank 1, ρ 1 and
                    // σ 4, plain thresholding gives 3 and reweighted gives 3.75.
                    double threshold = config.LowRank / rho / (config.Method.StartsWith("reweighted") ? (svd.S[j] + 1e-12) : 1), value = Math.Max(0, svd.S[j] - threshold);
                    xs += value * svd.U.Column(j).OuterProduct(svd.VT.Row(j));
                }
                // Scaled dual ascent on both constraints.
                u += c - z; v += c - xs;
                primal = Math.Sqrt(SumSquares(c - z) + SumSquares(c - xs));
                // The dual residual comes from the change in the split variables between
                // iterations.
                dual = rho * Math.Sqrt(SumSquares(z - prevOut) + SumSquares(xs - prevZ));
                if (Math.Max(primal, dual) < config.Tolerance * Math.Max(1, c.FrobeniusNorm())) { ok = true; break; }
            }
            // Returns z, so the reported coefficients are nonnegative.
            c = z;
            double cost = .5 * SumSquares(a * c - y) + config.L1 * c.Enumerate().Sum() + config.LowRank * c.Svd(false).S.Sum();
            return Result(p, config.Method, d, c, kernel, cost, ok, Math.Min(iterations, config.MaxIterations), watch,
                new() { ["primal_residual"] = primal, ["dual_residual"] = dual, ["objective_is_fixed"] = config.Method == "lowrank_sparse" });
        }
        throw new ArgumentException($"Unknown native grid method {config.Method}");
    }

    /// <summary>
    /// Steihaug-Toint truncated conjugate gradient for the trust-region subproblem.
    /// </summary>
    static Vector<double> Steihaug(Vector<double> g, Func<Vector<double>, Vector<double>> hv, double radius, int limit)
    {
        // Positive root τ of ||x + τv|| = radius, used to step onto the trust-region boundary.
        double Boundary(Vector<double> x, Vector<double> v)
        {
            double a = v.DotProduct(v), b = 2 * x.DotProduct(v), c = x.DotProduct(x) - radius * radius;
            return (-b + Math.Sqrt(Math.Max(0, b * b - 4 * a * c))) / (2 * a);
        }
        // Conjugate gradient on the model g·s + 0.5·s·Hs starting at s = 0, where the residual
        // equals g.
        var z = V.Dense(g.Count); var r = g.Clone(); var d = -r;
        for (int n = 0; n < limit; n++)
        {
            var hd = hv(d); double curve = d.DotProduct(hd);
            // On non-positive curvature, the model is unbounded along d, so the step goes to the
            // boundary.
            if (curve <= 0) return z + Boundary(z, d) * d;
            double rr = r.DotProduct(r); if (rr < 1e-30) return z;
            double alpha = rr / curve; var zn = z + alpha * d;
            // If the step would leave the region, it stops on the boundary instead.
            if (zn.L2Norm() >= radius) return z + Boundary(z, d) * d;
            z = zn; var rn = r + alpha * hd;
            // Stops once the residual falls to a tenth of the starting gradient norm.
            if (rn.L2Norm() <= .1 * g.L2Norm()) return z;
            // Next conjugate direction using the ratio of successive residual norms.
            d = -rn + (rn.DotProduct(rn) / rr) * d; r = rn;
        }
        return z;
    }
}
