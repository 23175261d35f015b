/*
 * Fits a sum of Gaussian components, each stored as a triple of amplitude, center and logarithm of
 * width, to weighted data by bound-constrained Levenberg–Marquardt least squares. Fit clamps the
 * start into the bounds and solves the amplitudes alone by coordinate descent. It then iterates
 * damped Gauss–Newton steps on Jacobi-scaled normal equations, holding any variable that sits at a
 * bound while the gradient pushes it outward. Profile evaluates the model, and in every routine
 * the optional support arrays zero each component outside its own interval. After the loop the
 * projected gradient is recomputed at the kept parameters to report stationarity.
 */
namespace PelbeTor.Core;

using System.Threading;
using MathNet.Numerics.LinearAlgebra;

/// <summary>
/// Minimizes a weighted projection response by fitting a sum of bounded Gaussian
/// response functions.  The supplied recipe sets the iteration budget and the
/// gradient, step and objective tolerances of the optimizer.
/// </summary>
internal static class DosyProjectionMixtureOptimizer
{
    /// <summary>
    /// Parameters uses the same flattened triple layout as the input. InitialObjective is measured
    /// after the amplitude pre-solve, so it can be lower than the cost of the raw start.
    /// </summary>
    internal sealed record Result(
        double[] Parameters,
        double InitialObjective,
        double Objective,
        int Iterations,
        int Evaluations,
        string Termination,
        double ProjectedGradient,
        bool Stationary);

    /// <summary>
    /// Width is exp of the third slot, so a log-width of 0 gives width 1, and a point one unit from
    /// the center adds exp(-0.5), about 0.607, times the amplitude. The length of p is taken as a
    /// multiple of three, and maximumSupport must be given whenever minimumSupport is.
    /// </summary>
    internal static double[] Profile(
        double[] x,
        double[] p,
        double[]? minimumSupport = null,
        double[]? maximumSupport = null)
    {
        var y = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
            for (int a = 0; a < p.Length; a += 3)
            {
                if (minimumSupport is not null
                    && (x[i] < minimumSupport[a / 3] || x[i] > maximumSupport![a / 3]))
                    continue;
                double z = (x[i] - p[a + 1]) / Math.Exp(p[a + 2]);
                y[i] += p[a] * Math.Exp(-0.5 * z * z);
            }
        return y;
    }

