/*
 * Holds a nonnegative least-squares solution with its residuals, multipliers and iteration counts.
 */
namespace PelbeTor.Core;

public sealed record NnlsResult(
  double[] X,
  double[] Residual,
  double[] Lambda,
  double ResidualSquared,
  int ExitFlag,
  int OuterIterations,
  int InnerIterations,
  double Tolerance);
