/*
 * Builds log-spaced grids and a decaying exponential kernel using hand-written exp and log
 * routines. These routines use only double arithmetic and fixed series in place of the Math
 * library versions. LogGrid relies on Log and Exp, and PhysicalKernel relies on Exp.
 */
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Pinned f64-only log/exp primitives. Exact libm is not assumed.</summary>
public static class PortableKernelGrid
{
    public const string Protocol = "pelbetor-portable-kernel-grid-v1";
    /// <summary>
    /// Taylor coefficients 1/n! for n = 0 to 17, evaluated by Exp with Horner's method.
    /// </summary>
    private static readonly double[] Coefficients = [1, 1, .5, 1.0/6, 1.0/24, 1.0/120, 1.0/720, 1.0/5040, 1.0/40320, 1.0/362880, 1.0/3628800, 1.0/39916800, 1.0/479001600, 1.0/6227020800, 1.0/87178291200, 1.0/1307674368000, 1.0/20922789888000, 1.0/355687428096000];
    /// <summary>
    /// Hi + Lo together form ln 2, split in two so that k * ln 2 can be subtracted in two parts.
    /// </summary>
    private const double Log2E = 1.4426950408889634, Hi = 0.69314718036912381974, Lo = 1.9082149292705877E-10, Sqrt2 = 1.4142135623730951454746;
    [MethodImpl(MethodImplOptions.NoInlining)] private static double Product(double a, double b) => a * b;
    /// <summary>
    /// Writes the biased exponent directly, which only yields 2^n for n in -1022..1023.
    /// </summary>
    private static double Pow2(int n) => BitConverter.Int64BitsToDouble(((long)(n + 1023)) << 52);
    /// <summary>
    /// Ties round to the even integer: 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int NearestEven(double x) { double floor = Math.Floor(x), fraction = x - floor; if (fraction > .5 || (fraction == .5 && floor % 2 != 0)) floor++; return (int)floor; }
    public static double Exp(double x)
    {
        if (double.IsNaN(x)) return double.NaN; if (double.IsPositiveInfinity(x)) return double.PositiveInfinity;
        if (double.IsNegativeInfinity(x) || x < -746) return 0; if (x > 710) return double.PositiveInfinity;
        // Reduces x to x - k ln 2. For x = 1, k is 1 and r is about 0.307, so y is about 1.359,
        // and y * 2 is about 2.718.
        int k = NearestEven(x * Log2E); double r = x - k * Hi - k * Lo, y = Coefficients[17];
        for (int i = 16; i >= 0; i--) y = Coefficients[i] + Product(y, r);
        // When k is outside Pow2's range, the scaling is applied in two multiplications.
        if (k > 1023) return Product(Product(y, Pow2(k - 1023)), Pow2(1023));
        if (k < -1022) return Product(Product(y, Pow2(k + 1022)), Pow2(-1022));
        return Product(y, Pow2(k));
    }
    public static double Log(double x)
    {
        if (double.IsNaN(x) || x < 0) return double.NaN;
        if (x == 0) return double.NegativeInfinity; if (double.IsPositiveInfinity(x)) return double.PositiveInfinity;
        int extraExponent = 0; long bits = BitConverter.DoubleToInt64Bits(x); int exponent = (int)((bits >> 52) & 2047);
        // Subnormal inputs are scaled by 2^54 to normalize them, and the exponent is corrected by
        // -54 afterward.
        if (exponent == 0) { x *= 18014398509481984.0; extraExponent = -54; bits = BitConverter.DoubleToInt64Bits(x); exponent = (int)((bits >> 52) & 2047); }
        double mantissa = BitConverter.Int64BitsToDouble((bits & 0xFFFFFFFFFFFFFL) | 0x3FF0000000000000L);
        // Halving any mantissa above sqrt 2 keeps it near 1, which makes the series converge
        // faster.
        int resultExponent = exponent - 1023 + extraExponent; if (mantissa > Sqrt2) { mantissa /= 2; resultExponent++; }
        // Computes ln m = 2 atanh(s) with s = (m-1)/(m+1). For x = 8, m is 1 and s is 0, so the
        // result is 3 ln 2.
        double s = (mantissa - 1) / (mantissa + 1), s2 = s * s, power = s, series = s;
        for (int n = 1; n < 17; n++) { power = Product(power, s2); series += power / (2 * n + 1); }
        double atanh = 2 * series;
        return resultExponent * Hi + atanh + resultExponent * Lo;
    }
    public static double[] LogGrid(double minD, double maxD, int nodes)
    {
        if (!double.IsFinite(minD) || !double.IsFinite(maxD) || minD <= 0 || maxD <= minD || nodes is < 2 or > 512) throw new ArgumentException("Invalid portable positive log-grid.");
        double lo = Log(minD), span = Log(maxD) - lo;
        // The endpoints are returned exactly. For minD 1, maxD 100 and 3 nodes, the middle value
        // is Exp(ln 100 / 2), which is about 10.
        return Enumerable.Range(0, nodes).Select(i => i == 0 ? minD : i == nodes - 1 ? maxD : Exp(lo + i * span / (nodes - 1))).ToArray();
    }
    public static double[][] PhysicalKernel(double[] b, double[] d)
    {
        if (b.Length < 3 || d.Length is < 2 or > 512 || b.Any(v => !double.IsFinite(v) || v < 0) || d.Any(v => !double.IsFinite(v) || v <= 0)) throw new ArgumentException("Finite physical SI b and positive D are required.");
        // Each row is one b value and each column one D value, with entries exp(-b * D).
        return b.Select(value => d.Select(diffusion => Exp(Product(-value, diffusion))).ToArray()).ToArray();
    }
}