    internal static Result Fit(double[] x, double[] y, double[] w, double[] initial,
        double[] lower, double[] upper, DosyProjectionMixtureOptions recipe,
        CancellationToken ct,
        double[]? minimumSupport = null, double[]? maximumSupport = null)
    {
        // The support arrays must come as a pair, with one interval per component.
        if ((minimumSupport is null) != (maximumSupport is null)
            || (minimumSupport is not null
                && (maximumSupport!.Length != initial.Length / 3
                    || minimumSupport.Length != maximumSupport.Length)))
            throw new ArgumentException("Clipped support dimensions differ from the explicit bases.");
        int p = initial.Length;
        double[] cur = initial.ToArray();
        for (int i = 0; i < p; i++) cur[i] = Math.Clamp(cur[i], lower[i], upper[i]);
        // Amplitudes enter the model linearly, so solving them first matches the data scale before
        // the nonlinear steps; this overwrites the amplitude slots of cur in place.
        SolveAmplitudes(x, y, w, cur, lower, upper, ct, minimumSupport, maximumSupport);
        int evaluations = 0;
        // The weighted sum of squared residuals; evaluations counts every call, the starting point
        // and each trial.
        double Cost(double[] bt)
        {
            ct.ThrowIfCancellationRequested();
            evaluations++;
            var yh = Profile(x, bt, minimumSupport, maximumSupport);
            double ss = 0;
            for (int i = 0; i < y.Length; i++) { double e = yh[i] - y[i]; ss += w[i] * e * e; }
            return ss;
        }
        double f = Cost(cur), initialObjective = f;
        // lambda is the damping added to the scaled diagonal; larger values give shorter,
        // gradient-like steps.
        double lambda = 1e-3, projected = double.PositiveInfinity;
        string termination = "maximum_iterations";
        int iterations = 0;
        bool stationary = false;
        for (int iteration = 0; iteration < recipe.MaximumIterations; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            iterations = iteration + 1;
            var H = Matrix<double>.Build.Dense(p, p);
            var g = Vector<double>.Build.Dense(p);
            // basis holds one Jacobian row per point: the derivative with respect to amplitude
            // (gauss), center (A·gauss·z/width) and log-width (A·gauss·z²), the last because width
            // is exp of that parameter.
            var basis = new double[p];
            for (int i = 0; i < x.Length; i++)
            {
                // Cancellation is checked once every 64 points.
                if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
                double r = 0;
                for (int a = 0; a < p; a += 3)
                {
                    if (minimumSupport is not null
                        && (x[i] < minimumSupport[a / 3] || x[i] > maximumSupport![a / 3]))
                    {
                        basis[a] = basis[a + 1] = basis[a + 2] = 0;
                        continue;
                    }
                    double eta = Math.Exp(cur[a + 2]), z = (x[i] - cur[a + 1]) / eta;
                    double gauss = Math.Exp(-0.5 * z * z), gj = cur[a] * gauss;
                    r += gj;
                    basis[a] = gauss; basis[a + 1] = gj * z / eta; basis[a + 2] = gj * z * z;
                }
                for (int i0 = 0; i0 < p; i0++)
                {
                    // g is JᵀW times the residual, half the true gradient of Cost. H is the
                    // Gauss–Newton matrix JᵀWJ; only its lower triangle is filled here and it is
                    // mirrored below.
                    g[i0] += w[i] * basis[i0] * (r - y[i]);
                    for (int j = 0; j <= i0; j++) H[i0, j] += w[i] * basis[i0] * basis[j];
                }
            }
            var scale = new double[p];
            var fixedVars = new bool[p];
            projected = 0;
            for (int i0 = 0; i0 < p; i0++)
            {
                // Jacobi scaling makes each scaled diagonal entry 1; the floor keeps a component
                // with no data contribution finite.
                scale[i0] = 1.0 / Math.Sqrt(Math.Max(H[i0, i0], 1e-20));
                // A variable is held when it lies within a relative 1e-10 of a bound and the
                // gradient would push it outward, for example an amplitude at a lower bound of 0
                // with g > 0. With support arrays, a variable whose bounds coincide is held
                // regardless of the gradient.
                fixedVars[i0] = (minimumSupport is not null && lower[i0] == upper[i0])
                    || (cur[i0] <= lower[i0] + 1e-10 * Math.Max(1, Math.Abs(lower[i0])) && g[i0] > 0)
                    || (cur[i0] >= upper[i0] - 1e-10 * Math.Max(1, Math.Abs(upper[i0])) && g[i0] < 0);
                if (!fixedVars[i0]) projected = Math.Max(projected, Math.Abs(g[i0] * scale[i0]));
                for (int j = 0; j < i0; j++) H[j, i0] = H[i0, j];
            }
            if (projected <= recipe.GradientTolerance)
            {
                termination = "projected_gradient";
                stationary = true;
                break;
            }
            var A = Matrix<double>.Build.Dense(p, p);
            var rhs = Vector<double>.Build.Dense(p);
            for (int i0 = 0; i0 < p; i0++)
            {
                // Held variables get an identity row and a zero right-hand side, so their step is
                // zero and they are decoupled from the free block.
                if (fixedVars[i0]) { A[i0, i0] = 1; continue; }
                rhs[i0] = -g[i0] * scale[i0];
                for (int j = 0; j < p; j++) if (!fixedVars[j]) A[i0, j] = H[i0, j] * scale[i0] * scale[j];
                A[i0, i0] += lambda;
            }
            // An SVD solve still returns a step when the scaled matrix is singular or nearly so.
            var delta = A.Svd(true).Solve(rhs);
            var trial = cur.ToArray();
            double step = 0;
            for (int i0 = 0; i0 < p; i0++)
            {
                // The step is unscaled and clamped into the bounds; step records the largest
                // change relative to max(1, |value|).
                trial[i0] = Math.Clamp(cur[i0] + delta[i0] * scale[i0], lower[i0], upper[i0]);
                step = Math.Max(step, Math.Abs(trial[i0] - cur[i0]) / Math.Max(1, Math.Abs(cur[i0])));
            }
            double ft = Cost(trial);
            // An accepted trial divides the damping by 3, floored at 1e-12, moving toward pure
            // Gauss–Newton.
            if (double.IsFinite(ft) && ft < f)
            {
                double decrease = f - ft;
                cur = trial;
                f = ft;
                lambda = Math.Max(1e-12, lambda / 3);
                if (step <= recipe.StepTolerance)
                {
                    termination = "small_feasible_step";
                    break;
                }
                // Stagnation compares the absolute decrease with the tolerance times the new
                // objective.
                if (decrease <= recipe.RelativeObjectiveTolerance * Math.Max(f, 1e-16))
                {
                    termination = "objective_stagnation";
                    break;
                }
            }
            else
            {
                // A rejected trial leaves the parameters unchanged. Starting from 1e-3 with no
                // acceptance, 25 consecutive rejections raise lambda to about 3e14 and end the
                // fit.
                lambda *= 5;
                if (lambda > 1e14)
                {
                    termination = "no_descent";
                    break;
                }
            }
        }
        // A trust-region acceptance occurs before the new gradient is known.  Always
        // publish the stationarity evidence of the retained parameters, including when
        // the allotted iteration budget is exhausted, rather than the state before the
        // final improving step.
        projected = ProjectedGradient(x, y, w, cur, lower, upper, ct, minimumSupport, maximumSupport);
        stationary = projected <= recipe.GradientTolerance;
        // Stationarity overrides any earlier label, including step or stagnation stops.
        if (stationary) termination = "projected_gradient";
        return new Result(cur, initialObjective, f, iterations, evaluations, termination,
            projected, stationary);
    }

