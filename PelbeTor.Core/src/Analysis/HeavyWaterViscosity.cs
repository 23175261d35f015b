// Pure deterministic implementation of the IAPWS 2020 liquid D2O viscosity
// at atmospheric pressure. It is used as an computational plausibility check;
// it does not replace a measurement of the drift solvent.
// Sources: https://iapws.org/technical-guidance/release/D2Ovisc
//          https://iapws.org/technical-guidance/release/Heavy
namespace PelbeTor.Core.Analysis;

public static class HeavyWaterViscosity
{
    public const string ModelId = "IAPWS-D2O-ambient-2020";
    /// <summary>
    /// Estimate refuses temperatures outside this range; AmbientPressureMegaPascal is the pressure
    /// LiquidDensity solves for.
    /// </summary>
    public const double MinimumTemperatureKelvin = 277.0;
    public const double MaximumTemperatureKelvin = 373.0;
    public const double AmbientPressureMegaPascal = 0.101325;
    public const string ViscositySourceUrl =
        "https://iapws.org/technical-guidance/release/D2Ovisc";
    public const string DensitySourceUrl =
        "https://iapws.org/technical-guidance/release/Heavy";

    /// <summary>
    /// Shared by both correlations: Pressure reduces temperature as tau = Tc/T, AtDensity as theta
    /// = T/Tc.
    /// </summary>
    private const double CriticalTemperatureKelvin = 643.847;
    /// <summary>
    /// ViscosityReferenceDensity reduces a mass density in kg/m³ and EosCriticalMolarDensity a
    /// molar density in mol/dm³. MolarMass in g/mol converts between them, since g/mol × mol/dm³ =
    /// g/dm³ = kg/m³.
    /// </summary>
    private const double ViscosityReferenceDensity = 356.0;
    private const double EosCriticalMolarDensity = 17.77555;
    private const double MolarMass = 20.027508;
    private const double MolarGasConstant = 8.3144598;
    /// <summary>
    /// Coefficients in ascending powers of theta, evaluated by Polynomial; their ratio times √theta
    /// is the factor AtDensity calls critical.
    /// </summary>
    private static readonly double[] Numerator =
        [0.889754, 61.22217, -44.8866, 111.5812, 3.547412];
    private static readonly double[] Denominator =
        [0.79637, 2.38127, -0.33463, 2.669, 0.000211366];
    /// <summary>
    /// Each row is [power of (1/theta − 1), power of (delta − 1), coefficient], as consumed by
    /// AtDensity's sum.
    /// </summary>
    private static readonly double[][] ViscosityTerms =
    [
        [0, 0, 0.510953], [2, 0, -0.558947], [3, 0, -2.71882],
        [4, 0, 0.48099], [5, 0, 2.40451], [6, 0, -1.82432],
        [0, 1, 0.275847], [1, 1, 0.762957], [3, 1, 1.76034],
        [4, 1, 0.0819086], [6, 1, 1.41775], [0, 2, -0.228148],
        [1, 2, -0.321497], [5, 2, -2.3025], [0, 3, 0.0661035],
        [1, 3, 0.0449393], [2, 3, 1.46667], [5, 3, 0.938984],
        [6, 3, -0.108354], [0, 4, -0.00481265], [2, 4, -1.54571],
        [3, 4, -0.0570938], [5, 4, -0.0753783], [2, 5, 0.55308],
        [2, 6, -0.0650201]
    ];
    /// <summary>
    /// Rows are [n, t, d]: coefficient, tau exponent and delta exponent; damped rows add l, used as
    /// exp(−delta^l).
    /// </summary>
    private static readonly double[][] PolynomialTerms =
    [
        [0.012208206, 1, 4],
        [2.9695687, 0.6555, 1],
        [-3.7900454, 0.9369, 1],
        [0.9410896, 0.561, 2],
        [-0.92246625, 0.7017, 2],
        [-0.013960419, 1.0672, 3]
    ];
    private static readonly double[][] DampedTerms =
    [
        [-0.12520357, 3.9515, 1, 1],
        [-5.553915, 4.6, 1, 2],
        [-4.9300974, 5.159, 3, 2],
        [-0.035947024, 0.2, 2, 1],
        [-9.3617287, 5.4644, 2, 2],
        [-0.69183515, 2.366, 1, 2]
    ];
    /// <summary>
    /// After n, t and d, term[3] and term[4] weight (delta − term[6])² and (tau − term[5])² inside
    /// the exponential.
    /// </summary>
    private static readonly double[][] GaussianTerms =
    [
        [-0.04561106, 3.4553, 1, 0.6014, 0.42, 1.5414, 1.8663],
        [-2.245133, 1.415, 3, 1.4723, 2.4318, 1.3794, 0.2895],
        [8.6000607, 1.5745, 1, 1.5305, 1.2888, 1.7385, 0.5803],
        [-2.4841042, 3.454, 3, 2.4297, 8.271, 1.3045, 0.2236],
        [16.44769, 3.8106, 1, 1.3086, 0.3673, 2.7242, 0.6815],
        [2.7039336, 4.895, 1, 1.3528, 0.9504, 3.5321, 0.9495],
        [37.563747, 1.43, 2, 3.4456, 7.8318, 2.4552, 1.1158],
        [-1.7760776, 1.587, 2, 1.2645, 3.3281, 0.8319, 0.1607],
        [2.2092464, 3.79, 2, 2.5547, 7.1753, 1.35, 0.4144],
        [5.19652, 2.62, 1, 1.2148, 0.9465, 2.5617, 0.9683],
        [0.4210974, 1.9, 1, 18.738, 1177.0, 1.0491, 0.9488],
        [-0.3919211, 4.32, 1, 18.677, 1167.0, 1.0486, 0.9487]
    ];

