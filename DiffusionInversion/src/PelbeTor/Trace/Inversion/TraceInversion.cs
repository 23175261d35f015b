/*
 * Inverts a decay trace, intensities against weights b, into a distribution over D on a
 * logarithmic interval. Solve checks the input and hands dART the raw intensities. It scales the
 * other methods' data by the largest absolute intensity and sends CONTIN to its own solver. The
 * remaining methods get a log grid and a robust noise estimate, and go through the shared grid
 * fitter as a one-column problem. BuildResult checks every result, computes the relative residual,
 * rescales the prediction and normalises the masses to sum to one.
 */
using System;
using System.Globalization;
using System.Linq;
using PelbeTor.Trace.Contin;

namespace PelbeTor.Trace.Inversion;

public static class TraceInversion
{
    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    public static string[] Methods => ["TRAIn", "ITAMeD", "dART", "PALMA", "CONTIN", "MaxEnt", "Tikhonov"];
    public static bool IsAvailable(string method) => Methods.Contains(method, StringComparer.OrdinalIgnoreCase);

    public static TraceResult Solve(string method, double[] b, double[] intensities, double minD, double maxD, int bins = 64)
    {
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(intensities);
        // Yields the canonical spelling, so the later exact comparisons work whatever case the
        // caller used.
        var selected = Methods.SingleOrDefault(value => string.Equals(value, method, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Método de inversión desconocido.", nameof(method));
        // Duplicate b values count once, so five points sharing one b fail.
        if (b.Length != intensities.Length || b.Any(v => !double.IsFinite(v) || v < 0) || intensities.Any(v => !double.IsFinite(v)) || b.Distinct().Count() < 5)
            throw new ArgumentException("Se requieren intensidades finitas y al menos cinco ponderaciones b distintas y no negativas.");
        // NaN bounds fail these comparisons and are rejected; a finite maxD above minD also makes
        // minD finite.
        if (!(minD > 0 && minD < maxD && double.IsFinite(maxD)) || bins is < 8 or > 256)
            throw new ArgumentException("Revisa el intervalo positivo de D y el número de celdas (8–256).");
        if (intensities.Max() <= 0) throw new ArgumentException("La resonancia debe presentar señal positiva. Revisa la fase y la selección.");
        if (selected == "dART")
            return DartSolver.Solve(b, intensities, minD, maxD, bins);
        var scale = intensities.Max(Math.Abs);
        var y = intensities.Select(value => value / scale).ToArray();
        if (selected == "CONTIN")
        {
            var contin = ContinSolver.Solve(b, y, minD, maxD, bins);
            // Reported as converged with zero iterations.
            return BuildResult(contin.D, contin.F, contin.Fit, y, scale, true, 0, "CONTIN Provencher · CHOSEN SOLUTION · cuadratura en rejilla logarítmica · iteraciones internas no comunicadas");
        }
        var grid = new double[bins + 1];
        var weights = new double[bins];
        Func<double, double> log = selected == "TRAIn" ? DiffusionInversion.TrainArithmetic.Log : Math.Log;
        Func<double, double> exp = selected == "TRAIn" ? DiffusionInversion.TrainArithmetic.Exp : Math.Exp;
        var start = log(minD);
        // Example: minD 1, maxD 100 and 8 bins give cells that each span a factor of 10^0.25 ≈
        // 1.778, and the first weight is the cell's geometric centre 10^0.125 ≈ 1.334.
        var step = (log(maxD) - start) / bins;
        for (var i = 0; i <= bins; i++)
        {
            grid[i] = exp(start + i * step);
            if (i < bins) weights[i] = exp(start + (i + 0.5) * step);
        }
        // Pins the end edges exactly to the bounds despite round-off in exp(log(x)).
        grid[0] = minD; grid[^1] = maxD;
        // In a very narrow interval, adjacent edges can round to the same double.
        if (grid.Zip(grid.Skip(1)).Any(pair => pair.First >= pair.Second))
            throw new ArgumentException("El intervalo de D es demasiado estrecho para esta rejilla.");
        var noise = EstimateNoise(b, y);
        // σ√n is the expected L2 norm of n independent errors of size σ; only TRAIn and PALMA
        // receive it.
        var radius = noise * Math.Sqrt(b.Length);
        var options = selected switch
        {
            "TRAIn" => new DiffusionInversion.GridOptions("train", 1e-3, 2, 0, 400, 1e-8, radius),
            "PALMA" => new DiffusionInversion.GridOptions("palma", 1e-3, 2, 0, 6000, 1e-5, radius),
            "ITAMeD" => new DiffusionInversion.GridOptions("itamed", 1e-3, 2, 0, 5000, 1e-6),
            "MaxEnt" => new DiffusionInversion.GridOptions("maxent", 1e-3, 2, 0, 5000, 1e-7),
            "Tikhonov" => new DiffusionInversion.GridOptions("tikhonov", 1e-3, 2, 0, 5000, 1e-8),
            _ => throw new ArgumentOutOfRangeException(nameof(method))
        };
        // The normalised trace becomes the single column, so Column later reads column 0 of the
        // masses and prediction.
        var kernel = new double[b.Length, 1];
        for (var i = 0; i < y.Length; i++) kernel[i, 0] = y[i];
        var fit = DiffusionInversion.Solvers.FitGrid(new(b, kernel, 1, null, null), weights, options, grid);
        var txt = selected switch
        {
            "TRAIn" => $"TRAIn · variante de región de confianza Steihaug · σ relativo estimado {Format(noise)} · radio L2 {Format(radius)}",
            "PALMA" => $"PALMA PPXA+ · entropía 0,1 · σ relativo estimado {Format(noise)} · radio L2 {Format(radius)}",
            "ITAMeD" => "ITAMeD FISTA · penalización L1 · λ 0,001",
            "MaxEnt" => "MaxEnt · entropía relativa · λ 0,001 · referencia uniforme en log D",
            _ => "Tikhonov · diferencias de segundo orden en log D · λ 0,001"
        };
        var result = BuildResult(fit.Diffusion, Column(fit.Masses), Column(fit.Prediction), y, scale, fit.Converged, fit.Iterations, txt + " · núcleo integrado por celda log D");
        if (selected != "TRAIn") return result;
        // TRAIn's status comes from the first diagnostic outcome, and its residual bound is
        // attached to the result.
        var outcome = ((string[])fit.Diagnostics["outcomes"])[0];
        return result with { Status = outcome, NoiseRadius = radius, MinimumResidualBound = ((double?[])fit.Diagnostics["minimum_residual_bounds"])[0],
            Settings = outcome == "noise_target_unattainable" ? result.Settings + " · ajuste NNLS con cota dual del residuo" : result.Settings };
    }
    private static TraceResult BuildResult(double[] grid, double[] masses, double[] prediction, double[] y, double scale, bool converged, int iterations, string settings)
    {
        var total = masses.Sum();
        // Rejects a zero or non-finite total mass, any negative mass, and a prediction whose
        // length differs from y.
        if (!(total > 0) || !double.IsFinite(total) || masses.Any(v => v < 0 || !double.IsFinite(v)) || prediction.Length != y.Length || prediction.Any(v => !double.IsFinite(v)))
            throw new InvalidOperationException("El método no obtuvo una distribución positiva y finita para esta traza.");
        // ‖prediction − y‖ / ‖y‖, taken in the scaled units; the denominator is positive because y
        // has a positive entry.
        var residual = Math.Sqrt(prediction.Zip(y).Sum(p => Math.Pow(p.First - p.Second, 2)) / y.Sum(v => v * v));
        var reconstructed = prediction.Select(v => scale * v).ToArray();
        if (!double.IsFinite(residual) || reconstructed.Any(v => !double.IsFinite(v))) throw new InvalidOperationException("La reconstrucción excede el intervalo numérico.");
        return new(grid, masses.Select(v => v / total).ToArray(), reconstructed, residual, converged, iterations, settings);
    }
    private static double EstimateNoise(double[] b, double[] y)
    {
        // Sorting by b lets each interior point be compared with its two neighbours.
        var points = b.Zip(y).OrderBy(v => v.First).ToArray();
        var residuals = new System.Collections.Generic.List<double>();
        for (var i = 1; i < points.Length - 1; i++)
        {
            var left = points[i - 1]; var right = points[i + 1];
            // A zero span comes from neighbours with equal b; that point is skipped.
            var span = right.First - left.First; if (span == 0) continue;
            var fraction = (points[i].First - left.First) / span;
            var baseline = (1 - fraction) * left.Second + fraction * right.Second;
            // With independent noise σ on all three points, the interpolation residual has
            // variance σ²·factor; at fraction 0.5 the factor is 1.5.
            var factor = 1 + fraction * fraction + (1 - fraction) * (1 - fraction);
            residuals.Add(Math.Abs(points[i].Second - baseline) / Math.Sqrt(factor));
        }
        residuals.Sort();
        if (residuals.Count == 0) return 0.001;
        // The median of the absolute residuals divided by 0.67448975, the normal 75% quantile,
        // estimates σ; even counts average the two middle values.
        var robustSigma = (residuals[(residuals.Count - 1) / 2] + residuals[residuals.Count / 2]) / 2 / 0.67448975;
        return Math.Max(0.001, robustSigma);
    }
    private static double[] Column(double[,] values) => Enumerable.Range(0, values.GetLength(0)).Select(i => values[i, 0]).ToArray();
    /// <summary>
    /// Invariant culture keeps the decimal point in the settings text.
    /// </summary>
    private static string Format(double value) => value.ToString("G4", CultureInfo.InvariantCulture);
}
