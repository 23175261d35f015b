/*
 * Records for a family calibration partition, its per-point and summary validation results, and a
 * molecular family's measurement context; they hold data only. String and array properties default
 * to empty instead of null.
 */
namespace PelbeTor.Core;

public sealed record FamilyCalibrationPartition
{
    public string Schema { get; init; } = "pelbetor.family-calibration-partition.v1";
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens; a with-copy keeps the
    /// source's value.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Round-trip ISO 8601 text in invariant culture, taken when the instance is constructed.
    /// </summary>
    public string CreatedUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    public FamilyCalibrationPartitionEntry[] Entries { get; init; } = Array.Empty<FamilyCalibrationPartitionEntry>();
    public string Evidence { get; init; } = "";
    public string AssignmentHash { get; init; } = "";
}

/// <summary>
/// InDomain is derived from State and ignored by System.Text.Json, so it is never serialized.
/// </summary>
public sealed record FamilyCalibrationValidationPoint(string Id, string Role, string State, double D9, double ReferenceMassDa, double? EstimatedMassDa, double? ErrorLog10Mass, double? RelativeMassError, bool SharesTrainingErrors, string Notice)
{
    /// <summary>Points outside the calibrated domain carry no estimate.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool InDomain => State != "outside-domain-not-estimated";
}
/// <summary>
/// The statistics are nullable, so they can be absent rather than zero.
/// </summary>
public sealed record FamilyCalibrationValidation(string Role, int Total, int InDomain, int OutsideDomain, double? RmseLog10Mass, double? MeanErrorLog10Mass, double? MaximumAbsoluteRelativeError, string Status);

public sealed record MolecularFamilyContext
{
    public string Family { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Signal { get; init; } = "";
    public string Instrument { get; init; } = "";
    public string Protocol { get; init; } = "";
    public double TemperatureK { get; init; }
    public double Concentration { get; init; }
    public string ConcentrationUnit { get; init; } = "mg/mg";
    public string MassReferenceKind { get; init; } = "";
    public string Evidence { get; init; } = "";
}
