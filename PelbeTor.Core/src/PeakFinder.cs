/*
 * Finds the index of the strongest finite sample within a ppm window, and throws when the window
 * holds no finite point.
 */
namespace PelbeTor.Core;

public static class PeakFinder
{
    public static int FindMaximum(double[] ppm, double[] signal, double center, double radius)
    {
        if (!double.IsFinite(center) || !double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentException("El centro debe ser finito y el entorno de búsqueda positivo.");
        }

        var best = -1;
        for (var i = 0; i < Math.Min(ppm.Length, signal.Length); i++)
        {
            // On equal signal the point nearer the centre wins, and on equal distance the earlier
            // index stays. Only the length of the shorter array is scanned.
            if (double.IsFinite(ppm[i]) && double.IsFinite(signal[i]) &&
                Math.Abs(ppm[i] - center) <= radius &&
                (best < 0 || signal[i] > signal[best] ||
                 (signal[i] == signal[best] && Math.Abs(ppm[i] - center) < Math.Abs(ppm[best] - center))))
            {
                best = i;
            }
        }

        return best >= 0 ? best : throw new InvalidOperationException(
            $"No hay datos alrededor de {center:F4} ppm (±{radius:F3}).");
    }
}
