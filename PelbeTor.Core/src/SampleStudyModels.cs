/*
 * Two immutable records describe a sample study: each entry carries one measured value with its
 * correction settings and evidence strings, plus any number of orthogonal references, each an
 * independent value with its method and measurement conditions. Every property is init-only and
 * starts non-null (empty strings, empty arrays, new objects, or number fields with no value but a
 * unit), so an object initializer only needs the fields a caller knows. Record equality compares
 * arrays by reference, not by content.
 */
using System.Security.Cryptography;

namespace PelbeTor.Core;

public sealed record SampleStudyOrthogonalReference
{
    public string Id { get; init; } = "";
    public string PreparationId { get; init; } = "";
    public string Target { get; init; } = "Mn";
    public ExchangeNumberField Value { get; init; } = new(null, "Da", "unknown");
    /// <summary>
    /// Null means no uncertainty was given, which stays distinct from an uncertainty of zero.
    /// </summary>
    public double? StandardUncertainty { get; init; }
    public string Method { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string Solvent { get; init; } = "";
    public ExchangeNumberField Temperature { get; init; } = new(null, "K", "unknown");
    public string Instrument { get; init; } = "";
    public string Calibration { get; init; } = "";
    public ExchangeNumberField DnDc { get; init; } = new(null, "mL/g", "unknown");
    public bool PreparationMatchedReviewed { get; init; }
    public string[] Limitations { get; init; } = Array.Empty<string>();
}

public sealed record SampleStudyEntry
{
    public string Id { get; init; } = "";
    public string Role { get; init; } = "analyte";
    public string ChannelId { get; init; } = "";
    public string ReferenceIdentity { get; init; } = "";
    public bool ReferenceUsedForCorrection { get; init; }
    public SampleStudyContext Context { get; init; } = new();
    public SampleStudyConditions Conditions { get; init; } = new();
    public string AcquisitionFingerprint { get; init; } = "";
    public string RevisionId { get; init; } = "";
    public string InputCoordinate { get; init; } = "measured";
    public double MeasuredDSi { get; init; }
    public string MeasuredDEvidence { get; init; } = "";
    public string CorrectionBlockId { get; init; } = "";
    public string CorrectionProtocol { get; init; } = "none";
    public string CorrectionEvidence { get; init; } = "";
    /// <summary>
    /// These factors start at 1 rather than 0, in line with the default protocol "none".
    /// </summary>
    public double ReferenceFactor { get; init; } = 1;
    public double TemperatureFactor { get; init; } = 1;
    public double TotalFactor { get; init; } = 1;
    /// <summary>
    /// Unlike MeasuredDSi, which defaults to 0, these stay null until a reference value is set.
    /// </summary>
    public double? ReferenceExpectedDSi { get; init; }
    public double? ReferenceMeasuredDSi { get; init; }
    public int CorrectionApplications { get; init; } = 1;
    public string MeasuredDSourceId { get; init; } = "";
    public string ReferenceSourceId { get; init; } = "";
    public string TemperatureSourceId { get; init; } = "";
    public ExchangeNumberField ApparentMn { get; init; } = new(null, "Da", "unknown");
    public ExchangeNumberField ApparentMw { get; init; } = new(null, "Da", "unknown");
    public SampleStudyOrthogonalReference[] OrthogonalReferences { get; init; } = Array.Empty<SampleStudyOrthogonalReference>();
}
