/*
 * Rebuilds position-resolved spectra from a train of complex readout echoes, then fits each
 * spectral point against a supplied non-negative kernel over a grid of D values. Reconstruct first
 * rejects any input whose shapes, finiteness or ordering break the contract. It then
 * Fourier-transforms each readout line (reversed where flagged, centred, phase-corrected), and
 * transforms across echoes at each position to obtain real spectra. Each ppm column is scaled by
 * the global peak, solved by MatlabCompatibleNnls, rescaled, and predicted back through the kernel
 * to build one relative residual.
 */
using System.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// SignedSpectra and Prediction are indexed [position][ppm]; WeightsByPpm is indexed [ppm][D bin].
/// </summary>
public sealed record SpatialReconstructionResult(
    string InputHash,
    double[] Ppm,
    double[] Position,
    double[][] SignedSpectra,
    double[][] WeightsByPpm,
    double[][] Prediction,
    double RelativeResidual,
    string Notice);

public static class SpatialReconstruction
{
    /// <summary>
    /// Reconstrucción experimental de EPSI uniforme revisada. No convierte DOSY plano en EPSI ni valida SPEN/ultrafast.
    /// Requiere datos obtenidos, orden completo de ecos, inversión y fases, coherencias seleccionadas, eje z, una rejilla
    /// medida y un kernel medido o calculado por evidencia comprobable. No es aplicable sin revisar la secuencia exacta.
    /// </summary>
    public static SpatialReconstructionResult Reconstruct(SpatialReconstructionInput input, CancellationToken ct = default)
    {
        int echoes = input.Real.Length, readout = input.PositionAxis.Length, bins = input.MeasuredD.Length;
        // Sizes must be even and within 8..4096, with echoes × readout capped at 2,097,152 (for
        // example 2048 × 1024). EchoOrder must be a permutation of 0..echoes-1, and MeasuredD must
        // be strictly increasing and positive.
        if (!input.Reviewed || string.IsNullOrWhiteSpace(input.SequenceHash) || string.IsNullOrWhiteSpace(input.KernelEvidence)
            || echoes < 8 || readout < 8 || echoes % 2 != 0 || readout % 2 != 0 || echoes > 4096 || readout > 4096
            || (long)echoes * readout > 2_097_152L || bins < 2 || bins > 128
            || input.Real.Any(r => r.Length != readout) || input.Imaginary.Length != echoes
            || input.Imaginary.Any(r => r.Length != readout)
            || Enumerable.Concat(input.Real.SelectMany(r => r), input.Imaginary.SelectMany(r => r)).Any(v => !double.IsFinite(v))
            || input.EchoOrder.Length != echoes || !input.EchoOrder.Order().SequenceEqual(Enumerable.Range(0, echoes))
            || input.ReverseReadout.Length != echoes || !double.IsFinite(input.EchoSpacingSeconds) || input.EchoSpacingSeconds <= 0
            || !double.IsFinite(input.ObserveMHz) || input.ObserveMHz <= 0 || !double.IsFinite(input.CarrierPpm)
            || input.PositionAxis.Any(v => !double.IsFinite(v)) || input.PositionAxis.Distinct().Count() != readout
            || input.SpatialPhaseRadians.Length != readout || input.SpatialPhaseRadians.Any(v => !double.IsFinite(v))
            || input.MeasuredD.Any(d => !double.IsFinite(d) || d <= 0) || input.MeasuredD.Zip(input.MeasuredD.Skip(1)).Any(p => p.First >= p.Second)
            || input.ReviewedKernel.Length != readout
            || input.ReviewedKernel.Any(r => r.Length != bins || r.Any(v => !double.IsFinite(v) || v < 0)))
            throw new ArgumentException("EPSI uniforme experimental: orden completo de ecos, inversión de lectura, fases espaciales," +
                " eje z, rejilla D medida y kernel no negativo revisado obligatorios. No se admite una nueva secuencia sin su contrato.");
        // FFT de lectura con signos/inversión efectivamente revisados.
        var afterReadout = new Complex[echoes][];
        for (int e = 0; e < echoes; e++)
        {
            ct.ThrowIfCancellationRequested();
            // Output row e takes raw echo EchoOrder[e], so acquisition order is undone before the
            // echo-axis FFT.
            int source = input.EchoOrder[e];
            // A reversed echo is read back to front: for readout 8, j = 0 takes sample 7.
            var line = Enumerable.Range(0, readout)
                .Select(j => { int a = input.ReverseReadout[source] ? readout - 1 - j : j; return new Complex(input.Real[source][a], input.Imaginary[source][a]); }).ToArray();
            Fourier.Forward(line, FourierOptions.NoScaling);
            // Rotating by (readout + 1) / 2 centres zero frequency. For readout 8, output 0 takes
            // bin 4 and output 4 takes bin 0. Each point then gets its own spatial phase.
            afterReadout[e] = Enumerable.Range(0, readout).Select(j =>
                line[(j + (readout + 1) / 2) % readout] * Complex.FromPolarCoordinates(1, input.SpatialPhaseRadians[j])).ToArray();
        }
        var spectra = Enumerable.Range(0, readout).Select(_ => new double[echoes]).ToArray();
        // The axis descends from carrier + (echoes/2 − 1)/(echoes·Δ·MHz). For 8 echoes the offsets
        // are 3, 2, 1, 0, −1 … −4 steps, with j = 3 at the carrier.
        var ppm = Enumerable.Range(0, echoes).Select(j => input.CarrierPpm + ((echoes / 2 - 1) - j) / (echoes * input.EchoSpacingSeconds * input.ObserveMHz)).ToArray();
        for (int x = 0; x < readout; x++)
        {
            ct.ThrowIfCancellationRequested();
            var line = afterReadout.Select(row => row[x]).ToArray();
            Fourier.Forward(line, FourierOptions.NoScaling);
            // Bin (echoes/2 − 1 − j) mod echoes matches the ppm axis: for 8 echoes, j = 0 → bin 3,
            // j = 3 → bin 0, j = 4 → bin 7. Only the real part is kept, so sign survives.
            for (int j = 0; j < echoes; j++) spectra[x][j] = line[((echoes / 2 - 1 - j) + echoes) % echoes].Real;
        }
        var kMatrix = Matrix<double>.Build.Dense(readout, bins, (i, j) => input.ReviewedKernel[i][j]);
        // Every D bin must contribute to some position; otherwise its weight is undetermined.
        if (kMatrix.ColumnSums().Any(v => v <= 0)) throw new ArgumentException("Kernel con columna vacía.");
        var weights = new double[echoes][]; var prediction = Enumerable.Range(0, readout).Select(_ => new double[echoes]).ToArray();
        double ss = 0, denom = 0;
        // The single global peak normalises all columns; an all-zero result throws instead of
        // dividing by zero.
        double scale = spectra.SelectMany(row => row).Max(Math.Abs); if (!(scale > 0)) throw new InvalidOperationException("Reconstrucción sin señal.");
        for (int j = 0; j < echoes; j++)
        {
            ct.ThrowIfCancellationRequested();
            var y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(readout, i => spectra[i][j] / scale);
            // One non-converged column aborts the whole reconstruction rather than leaving a gap.
            var r = MatlabCompatibleNnls.Solve(kMatrix, y, ct); if (r.ExitFlag != 1) throw new InvalidOperationException("Inversión espacial sin convergencia: no se sustituye por DOSY convencional.");
            weights[j] = r.X.Select(v => v * scale).ToArray();
            for (int i = 0; i < readout; i++)
            {
                prediction[i][j] = Enumerable.Range(0, bins).Sum(d => kMatrix[i, d] * weights[j][d]);
                // Both sums use the same scale, so the final ratio is unaffected by it.
                ss += Math.Pow((spectra[i][j] - prediction[i][j]) / scale, 2);
                denom += Math.Pow(spectra[i][j] / scale, 2);
            }
        }
        // RelativeResidual = sqrt(Σ(s − p)² / Σs²); 0.1 means residual energy is 1% of signal
        // energy.
        return new SpatialReconstructionResult(ScientificReliability.Hash(input), ppm, input.PositionAxis.ToArray(), spectra, weights, prediction,
            Math.Sqrt(ss / denom),
            "EXPERIMENTAL, ruta EPSI uniforme con dos FFT y kernel aportado; no reconstrucción universal SPEN/ultrafast. " +
            "Prohibido interpretar magnitud como atenuación real o sustituir el kernel por exp(−bD) sin evidencia. " +
            "Falta validar con datos reales de cada secuencia, coherencias RF, fase y controles de resolución. " +
            "No entra automáticamente en informes finales.");
    }
}
