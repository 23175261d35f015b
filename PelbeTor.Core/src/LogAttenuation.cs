/*
 * Fits a straight line to ln(I) against b, with both taken relative to the valid point of smallest
 * b, and reports least-squares statistics. Fit checks the inputs, builds one point per sample with
 * X = Δb·1e-9 and LogRatio = ln(I/I0), and marks which points are included. It then computes a
 * Baseline from every valid point and a Selected fit from the included ones. Optimize starts from
 * Fit without exclusions and looks for points to drop that raise R². Each accepted selection must
 * keep a negative slope, a minimum point count and a share of the baseline b span.
 */
namespace PelbeTor.Core;

/// <summary>
/// Fits the attenuation law of Stejskal–Tanner, I=I0exp(−bD), by ordinary least squares on ln(I/I0).
/// </summary>
public static class LogAttenuation
{
  public const string Version = "log-attenuation-ols-selection-v1";

  public static LogFitResult Fit(
    double[] b,
    double[] intensity,
    int[]? experiments = null,
    IReadOnlySet<int>? excluded = null)
  {
    // The experiments array is optional, but when given it must match b and intensity point for
    // point.
    if (b.Length != intensity.Length || (experiments != null && experiments.Length != b.Length))
      throw new ArgumentException("Dimensiones b/I/experimentos incompatibles.");
    if (excluded != null && excluded.Any(i => i < 0 || i >= b.Length))
      throw new ArgumentException("Índice excluido fuera de rango.");

    static string InvalidReason(int i, double[] bValues, double[] values)
    {
      if (!double.IsFinite(bValues[i]) || bValues[i] < 0) return "b no finito o negativo";
      if (!double.IsFinite(values[i])) return "I no finita (NaN/Inf)";
      return values[i] <= 0 ? "I ≤ 0: ln no definido" : "";
    }
    var valid = Enumerable.Range(0, b.Length).Where(i => InvalidReason(i, b, intensity) == "").ToArray();
    // MinBy keeps the first index among equal smallest b. With no valid point the anchor is -1,
    // but it is then never indexed, because X and LogRatio are only computed for valid points.
    var anchor = valid.Length > 0 ? valid.MinBy(i => b[i]) : -1;
    var result = new LogFitResult
    {
      I0 = anchor < 0 ? null : intensity[anchor], B0Si = anchor < 0 ? null : b[anchor],
      Mode = excluded == null ? "all-valid" : "manual",
      Points = Enumerable.Range(0, b.Length).Select(i =>
      {
        var invalid = InvalidReason(i, b, intensity);
        // Manual exclusion can only drop valid points; an invalid point stays excluded whatever
        // the set holds.
        var included = invalid == "" && (excluded == null || !excluded.Contains(i));
        // Without experiment numbers, point i is labelled i + 1. The anchor point itself gets X =
        // 0 and LogRatio = 0.
        return new LogFitPoint(i, experiments?[i] ?? i + 1, b[i], intensity[i],
          invalid == "" ? (b[i] - b[anchor]) * 1e-9 : null,
          invalid == "" ? Math.Log(intensity[i]) - Math.Log(intensity[anchor]) : null,
          included,
          invalid != "" ? invalid : included ? "" : "Exclusión manual");
      }).ToArray()
    };
    // Baseline ignores manual exclusions, so it always describes every valid point.
    result.Baseline = Statistics(result.Points.Where(p => p.LogRatio.HasValue));
    result.Selected = Statistics(result.Points.Where(p => p.Included));
    return result;
  }

