/*
 * Runs the MF control trial of the joint reconstruction on a fixed 256-point D axis. It fits
 * DosyNativeMf on the training rows and active columns at each rank from 1 to the limit, scores
 * each fit and a zero-weight rank-0 model with SelectionScore, and keeps the lowest-scoring
 * candidate that did not fail. Fitted weights are scattered back to the full ppm width, so
 * Predict, Metrics and CaptureProjection see the same layout as the other trials. The trial
 * records the elapsed time, the bytes allocated on this thread, every candidate, and measured and
 * corrected D axes.
 */
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

public static partial class ScientificJointReconstruction
{
    /// <summary>
    /// The retained MF control: the native mf-nnls256 factorization on the same training
    /// observations and active columns, on a fixed 256-bin support with the recipe's fixed
    /// penalties, for every rank 0..limit. The rank is chosen by the selection rows only; its
    /// kernel work is not matched to the convex trials, and that is stated in its controls.
    /// </summary>
    static ScientificJointReconstructionTrial MfControl(ScientificJointReconstructionRequest q, double scale, bool[] mask, int[] active,
        CancellationToken ct, IProgress<string>? progress)
    {
        // Allocations are counted per thread, so work done on other threads is not included. The
        // difference is clamped at zero when it is reported.
        var clock = System.Diagnostics.Stopwatch.StartNew(); long allocated = GC.GetAllocatedBytesForCurrentThread();
        double[] d9 = Grid(256, q.Recipe.MinimumMeasuredD9, q.Recipe.MaximumMeasuredD9);
        // The rank cannot exceed the number of active columns. With no active columns the loop
        // does not run and only rank 0 remains.
        int limit = Math.Min(q.Recipe.MfMaximumRank, active.Length);
        // Row i of the matrix is training row TrainingRows[i], and column j is ppm index
        // active[j].
        var raw = DenseMatrix.Create(q.TrainingRows.Length, active.Length, (i, j) => q.SignedSpectra[q.TrainingRows[i]][active[j]]);
        // The b values are taken from the same training rows, so they line up with the rows of
        // raw.
        double[] b = q.TrainingRows.Select(i => q.BSi[i]).ToArray();
        double[] dSi = d9.Select(d => d * 1e-9).ToArray();
        // Each call allocates fresh arrays of D bins by full ppm width, so the ranks never share
        // storage.
        double[][] Zero() => d9.Select(_ => new double[q.Ppm.Length]).ToArray();
        // Rank 0 is stored up front, so selecting it finds its all-zero weights.
        var weightsByRank = new Dictionary<int, double[][]> { [0] = Zero() };
        var candidates = new List<ScientificJointMfCandidate>
        {
            new(0, "closed-null-model", true, SelectionScore(q, q.BSi.Select(_ => new double[q.Ppm.Length]).ToArray(), mask, scale))
        };
        for (int rank = 1; rank <= limit; rank++)
        {
            // Cancellation is checked once per rank, and the token is also passed into SolveFixed.
            ct.ThrowIfCancellationRequested();
            progress?.Report("MF control · rank " + rank + "/" + limit);
            try
            {
                // Only Rank changes between iterations; starts, iterations, penalties and seed
                // come from the recipe.
                var options = new DosyOptions { Rank = rank, Starts = 1, MaxIterations = q.Recipe.MfIterations, LambdaS = q.Recipe.MfLambdaS, LambdaA = q.Recipe.MfLambdaA, Seed = q.Recipe.Seed };
                var fit = DosyNativeMf.SolveFixed(raw, b, dSi, options, null, ct);
                var weights = Zero();
                // Negative weights are clamped to zero. Columns that are not active stay zero.
                for (int i = 0; i < d9.Length; i++)
                    for (int j = 0; j < active.Length; j++)
                        weights[i][active[j]] = Math.Max(0, fit.Weights[i, j]);
                // Math.Max(0, NaN) returns NaN, so a NaN weight survives the clamp and is caught
                // here. The throw routes the rank into the failure branch.
                if (weights.Any(row => row.Any(v => !double.IsFinite(v)))) throw new ArithmeticException("Nonfinite MF weights.");
                weightsByRank[rank] = weights;
                // Only the exact status "converged" sets the flag, but non-converged fits still
                // compete on score.
                candidates.Add(new(rank, fit.Status, fit.Status == "converged", SelectionScore(q, Predict(q.BSi, d9, weights, ct), mask, scale)));
            }
            catch (Exception error) when (error is ArgumentException or ArithmeticException or InvalidOperationException)
            {
                var kind = error is ArgumentException ? "ArgumentException" : error is ArithmeticException ? "ArithmeticException" : "InvalidOperationException";
                // A failed rank gets a MaxValue score and no weightsByRank entry, which is why the
                // selection has to exclude it.
                candidates.Add(new(rank, "failed:" + kind, false, double.MaxValue));
            }
        }
        // Candidates are in rank order and MinBy keeps the first minimum, so on equal scores the
        // lower rank wins.
        var selected = candidates.Where(c => !c.Status.StartsWith("failed:", StringComparison.Ordinal)).MinBy(c => c.SelectionRelativeError)!;
        var selectedWeights = weightsByRank[selected.Rank];
        // The prediction covers every row in BSi, not only the training rows.
        var predicted = Predict(q.BSi, d9, selectedWeights, ct);
        var metrics = Metrics(q, d9, selectedWeights, predicted, mask, scale, ct);
        var measuredProjection = CaptureProjection(q, d9, selectedWeights);
        clock.Stop();
        // The cost records only MfIterations; the other counts are zero and ExactKernelWorkKnown
        // is false. Two fixed flags are appended to the failed-control list.
        return new ScientificJointReconstructionTrial("retained-mf-nnls256-fixed-penalties-control", selected.Status + "; experimental-control", true,
            selected.NumericalConverged, selected.Rank, selectedWeights, predicted, Subtract(q.SignedSpectra, predicted), null, null, metrics,
            new ScientificJointReconstructionCost(q.Recipe.MfIterations, 0, 0, 0, clock.Elapsed.TotalSeconds,
                Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - allocated),
                "MF control: block simplex descent with exact subset NNLS; kernel work is not counted and not matched to the convex trials.")
            { ExactKernelWorkKnown = false },
            [.. FailedControls(q, metrics, selected.NumericalConverged), "mf-control-not-equal-kernel-work-comparator", "mf-factor-nonuniqueness-not-resolved"])
        {
            // Each corrected D is the measured D times both factors; for example, factors 1.1 and
            // 0.95 scale the axis by 1.045.
            MeasuredD9 = [.. d9], CorrectedD9 = [.. d9.Select(d => d * q.ReferenceFactor * q.TemperatureFactor)],
            MeasuredProjection = measuredProjection,
            CorrectedProjection = measuredProjection.Transform(d => d * q.ReferenceFactor * q.TemperatureFactor, "D", "1e-9 m2/s", ct),
            MfCandidates = [.. candidates]
        };
    }
}
