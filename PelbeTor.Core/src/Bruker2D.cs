/*
 * Immutable records hold the results of checking a Bruker 2D dataset: an issue with Spanish and
 * English messages and resolution fields, a reviewer's resolution listing source paths, issue
 * codes and b-values, and a coherence summary of gradient, shape and acquisition evidence.
 * Snapshot copies a resolution's lists, so later changes to a caller's arrays cannot alter the
 * stored record.
 */
using System.Buffers.Binary;

namespace PelbeTor.Core;

public sealed record Bruker2DIssue(
    string Code,
    Bruker2DIssueSeverity Severity,
    Bruker2DIssueScope Scope,
    string MessageEs,
    string MessageEn,
    string Path = "",
    bool Missing = false)
{
    /// <summary>
    /// Chooses the text by the flag: true gives the English message and false gives the Spanish
    /// one.
    /// </summary>
    public string Message(bool english) => english ? MessageEn : MessageEs;
    public bool Resolved { get; init; }
    public string ResolutionEvidence { get; init; } = "";
}

public sealed record Bruker2DEncodingResolution
{
    public string Schema { get; init; } = "bruker-2rr-encoding-resolution-v1";
    public string SourceFingerprint { get; init; } = "";
    public string Reviewer { get; init; } = "";
    public string Model { get; init; } = "";
    public string Evidence { get; init; } = "";
    public IReadOnlyList<string> SourcePaths { get; init; } = Array.AsReadOnly(Array.Empty<string>());
    public IReadOnlyList<string> ResolvedIssueCodes { get; init; } = Array.AsReadOnly(Array.Empty<string>());
    public IReadOnlyList<double> BValuesSi { get; init; } = Array.AsReadOnly(Array.Empty<double>());

    /// <summary>
    /// Each null list becomes empty, and every list is copied into a new read-only array, so the
    /// snapshot shares no array with the caller.
    /// </summary>
    internal Bruker2DEncodingResolution Snapshot() => this with
    {
        SourcePaths = Array.AsReadOnly((SourcePaths ?? Array.Empty<string>()).ToArray()),
        ResolvedIssueCodes = Array.AsReadOnly((ResolvedIssueCodes ?? Array.Empty<string>()).ToArray()),
        BValuesSi = Array.AsReadOnly((BValuesSi ?? Array.Empty<double>()).ToArray())
    };
}

public sealed record Bruker2DEncodingCoherence
{
    public int? ActiveGradientIndex { get; init; }
    public string RampPath { get; init; } = "";
    public string ShapePath { get; init; } = "";
    /// <summary>
    /// Both evidence states start as NotRequired unless an initializer sets them.
    /// </summary>
    public BrukerEncodingEvidenceState ShapeState { get; init; }
        = BrukerEncodingEvidenceState.NotRequired;
    public BrukerEncodingEvidenceState ConsistencyState { get; init; }
        = BrukerEncodingEvidenceState.NotRequired;
    /// <summary>
    /// A null value means none was supplied, while zero stays a real value.
    /// </summary>
    public double? DeclaredShapeIntegral { get; init; }
    public double? SampleShapeIntegral { get; init; }
    public double? GradientZPercent { get; init; }
    public double? PulseAmplitudeMultiplier { get; init; }
    public string ProcessedAcquisitionUuid { get; init; } = "";
    public string CurrentAcquisitionUuid { get; init; } = "";
    public string Summary { get; init; } = "";
}
