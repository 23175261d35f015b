/*
 * Data types for an apparent molecular-mass estimate derived from diffusion. The settings carry
 * the measurement conditions and calibration choices, and the source entries record where
 * parameters came from. The result bundles the estimated mass, the intermediate quantities, a
 * partial uncertainty, warnings and the sources used. The sensitivity point pairs a diffusion
 * value with the mass and status it yields. No calculation happens in these types; their defaults
 * and derived flags decide what counts as a usable estimate.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

public sealed class MolecularMassSettings
{
    public MolecularMassMethod Method { get; set; }
    public MolecularMassCurve Curve { get; set; }
    /// <summary>
    /// Defaults to NaN rather than zero, so an unset temperature or viscosity fails a finiteness
    /// check instead of passing as a real value.
    /// </summary>
    public double TemperatureKelvin { get; set; } = double.NaN;
    public double ViscosityMilliPascalSeconds { get; set; } = double.NaN;
    public double? SoluteMassMg { get; set; }
    public double? SolventMassMg { get; set; }
    public MolecularMassConcentrationLaw ConcentrationLaw { get; set; }
    /// <summary>
    /// Defaults to 1.0 when no exponent is supplied.
    /// </summary>
    public double ConcentrationExponent { get; set; } = 1.0;
    public double? ConstantK { get; set; }
    public string ParameterSource { get; set; } = "";
    public string DeclaredSolvent { get; set; } = "";
}

public sealed class MolecularMassSource
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Locator { get; set; } = "";
    public string Url { get; set; } = "";
    public string Doi { get; set; } = "";
    public string Conditions { get; set; } = "";
    public string Verification { get; set; } = "";
}

public sealed class MolecularMassUncertainty
{
    public double RelativeDiffusionStandardError { get; init; }
    public double? MassStandardErrorDa { get; init; }
    public double? LowerMassDa { get; init; }
    public double? UpperMassDa { get; init; }
    public bool IncludesCalibrationUncertainty { get; init; }
    /// <summary>
    /// The default basis states that only one standard error of the fit is propagated, which
    /// matches IncludesCalibrationUncertainty defaulting to false.
    /// </summary>
    public string Basis { get; init; } =
        "Propagación parcial de 1 SE del ajuste; calibración, patrón, temperatura, viscosidad y preparación se mantienen fijos.";
}

public sealed class MolecularMassResult
{
    public MolecularMassMethod Method { get; init; }
    public MolecularMassCurve Curve { get; init; }
    public MolecularMassStatus Status { get; init; }
    public double? MassDa { get; init; }
    /// <summary>
    /// True only when the status is Estimated and MassDa holds a value above zero; a null, zero or
    /// negative mass makes it false even with an Estimated status.
    /// </summary>
    public bool IsEstimateAvailable =>
        Status == MolecularMassStatus.Estimated && MassDa is > 0d;
    public double EffectiveDiffusion { get; init; }
    public double EffectiveTemperatureKelvin { get; init; }
    public double EffectiveViscosityMilliPascalSeconds { get; init; }
    public double DiffusionTimesViscosity { get; init; }
    public double ConcentrationRatio { get; init; }
    public double? InfiniteDilutionDiffusion { get; init; }
    public double Log10Slope { get; init; }
    public double Log10Intercept { get; init; }
    public double? ConcentrationKappa { get; init; }
    public double NumericalMinimumMassDa { get; init; }
    public double NumericalMaximumMassDa { get; init; }

    /// <summary>
    /// True for either out-of-range status, whether the mass fell below or above the numerical
    /// support.
    /// </summary>
    public bool OutsideNumericalSupport =>
        Status is MolecularMassStatus.BelowNumericalRange or MolecularMassStatus.AboveNumericalRange;

    public MolecularMassUncertainty? PartialUncertainty { get; init; }
    public string Label { get; init; } = "Masa molecular aparente estimada";
    public string Equation { get; init; } = "";
    public string[] CalculationSteps { get; init; } = [];
    public string[] Warnings { get; init; } = [];
    /// <summary>
    /// Defaults to true, so a result asks for review unless its producer clears the flag.
    /// </summary>
    public bool RequiresApplicabilityReview { get; init; } = true;
    public string SourceCatalogSha256 { get; init; } = "";
    public List<MolecularMassSource> Sources { get; init; } = [];
    /// <summary>
    /// Captured in UTC when the object is constructed, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset EvaluatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One sample of a sensitivity scan: MassDa is nullable so a diffusion value that yields no mass
/// can still be recorded with its status.
/// </summary>
public sealed record MolecularMassSensitivityPoint(
    double Diffusion,
    double? MassDa,
    MolecularMassStatus Status);
