/*
 * Declares two immutable records that describe a family calibration: text metadata about the
 * family, solvent, instrument, units, model and references, and the numeric domain limits on
 * diffusion, mass, temperature and concentration. Properties are init-only, so values are fixed
 * once an object initializer sets them.
 */
namespace PelbeTor.Core;

public sealed record FamilyCalibrationMetadata
{
    public string Family { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Signal { get; init; } = "";
    public string Instrument { get; init; } = "";
    public string Protocol { get; init; } = "";
    /// <summary>
    /// These unit strings keep their defaults unless an initializer sets them.
    /// </summary>
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";
    public string MassUnit { get; init; } = "Da";
    public string ConcentrationUnit { get; init; } = "mg/mg";
    public string MassReferenceKind { get; init; } = "";
    public string MassReferenceMethod { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string Origin { get; init; } = "experimental";
    /// <summary>
    /// The default model names a log-log line with slope a and intercept b.
    /// </summary>
    public string EquationModel { get; init; } = "log10(D)=a*log10(M)+b";
    public string ArchitectureSpecificEvidence { get; init; } = "";
    public string[] References { get; init; } = [];
}

/// <summary>
/// Each Minimum and Maximum pair bounds one quantity, and all default to zero when not initialized.
/// </summary>
public sealed record FamilyCalibrationDomain
{
    public double MinimumD { get; init; }
    public double MaximumD { get; init; }
    public double MinimumMass { get; init; }
    public double MaximumMass { get; init; }
    public double MinimumTemperatureK { get; init; }
    public double MaximumTemperatureK { get; init; }
    public double MinimumConcentration { get; init; }
    public double MaximumConcentration { get; init; }
    public string Evidence { get; init; } = "";
}
