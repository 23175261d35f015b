/*
 * Fits each column of Y to non-negative amplitudes on the D nodes by maximum-entropy inversion.
 * Newton steps on the dual variable ν use a backtracking line search. The operator and data are
 * whitened by σ, or by a Cholesky factor when a covariance is given. The amplitudes are f =
 * m·exp(−Aᵀν/λ), with a shared reference mass m. The per-column results are gathered into one
 * FitResult, with the worst iteration count and the combined convergence flag.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

using DiffusionInversion;

/// <summary>
/// Research finite-domain MaxEnt. The reference is a fixed positive prior mass per bin.
/// </summary>
public static class EntropyInversion
{
    public const string Version = "pelbetor-maxent-dual-newton-v1";

    public static DiffusionInversion.FitResult Fit(DiffusionProblem problem, double[] d, double lambda, int limit, double tolerance,
        CancellationToken ct, Matrix<double>? measuredOperator = null)
    {
        if (!double.IsFinite(lambda) || lambda <= 0)
            throw new ArgumentException("MaxEnt requiere λ > 0. Para λ = 0 seleccione NNLS explícitamente.");
        if (problem.BDisplayOnly && measuredOperator is null)
            throw new ArgumentException("Display-only b labels require an explicit measured MaxEnt operator; no kernel is reconstructed from display coordinates.");
        // An explicit measured operator is used as given; otherwise the kernel is built from b.
        var k = measuredOperator?.Clone() ?? Solvers.Kernel(problem.B, d);
        // The check covers both built and supplied operators, with rows matching Y and columns
        // matching D.
        if (k.RowCount != problem.Y.RowCount || k.ColumnCount != d.Length
            || k.Enumerate().Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Explicit MaxEnt operator must match measured observations and D nodes.");
        // Each row is divided by its σ. A covariance, when present, replaces both whitened
        // matrices with solves against its Cholesky factor.
        var ah = Matrix<double>.Build.Dense(k.RowCount, k.ColumnCount, (i, j) => k[i, j] / problem.Sigma[i]);
        var yh = Matrix<double>.Build.Dense(problem.Y.RowCount, problem.Y.ColumnCount, (i, j) => problem.Y[i, j] / problem.Sigma[i]);
        if (problem.Covariance is { } q)
        {
            var g = q.Cholesky().Factor;
            ah = g.Solve(k); yh = g.Solve(problem.Y);
        }
        int natoms = d.Length, ncomp = ah.RowCount;
        // The mass uses unwhitened Y, so max|Y| = 2 with 100 nodes gives m = 0.02. The 1e-12 floor
        // keeps m positive for all-zero data.
        var reference = Math.Max(problem.Y.Enumerate().Select(Math.Abs).Max(), 1e-12) / natoms;
        var f = Matrix<double>.Build.Dense(natoms, yh.ColumnCount);
        var diagnostics = new List<object>();
        var converged = true;
        var iterations = 0;
        for (var c = 0; c < yh.ColumnCount; c++)
        {
            ct.ThrowIfCancellationRequested();
            var target = yh.Column(c);
            // With ν = 0 the starting amplitudes equal m in every bin.
            var v = Vector<double>.Build.Dense(ncomp);
            (double value, Vector<double> coefficients) Dual(Vector<double> testV)
            {
                var lp = (ah.TransposeThisAndMultiply(testV) * (-1.0 / lambda)).Map(t => reference * Math.Exp(t)); // f = m e^{-Aᵀν/λ}
                // The dual value is ½‖ν‖² + yᵀν + λ·Σf, using the amplitudes that are also
                // returned for reuse.
                return (.5 * testV.DotProduct(testV) + target.DotProduct(testV) + lambda * lp.Sum(), lp);
            }
            var current = Dual(v);
            bool ok = false; int it;
            var gradientNorm = double.PositiveInfinity;
            var dualGradientNorm = double.PositiveInfinity;
            for (it = 0; it < limit; it++)
            {
                ct.ThrowIfCancellationRequested();
                var misfit = ah * current.coefficients - target;
                // The dual gradient is ν − (Af − y).
                var gradient = v - misfit;
                gradientNorm = gradient.L2Norm();
                var multiplierGradient = -ah.TransposeThisAndMultiply(gradient);
                // This equals min(f, −Aᵀ·gradient) elementwise and measures the support condition
                // on f.
                var dualGradient = current.coefficients - (current.coefficients - multiplierGradient)
                    .Map(t => Math.Max(0, t));
                dualGradientNorm = dualGradient.L2Norm();
                var multiplierScale = Math.Max(1, ah.TransposeThisAndMultiply(target).L2Norm());
                // Both tests are relative, with a floor of 1 on each scale.
                if (gradientNorm <= tolerance * Math.Max(1, target.L2Norm()) && dualGradientNorm <= tolerance * multiplierScale) { ok = true; break; }
                // The Hessian I + A·diag(f/λ)·Aᵀ is filled in its lower triangle and mirrored
                // below. The identity term keeps it positive definite, so Cholesky can factor it.
                var h = Matrix<double>.Build.DenseIdentity(ncomp);
                for (var j = 0; j < natoms; j++)
                {
                    var coefficient = current.coefficients[j] / lambda;
                    for (var r = 0; r < ncomp; r++)
                        for (var s = 0; s <= r; s++)
                            h[r, s] += ah[r, j] * ah[s, j] * coefficient;
                }
                for (var r = 0; r < ncomp; r++) for (var s = 0; s < r; s++) h[s, r] = h[r, s];
                var direction = h.Cholesky().Solve(-gradient);
                var slope = gradient.DotProduct(direction);
                var step = 1.0;
                var decreased = false;
                // This is an Armijo test with c = 1e-4, plus a tiny relative slack, over at most
                // 60 halvings. If no step is accepted, the column stops.
                for (var line = 0; line < 60; line++)
                {
                    ct.ThrowIfCancellationRequested();
                    var testV = v + step * direction;
                    var candidate = Dual(testV);
                    if (double.IsFinite(candidate.value) && candidate.value <= current.value + 1e-4 * step * slope + 1e-15 * Math.Max(1, Math.Abs(current.value)))
                    { v = testV; current = candidate; decreased = true; break; }
                    step *= .5;
                }
                if (!decreased) break;
            }
            // The check is repeated because leaving the loop through the limit or a failed search
            // skips the in-loop test.
            var finalGradient = v - (ah * current.coefficients - target);
            gradientNorm = finalGradient.L2Norm();
            var finalMultiplierGradient = -ah.TransposeThisAndMultiply(finalGradient);
            var finalDualGradient = current.coefficients - (current.coefficients - finalMultiplierGradient)
                .Map(t => Math.Max(0, t));
            dualGradientNorm = finalDualGradient.L2Norm();
            ok = gradientNorm <= tolerance * Math.Max(1, target.L2Norm())
                && dualGradientNorm <= tolerance * Math.Max(1, ah.TransposeThisAndMultiply(target).L2Norm());
            f.SetColumn(c, current.coefficients);
            // The reported iterations are the maximum over columns, and the fit counts as
            // converged only if every column did.
            iterations = Math.Max(iterations, it); converged &= ok;
            diagnostics.Add(new { column = c, converged = ok, iterations = it, gradientNorm, dualSupportGradientNorm = dualGradientNorm });
        }
        // The fit and residual use the unweighted operator and Y, while the objective below is
        // measured in whitened units. Zero amplitudes add nothing to the entropy term.
        var fitted = k * f; var residual = fitted - problem.Y;
        var objective = .5 * (ah * f - yh).Enumerate().Sum(v => v * v) + lambda * f.Enumerate().Sum(v => v > 0 ? v * (Math.Log(v / reference) - 1) : 0);
        return new DiffusionInversion.FitResult("maxent", d, f.ToArray(), fitted.ToArray(), residual.ToArray(), objective, converged, iterations,
            new Dictionary<string, object?> { ["implementation"] = Version, ["modified_from_upstream"] = true,
                ["reference_mass_per_bin"] = reference, ["lambda_entropy"] = lambda, ["columns"] = diagnostics,
                ["objective"] = "0.5 ||Kf-y||2 + lambda sum f(log(f/m)-1)", ["normalization"] = "caller signed maxabs; amplitudes rescaled by caller" }, "atoms");
    }
}
