using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Result of reviewing whether a reference factor can be transferred,
/// with the blockers and differences that were found.
/// </summary>
public sealed record ReferenceFactorTransferCompatibility(
    bool Compatible,
    string[] Blockers,
    string[] Differences);

/// <summary>
/// Exact provenance plus user-facing wording for emitting the transferred
/// factor.
/// </summary>
public sealed record ReferenceFactorTransferResolution(
    double Factor,
    double CI95,
    string SourceSha256,
    string DecisionSha256,
    string WarningEs,
    string WarningEn);