  /// <summary>Conservative automatic exploration: remove points to increase R²
  /// within the limits of the selection policy. Users should inspect the plot.</summary>
  public static LogFitResult Optimize(
    double[] b,
    double[] intensity,
    int[]? experiments = null,
    LogSelectionPolicy? policy = null,
    CancellationToken ct = default)
  {
    policy ??= new LogSelectionPolicy(6, 0.2, 0.8, 50000);
    policy.Validate();
    var result = Fit(b, intensity, experiments);
    result.Mode = "automatic-r2";
    result.Policy = policy;
    var baseline = result.Baseline;
    // A flat or rising baseline is refused rather than searched, since removing points could then
    // create a decay.
    if (baseline is null || baseline.Slope >= 0)
      throw new InvalidOperationException(
        "No hay atenuación lineal decreciente suficiente en los puntos válidos; no se seleccionan puntos para fabricar D positiva.");
    var points = result.Points.Where(p => p.Included).ToArray();
    int n = points.Length;
    // With 20 points, a minimum of 6 and a removal fraction of 0.2, the limit is min(14,
    // floor(4.0)) = 4.
    int maximum = Math.Min(n - policy.MinimumPoints, (int)Math.Floor(n * policy.MaximumRemovalFraction));
    if (maximum < 1)
    {
      result.Search = "Sin exclusiones: mínimo de puntos o presupuesto de exclusión";
      return result;
    }
    var best = baseline;
    HashSet<int> removed = [];
    int inspected = 0;
    HashSet<int> candidate = [];
    bool Consider(HashSet<int> mask)
    {
      ct.ThrowIfCancellationRequested(); inspected++;
      var stats = Statistics(points.Where(p => !mask.Contains(p.Index)));
      // Fewer than three distinct X, a non-negative slope, a span below the allowed share of the
      // baseline span, or an R² not strictly above the current best all reject the set. An
      // accepted mask is copied, so later backtracking cannot alter it.
      if (stats is null || stats.Slope >= 0 || stats.BSpan < baseline.BSpan * policy.MinimumSpanFraction || stats.R2 <= best.R2 + 1e-12) return false;
      best = stats; removed = new HashSet<int>(mask);
      return true;
    }
    void Recurse(int start, int left)
    {
      if (left == 0) { Consider(candidate); return; }
      // Backtracking enumerates every k-combination of positions in ascending order, adding and
      // removing one index per step.
      for (int i = start; i <= n - left; i++) { candidate.Add(points[i].Index); Recurse(i + 1, left - 1); candidate.Remove(points[i].Index); }
    }
    // Exact only for small point counts; otherwise never claim exhaustive search.
    double nearby = 1;
    double budget = 0;
    for (int k = 1; k <= maximum; k++)
    {
      // nearby builds C(n,k) incrementally, and budget sums these counts; for n = 20 and a limit
      // of 4 that is 20 + 190 + 1140 + 4845 = 6195 subsets.
      nearby *= ((double)n - k + 1) / k;
      budget += nearby;
    }
    if (budget <= policy.ExhaustiveBudget)
    {
      for (int k = 1; k <= maximum; k++) Recurse(0, k);
      result.Search = "Búsqueda exhaustiva: máximo R² dentro de los límites indicados";
    }
    else
    {
      // Each greedy round tries removing one more point from the best set so far, and stops early
      // when no single removal improves R².
      for (int round = 0; round < maximum; round++)
      {
        var previous = new HashSet<int>(removed);
        bool improved = false;
        foreach (var p in points.Where(p => !previous.Contains(p.Index)))
        {
          var mask = new HashSet<int>(previous) { p.Index };
          improved |= Consider(mask);
        }
        if (!improved) break;
      }
      result.Search = "Búsqueda secuencial acotada; no garantiza máximo global de R²";
    }
    result.Candidates = inspected;
    result.Selected = best;
    // Only the points in the winning set are relabelled, and Baseline keeps its unexcluded fit.
    result.Points = result.Points.Select(p => removed.Contains(p.Index)
      ? p with { Included = false, Reason = "Selección automática por R² (exploratoria)" }
      : p).ToArray();
    return result;
  }

  private static LogFitStatistics? Statistics(IEnumerable<LogFitPoint> source)
  {
    var pts = source.ToArray();
    // Duplicate b values count once, so three points sharing two b values give no fit.
    if (pts.Length < 3 || pts.Select(t => t.X).Distinct().Count() < 3) return null;
    var mx = pts.Average(t => t.X!.Value);
    var my = pts.Average(t => t.LogRatio!.Value);
    var sxx = pts.Sum(t => Math.Pow(t.X!.Value - mx, 2));
    var syy = pts.Sum(t => Math.Pow(t.LogRatio!.Value - my, 2));
    // The near-zero floor on syy keeps R² from dividing by a vanishing spread in ln(I).
    if (!double.IsFinite(sxx + syy) || sxx <= 0 || syy <= 1e-28) return null;
    var slope = pts.Sum(t => (t.X!.Value - mx) * (t.LogRatio!.Value - my)) / sxx;
    var intercept = my - slope * mx;
    var sse = pts.Sum(t => Math.Pow(t.LogRatio!.Value - intercept - slope * t.X!.Value, 2));
    // The slope's standard error is sqrt(SSE/(n−2)/Sxx), and R² is 1 − SSE/Syy.
    return new LogFitStatistics(pts.Length, intercept, slope, Math.Sqrt(sse / (pts.Length - 2) / sxx), 1 - sse / syy, sse,
      pts.Max(t => t.X!.Value) - pts.Min(t => t.X!.Value));
  }
}
