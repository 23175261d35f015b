/*
 * Holds the settings for correcting a measured diffusion value from the measurement temperature
 * and viscosity to target ones, optionally checked against an internal standard, and the result
 * with each applied factor. Both classes hold only init-only properties, so values are set once
 * when the object is created; nothing here computes the correction.
 */
namespace PelbeTor.Core.Analysis;

public sealed class DiffusionCorrectionInput
{
    public double MeasuredDiffusion { get; init; }
    public double MeasurementTemperatureKelvin { get; init; }
    public double MeasurementViscosityMilliPascalSeconds { get; init; }
    public double TargetTemperatureKelvin { get; init; }
    public double TargetViscosityMilliPascalSeconds { get; init; }
    public TemperatureCorrectionMode TemperatureMode { get; init; }
    public bool IsAlreadyCorrected { get; init; }
    public bool UseInternalStandard { get; init; }
    public double MeasuredStandardDiffusion { get; init; }
    /// <summary>
    /// Null on these nullable standard values means no value was supplied, unlike
    /// MeasuredStandardDiffusion, which falls back to zero when not set.
    /// </summary>
    public double? StandardExpectedDiffusion { get; init; }
    public double? StandardRadiusAngstrom { get; init; }
    public double? StandardExpectedTemperatureKelvin { get; init; }
    public double? StandardExpectedViscosityMilliPascalSeconds { get; init; }
    public bool AllowConstantViscosityReferenceExtrapolation { get; init; }
    /// <summary>
    /// Identifier and name strings default to empty rather than null.
    /// </summary>
    public string StandardDefinitionId { get; init; } = "";
    public bool StandardIdentityConfirmed { get; init; }
    public string MeasurementAcquisitionId { get; init; } = "";
    public string StandardAcquisitionId { get; init; } = "";
    public double? MeasuredRelativeStandardUncertainty { get; init; }
    public double? StandardMeasuredRelativeStandardUncertainty { get; init; }
    public double? StandardExpectedRelativeStandardUncertainty { get; init; }
    public string MeasurementNucleus { get; init; } = "";
    public string StandardNucleus { get; init; } = "";
    public string MeasurementSolvent { get; init; } = "";
    public string StandardSolvent { get; init; } = "";
}

public sealed class DiffusionCorrectionResult
{
    public double MeasuredDiffusion { get; init; }
    public double CorrectedDiffusion { get; init; }
    /// <summary>
    /// Each factor defaults to 1.0, the neutral value for a factor, so a result built without
    /// setting one reports no change from that source.
    /// </summary>
    public double TemperatureFactor { get; init; } = 1.0;
    public double ViscosityFactor { get; init; } = 1.0;
    public double InternalStandardFactor { get; init; } = 1.0;
    public double TotalFactor { get; init; } = 1.0;
    public double? StandardExpectedDiffusionAtMeasurement { get; init; }
    public double ResultTemperatureKelvin { get; init; }
    public double ResultViscosityMilliPascalSeconds { get; init; }
    public string StandardDefinitionId { get; init; } = "";
    public string AcquisitionId { get; init; } = "";
    public double? RelativeStandardUncertainty { get; init; }
    public string Model { get; init; } = "";
    /// <summary>
    /// Notes defaults to the shared empty array rather than null, so it can be enumerated without a
    /// null check.
    /// </summary>
    public string[] Notes { get; init; } = Array.Empty<string>();
}
