/*
 * Fits DOSY decay data with a multi-factor NNLS solver and picks the penalty λS by a residual
 * discrepancy rule. Solve passes rank choice to DosyNativeMfRank.Select, which calls SolveRank
 * with each candidate options set. SolveRank scales the data by its RMS, estimates a residual
 * floor and builds the starting profiles once. It then tries penalties from largest to smallest
 * and keeps the first converged fit under the target; if none qualifies, it returns the
 * lowest-residual fit, flagged for review.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public static class DosyNativeMfRevision
{
    public static DosyNativeFit Solve(Matrix<double> raw, double[] b, double[] d, DosyOptions o,
        IProgress<string>? progress, CancellationToken ct)
    {
        return DosyNativeMfRank.Select(raw, o, progress, ct, options => SolveRank(raw, b, d, options, progress, ct));
    }
    private static DosyNativeFit SolveRank(Matrix<double> raw, double[] b, double[] d, DosyOptions o,
        IProgress<string>? progress, CancellationToken ct)
    {
        var K = DosyNativeMath.Kernel(b, d);
        // RMS of the data is the Frobenius norm over the square root of the element count; a 2×2
        // matrix of 3s gives 6/2 = 3.
        var sigma = raw.FrobeniusNorm() / Math.Sqrt(raw.RowCount * raw.ColumnCount);
        // The negated test also rejects NaN.
        if (!(sigma > 0)) throw new ArgumentException("Zero signal.");
        var dn = raw / sigma;
        // The floor is found on the scaled data, then multiplied back by sigma so it matches the
        // raw-unit residuals computed in the loop.
        var res = DosyNativeTrainMf.ResidualFloor(K, dn, ct) * sigma;
        var target = o.MfDiscrepancyFactor * res;
        // The starting profiles are shared by every λ tried, and the rank is capped at the number
        // of columns.
        var initial = DosyNativeTrainMf.InitialProfiles(dn, K, Math.Min(o.Rank, dn.ColumnCount),
            new AnalysisSettings { MaxIterations = 700 }, 1.05, ct);
        var audits = new List<object?>();
        DosyNativeFit? accepted = null, best = null;
        var acceptedLambda = 0d; var bestLambda = 0d; var bestResidual = double.PositiveInfinity;
        // Auto mode tries penalties in descending order, so the first accepted λ is the largest
        // one that passes.
        foreach (var lambda in o.MfAutoPenalty ? new[] { 1e-3, 1e-5, 1e-7, 1e-9, 1e-11 } : new[] { o.LambdaS })
        {
            ct.ThrowIfCancellationRequested();
            var local = AnalysisRunner.Clone(o); local.LambdaS = lambda;
            progress?.Report($"MF-NNLS256 revisado · λS={lambda:G3} · criterio de residuo, no masa objetivo");
            var fit = DosyNativeMf.SolveFixed(raw, b, d, local, progress, ct, initial);
            var residual = (K * fit.Weights - raw).FrobeniusNorm();
            var optimal = fit.Status == "converged";
            var accepted1 = residual <= target;
            audits.Add(new { lambda, residual, optimal, accepted = accepted1, fit.Diagnostics });
            // The lowest-residual fit is tracked separately as the fallback when no λ is accepted.
            if (residual < bestResidual) { best = fit; bestResidual = residual; bestLambda = lambda; }
            if (optimal && accepted1) { accepted = fit; acceptedLambda = lambda; break; }
        }
        var selectedAccepted = accepted is not null;
        accepted ??= best!;
        if (!selectedAccepted) acceptedLambda = bestLambda;
        return new DosyNativeFit(accepted.Weights,
            selectedAccepted ? "mf_discrepancy_reached" : "mf_regularization_requires_review",
            new { engine = "native-csharp", revision = "signed-v2", method = "mf-nnls256",
                selected_lambda_s = acceptedLambda, lambda_a = o.LambdaA,
                stopping_rule = o.MfAutoPenalty ? "largest tested lambda satisfying residual proxy and KKT" : "manual lambda with residual/KKT audit",
                residual_floor = res, acceptance_target = target, discrepancy_factor = o.MfDiscrepancyFactor,
                selected_meets_threshold = selectedAccepted, autoscan_audit = audits,
                intrinsic_limits = "NNLS residual proxy, not verified random noise, confidence interval or chemical validation. No reference D/MW supplied; rank can prevent acceptance." });
    }
}
