/*
 * Fits a two-dimensional distribution to per-position magnitude profiles by passing them to
 * NativeTrain2D.Solve on a D and T2 grid taken from the separable settings. It then packages the
 * result: row and column sums of the distribution, the share of amplitude on the grid border, and
 * the final RSS and residual-norm history normalized by the largest absolute input magnitude.
 * Fingerprint hashes all inputs together with Protocol.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core;

public static class UfTrain2D
{
    public const string Protocol = "uf-train2d-csharp-v1";
    public static string Fingerprint(UfNotebookProfiles profiles, UfSeparableSettings settings, Train2DSettings trainSettings)
        => ScientificReliability.Hash(new { profiles, settings, trainSettings, Protocol });

    public static UfSeparableResult Fit(UfNotebookProfiles profiles, UfSeparableSettings grid, Train2DSettings settings,
        CancellationToken ct = default, IProgress<Train2DProgress>? progress = null)
    {
        // Lambda must be exactly zero and both iteration limits must match, so the hashed settings
        // describe what the solver actually ran.
        if (!profiles.Recipe.ExploratoryAssumptionsAccepted || string.IsNullOrWhiteSpace(profiles.SourceHash) || grid.Lambda != 0 || grid.MaximumIterations != settings.MaximumIterations) throw new ArgumentException("TRAIn2D requiere supuestos revisados, λ=0 (no se usa L1) y el mismo límite de iteraciones en el protocolo.");
        var f = NativeTrain2D.Solve(profiles.MagnitudeByPosition, profiles.BSi, profiles.EchoTimesSeconds, new(grid.MinimumD, grid.MaximumD, grid.DBins, "D"), new(grid.MinimumT2, grid.MaximumT2, grid.T2Bins, "T2"), settings, ct, progress);
        int T = f.Axis1.Length, F = f.Axis2.Length;
        double[] t2 = new double[T]; double[] diff = new double[F]; double edge = 0;
        // The edge sum counts any cell in the first or last row or column; on a 3×3 grid that is
        // every cell except the center.
        for (int i = 0; i < T; i++) for (int j = 0; j < F; j++) { double p = f.Distribution[i][j]; t2[i] += p; diff[j] += p; if (i is 0 || i == T - 1 || j == 0 || j == F - 1) edge += p; }
        double scale = profiles.MagnitudeByPosition.SelectMany(r => r).Select(Math.Abs).Max();
        double total = t2.Sum();
        // Writing the test as !(total > 0) also rejects NaN.
        if (!(total > 0) || !double.IsFinite(total)) throw new ArithmeticException("TRAIn2D: no hay amplitud finita para representar.");
        // Objective values are 0.5·(x/scale)²; for example, a residual norm of 2 with scale 4
        // gives 0.125.
        return new(Fingerprint(profiles, grid, settings), "TRAIn2D · C# · adaptación del código aportado",
            f.Axis1, f.Axis2, f.Distribution, f.Prediction, f.Residual, t2, diff,
            f.RelativeResidual, edge / total, 0.5 * f.Diagnostics.FinalRss / (scale * scale), f.RelativeKkt, f.Iterations, f.Converged,
            f.ResidualNormHistory.Select(v => 0.5 * Math.Pow(v / scale, 2)).ToArray(),
            f.Notice + " UF: b aproximado, magnitud y perfil uniforme supuesto; D exploratoria y T₂ efectivo, no concentración ni Mw validada.") { Train2D = f.Diagnostics };
    }
}