    /// <summary>
    /// Horner evaluation with the lowest power first, e.g. [a, b, c] at x gives (c·x + b)·x + a; an
    /// empty array gives 0.
    /// </summary>
    private static double Polynomial(double[] coefficients, double x)
    {
        var value = 0.0;
        for (var index = coefficients.Length - 1; index >= 0; --index)
            value = value * x + coefficients[index];
        return value;
    }

    /// <summary>
    /// Returns pressure in MPa, or null for non-positive or non-finite input or result, using p =
    /// ρRT(1 + δ·∂αʳ/∂δ), with residual summing ∂αʳ/∂δ over all three term families. Since mol/dm³
    /// × J/(mol·K) × K is kPa, the result is divided by 1000.
    /// </summary>
    public static double? Pressure(
        double temperatureKelvin,
        double molarDensityMolPerCubicDecimeter)
    {
        if (!double.IsFinite(temperatureKelvin) || temperatureKelvin <= 0.0 ||
            !double.IsFinite(molarDensityMolPerCubicDecimeter) ||
            molarDensityMolPerCubicDecimeter <= 0.0)
            return null;
        var tau = CriticalTemperatureKelvin / temperatureKelvin;
        var delta = molarDensityMolPerCubicDecimeter / EosCriticalMolarDensity;
        var residual = 0.0;
        foreach (var term in PolynomialTerms)
            residual += term[0] * System.Math.Pow(tau, term[1]) * term[2] *
                System.Math.Pow(delta, term[2] - 1.0);
        foreach (var term in DampedTerms)
        {
            // For n·tau^t·delta^d·exp(−delta^l) the delta derivative is
            // n·tau^t·delta^(d−1)·exp(−delta^l)·(d − l·delta^l), which the next line builds.
            var deltaPower = System.Math.Pow(delta, term[3]);
            residual += term[0] * System.Math.Pow(tau, term[1]) *
                System.Math.Pow(delta, term[2] - 1.0) *
                System.Math.Exp(-deltaPower) * (term[2] - term[3] * deltaPower);
        }
        foreach (var term in GaussianTerms)
        {
            var exponential = System.Math.Exp(
                -term[3] * System.Math.Pow(delta - term[6], 2.0) -
                term[4] * System.Math.Pow(tau - term[5], 2.0));
            residual += term[0] * System.Math.Pow(tau, term[1]) *
                System.Math.Pow(delta, term[2] - 1.0) * exponential *
                (term[2] - 2.0 * term[3] * delta * (delta - term[6]));
        }
        var value = molarDensityMolPerCubicDecimeter * MolarGasConstant *
                   temperatureKelvin * (1.0 + delta * residual) / 1000.0;
        return double.IsFinite(value) ? value : null;
    }
    /// <summary>
    /// Returns viscosity from temperature and mass density, or null. A density of zero is accepted
    /// and makes the exponential factor 1, leaving 0.001 times the temperature-only factor.
    /// </summary>
    public static double? AtDensity(
        double temperatureKelvin,
        double densityKgPerCubicMeter)
    {
        if (!double.IsFinite(temperatureKelvin) || temperatureKelvin <= 0.0 ||
            !double.IsFinite(densityKgPerCubicMeter) || densityKgPerCubicMeter < 0.0)
            return null;
        var theta = temperatureKelvin / CriticalTemperatureKelvin;
        var delta = densityKgPerCubicMeter / ViscosityReferenceDensity;
        var critical = System.Math.Sqrt(theta) * Polynomial(Numerator, theta) /
                       Polynomial(Denominator, theta);
        var supercriticalDeviation = 1.0 / theta - 1.0;
        var density = delta - 1.0;
        var correction = 0.0;
        foreach (var term in ViscosityTerms)
            correction += term[2] *
                System.Math.Pow(supercriticalDeviation, term[0]) *
                System.Math.Pow(density, term[1]);
        var value = 0.001 * critical * System.Math.Exp(delta * correction);
        return double.IsFinite(value) && value > 0.0 ? value : null;
    }

