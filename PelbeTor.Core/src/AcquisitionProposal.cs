/*
 * Plans a diffusion b-value series and issues no hardware command. Propose checks the diffusion
 * range, picks the largest b at which the slowest component decays to the target fraction, and
 * spaces b values quadratically from zero up to it. It can shuffle the acquisition order with a
 * seeded generator and adds advisory notes. The result reports the residual signal of the fastest
 * and slowest components at the largest b.
 */
namespace PelbeTor.Core;

/// <summary>
/// Auditable pre-acquisition proposal; no hardware command is generated here.
/// </summary>
public sealed record AcquisitionProposal(
    double[] BSi,
    int[] SuggestedOrder,
    double FastestFinalFraction,
    double SlowestFinalFraction,
    string[] Recommendations);

public static class DiffusionAcquisitionPlanner
{
    public static AcquisitionProposal Propose(
        double slowestD,
        double fastestD,
        int points = 24,
        double targetFinalFraction = 0.05,
        bool EvolvingSample = false,
        int seed = 73019)
    {
        if (!double.IsFinite(slowestD) || !double.IsFinite(fastestD) ||
            slowestD <= 0 || fastestD < slowestD || points is < 12 or > 256 ||
            !double.IsFinite(targetFinalFraction) || targetFinalFraction is <= 0 or >= .5)
        {
            throw new ArgumentException(
                "D en 10⁻⁹ m²/s, rango positivo, 12–256 puntos y fracción final entre 0 y 0,5.");
        }

        // Solves exp(-bMax·D) = target for the slowest D, converted from 1e-9 m²/s; for example, a
        // target of 0.05 and D of 1 give bMax ≈ 3.0e9 s/m².
        var bMax = -Math.Log(targetFinalFraction) / (slowestD * 1e-9);
        // Quadratic spacing packs points near b = 0; with 24 points, index 12 gets (12/23)² ≈ 0.27
        // of bMax.
        var b = Enumerable.Range(0, points)
                          .Select(i => bMax * Math.Pow(i / (double)(points - 1), 2))
                          .ToArray();
        var order = Enumerable.Range(0, points).ToArray();
        if (EvolvingSample)
        {
            var random = new Random(seed);
            // This is a Fisher–Yates shuffle, and the fixed seed makes the permuted order the same
            // on every run.
            for (var i = points - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
        }
        var notes = new List<string>
        {
            "Propuesta b SI, no programa de pulsos ni orden enviado al espectrómetro. " +
            "Revisar límites reales Gmax, calentamiento, tiempos, S/R y forma de gradiente con la calibración de la secuencia.",
            "Añadir controles de b bajo al principio/mitad/final y réplicas independientes. No aumentar gradientes si la señal rápida ya está bajo ruido."
        };
        // The fastest residual equals target^(fastestD/slowestD); with a target of 0.05, a ratio
        // of 3 already gives about 1.25e-4.
        if (Math.Exp(-bMax * fastestD * 1e-9) < .001)
            notes.Add("Rango D amplio: considerar dos rampas con cobertura complementaria, no una única rampa dominada por el ruido del componente rápido.");
        if (EvolvingSample)
            notes.Add("Orden permutado reproducible (p-DOSY); no corrige por sí solo intercambio, reacción ni deriva. Fuente: doi:10.1016/j.jmr.2015.06.002.");
        return new AcquisitionProposal(b, order, Math.Exp(-bMax * fastestD * 1e-9),
                                       targetFinalFraction, [.. notes]);
    }
}
