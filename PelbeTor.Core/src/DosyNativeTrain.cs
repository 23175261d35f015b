/*
 * Inverts every attenuation column on its own against one kernel built from b and d, running up to
 * four columns at once, and collects the resulting distributions into a weight matrix with one
 * column per attenuation. The TrainProtocol string picks the solver used for every column. Each
 * worker writes only its own column of weights and its own slot of diagnostics, so the only shared
 * counters are updated with Interlocked. The status is "converged" only when no column reported a
 * non-converged fit.
 */
namespace PelbeTor.Core;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Collections.Concurrent;

/// <summary>TRAIn per attenuation column.</summary>
public static class DosyNativeTrain
{
  public static DosyNativeFit Solve(
    Matrix<double> y,
    double[] b,
    double[] d,
    DosyOptions options,
    IProgress<string> progress,
    CancellationToken ct
  )
  {
    // The kernel is built once and handed to every column's solve.
    var kernel = DosyNativeMath.Kernel(b, d);
    // Rows follow the d grid and columns follow y; the matrix starts at zero and each worker fills
    // column j.
    var weights = DenseMatrix.Create(d.Length, y.ColumnCount, 0);
    var diagnostics = new object[y.ColumnCount];
    int completed = 0,
      unresolved = 0;
    var settings = new AnalysisSettings { MaxIterations = options.MaxIterations };
    Parallel.For(
      0,
      y.ColumnCount,
      new ParallelOptions
      {
        CancellationToken = ct,
        MaxDegreeOfParallelism = Math.Min(4, System.Environment.ProcessorCount),
      },
      j =>
      {
        // Only an exact match of the protocol string selects the signed solver; any other value,
        // including null, uses NativeTrain.SolveKernel.
        var fit =
          options.TrainProtocol == "shared-signed-maxabs-v1"
            ? SignedSignalInversion.Train(
              kernel,
              y.Column(j).ToArray(),
              settings,
              options.TermFac,
              ct
            )
            : NativeTrain.SolveKernel(kernel, y.Column(j).ToArray(), settings, options.TermFac, ct);
        weights.SetColumn(j, fit.Distribution);
        // Indexing by j keeps the diagnostics in column order whatever order the workers finish
        // in.
        diagnostics[j] = new
        {
          column = j,
          fit.Converged,
          fit.ExitReason,
          fit.Iterations,
          fit.ResidualNorm,
          fit.NoiseLevel,
          fit.InputNormalizationScale,
        };
        if (!fit.Converged)
          Interlocked.Increment(ref unresolved);
        // Every worker gets a distinct count n, so for 60 columns progress is reported at n = 1,
        // 25, 50 and 60.
        int n = Interlocked.Increment(ref completed);
        if (n == 1 || n % 25 == 0 || n == y.ColumnCount)
          progress?.Report($"TRAIn · {n}/{y.ColumnCount} atenuaciones / attenuations");
      }
    );
    return new DosyNativeFit(
      weights,
      unresolved == 0 ? "converged" : "train_columns_require_review",
      new
      {
        protocol = "native-csharp",
        solver = "NativeTrain.SolveKernel; same solver as single-signal analysis",
        options.TermFac,
        options.MaxIterations,
        options.TrainProtocol,
        unresolvedColumns = unresolved,
        diagnostics,
        normalization = "Original signed input; no minimum subtraction or clipping; per-bin signal amplitudes; physical SI kernel. Calibration is applied once to the output axis, outside inversion.",
      }
    );
  }
}