    /// <summary>
    /// Finds the molar density at which Pressure equals ambient by bisection between two fixed
    /// bounds, then converts it to kg/m³. Returns null if no root is bracketed, a pressure fails or
    /// the root is not confirmed.
    /// </summary>
    private static double? LiquidDensity(double temperatureKelvin)
    {
        var lowerDensity = 49.9313244563427366;
        var upperDensity = 57.4210231247941538;
        var pressureAtLower = Pressure(temperatureKelvin, lowerDensity);
        var pressureAtUpper = Pressure(temperatureKelvin, upperDensity);
        // Bisection needs a sign change: pressure must be below ambient at the lower bound and
        // above it at the upper one.
        if (pressureAtLower is null || pressureAtUpper is null ||
            pressureAtLower.Value >= AmbientPressureMegaPascal ||
            pressureAtUpper.Value <= AmbientPressureMegaPascal)
            return null;
        for (var iteration = 0; iteration < 64; ++iteration)
        {
            var middle = (lowerDensity + upperDensity) / 2.0;
            var pressure = Pressure(temperatureKelvin, middle);
            if (pressure is null) return null;
            // Pressure below ambient means the density is too low, so the root lies in the upper
            // half; this assumes pressure rises with density inside the bracket.
            if (pressure.Value < AmbientPressureMegaPascal) lowerDensity = middle;
            else upperDensity = middle;
            // The bracket starts about 7.49 wide and halves each pass, so it falls below 1e-11
            // after 40 passes, within the 64-pass cap.
            if (upperDensity - lowerDensity < 1e-11) break;
        }
        var molarDensity = (lowerDensity + upperDensity) / 2.0;
        var converged = Pressure(temperatureKelvin, molarDensity);
        var slopeHigh = Pressure(
            temperatureKelvin,
            molarDensity + 0.00001);
        var slopeLow = Pressure(
            temperatureKelvin,
            molarDensity - 0.00001);
        // The root is kept only if its pressure lies within 1e-7 MPa of ambient and rises across
        // ±0.00001 mol/dm³, i.e. a mechanically stable state.
        if (converged is null || slopeHigh is null || slopeLow is null ||
            slopeHigh.Value <= slopeLow.Value ||
            System.Math.Abs(converged.Value - AmbientPressureMegaPascal) > 1e-7)
            return null;
        return molarDensity * MolarMass;
    }

    /// <summary>
    /// Chains the range check, density solve and viscosity correlation; any null along the way
    /// makes the estimate null.
    /// </summary>
    public static HeavyWaterViscosityEstimate? Estimate(double temperatureKelvin)
    {
        if (!double.IsFinite(temperatureKelvin) ||
            temperatureKelvin < MinimumTemperatureKelvin ||
            temperatureKelvin > MaximumTemperatureKelvin)
            return null;
        if (LiquidDensity(temperatureKelvin) is not { } density ||
            AtDensity(temperatureKelvin, density) is not { } viscosityPa)
            return null;
        return new HeavyWaterViscosityEstimate(
            viscosityPa, temperatureKelvin, density);
    }
}

public sealed record HeavyWaterViscosityEstimate(
    double MilliPascalSeconds,
    double TemperatureKelvin,
    double DensityKgPerCubicMeter)
{
    /// <summary>
    /// Every estimate uses LiquidDensity's target pressure instead of a measured one, which
    /// PressureAssumed reports.
    /// </summary>
    public double PressureMegaPascal => 0.101325;
    public bool PressureAssumed => true;
}
