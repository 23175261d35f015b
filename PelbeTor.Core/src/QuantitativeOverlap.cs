/*
 * Separates overlapping diffusion-attenuated spectra into components whose D values are fixed,
 * measured anchors, and turns signal integrals into amounts. Fit first validates the input and
 * builds a decay matrix from the b values and anchors, rejecting ill-conditioned ones. It then
 * runs a scaled non-negative least-squares fit independently at each ppm point, keeping the
 * predicted and signed residual spectra. Integrate supplies the trapezoidal areas for the
 * component, observed, modeled and residual totals. QuantitativeNmr separately computes an amount
 * from analyte and standard integrals, and both calculators return a hash of their input.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

public static class QuantitativeOverlap
{
    public static OverlapResult Fit(OverlapInput input, CancellationToken ct = default)
    {
        int acquisitions = input.BSi.Length; int points = input.Ppm.Length;
        int components = input.AnchorD.Length;
        // The checks require 6–4096 acquisitions and 2–100000 points, with at most 4,000,000
        // cells, plus at least six distinct finite non-negative b values. Components must number
        // 1–12 and be fewer than the acquisitions, each with a distinct positive D and non-blank
        // evidence. The ppm axis must be strictly descending.
        if (acquisitions is < 6 or > 4096 || points is < 2 or > 100_000 || (long)acquisitions * points > 4_000_000 ||
            components is < 1 or > 12 || components >= acquisitions || input.BSi.Any(b => !double.IsFinite(b) || b < 0) ||
            input.BSi.Distinct().Count() < 6 || input.Spectra.Length != acquisitions || input.Spectra.Any(r => r.Length != points || r.Any(v => !double.IsFinite(v))) ||
            input.Ppm.Any(v => !double.IsFinite(v)) || input.Ppm.Zip(input.Ppm.Skip(1)).Any(p => p.First <= p.Second) ||
            input.AnchorD.Any(d => !double.IsFinite(d) || d <= 0) || input.AnchorD.Distinct().Count() != components ||
            input.AnchorEvidence.Length != components || input.AnchorEvidence.Any(string.IsNullOrWhiteSpace) ||
            string.IsNullOrWhiteSpace(input.PreparationId) || !input.StationarySampleConfirmed)
            throw new ArgumentException("Solapamiento: espectros firmados en ppm descendente, ≥6 b distintos, preparación estable y D medidas ancladas con evidencia obligatorias. No usar D ya corregidas con b medidos.");
        // Dividing by the largest absolute intensity keeps every NNLS right-hand side within [-1,
        // 1], and it also guarantees that ts ends above zero.
        double scale = input.Spectra.SelectMany(r => r).Max(Math.Abs);
        if (scale <= 0) throw new ArgumentException("No hay señal.");
        // Each column j is the decay exp(-b·D·1e-9) for one anchor; for example, b=1000 and D=1000
        // give exp(-0.001) ≈ 0.999. Every column equals 1 at b=0.
        Matrix<double> K = Matrix<double>.Build.Dense(acquisitions, components, (i, j) => Math.Exp(-input.BSi[i] * input.AnchorD[j] * 1e-9));
        // The condition number is the ratio of the largest to the smallest singular value; a zero
        // smallest value makes it infinite.
        var sv = K.Svd(false).S; double cond = sv[^1] > 0 ? sv[0] / sv[^1] : double.PositiveInfinity;
        // Values up to 1e8 pass, and those above 100 are only flagged in the result.
        if (!double.IsFinite(cond) || cond > 1e8) throw new InvalidOperationException("Anclas D numéricamente indistinguibles: no se publican concentraciones de una separación degenerada.");
        var q = Enumerable.Range(0, components).Select(_ => new double[points]).ToArray();
        var predicted = Enumerable.Range(0, acquisitions).Select(_ => new double[points]).ToArray();
        var residual = Enumerable.Range(0, acquisitions).Select(_ => new double[points]).ToArray();
        double rs = 0, ts = 0;
        // Each ppm column is fitted on its own, so q[k][c] is component k's extrapolated b=0
        // intensity at point c.
        for (int c = 0; c < points; c++)
        {
            ct.ThrowIfCancellationRequested();
            var b = Vector<double>.Build.Dense(acquisitions, i => input.Spectra[i][c] / scale);
            // Any exit flag other than 1, or any negative or non-finite coefficient, aborts the
            // whole fit rather than skipping that point.
            NnlsResult fit = MatlabCompatibleNnls.Solve(K, b, ct); if (fit.ExitFlag != 1 || fit.X.Any(v => v < 0 || !double.IsFinite(v))) throw new InvalidOperationException("NNLS no convergió; no se reemplaza por un reparto de áreas arbitrario.");
            for (int k = 0; k < components; k++) q[k][c] = fit.X[k] * scale;
            for (int i = 0; i < acquisitions; i++)
            {
                // The residual keeps its sign, and rs/ts accumulate scaled squared norms for the
                // relative residual sqrt(rs/ts).
                predicted[i][c] = Enumerable.Range(0, components).Sum(j => K[i, j] * q[j][c]); residual[i][c] = input.Spectra[i][c] - predicted[i][c];
                rs += Math.Pow(residual[i][c] / scale, 2); ts += Math.Pow(input.Spectra[i][c] / scale, 2);
            }
        }
        // Integration is linear, so for each acquisition the modeled area equals the sum of
        // K-weighted component areas, and observed equals modeled plus balance up to rounding.
        var areas = q.Select(y => Integrate(input.Ppm, y)).ToArray();
        var observed = input.Spectra.Select(y => Integrate(input.Ppm, y)).ToArray();
        var modeled = predicted.Select(y => Integrate(input.Ppm, y)).ToArray();
        var balance = residual.Select(y => Integrate(input.Ppm, y)).ToArray();
        return new OverlapResult(ScientificReliability.Hash(input), input.AnchorD.ToArray(), q, predicted, residual, areas, observed, modeled, balance,
            Math.Sqrt(rs / ts), cond, cond > 100, "EXPERIMENTAL · anclas D medidas fijas; áreas extrapoladas a b=0. En cada adquisición: área observada = suma de componentes predichos + residuo firmado no asignado. No se fuerza el residuo a cero ni una jerarquía de componentes. La condición >100 es aviso operativo, no prueba de resolución. No confirma identidad, pureza ni concentración; requiere controles qNMR y mezclas conocidas. No es una nueva validación de NMF-BPAS.");
    }
    /// <summary>
    /// This is trapezoidal integration over a descending axis, so widths are positive; ppm [2,1,0]
    /// with intensity [0,1,0] gives 0.5+0.5=1.
    /// </summary>
    public static double Integrate(double[] ppm, double[] intensity)
    {
        if (ppm.Length != intensity.Length || ppm.Length < 2 || ppm.Concat(intensity).Any(v => !double.IsFinite(v)) ||
            ppm.Zip(ppm.Skip(1)).Any(p => p.First <= p.Second)) throw new ArgumentException("Integración: eje ppm descendente y valores finitos requeridos.");
        return Enumerable.Range(0, ppm.Length - 1).Sum(i => (ppm[i] - ppm[i + 1]) * (intensity[i] + intensity[i + 1]) / 2);
    }
}

public sealed record QnmrResult(double AmountMol, double? ConcentrationMolPerLiter, string InputHash, string Notice);
public sealed record QnmrInput(double AnalyteArea, int AnalyteProtons, double StandardArea, int StandardProtons, double StandardAmountMol, double PurityFraction, double? SolutionVolumeLiters, bool QuantitativeAcquisitionReviewed, bool RelaxationReviewed, bool BaselineReviewed, string Evidence);
public static class QuantitativeNmr
{
    // Revisión documentada del patrón: el estándar NO debe estar previamente corregido por pureza.
    public static QnmrResult Calculate(QnmrInput q)
    {
        ArgumentNullException.ThrowIfNull(q);
        // Areas, standard amount and purity must be finite and positive, with purity at most 1. An
        // optional volume must be positive, and all three reviews plus evidence are required.
        if (new[] { q.AnalyteArea, q.StandardArea, q.StandardAmountMol, q.PurityFraction }.Any(v => !double.IsFinite(v) || v <= 0) || q.PurityFraction > 1 ||
            q.AnalyteProtons < 1 || q.StandardProtons < 1 || (q.SolutionVolumeLiters is double volume && (!double.IsFinite(volume) || volume <= 0)) ||
            !(q.QuantitativeAcquisitionReviewed && q.RelaxationReviewed && q.BaselineReviewed &&
              !string.IsNullOrWhiteSpace(q.Evidence)))
            throw new ArgumentException("qNMR requiere áreas positivas, protones, cantidad nominal/pureza del patrón y revisión documentada de adquisición cuantitativa, relajación y línea base. No equipare fracción DOSY a concentración.");
        // The amount is the per-proton area ratio times the purity-corrected standard amount;
        // areas 2/2 against 3/3 with 0.01 mol at purity 0.99 give 0.0099 mol.
        var amount = q.AnalyteArea / q.AnalyteProtons / (q.StandardArea / q.StandardProtons) * q.StandardAmountMol * q.PurityFraction;
        double? concentration = q.SolutionVolumeLiters is { } v ? amount / v : null;
        // This step catches overflow to infinity or underflow to zero from extreme but
        // individually valid inputs.
        if (!double.IsFinite(amount) || amount <= 0 || (concentration is { } c && (!double.IsFinite(c) || c <= 0)))
            throw new ArithmeticException("Resultado qNMR fuera de escala.");
        return new(amount, concentration, ScientificReliability.Hash(q),
            "Cantidad calculada por relación integral/protones y patrón nominal corregido por pureza. El estándar no debe estar previamente corregido por pureza. No incluye incertidumbre ni certifica la separación de señales; la revisión manual no sustituye validación experimental.");
    }
}
