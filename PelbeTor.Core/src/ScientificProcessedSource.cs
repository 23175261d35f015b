namespace PelbeTor.Core;

/// <summary>
/// Reader-observed physical payloads and user-recognizable acquisition/experiment identifiers. No
/// LocalPath, Windows account name, application-local identifier, or absolute user path belongs here.
/// </summary>
public sealed record ScientificProcessedSource(
    string AcquisitionId,
    string Format,
    string SpectrumPayloadId,
    string? ProcessingPayloadId = null,
    int ExperimentNumber = 1);
