using System.Text.Json.Serialization;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>One Desktop source and its explicitly selectable destination contexts.</summary>
public sealed record ReferenceFactorTransferSourceChoice(ReferenceFactorTransferSource Source,
    string Label, string Details, ReferenceFactorTransferTargetChoice[] Targets);

/// <summary>One Desktop destination and current preflight evidence. Only Context is submitted; controls remain audit fields.</summary>
public sealed record ReferenceFactorTransferTargetChoice(ReferenceFactorTransferContext Context,
    string Label, string Controls, string[] Blockers)
{
    /// <summary>
    /// Null is left out of the JSON, so a missing factor is not written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ThermalFactor { get; init; }
    /// <summary>
    /// Left out of the JSON when false, so only existing transfers are recorded.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ExistingTransfer { get; init; }
}

/// <summary>The exact selection, reason, and visible confirmation represented by one Desktop preview or history row.</summary>
public sealed record ReferenceFactorTransferDraft(ReferenceFactorTransferSource Source,
    ReferenceFactorTransferContext[] Targets, string Reason, bool Acknowledged);
