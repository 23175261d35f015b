using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>
/// SILT in C#: a non-negative map X (diffusion bins × frequencies) with Y ≈ K·X, a reweighted
/// nuclear-norm (low-rank, λ1) and an L1 (sparse, λ2) penalty, solved by the alternating-direction
/// splitting of ADSpLRU: X = U1 (low rank) = U2 (sparse, non-negative), penalty parameter μ. The
/// data are divided by one global max-abs scale that is restored on return; no peak is normalised
/// on its own. Stopping is the historical one: primal and dual residuals below the tolerance, or the
/// iteration limit. With SiltAutoLambda, λ1 is chosen at the L-curve corner of SiltLambdaTrials
/// values around the configured one.
/// </summary>
public static class DosyNativeSilt
{
    public static DosyNativeFit Solve(DenseMatrix y, double[] b, double[] d, DosyOptions o, IProgress<string>? progress, CancellationToken ct)
    {
        if (!o.IsSilt) throw new ArgumentException("SILT solver called for another algorithm.");
        if (y.RowCount != b.Length || b.Length < 3 || d.Length < 2) throw new ArgumentException("Invalid SILT input.");
        var k = DosyNativeMath.Kernel(b, d);
        double scale = y.Enumerate().Max(Math.Abs);
        if (!(scale > 0)) throw new ArgumentException("SILT requires a nonzero signal.");
        var ys = y / scale;
        var attempts = new List<object>();
        double lambdaLowRank = o.SiltLambdaLowRank;
        if (o.SiltAutoLambda)
        {
            // Trials span two decades either side of the configured λ1 (or 1e-3 when it is zero).
            double centre = o.SiltLambdaLowRank > 0 ? o.SiltLambdaLowRank : 1e-3;
            var lambdas = Enumerable.Range(0, o.SiltLambdaTrials).Select(i => centre * Math.Pow(10, -2 + 4d * i / (o.SiltLambdaTrials - 1))).ToArray();
            var candidates = new AlphaCandidate[lambdas.Length];
            for (int i = 0; i < lambdas.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"SILT · curva L {i + 1}/{lambdas.Length}");
                var trial = Admm(k, ys, lambdas[i], o.SiltLambdaSparse, o.SiltMu, o.SiltTolerance, o.MaxIterations, ct);
                candidates[i] = new AlphaCandidate(lambdas[i], trial.Residual, trial.NuclearNorm, trial.Converged, 0);
                attempts.Add(new { lambdaLowRank = lambdas[i], residual = trial.Residual, nuclearNorm = trial.NuclearNorm, trial.Converged, trial.Iterations });
            }
            lambdaLowRank = lambdas[NativeInversion.SelectCorner(candidates).Index];
        }
        progress?.Report($"SILT · λ1={lambdaLowRank:G4} λ2={o.SiltLambdaSparse:G4} μ={o.SiltMu:G4}");
        var fit = Admm(k, ys, lambdaLowRank, o.SiltLambdaSparse, o.SiltMu, o.SiltTolerance, o.MaxIterations, ct);
        var weights = fit.X * scale;
        double relative = (k * weights - y).FrobeniusNorm() / y.FrobeniusNorm();
        return new DosyNativeFit(weights, fit.Converged ? "converged" : "silt_iteration_limit_requires_review", new
        {
            engine = "native-csharp",
            algorithm = o.Algorithm,
            solver = "ADMM split X=U1 (reweighted singular-value shrinkage) = U2 (soft threshold, nonnegative)",
            lambdaLowRank,
            lambdaSparse = o.SiltLambdaSparse,
            mu = o.SiltMu,
            tolerance = o.SiltTolerance,
            maxIterations = o.MaxIterations,
            iterations = fit.Iterations,
            converged = fit.Converged,
            primalResidual = fit.Primal,
            relativeResidual = relative,
            numericalRank = fit.Rank,
            globalScale = scale,
            autoLambda = o.SiltAutoLambda,
            attempts,
            note = "Historical stopping certifies neither global optimality nor widths. One restored global scale, no per-peak normalization."
        });
    }

    private sealed record Result(Matrix<double> X, double Residual, double NuclearNorm, int Rank, int Iterations, bool Converged, double Primal);

    private static Result Admm(Matrix<double> k, Matrix<double> y, double lambdaLowRank, double lambdaSparse, double mu, double tolerance, int maxIterations, CancellationToken ct)
    {
        int n = k.ColumnCount, f = y.ColumnCount;
        var system = (k.TransposeThisAndMultiply(k) + 2 * mu * DenseMatrix.CreateIdentity(n)).Cholesky();
        var kty = k.TransposeThisAndMultiply(y);
        Matrix<double> x = system.Solve(kty), u1 = x.Clone(), u2 = x.Map(v => Math.Max(0, v)), d1 = DenseMatrix.Create(n, f, 0), d2 = DenseMatrix.Create(n, f, 0);
        double[]? previousSingular = null; double primal = double.PositiveInfinity; int iterations = 0; bool converged = false;
        double size = Math.Sqrt((double)n * f);
        for (int it = 0; it < maxIterations; it++)
        {
            ct.ThrowIfCancellationRequested();
            iterations = it + 1;
            x = system.Solve(kty + mu * (u1 + d1 + u2 + d2));
            // Low-rank step: singular values shrunk by λ1/μ times weights 1.1/(σ/σ_max + 0.1) from the
            // previous iterate, so large (signal) components are penalised least.
            var svd = (x - d1).Svd(true);
            var s = svd.S.ToArray();
            var shrunk = new double[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                double reference = previousSingular is null ? 0 : previousSingular.Max();
                double weight = !(reference > 0) ? 1 : 1.1 / (previousSingular![i] / reference + 0.1);
                shrunk[i] = Math.Max(0, s[i] - lambdaLowRank / mu * weight);
            }
            previousSingular = shrunk;
            var sigma = DenseMatrix.Create(n, f, 0);
            for (int i = 0; i < shrunk.Length; i++) sigma[i, i] = shrunk[i];
            var newU1 = svd.U * sigma * svd.VT;
            // Sparse, non-negative step.
            var newU2 = (x - d2).Map(v => Math.Max(0, v - lambdaSparse / mu));
            double dual = mu * ((newU1 - u1).FrobeniusNorm() + (newU2 - u2).FrobeniusNorm());
            u1 = newU1; u2 = newU2;
            d1 -= x - u1; d2 -= x - u2;
            primal = (x - u1).FrobeniusNorm() + (x - u2).FrobeniusNorm();
            if (it > 0 && primal <= tolerance * size && dual <= tolerance * size) { converged = true; break; }
        }
        var weights = u2;
        double residual = (k * weights - y).FrobeniusNorm();
        var singular = weights.Svd(false).S;
        double nuclear = singular.Sum();
        int rank = singular.Count(v => v > 1e-8 * Math.Max(singular.Count > 0 ? singular[0] : 0, double.Epsilon));
        return new Result(weights, residual, nuclear, rank, iterations, converged, primal);
    }
}
