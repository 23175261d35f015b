/*
 * Fits a nonnegative factorisation of a DOSY attenuation matrix. x holds rank unit-sum diffusion
 * profiles over the d grid and G holds their per-column amplitudes, so the returned model is x*G.
 * Unless the options hand off to another solver, it shifts each column to a zero minimum. It then
 * seeds x from independent NNLS fits of the strongest columns, using farthest-point choice and
 * three k-means sweeps. Finally it alternates joint amplitude solves with per-component TrainCore
 * refits, and TrainCore needs its target padded to the stacked kernel's row count.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

// A native managed d-knot NNLS/trust-region implementation of the fixed polymer configuration, marked exploratory.
public static class DosyNativeHistorical
{
    private const double MachineEpsilon = 2.220446049250313e-16;

    public static DosyNativeFit Solve(Matrix<double> raw, double[] b, double[] d, DosyOptions o, IProgress<string>? progress, CancellationToken ct)
    {
        o.Validate();
        // Signed and revised configurations are delegated before any preprocessing, so nothing
        // below applies to them.
        if (o.IsSignedV22Mf) return DosySignedV22.Solve(raw, b, d, o, progress, ct);
        if (o.IsRevisedMf) return DosyNativeTrainMf.Solve(raw, b, d, o, progress, ct);
        // Rank is capped at the column count, e.g. Rank 5 with 3 columns gives 3 components.
        int n = d.Length, m = raw.ColumnCount, rank = Math.Min(o.Rank, m);
        var y = raw.Clone();
        // Subtract each column minimum and clip negatives before the candidate solve.
        for (int j = 0; j < m; j++)
        {
            double min = y.Column(j).Minimum();
            // For example, a column [4, 1, -2] has minimum -2 and becomes [6, 3, 0].
            y.SetColumn(j, y.Column(j).Map(v => Math.Max(0, v - min)));
        }
        var basis = DosyNativeMath.Kernel(b, d);
        // Second-difference matrix with one-sided end rows; for n = 4 its rows are [-1,1,0,0],
        // [1,-2,1,0], [0,1,-2,1], [0,0,1,-1].
        var laplacian = DenseMatrix.Create(n, n, (i, j) => i == 0 ? j == 0 ? -1 : j == 1 ? 1 : 0
            : i == n - 1 ? j == n - 1 ? -1 : j == n - 2 ? 1 : 0
            : j == i ? -2 : Math.Abs(i - j) == 1 ? 1 : 0);
        // With positive LambdaS the smoothness rows sit under the kernel, so TrainCore targets
        // need matching zero rows; the initialisation below uses the unstacked basis.
        var kernel = o.LambdaS > 0 ? basis.Stack(Math.Sqrt(o.LambdaS) * laplacian) : basis;
        // Columns are ranked by total intensity and at most 256 are kept; with fewer columns all
        // are used.
        var stride = Enumerable.Range(0, m).OrderByDescending(j => y.Column(j).Sum()).Take(256).ToArray();
        var h = DenseMatrix.Create(n, stride.Length, 0);
        for (int s = 0; s < stride.Length; s++) // historical fixed stride, solved independently
        {
            ct.ThrowIfCancellationRequested();
            var c = DosyNativeMath.Nnls(basis, y.Column(stride[s]), ct);
            // Scaling each profile to unit sum makes the later dot products compare shapes, not
            // intensities; the epsilon keeps an all-zero fit at zero instead of NaN.
            h.SetColumn(s, c / (c.Sum() + MachineEpsilon));
        }
        var x = DenseMatrix.Create(n, rank, 0);
        // Among unit-sum nonnegative profiles, the largest squared norm picks the most
        // concentrated one as the first seed.
        x.SetColumn(0, h.Column(Enumerable.Range(0, h.ColumnCount).MaxBy(j => h.Column(j).DotProduct(h.Column(j)))));
        for (int j = 1; j < rank; j++)
        {
            var sim = x.SubMatrix(0, n, 0, j).TransposeThisAndMultiply(h);
            // Each further seed is the profile whose highest similarity to the seeds chosen so far
            // is lowest, a farthest-point choice.
            x.SetColumn(j, h.Column(Enumerable.Range(0, h.ColumnCount).MinBy(i => sim.Column(i).Maximum())));
        }
        for (int sweep = 0; sweep < 3; sweep++)
        {
            var sim = x.TransposeThisAndMultiply(h);
            var label = Enumerable.Range(0, h.ColumnCount).Select(i => sim.Column(i).MaximumIndex()).ToArray();
            for (int j = 0; j < rank; j++)
            {
                int[] take = Enumerable.Range(0, h.ColumnCount).Where(i => label[i] == j).ToArray();
                if (take.Length == 0) continue; // the same degenerate-cluster guard as the historical code
                // The cluster mean is renormalised to unit sum so x stays comparable with the h
                // profiles.
                var mean = DenseVector.Create(n, i => take.Average(a => h[i, a]));
                x.SetColumn(j, mean / (mean.Sum() + MachineEpsilon));
            }
        }
        var my = basis * x;
        var G = DosyNativeMath.Amplitudes(my, y, o.LambdaA, null);
        var loss = new List<double>();
        int iteration = 0, ended = 0, collapses = 0;
        for (; iteration < o.MaxIterations; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            my = basis * x;
            G = DosyNativeMath.Amplitudes(my, y, o.LambdaA, null);
            // after is the current model and residual its misfit against the preprocessed y; both
            // are updated incrementally as each component changes.
            var after = my * G;
            var residual = y - after;
            // At most two collapsed components are reseeded per iteration; a further collapsed one
            // is left untouched until the next iteration.
            int collapseGuard = 0;
            for (int j = 0; j < rank; j++)
            {
                var gj = G.Row(j);
                double gn = gj.DotProduct(gj) + MachineEpsilon;
                // A component counts as collapsed when profile mass times amplitude mass is below
                // 1e-6, its profile peak is below 1e-6, or its amplitude row is essentially zero.
                bool empty = (x.Column(j).Sum() + MachineEpsilon) * (gj.Sum() + MachineEpsilon) < 1e-6
                    || x.Column(j).Maximum() < 1e-6 || gn <= 1e-12;
                int far = Enumerable.Range(0, m).MaxBy(i => residual.Column(i).DotProduct(residual.Column(i)));
                if (!empty || collapseGuard < 2)
                {
                    // A live component targets the unconstrained least-squares profile for fixed
                    // gj, fitted to the residual with its own contribution added back and clipped
                    // at zero; a collapsed one targets the clipped data at column far.
                    var target = empty
                        ? (residual.Column(far) + my.Column(j) * gj[far]).Map(v => Math.Max(0, v))
                        : ((residual + my.Column(j).ToColumnMatrix() * gj.ToRowMatrix()) * gj / gn).Map(v => Math.Max(0, v));
                    // Zero padding matches the smoothness rows of kernel, pulling the candidate
                    // toward a small Laplacian.
                    var rhs = DenseVector.Create(kernel.RowCount, i => i < target.Count ? target[i] : 0);
                    var candidate = TrainCore(kernel, rhs, x.Column(j), o.TermFac, ct);
                    double denominator = candidate.Sum() + MachineEpsilon;
                    // Dividing the profile by its sum and multiplying the amplitudes by the same
                    // sum leaves their product unchanged while keeping x at unit sum.
                    var newDependence = gj * denominator;
                    if (empty)
                    {
                        // Collapsed component: reseed it at the column with the largest residual.
                        newDependence.Clear();
                        // The reseeded amplitude is 0.1 times the largest entry of G, but at least
                        // 0.05, and is placed only at column far.
                        newDependence[far] = Math.Max(0.05, 0.1 * (G.Enumerate().Max() + MachineEpsilon))
                            * denominator;
                        collapseGuard++;
                        collapses++;
                    }
                    var oldAfter = my.Column(j);
                    x.SetColumn(j, candidate / denominator);
                    my.SetColumn(j, basis * x.Column(j));
                    G.SetRow(j, newDependence);
                    // Only this component's outer product is swapped, so later components in the
                    // same pass see a residual that already includes earlier updates.
                    after = after - oldAfter.ToColumnMatrix() * gj.ToRowMatrix()
                        + my.Column(j).ToColumnMatrix() * newDependence.ToRowMatrix();
                    residual = y - after;
                }
            }
            // After any reseed, all amplitudes are solved jointly so the loss uses a consistent G.
            if (collapseGuard > 0)
            {
                my = basis * x;
                G = DosyNativeMath.Amplitudes(my, y, o.LambdaA, null);
                residual = y - my * G;
            }
            double loss0 = 0.5 * DosyNativeMath.Sq(residual);
            loss.Add(loss0); ended = iteration + 1;
            progress?.Report($"TRAIn-MF histórico C# · {ended}/{o.MaxIterations} · termFac {o.TermFac:G3}");
            // Stops from the fourth iteration on once the loss changed by under 1e-4 relative over
            // two iterations; e.g. 10.0 followed two steps later by 9.9995 stops.
            if (ended > 3 && Math.Abs(loss[^1] - loss[^3]) / Math.Max(Math.Abs(loss[^3]), MachineEpsilon) < 1e-4) break;
        }
        return new DosyNativeFit(x * G, "historical_exploratory",
            new { implementation = "native-csharp", source = "TRAIn_DOSY_MF.m fixed polymer/farthest/warm-start configuration",
                iterations = ended, collapses, loss, termFac = o.TermFac,
                dataMinimumSubtraction = "Subtracts each attenuation minimum and clips negatives; exploratory. Residual is computed against ORIGINAL data." });
    }

    // Trust-region Newton-CG on the squared parametrisation x = eta^2, warm-started from the current component.
    private static Vector<double> TrainCore(Matrix<double> K, Vector<double> y, Vector<double> warm, double term, CancellationToken ct)
    {
        int n = K.ColumnCount;
        // A nonpositive target returns the zero profile, which makes the component register as
        // collapsed on the next pass.
        if (y.All(v => v <= MachineEpsilon)) return DenseVector.Create(n, 0);
        var ls = DosyNativeMath.Nnls(K, y, ct);
        // rho is the exact NNLS residual norm; the loop stops once its own residual is within term
        // times that, e.g. term 1.05 accepts 5% above NNLS.
        double rho = (K * ls - y).L2Norm();
        // A zero or NaN NNLS residual falls back to the target norm, floored at 1e-12, so the stop
        // test stays reachable.
        if (!(rho > 0)) rho = Math.Max(1e-12, y.L2Norm());
        // Flooring warm entries at 1e-12 of their maximum keeps every eta nonzero, since the
        // gradient 4·eta·(…) vanishes for good at eta = 0.
        var start = warm.Any(v => v > 0) ? warm.Map(v => Math.Max(v, 1e-12 * warm.Maximum())) : DenseVector.Create(n, 1e-10 * Math.Max(y.Minimum(), MachineEpsilon) / n);
        var eta = start.PointwiseSqrt();
        var gram = K.TransposeThisAndMultiply(K);
        var ky = K.TransposeThisAndMultiply(y);
        // tau is both the initial and the largest trust radius.
        double tau = 1e-2 * Math.Sqrt(y.L2Norm()), delta = Math.Max(tau, 1e-16);
        double fx = Math.Pow((K * start - y).L2Norm(), 2);
        for (int outer = 0; outer < 500; outer++)
        {
            ct.ThrowIfCancellationRequested();
            // Chain-rule gradient of ||K·eta² − y||² with respect to eta.
            var grad = 4 * eta.PointwiseMultiply(gram * start - ky);
            Vector<double> s = DenseVector.Create(n, 0); var r = grad.Clone(); var p = -r;
            for (int inner = 0; inner < 100; inner++)
            {
                // Only the Gauss–Newton curvature term is used, which is positive semidefinite, so
                // den ≤ 0 means p has no curvature.
                var hp = 8 * eta.PointwiseMultiply(gram * eta.PointwiseMultiply(p));
                double den = p.DotProduct(hp);
                bool bad = den <= 0;
                if (!bad)
                {
                    double alpha = -r.DotProduct(p) / (den + MachineEpsilon);
                    var candidate = s + alpha * p;
                    if (candidate.DotProduct(candidate) >= delta * delta) bad = true;
                    else
                    {
                        var rn = r + alpha * hp;
                        double beta = rn.DotProduct(rn) / (r.DotProduct(r) + MachineEpsilon);
                        p = -rn + beta * p; s = candidate; r = rn;
                    }
                }
                // On zero curvature or a step leaving the region, s is extended along p to the
                // boundary by the positive root of ||s + t·p|| = delta; a negative or NaN
                // discriminant leaves s unchanged.
                if (bad)
                {
                    double ts = s.DotProduct(p), tt = p.DotProduct(p);
                    double inside = ts * ts - tt * (s.DotProduct(s) - delta * delta);
                    if (!(inside >= 0)) break;
                    s += (Math.Sqrt(inside) - ts) / (tt + MachineEpsilon) * p; break;
                }
            }
            // Taking the absolute value keeps eta nonnegative; the profile eta² is the same for
            // either sign.
            var newEta = (eta + s).Map(Math.Abs);
            var newStart = newEta.PointwisePower(2);
            double newF = Math.Pow((K * newStart - y).L2Norm(), 2);
            double model = grad.DotProduct(s) + 0.5 * s.DotProduct(8 * eta.PointwiseMultiply(gram * eta.PointwiseMultiply(s)));
            // A zero-model step is treated as non-descending instead of producing NaN.
            double rho2 = Math.Abs(model) < MachineEpsilon ? double.NegativeInfinity : (newF - fx) / model;
            // A step is accepted if the actual decrease exceeds 1% of the predicted one; the
            // radius halves below ratio 0.25, floored at 1e-12·tau, and doubles, capped at tau,
            // above 0.75.
            if (rho2 > 0.01) { eta = newEta; start = newStart; fx = newF; }
            if (rho2 <= 0.25) delta = Math.Max(0.5 * delta, 1e-12 * tau);
            else if (rho2 >= 0.75) delta = Math.Min(2 * delta, tau);
            if (Math.Sqrt(Math.Max(0, fx)) <= term * rho) break;
        }
        double max = start.Maximum();
        // Entries below a millionth of the peak are zeroed.
        return start.Map(v => v < 1e-6 * max ? 0 : v);
    }
}
