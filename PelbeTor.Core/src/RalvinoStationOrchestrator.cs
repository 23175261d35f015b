/*
 * Describes a planned station run and its outcome: a plan records the hashes of the context, the
 * snapshot, the input and the engine, plus the output and audit directories and any validation
 * issues. An execution record links a finished run back to its plan by id. CanExecute gates the
 * plan.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed class RalvinoStationPlan
{
    public Guid PlanId { get; }
    public DateTimeOffset CreatedUtc { get; }
    public string SourceContextSha256 { get; }
    public string SnapshotSha256 { get; }
    public string InputContentSha256 { get; }
    public string EngineAssemblySha256 { get; }
    public string OutputDirectory { get; }
    public string AuditDirectory { get; }
    public IReadOnlyList<string> ValidationIssues { get; }
    /// <summary>
    /// 64 is the length of a hex SHA-256 digest, so an empty or truncated input hash blocks
    /// execution even when no issues are listed.
    /// </summary>
    public bool CanExecute => ValidationIssues.Count == 0 && InputContentSha256.Length == 64;
    public string Summary { get; }
    public string ReviewConfigurationJson { get; }
    public IReadOnlyList<string> Steps { get; } = Array.AsReadOnly(new[]
    {
        "Validate the reviewed configuration with the existing scientific core / Validar la configuración revisada con el núcleo existente",
        "Recheck context, original-input hashes and dedicated output / Comprobar contexto, originales y salida dedicada",
        "Execute the sealed snapshot; keep reference and temperature factors / Ejecutar la instantánea sellada conservando los factores",
        "Verify original-input preservation and retain numerical evidence / Verificar originales y conservar la evidencia numérica",
        "Write a hashed execution receipt for human scientific review / Guardar recibo con hashes para revisión científica humana"
    });
    internal string SnapshotJson { get; }
    /// <summary>
    /// Issues are copied with ToArray, so later changes to the caller's sequence do not reach the
    /// plan. GetProperty throws if name, sampleName, sample or settings is missing. The extracted
    /// elements are serialized before the using declaration disposes the parsed document.
    /// </summary>
    internal RalvinoStationPlan(Guid id, DateTimeOffset created, string contextHash, string snapshotJson, string inputHash, string engineHash, string outputDirectory, string auditDirectory, IEnumerable<string> issues, string summary)
    { PlanId=id; CreatedUtc=created; SourceContextSha256=contextHash; SnapshotJson=snapshotJson; SnapshotSha256=RalvinoStationOrchestrator.CanonicalHash(snapshotJson); InputContentSha256=inputHash; EngineAssemblySha256=engineHash; OutputDirectory=outputDirectory; AuditDirectory=auditDirectory; ValidationIssues=Array.AsReadOnly(issues.ToArray()); Summary=summary; using var o=JsonDocument.Parse(snapshotJson); ReviewConfigurationJson=JsonSerializer.Serialize(new{name=o.RootElement.GetProperty("name"),sampleName=o.RootElement.GetProperty("sampleName"),sample=o.RootElement.GetProperty("sample"),settings=o.RootElement.GetProperty("settings")},JsonDefaults.Options); }
}

/// <summary>
/// Pairs the run and results with the audit receipt's path and hash for review.
/// </summary>
public sealed record RalvinoStationExecution(Guid PlanId, string Status, RunRecord Run, ResultBundle Results, string AuditReceiptPath, string AuditReceiptSha256);
