namespace PelbeTor.Core.Analysis;

/// <summary>
/// Corrections of a measured D (m²/s) used by the legacy workspace: Stokes–Einstein temperature
/// (and viscosity) translation to a target temperature, and an internal standard of known D or
/// radius measured in the same acquisition. Every refusal throws ArgumentException with the reason.
/// </summary>
public static class DiffusionCorrection
{
    /// <summary>
    /// This is the exact SI value in J/K.
    /// </summary>
    private const double Boltzmann = 1.380649e-23;

    /// <summary>Stokes–Einstein D (m²/s) of a sphere of radius Å at T (K) in a solvent of η (mPa·s).</summary>
    public static double FromHydrodynamicRadius(double radiusAngstrom, double temperatureKelvin, double viscosityMilliPascalSeconds)
    {
        // Writing !(x > 0) also rejects NaN, because every comparison with NaN is false.
        if (!(radiusAngstrom > 0) || !(temperatureKelvin > 0) || !(viscosityMilliPascalSeconds > 0)
            || !double.IsFinite(radiusAngstrom) || !double.IsFinite(temperatureKelvin) || !double.IsFinite(viscosityMilliPascalSeconds))
            throw new ArgumentException("El radio, la temperatura y la viscosidad deben ser positivos y finitos.");
        // The factors 1e-3 and 1e-10 convert mPa·s to Pa·s and Å to m. For example, 5 Å at 298.15
        // K in 0.89 mPa·s gives about 4.9e-10 m²/s.
        return Boltzmann * temperatureKelvin / (6 * Math.PI * viscosityMilliPascalSeconds * 1e-3 * radiusAngstrom * 1e-10);
    }

    public static DiffusionCorrectionResult Calculate(DiffusionCorrectionInput input)
    {
        if (!double.IsFinite(input.MeasuredDiffusion) || input.MeasuredDiffusion <= 0)
            throw new ArgumentException("El D medido debe ser positivo y finito.");
        var notes = new List<string>();
        double standardFactor = 1;
        double? expectedStandard = null;
        // Every standard check runs before any factor is computed, so a refusal leaves no partial
        // result.
        if (input.UseInternalStandard)
        {
            if (!input.StandardIdentityConfirmed)
                throw new ArgumentException("Confirma la identidad del patrón interno antes de corregir.");
            if (input.StandardAcquisitionId != input.MeasurementAcquisitionId)
                throw new ArgumentException("El patrón interno debe medirse en la misma adquisición que la muestra.");
            if (input.StandardNucleus != input.MeasurementNucleus || input.StandardSolvent != input.MeasurementSolvent)
                throw new ArgumentException("El patrón interno debe compartir núcleo y disolvente con la muestra.");
            if (!double.IsFinite(input.MeasuredStandardDiffusion) || input.MeasuredStandardDiffusion <= 0)
                throw new ArgumentException("El D medido del patrón interno debe ser positivo.");
            expectedStandard = ExpectedStandardDiffusion(input, notes);
            // If the expected standard D is 5.0e-10 and its measured D is 4.0e-10, the factor is
            // 1.25, and the sample D is scaled by the same amount.
            standardFactor = expectedStandard.Value / input.MeasuredStandardDiffusion;
            notes.Add($"Factor del patrón interno = {standardFactor:G6} (D esperado / D medido del patrón).");
        }

        double temperatureFactor = 1, viscosityFactor = 1;
        double resultTemperature = input.MeasurementTemperatureKelvin, resultViscosity = input.MeasurementViscosityMilliPascalSeconds;
        // An input that is already corrected skips this step. Both factors stay 1, and the result
        // keeps the measurement temperature and viscosity.
        if (input.TemperatureMode != TemperatureCorrectionMode.None && !input.IsAlreadyCorrected)
        {
            if (!(input.MeasurementTemperatureKelvin > 0) || !(input.TargetTemperatureKelvin > 0))
                throw new ArgumentException("Las temperaturas de medida y de destino deben ser positivas.");
            // Measuring at 298.15 K with a target of 310.15 K gives a factor of about 1.0402.
            temperatureFactor = input.TargetTemperatureKelvin / input.MeasurementTemperatureKelvin;
            resultTemperature = input.TargetTemperatureKelvin;
            if (input.TemperatureMode == TemperatureCorrectionMode.StokesEinsteinViscosity)
            {
                if (!(input.MeasurementViscosityMilliPascalSeconds > 0) || !(input.TargetViscosityMilliPascalSeconds > 0))
                    throw new ArgumentException("La corrección de Stokes–Einstein necesita la viscosidad a ambas temperaturas.");
                // The ratio is measured over target, so a target with lower viscosity gives a
                // factor above 1.
                viscosityFactor = input.MeasurementViscosityMilliPascalSeconds / input.TargetViscosityMilliPascalSeconds;
                resultViscosity = input.TargetViscosityMilliPascalSeconds;
                notes.Add($"D × (T destino / T medida) × (η medida / η destino) = × {temperatureFactor:G6} × {viscosityFactor:G6}.");
            }
            else notes.Add($"D × (T destino / T medida) = × {temperatureFactor:G6}; viscosidad supuesta constante.");
        }

        double total = standardFactor * temperatureFactor * viscosityFactor;
        // Relative uncertainties add in quadrature, and a missing standard term counts as 0. For
        // example, 0.02, 0.01 and 0.01 give about 0.0245. Without a measured uncertainty the
        // result is null, and the temperature and viscosity factors add nothing.
        double? uncertainty = input.MeasuredRelativeStandardUncertainty is { } u
            ? Math.Sqrt(u * u
                + (input.UseInternalStandard ? Math.Pow(input.StandardMeasuredRelativeStandardUncertainty ?? 0, 2) + Math.Pow(input.StandardExpectedRelativeStandardUncertainty ?? 0, 2) : 0))
            : null;
        return new DiffusionCorrectionResult
        {
            MeasuredDiffusion = input.MeasuredDiffusion,
            CorrectedDiffusion = input.MeasuredDiffusion * total,
            TemperatureFactor = temperatureFactor,
            ViscosityFactor = viscosityFactor,
            InternalStandardFactor = standardFactor,
            TotalFactor = total,
            StandardExpectedDiffusionAtMeasurement = expectedStandard,
            ResultTemperatureKelvin = resultTemperature,
            ResultViscosityMilliPascalSeconds = resultViscosity,
            StandardDefinitionId = input.StandardDefinitionId,
            AcquisitionId = input.MeasurementAcquisitionId,
            RelativeStandardUncertainty = uncertainty,
            Model = input.TemperatureMode.ToString() + (input.UseInternalStandard ? "+internal-standard" : ""),
            Notes = notes.ToArray()
        };
    }

