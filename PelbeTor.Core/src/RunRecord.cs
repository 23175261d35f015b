/*
 * Mutable record of one run's identity, optional batch, status, timing, output folder,
 * configuration and input-manifest hashes, and optional report path or error; Status starts as
 * "Preparado" and CompletedUtc stays null until set.
 */
namespace PelbeTor.Core;

public sealed class RunRecord
{
    public Guid? BatchId { get; set; }
    public Guid RunId { get; set; }
    public string SampleName { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string Status { get; set; } = "Preparado";
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public string ConfigurationSha256 { get; set; } = string.Empty;
    public string InputManifestSha256 { get; set; } = string.Empty;
    public string? ReportPath { get; set; }
    public string? Error { get; set; }
}
