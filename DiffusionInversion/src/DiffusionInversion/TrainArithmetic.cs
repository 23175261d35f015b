/*
 * Supplies its own exp and natural log from range reduction and truncated series, then uses them
 * to build a matrix whose entries average exp(-b*D) over log-spaced cells between given edges,
 * using a 12-node table applied at both signs.
 */
namespace DiffusionInversion;

using MathNet.Numerics.LinearAlgebra;
using System.Linq;

internal static class TrainArithmetic
{
    private const double LogTwoHigh = 0.6931471803691238;
    private const double LogTwoLow = 1.9082149292705877E-10;
    private const double InverseLogTwo = 1.4426950408889634;

    // Argument reduction against the two parts of ln(2).
    internal static double Exp(double value)
    {
        if (value < -745.1332191019412) return 0.0;
        if (value > 709.782712893384) return double.PositiveInfinity;
        // For value 1: power = round(1.4427) = 1 and reduced = 1 - ln 2 ≈ 0.307, so the series
        // only sees small arguments.
        int power = (int)Math.Round(value * InverseLogTwo);
        double reduced = value - power * LogTwoHigh - power * LogTwoLow;
        double polynomial = 1.0;
        // Horner form of the Taylor series through the 16th power; ScaleB then restores the factor
        // 2^power, e.g. 1.359 × 2 ≈ 2.718.
        for (int order = 16; order >= 1; order--)
            polynomial = 1.0 + reduced * polynomial / order;
        return Math.ScaleB(polynomial, power);
    }

    internal static double Log(double value)
    {
        int exponent = Math.ILogB(value);
        double mantissa = Math.ScaleB(value, -exponent);
        // Keeps the mantissa between about 0.707 and 1.414 so z stays small; value 8 gives
        // mantissa 1, z = 0 and result 3 ln 2.
        if (mantissa > Math.Sqrt(2.0)) { mantissa *= 0.5; exponent++; }
        double z = (mantissa - 1.0) / (mantissa + 1.0);
        double z2 = z * z;
        double series = 1.0 / 23.0;
        // Builds 1 + z²/3 + ... + z²²/23 by Horner's rule; multiplied by 2z it is the atanh series
        // for ln(mantissa).
        for (int power = 21; power >= 1; power -= 2) series = 1.0 / power + z2 * series;
        return exponent * LogTwoHigh + (exponent * LogTwoLow + 2.0 * z * series);
    }

    // Cell average of exp(-b*D) over ln(D) by symmetric Gauss-Legendre
    // quadrature; both signed nodes are summed, and b = 0 gives 1.
    internal static Matrix<double> LogCellKernel(double[] b, double[] edges)
    {
        // Needs at least two cells, with finite, positive, strictly increasing edges, so Log
        // receives only positive values.
        if (edges.Length < 3 || edges.Any(edge => !double.IsFinite(edge) || edge <= 0.0) || edges.Zip(edges.Skip(1)).Any(pair => pair.Second <= pair.First))
            throw new ArgumentException("Increasing positive edges required", nameof(edges));
        double[] logEdges = edges.Select(Log).ToArray();
        return Matrix<double>.Build.Dense(b.Length, edges.Length - 1, (i, j) =>
        {
            if (b[i] == 0.0) return 1.0;
            double center = 0.5 * (logEdges[j] + logEdges[j + 1]);
            double halfWidth = 0.5 * (logEdges[j + 1] - logEdges[j]);
            double sum = 0.0;
            foreach ((double rawNode, double weight) in Quadrature)
            {
                double node = rawNode * halfWidth;
                sum += weight * (Exp(-b[i] * Exp(center - node)) + Exp(-b[i] * Exp(center + node)));
            }
            return sum;
        });
    }

    /// <summary>
    /// The twelve weights sum to about 0.5; used at both signs they total 1, so a constant
    /// integrand averages to itself.
    /// </summary>
    private static readonly (double Node, double Weight)[] Quadrature = [
        (0.06405689286260563, 0.06396909767337608), (0.1911188674736163, 0.06291872817341415),
        (0.3150426796961634, 0.060835236463901696), (0.4337935076260451, 0.0577528340268628),
        (0.5454214713888396, 0.05372213505798282), (0.6480936519369755, 0.04880932605205694),
        (0.7401241915785544, 0.04309508076597664), (0.820001985973903, 0.03667324070554015),
        (0.8864155270044011, 0.02964929245771839), (0.9382745520027328, 0.022138719408709904),
        (0.9747285559713095, 0.014265694314466832), (0.9951872199970213, 0.0061706148999936)];
}
