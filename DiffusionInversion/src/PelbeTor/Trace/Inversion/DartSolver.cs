/*
 * Fits a nonnegative distribution of diffusion values on a log-spaced grid to peak-normalized
 * intensities, using the point kernel exp(-b*D). Each sweep runs bins row-action steps that pick
 * the worst-fit row, project onto it, clamp at zero and, for the first 100 sweeps, extrapolate
 * with a momentum factor. An accelerated step between the sweep's start and end then follows.
 * Iteration stops when the prediction norm changes by at most 1e-7 or after 200 sweeps.
 */
namespace PelbeTor.Trace.Inversion;

internal static class DartSolver
{
    internal static TraceResult Solve(
        double[] b, double[] intensities, double minD, double maxD, int bins)
    {
        // Intensities [200, -50] give scale 200 and observation [1, -0.25].
        double scale = intensities.Max(Math.Abs);
        double[] observation = intensities.Select(value => value / scale).ToArray();
        double noise = Math.Sqrt(Dot(observation, observation));
        // Geometric spacing including both ends: minD 1, maxD 100 and bins 3 give 1, 10, 100.
        double[] grid = Enumerable.Range(0, bins)
            .Select(cell => Math.Exp(Math.Log(minD) +
                cell * (Math.Log(maxD) - Math.Log(minD)) / (bins - 1)))
            .ToArray();
        double[][] kernel = b.Select(weighting => grid.Select(rate =>
            Math.Exp(-weighting * rate)).ToArray()).ToArray();
        // Squared norm of each kernel row (one per b value), used to size projections.
        double[] columnNormSquared = kernel.Select(row => Dot(row, row)).ToArray();
        var mass = new double[bins];
        var append = new double[bins];
        // Outer momentum state kept across sweeps; starting at 1 makes the first outer factor (1 -
        // 1)/1.618 = 0.
        double gamma = 1.0;
        int sweep = 0;
        bool converged = false;
        while (sweep < 200 && !converged)
        {
            sweep++;
            Array.Copy(mass, append, bins);
            // Inner momentum restarts every sweep, so its first step also has factor 0.
            double advanceGamma = 1.0;
            // Kaczmarz projections are sequential: each step uses the mass
            // left by the previous one.
            for (int cell = 0; cell < bins; cell++)
            {
                double greatest = -1.0, signedStep = 0.0;
                int selected = -1;
                for (int row = 0; row < kernel.Length; row++)
                {
                    if (columnNormSquared[row] == 0.0) continue;
                    double residual = observation[row] - Dot(kernel[row], mass);
                    double size = Math.Abs(residual) / Math.Sqrt(columnNormSquared[row]);
                    // Only a strictly larger normalized residual replaces the choice, so ties keep
                    // the earliest row; adding signedStep times the row would zero that row's
                    // residual before clamping.
                    if (!(size <= greatest)) { selected = row; greatest = size; signedStep = residual / columnNormSquared[row]; }
                }
                if (selected < 0) throw new ArgumentException("El intervalo de difusión queda fuera de la sensibilidad del experimento.");
                // After sweep 100 the steps are plain clamped projections.
                double interpolation = sweep <= 100
                    ? AdvanceMomentum(ref advanceGamma)
                    : 0.0;
                for (int bin = 0; bin < bins; bin++)
                {
                    double projected = Math.Max(0.0,
                        mass[bin] + signedStep * kernel[selected][bin]);
                    mass[bin] = projected + interpolation * (projected - mass[bin]);
                }
            }
            double oldResidual = PredictionNorm(kernel, append);
            // Compares prediction norms at sweep start and end; the sweep < 200 test means a
            // change met on sweep 200 is not reported as converged.
            converged = Math.Abs(PredictionNorm(kernel, mass) - oldResidual) <= 1E-7
                && sweep < 200;
            // Runs on every sweep, including the one that sets converged.
            double advance = AdvanceMomentum(ref gamma);
            for (int bin = 0; bin < bins; bin++)
                mass[bin] = Math.Max(0.0, mass[bin] + advance * (mass[bin] - append[bin]));
        }
        double total = mass.Sum();
        if (!double.IsFinite(total) || total <= 0)
            throw new InvalidOperationException("dART no obtuvo una distribución positiva finita en este intervalo.");
        double[] fitted = kernel.Select(row => Dot(row, mass)).ToArray();
        // Residual norm of the fit divided by noise, the norm of the normalized observation.
        double relative = Math.Sqrt(fitted.Select((value, i) =>
            Math.Pow(value - observation[i], 2.0)).Sum()) / noise;
        // Fitted values return to the original intensity units, while mass is rescaled to sum to
        // 1.
        double[] reconstructed = fitted.Select(value => value * scale).ToArray();
        double[] normalized = mass.Select(value => value / total).ToArray();
        // Guard against divergent or overflown iterates.
        if (!double.IsFinite(relative) ||
            reconstructed.Any(value => !double.IsFinite(value)))
        {
            throw new InvalidOperationException("dART produjo una reconstrucción fuera del rango numérico.");
        }
        return new TraceResult(
            grid, normalized, reconstructed, relative, converged, sweep,
            "dART · Code S1 · log grid, point kernel, nonnegative · " +
            "NORM on peak-normalized data, ε=1e-7 · max 200 sweeps");
    }

    /// <summary>
    /// From current 1: next ≈ 1.618 with factor 0; then next ≈ 2.194 with factor 0.618/2.194 ≈
    /// 0.282; the factors grow toward 1.
    /// </summary>
    private static double AdvanceMomentum(ref double current)
    {
        // Momentum recurrence gamma_next = (1 + sqrt(1 + 4 gamma^2)) / 2.
        // The returned factor is (gamma_current - 1) / gamma_next.
        double next = (1.0 + Math.Sqrt(1.0 + 4.0 * current * current)) / 2.0;
        double interpolation = (current - 1.0) / next;
        current = next;
        return interpolation;
    }

    private static double PredictionNorm(double[][] kernel, double[] mass)
    {
        double squared = 0.0;
        foreach (double[] row in kernel)
        {
            double value = Dot(row, mass);
            squared += value * value;
        }
        return Math.Sqrt(squared);
    }

    private static double Dot(double[] left, double[] right)
    {
        double sum = 0.0;
        for (int index = 0; index < left.Length; index++)
            sum += left[index] * right[index];
        return sum;
    }
}
