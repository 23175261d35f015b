namespace PelbeTor.Core;

/// <summary>
/// Diffusion coefficient of one resonance in m²/s. MeasuredDiffusion is the base value from the
/// attenuation slope; Diffusion is the final value after the explicit internal-standard,
/// temperature and viscosity factors: D = Dbase × fpat × fT × fη.
/// </summary>
public sealed class DiffusionResult
{
    public double Diffusion { get; set; }
    public double? MeasuredDiffusion { get; set; }
    public string Method { get; set; } = "";
    /// <summary>b at 100 % gradient on the absolute route (K·Gmax²), or K of the sample on the reference route.</summary>
    public double AttenuationFactor { get; set; }
    public double InternalStandardFactor { get; set; } = 1;
    public double TemperatureFactor { get; set; } = 1;
    public double ViscosityFactor { get; set; } = 1;
    /// <summary>Product of the three factors.</summary>
    public double CorrectionFactor { get; set; } = 1;
    public double? EffectiveTemperatureKelvin { get; set; }
    public double? EffectiveViscosityMilliPascalSeconds { get; set; }
    public string InternalStandardSummary { get; set; } = "";
    public string[] Notes { get; set; } = [];
}
