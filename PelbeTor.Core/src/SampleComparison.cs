/*
 * Defines the data produced by a sample comparison: a per-pair record of analyte versus reference
 * figures, and a result record whose defaults fill in the schema, a revision, the creation time
 * and review flags. The result hands checking and copying to SampleStudies. Snapshot runs full
 * validation before copying, while SnapshotEnvelope runs only envelope validation, so neither
 * returns a copy if its validation throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core;

public sealed record SampleReferenceControl(
    string AnalyteEntryId,
    string ReferenceEntryId,
    string PreparationId,
    string ReferenceIdentity,
    double AnalyteMeasuredDSi,
    double ReferenceMeasuredDSi,
    double AnalyteCorrectedDSi,
    double ReferenceCorrectedDSi,
    double Ratio,
    double? RatioStandardUncertainty,
    bool SelfConditionedCalibrant,
    double? ExpectedCorrectedReferenceDSi,
    double? RelativeDeviationFromExpected,
    string Notice);

public sealed record SampleComparisonResult
{
    public const string CurrentSchema = "pelbetor.sample-comparison.v1";
    public string Schema { get; init; } = CurrentSchema;
    /// <summary>
    /// Each new instance gets its own 32-hex-digit revision with no hyphens, unless one is set at
    /// initialization.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public SampleStudyInput Input { get; init; } = new();
    public string InputHash { get; init; } = "";
    public string Engine { get; init; } = "pelbetor.sample-comparison-corrected-d-v1";
    public string EngineHash { get; init; } = "";
    public string IntegrityHash { get; init; } = "";
    public bool SyntheticQaOnly { get; init; }
    public bool RequiresReview { get; init; } = true;
    public string ExperimentalValidation { get; init; } = "not-established";
    public SampleStudyDResult[] Entries { get; init; } = [];
    /// <summary>
    /// There is no real default here: null! only silences the nullable warning, so the value stays
    /// null unless it is initialized.
    /// </summary>
    public ScientificJointUncertainty Uncertainty { get; init; } = null!;
    public SampleStudyContrast? Contrast { get; init; }
    public SampleResidualDependency? ResidualDependency { get; init; }
    public SampleResidualDependency[] ResidualDependencies { get; init; } = [];
    public SampleReferenceControl[] ReferenceControls { get; init; } = [];
    public SampleOrthogonalComparison[] OrthogonalComparisons { get; init; } = [];
    public string[] FailedControls { get; init; } = [];
    public string[] Limitations { get; init; } = [];
    /// <summary>
    /// The fingerprint is left out of JSON output and is recomputed by hashing the whole record on
    /// every access.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate(CancellationToken ct = default) => SampleStudies.ValidateResult(this, ct);
    public SampleComparisonResult Snapshot(CancellationToken ct = default) { Validate(ct); return SampleStudies.Copy(this); }
    public void ValidateEnvelope(CancellationToken ct = default) => SampleStudies.ValidateEnvelope(this, ct);
    public SampleComparisonResult SnapshotEnvelope(CancellationToken ct = default) { ValidateEnvelope(ct); return SampleStudies.Copy(this); }
}
