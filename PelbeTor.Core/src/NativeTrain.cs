/*
 * Fits nonnegative coefficients c to y ≈ K·c by writing c = η² and minimizing ‖Kη² − y‖² over η.
 * Solve checks the raw axis and sample arrays, builds K with Solvers.Kernel and hands it to
 * SolveKernel. SolveKernel first runs an NNLS fit, whose residual norm becomes the noise level σ.
 * It then takes trust-region Gauss-Newton steps on η, each proposed by Steihaug conjugate
 * gradients, until the residual norm reaches termFac·σ. Afterwards, tiny coefficients are zeroed
 * and the residual is checked against the target again.
 */
using DiffusionInversion;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>Numerical semantics of VERMEER TRAIn(signal,x,0,termFac):
/// NNLS noise estimate, constant-free truncated Newton with Steihaug CG.</summary>
public static class NativeTrain
{
    public static InversionFit Solve(double[] axis, double[] x, double[] y,
        AnalysisSettings settings, double termFac,
        CancellationToken ct = default)
    {
        // NaN and infinities fail IsFinite, so only finite values from 1.02 to 1.05 inclusive
        // pass.
        if (!double.IsFinite(termFac) || termFac < 1.02 || termFac > 1.05)
            throw new ArgumentOutOfRangeException(nameof(termFac), "TRAIn alpha = termFac must be between 1.02 and 1.05.");
        // Axis values must be strictly positive, x values nonnegative, and there must be at least
        // three samples.
        if (axis.Length < 2 || axis.Any(v => !double.IsFinite(v) || v <= 0) ||
            x.Length != y.Length || x.Length < 3 ||
            x.Any(v => !double.IsFinite(v) || v < 0) || y.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Invalid TRAIn arrays.");
        return SolveKernel(Solvers.Kernel(x, axis), y, settings, termFac, ct);
    }

    public static InversionFit SolveKernel(Matrix<double> k, double[] y,
        AnalysisSettings settings, double termFac,
        CancellationToken ct = default)
    {
        if (!double.IsFinite(termFac) || termFac < 1.02 || termFac > 1.05)
            throw new ArgumentOutOfRangeException(nameof(termFac));
        if (k.RowCount != y.Length || y.Length < 3 || k.ColumnCount < 2 ||
            k.Enumerate().Any(v => !double.IsFinite(v)) || y.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Invalid physical kernel.");
        ct.ThrowIfCancellationRequested();
        // VERMEER.TRAIn(signal,...) adds no constant component; normalization belongs
        // to the caller/reconstruct step and must not enter this solver.
        var b = Vector<double>.Build.DenseOfArray(y);
        // σ is the best residual an unrestricted nonnegative fit reaches. The loop stops slightly
        // above it: with σ = 0.5 and termFac 1.02, the target is 0.51.
        var full = MatlabCompatibleNnls.Solve(k, b, ct);
        if (full.ExitFlag != 1)
            throw new InvalidOperationException("TRAIn NNLS exceeded 3*n inner iterations; no valid noise level and no fallback solution.");
        double sigma = Math.Sqrt(full.ResidualSquared);
        double minAbsY = y.Min(Math.Abs);
        // Every η starts at √(1e-10·min|y|/n). For min|y| = 0.2 and n = 100 columns, that gives η²
        // = 2e-13 in each bin; a single zero sample makes it zero.
        double eigenvalue = 1e-10 * minAbsY / k.ColumnCount;
        if (eigenvalue == 0)
            throw new InvalidOperationException("Original TRAIn initialization is zero (min(abs(signal)) = 0). Review signal preprocessing; a different initialization was not substituted.");
        var eta = Vector<double>.Build.Dense(k.ColumnCount, Math.Sqrt(eigenvalue));
        // This is the Gauss-Newton Hessian product for f(η) = ‖Kη²−b‖². The Jacobian is
        // 2K·diag(η), so 2JᵀJ gives the factor 8, matching the 4 in the gradient 2Jᵀr.
        Vector<double> Av(Vector<double> v) => 8 * eta.PointwiseMultiply(k.TransposeThisAndMultiply(k * eta.PointwiseMultiply(v)));
        var x0 = eta.PointwiseMultiply(eta);
        // The trust radius scales with √‖b‖. It never grows past its starting value and never
        // shrinks below 1e-12 of it.
        double initialRadius = 0.01 * Math.Sqrt(b.L2Norm()), maximumRadius = initialRadius, minimumRadius = 1e-12 * initialRadius;
        var residual = k * x0 - b;
        double errorSquared = residual.DotProduct(residual);
        var errors = new List<double>();
        string exit = "maximumIterations";
        int used = 0;
        for (int iter = 0; iter < settings.MaxIterations; iter++)
        {
            ct.ThrowIfCancellationRequested();
            // hv_wrapper(eta)=-4*eta.*(K'*(y-K*eta^2)).
            var gradient = 4 * eta.PointwiseMultiply(k.TransposeThisAndMultiply(k * x0 - b));
            var delta = Steihaug(gradient, Av, maximumRadius, ct);
            // Taking the absolute value leaves η² unchanged but keeps η nonnegative.
            var candidate = (eta + delta).Map(Math.Abs);
            var candidateSquared = candidate.PointwiseMultiply(candidate);
            var candidateResidual = k * candidateSquared - b;
            double candidateErrorSquared = candidateResidual.DotProduct(candidateResidual);
            // This is the change in the quadratic model; it is negative only when the step is a
            // model descent.
            double predicted = gradient.DotProduct(delta) + .5 * delta.DotProduct(Av(delta));
            if (!double.IsFinite(predicted) || !double.IsFinite(candidateErrorSquared) || delta.Any(v => !double.IsFinite(v))) { exit = "numericalBreakdown"; break; }
            bool decreasing=predicted<0, errorNotIncreased=candidateErrorSquared<=errorSquared;
            // ρ compares the actual change with the predicted change. A good step has both
            // negative, giving ρ > 0.
            double rho = decreasing ? (candidateErrorSquared - errorSquared) / predicted : -1.0; if(!double.IsFinite(rho)){exit="numericalBreakdown";break;}
            // A step is kept only when the model descends, the error does not rise and ρ exceeds
            // 0.01.
            if (decreasing && errorNotIncreased && rho > .01) { eta = candidate; x0 = candidateSquared; errorSquared = candidateErrorSquared; }
            // The radius halves on a poor or rejected step and doubles when ρ ≥ 0.75. For 0.25 < ρ
            // < 0.75 it stays the same.
            if (!decreasing || !errorNotIncreased || rho <= .25) maximumRadius = Math.Max(.5 * maximumRadius, minimumRadius);
            else if (rho >= .75) maximumRadius = Math.Min(2 * maximumRadius, initialRadius);
            // Rejected steps still add an entry, repeating the unchanged error.
            errors.Add(Math.Sqrt(errorSquared));
            used = iter + 1;
            if (errors.Last() <= termFac * sigma) { exit = "residualTarget"; break; }
        }
        // Bins below one millionth of the largest are zeroed; a maximum of 3 gives a threshold of
        // 3e-6.
        double threshold = 1e-06 * x0.Maximum();
        var finalCoefficients = x0.Map(v => v < threshold ? 0.0 : v);
        var finalPrediction = k * finalCoefficients;
        double finalResidualNorm = (finalPrediction - b).L2Norm();
        double targetResidualNorm = termFac * sigma;
        // The tolerance is 128 unit roundoffs times the larger of ‖b‖ and the target. Pruning that
        // pushes the residual past this relabels the exit, so Converged becomes false.
        double acceptedResidualTolerance = 128 * 1.1102230246251565E-16 * Math.Max(1E-300, Math.Max(b.L2Norm(), Math.Abs(targetResidualNorm)));
        if (exit == "residualTarget" && finalResidualNorm - targetResidualNorm > acceptedResidualTolerance)
            exit = "postPruneResidualTargetMissed";
        // PenaltyNorm is NaN, and Alpha carries termFac.
        return new(finalCoefficients.ToArray(), finalPrediction.ToArray(),
            finalResidualNorm, double.NaN, termFac, used, exit,
            exit == "residualTarget", sigma, errors.ToArray())
        {
            ParameterName = "TRAIn alpha = termFac", NnlsDiagnostics = full
        };
    }

    /// <summary>
    /// Runs conjugate gradients on the model g·d + ½d·Hd inside the given radius. It returns the
    /// boundary point when it meets negative curvature or would leave the region.
    /// </summary>
    static Vector<double> Steihaug(Vector<double> gradient,
        Func<Vector<double>, Vector<double>> hv, double radius, CancellationToken ct)
    {
        var step = Vector<double>.Build.Dense(gradient.Count);
        var residual = gradient.Clone();
        var direction = -residual;
        Vector<double> Boundary()
        {
            double stepDot = step.DotProduct(direction), directionDot = direction.DotProduct(direction);
            if (directionDot == 0) return step;
            // τ is the positive root of ‖step + τ·direction‖ = radius. Max(0, …) keeps rounding
            // from making the root's argument negative.
            double toBoundary = (Math.Sqrt(Math.Max(0, stepDot * stepDot - directionDot * (step.DotProduct(step) - radius * radius))) - stepDot) / directionDot;
            return step + toBoundary * direction;
        }
        // Capped at 100 inner iterations, after which the last interior step is returned.
        for (int iteration = 0; iteration < 100; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            var Ad = hv(direction); double curvature = direction.DotProduct(Ad);
            if (curvature <= 0) return Boundary();
            // Steihaug uses exact curvature; Armijo halving is absent.
            double alpha = -residual.DotProduct(direction) / curvature;
            var candidate = step + alpha * direction;
            if (candidate.DotProduct(candidate) >= radius * radius) return Boundary();
            var nextResidual = residual + alpha * Ad;
            double oldResidual = residual.DotProduct(residual);
            // A zero residual means the current step already minimizes the model, and returning
            // here avoids dividing by zero.
            if (oldResidual == 0) return step;
            // The new direction uses the Fletcher–Reeves ratio of squared residual norms.
            direction = -nextResidual + nextResidual.DotProduct(nextResidual) / oldResidual * direction;
            step = candidate; residual = nextResidual;
        }
        return step;
    }
}

/// <summary>TRAIn 2D axis and settings.</summary>
public sealed record Train2DAxis(double Minimum, double Maximum, int Count, string Experiment);
/// <summary>
/// The default TermFac, 1.02, is the lowest value the solver accepts.
/// </summary>
public sealed record Train2DSettings(int MaximumIterations = 5000, double TermFac = 1.02,
    bool HistoricalPruning = false, int NnlsMaximumIterations = 0);