    /// <summary>
    /// Uses the same Jacobian and hold rule as Fit, but needs only the diagonal of JᵀWJ, since each
    /// gradient entry is divided by the square root of its own diagonal; for equal parameters this
    /// matches Fit's scaled measure.
    /// </summary>
    private static double ProjectedGradient(double[] x, double[] y, double[] w,
        double[] p, double[] lower, double[] upper, CancellationToken ct,
        double[]? minimumSupport = null, double[]? maximumSupport = null)
    {
        var g = new double[p.Length];
        var h = new double[p.Length];
        var basis = new double[p.Length];
        for (int i = 0; i < x.Length; i++)
        {
            if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
            double r = 0;
            for (int a = 0; a < p.Length; a += 3)
            {
                if (minimumSupport is not null
                    && (x[i] < minimumSupport[a / 3] || x[i] > maximumSupport![a / 3]))
                {
                    basis[a] = basis[a + 1] = basis[a + 2] = 0;
                    continue;
                }
                double eta = Math.Exp(p[a + 2]), z = (x[i] - p[a + 1]) / eta;
                double gauss = Math.Exp(-0.5 * z * z), contribution = p[a] * gauss;
                r += contribution;
                basis[a] = gauss;
                basis[a + 1] = contribution * z / eta;
                basis[a + 2] = contribution * z * z;
            }
            for (int a = 0; a < p.Length; a++)
            {
                g[a] += w[i] * basis[a] * (r - y[i]);
                h[a] += w[i] * basis[a] * basis[a];
            }
        }
        double projectedGradient = 0;
        for (int a = 0; a < p.Length; a++)
        {
            bool blocked = (minimumSupport is not null && lower[a] == upper[a])
                || (p[a] <= lower[a] + 1e-10 * Math.Max(1, Math.Abs(lower[a])) && g[a] > 0)
                || (p[a] >= upper[a] - 1e-10 * Math.Max(1, Math.Abs(upper[a])) && g[a] < 0);
            if (!blocked)
                projectedGradient = Math.Max(projectedGradient, Math.Abs(g[a])
                    / Math.Sqrt(Math.Max(h[a], 1e-20)));
        }
        return projectedGradient;
    }

    /// <summary>
    /// Gauss–Seidel over the amplitudes with centers and widths fixed. residual starts as y minus
    /// the current model and is updated after each change, so every update sees the latest
    /// amplitudes.
    /// </summary>
    private static void SolveAmplitudes(double[] x, double[] y, double[] w, double[] p,
        double[] lower, double[] upper, CancellationToken ct,
        double[]? minimumSupport = null, double[]? maximumSupport = null)
    {
        int k = p.Length / 3;
        var bases = new double[k][];
        var residual = y.ToArray();
        for (int a = 0; a < k; a++)
        {
            bases[a] = new double[x.Length];
            double eta = Math.Exp(p[3 * a + 2]);
            for (int i = 0; i < x.Length; i++)
            {
                if (minimumSupport is not null
                    && (x[i] < minimumSupport[a] || x[i] > maximumSupport![a]))
                    continue;
                double z = (x[i] - p[3 * a + 1]) / eta;
                bases[a][i] = Math.Exp(-0.5 * z * z);
                residual[i] -= p[3 * a] * bases[a][i];
            }
        }
        for (int sweep = 0; sweep < 1000; sweep++)
        {
            ct.ThrowIfCancellationRequested();
            double maxDifference = 0;
            for (int a = 0; a < k; a++)
            {
                double numerator = 0, denominator = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    numerator += w[i] * bases[a][i] * residual[i];
                    denominator += w[i] * bases[a][i] * bases[a][i];
                }
                // The exact one-dimensional weighted least-squares minimizer for this amplitude,
                // then clamped. A component with no points in its support has a zero numerator, so
                // the floored denominator leaves it unchanged.
                double updated = Math.Clamp(p[3 * a] + numerator / Math.Max(denominator, 1e-280),
                    lower[3 * a], upper[3 * a]);
                double difference = updated - p[3 * a];
                p[3 * a] = updated;
                maxDifference = Math.Max(maxDifference, Math.Abs(difference));
                for (int i = 0; i < x.Length; i++) residual[i] -= difference * bases[a][i];
            }
            // Stops when no amplitude moved by 1e-11 or more in a sweep, or after 1000 sweeps.
            if (maxDifference < 1e-11) break;
        }
    }
}
