/*
 * Pairs a rendered report PNG with its language, folder and reproducibility metadata in immutable
 * records, and the metadata can be written out as JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Local bitmap produced from an ZENTETIX report view.</summary>
public sealed record ZentetixReportFigure(
    byte[] PngBytes,
    ZentetixReportFigureMetadata Metadata,
    string Language,
    string Folder);

/// <summary>Reproducibility metadata for each report PNG.</summary>
public sealed record ZentetixReportFigureMetadata
{
    public string Schema { get; init; } = "resinatonce.report-zentetix.v1";
    /// <summary>
    /// Revision and CreatedUtc get fresh values at each construction, so two instances built from
    /// the same inputs differ unless these are set explicitly.
    /// </summary>
    public Guid Revision { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public Guid RunId { get; init; }
    public string SourceFingerprint { get; init; } = "";
    public string MapPath { get; init; } = "";
    public string MapSha256 { get; init; } = "";
    public string Method { get; init; } = "";
    public string SolverStatus { get; init; } = "";
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public double OutputTemperatureK { get; init; }
    public ZentetixReportView View { get; init; } = new();
    /// <summary>
    /// A with-copy shares this same dictionary instance, so adding a hash through one record shows
    /// in the other.
    /// </summary>
    public Dictionary<string, string> PngSha256 { get; init; } = new();
    /// <summary>
    /// A null SelectionKind is left out of the written JSON entirely.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SelectionKind { get; init; }
}
