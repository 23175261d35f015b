/*
 * Holds one family calibration result: the request and partition it came from, the fitted equation
 * with slope, intercept and covariance, the D9 and mass ranges, status strings, iteration and fit
 * statistics, adjusted log masses, and validation data. With no values set it describes a profile
 * that has not run and still needs review. Snapshot checks the profile through
 * FamilyCalibrationProfiles.Validate before copying it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

public sealed record FamilyCalibrationProfile
{
/// <summary>
/// Revision defaults to a new GUID as 32 digits with no hyphens. CreatedUtc defaults to the current
/// UTC time in round-trip "O" form with invariant culture. Both hash fields start empty.
/// </summary>
public string Schema { get; init; } = "pelbetor.family-calibration-profile.v1"; public string Revision { get; init; } = Guid.NewGuid().ToString("N"); public string CreatedUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture); public string InputHash { get; init; } = string.Empty; public string IntegrityHash { get; init; } = string.Empty; public string Engine { get; init; } = "correlated-functional-log-eiv.v1"; public string EngineFingerprint { get; init; } = string.Empty; public FamilyCalibrationRequest Input { get; init; } = new();
public FamilyCalibrationPartition Partition { get; init; } = new();
public string Equation { get; init; } = string.Empty;
public string CanonicalEquation { get; init; } = string.Empty;
/// <summary>
/// Slope and Intercept are nullable, so they stay null until a fit sets them.
/// </summary>
public double? Slope { get; init; }
public double? Intercept { get; init; }
/// <summary>
/// Defaults to an empty jagged array rather than null.
/// </summary>
public double[][] ParameterCovariance { get; init; } = Array.Empty<double[]>();
public string ParameterCovarianceStatus { get; init; } = "unknown";
public double MinimumD9 { get; init; }
public double MaximumD9 { get; init; }
public double MinimumMassDa { get; init; }
public double MaximumMassDa { get; init; }
public string ExecutionStatus { get; init; } = "not-run";
public string ConvergenceStatus { get; init; } = "unknown";
public string NoiseCompatibility { get; init; } = "unknown";
public string Identifiability { get; init; } = "unknown";
public string ExperimentalValidation { get; init; } = "unknown";
/// <summary>
/// Defaults to true, so a profile counts as needing review unless this is set to false.
/// </summary>
public bool RequiresReview { get; init; } = true;
public int Iterations { get; init; }
public double? Objective { get; init; }
public int DegreesOfFreedom { get; init; }
public double? CompatibilityPValue { get; init; }
public double[] AdjustedLogMass { get; init; } = Array.Empty<double>();
public string[] TrainingIds { get; init; } = Array.Empty<string>();
public FamilyCalibrationValidationPoint[] ValidationPoints { get; init; } = Array.Empty<FamilyCalibrationValidationPoint>();
public FamilyCalibrationValidation[] Validation { get; init; } = Array.Empty<FamilyCalibrationValidation>();
public string[] Missing { get; init; } = Array.Empty<string>();
public string[] Limitations { get; init; } = Array.Empty<string>();

/// <summary>
/// Validate runs first, so any exception it throws stops the copy. The copy is a JSON serialize and
/// deserialize round trip with default options, which gives a new instance with newly built arrays
/// and nested objects.
/// </summary>
public FamilyCalibrationProfile Snapshot() { Validate(); return JsonSerializer.Deserialize<FamilyCalibrationProfile>(JsonSerializer.Serialize(this))!; } public void Validate() => FamilyCalibrationProfiles.Validate(this);
}
