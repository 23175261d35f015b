/*
 * Defines the serializable interchange envelope. Its identifying and version fields get defaults
 * at construction, and the export time is stamped when an instance is created. The project, result
 * and optional source-archive payloads are kept as raw JsonElement values, next to a native
 * snapshot that pairs a platform tag with its own document.
 */
namespace PelbeTor.Desktop.Interchange;

using System.Text.Json;

public sealed class ExchangeNativeSnapshot {
    public string Platform { get; set; } = "";
    public JsonElement Document { get; set; }
}

/// <summary>Transport-neutral PelbeTor interchange container.</summary>
public sealed class ExchangeDocument {
    public string DocumentKind { get; set; } = "PelbeTor.Exchange";
    public int ExchangeVersion { get; set; } = 1;
    public string SourcePlatform { get; set; } = "desktop";
    public string SourceVersion { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public DateTimeOffset ExportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public ExchangeNativeSnapshot NativeSnapshot { get; set; } = new ExchangeNativeSnapshot();
    public JsonElement Project { get; set; }
    public JsonElement ResultSnapshots { get; set; }
    public JsonElement? SourceArchive { get; set; }
}
