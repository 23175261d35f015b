/*
 * Holds one sample's number-average molar mass result together with its measurement conditions,
 * calibration provenance, optional uncertainty values and review flags, as an immutable record.
 */
using System.Diagnostics.CodeAnalysis;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>
/// Being a record, two instances are equal only when every property matches, and changed copies
/// come from a with-expression.
/// </summary>
public sealed record SpectralMnDiffusionComparison
{
    /// <summary>
    /// Each required member must be set in the object initializer or construction will not compile.
    /// </summary>
    public required string SampleId { get; init; } = "";
    public required string PopulationId { get; init; } = "";
    public required string Family { get; init; } = "";
    public required string Architecture { get; init; } = "";
    public required string Solvent { get; init; } = "";
    public required string Nucleus { get; init; } = "";
    public required string Instrument { get; init; } = "";
    public required string Protocol { get; init; } = "";
    public required double TemperatureK { get; init; }
    public required double Concentration { get; init; }
    public required string ConcentrationUnit { get; init; } = "mg/mg";
    public required bool SameDomainReviewed { get; init; }
    public required string Target { get; init; } = "Mn-number-average-molar-mass";
    public required string MassUnit { get; init; } = "g/mol";
    public required string MassReferenceScale { get; init; } = "";
    public required string MassReferenceInterpretation { get; init; } = "reference-defined";
    public required double Mn { get; init; }
    /// <summary>
    /// These three stay null when no uncertainty or interval is supplied, so check HasValue before
    /// reading them.
    /// </summary>
    public double? StandardUncertainty { get; init; }
    public double? LowerMn { get; init; }
    public double? UpperMn { get; init; }
    public required string CalibrationRevision { get; init; } = "";
    public required string CalibrationEvidence { get; init; } = "";
    public required bool SameObjectiveReviewed { get; init; }
    public required bool NumberAverageWeightingReviewed { get; init; }
    public required bool ArchitectureApplicabilityReviewed { get; init; }
    public string? IntervalEvidence { get; init; } = "";
    public double? SharedCovarianceGPerMolSquared { get; init; }
    /// <summary>
    /// This is required even when the covariance is null, so every instance states its review
    /// status explicitly.
    /// </summary>
    public required bool SharedCovarianceReviewed { get; init; }
    public string? SharedCovarianceEvidence { get; init; } = "";
}