    /// <summary>
    /// The standard's D at the measurement temperature: a stored D at that temperature (within
    /// 0.01 K), translated by T when constant-viscosity extrapolation is allowed, or else computed
    /// from its radius with the measurement viscosity.
    /// </summary>
    private static double ExpectedStandardDiffusion(DiffusionCorrectionInput input, List<string> notes)
    {
        // A stored D is used only if it is finite and positive. Otherwise the radius is tried.
        if (input.StandardExpectedDiffusion is { } direct && double.IsFinite(direct) && direct > 0)
        {
            var at = input.StandardExpectedTemperatureKelvin;
            if (at is { } t && Math.Abs(t - input.MeasurementTemperatureKelvin) <= 0.01) return direct;
            // A stored D at a different temperature falls through to the radius when extrapolation
            // is not allowed.
            if (at is { } other && other > 0 && input.AllowConstantViscosityReferenceExtrapolation)
            {
                notes.Add($"D del patrón trasladado de {other:G6} K a {input.MeasurementTemperatureKelvin:G6} K con viscosidad constante.");
                // Moving 5e-10 m²/s from 298.15 K to 308.15 K multiplies it by about 1.0335.
                return direct * input.MeasurementTemperatureKelvin / other;
            }
        }
        if (input.StandardRadiusAngstrom is { } radius)
        {
            // The standard's own viscosity is preferred. FromHydrodynamicRadius throws if the
            // viscosity used is not positive.
            var viscosity = input.StandardExpectedViscosityMilliPascalSeconds ?? input.MeasurementViscosityMilliPascalSeconds;
            notes.Add($"D del patrón desde Rh = {radius:G6} Å y η = {viscosity:G6} mPa·s (Stokes–Einstein).");
            return FromHydrodynamicRadius(radius, input.MeasurementTemperatureKelvin, viscosity);
        }
        throw new ArgumentException("El patrón interno necesita un D conocido a la temperatura de medida o su radio hidrodinámico.");
    }
}
