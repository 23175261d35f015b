/*
 * Import and Export are inverse steps around a WorkspaceState: Export serializes it once and
 * places that same element both as the native snapshot and as the project part, beside per-trace
 * result snapshots and any archive carried from a past import. Import checks the document kind and
 * version, then takes the native route or the conversion route, and returns the state with a
 * review flag, warnings and the untouched result snapshots.
 */
using System.Text.Json;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Interchange;

/// <summary>
/// Reads and writes the interchange file (*.exchange.json, an <see cref="ExchangeDocument"/>).
/// A document this desktop program exported is restored from its native snapshot unchanged; a
/// document from another platform is converted from its project part, archived whole in the
/// workspace, and marked for review.
/// </summary>
public static class ProjectExchange
{
    private const string DesktopPlatform = "desktop";

    public static ExchangeDocument Load(string path) => JsonFileStore.Load<ExchangeDocument>(path);

    public static void Save(string path, ExchangeDocument document) => JsonFileStore.Save(path, document);

    public static ExchangeDocument Export(WorkspaceState state, string sourceVersion, string engineVersion)
    {
        var project = JsonSerializer.SerializeToElement(state, JsonFileStore.SerializerOptions);
        // SourceArchive passes on the archive of an earlier foreign import, so exporting again
        // keeps it.
        return new ExchangeDocument
        {
            SourcePlatform = DesktopPlatform,
            SourceVersion = sourceVersion,
            EngineVersion = engineVersion,
            ExportedAtUtc = DateTimeOffset.UtcNow,
            NativeSnapshot = new ExchangeNativeSnapshot { Platform = DesktopPlatform, Document = project },
            Project = project,
            ResultSnapshots = JsonSerializer.SerializeToElement(state.Traces.Select(trace => new { traceId = trace.Id, trace.Name, trace.Calculations }), JsonFileStore.SerializerOptions),
            SourceArchive = state.ExchangeArchive
        };
    }

    public static ExchangeImportResult Import(ExchangeDocument document)
    {
        // Any kind other than "PelbeTor.Exchange" or any version other than 1 throws before either
        // route is tried.
        if (document.DocumentKind != "PelbeTor.Exchange" || document.ExchangeVersion != 1)
            throw new InvalidDataException("El archivo no es un intercambio PelbeTor de versión 1.");
        // Both platform fields must be "desktop" and the snapshot an object; a desktop document
        // whose snapshot is null falls through to conversion and gets warnings.
        if (document.SourcePlatform == DesktopPlatform && document.NativeSnapshot.Platform == DesktopPlatform
            && document.NativeSnapshot.Document.ValueKind == JsonValueKind.Object)
        {
            var native = document.NativeSnapshot.Document.Deserialize<WorkspaceState>(JsonFileStore.SerializerOptions)
                ?? throw new InvalidDataException("La instantánea del intercambio está vacía.");
            // False means no review; no warnings are returned.
            return new ExchangeImportResult(native, false, [], document.ResultSnapshots);
        }
        if (document.Project.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("El intercambio no contiene un proyecto.");
        var state = document.Project.Deserialize<WorkspaceState>(JsonFileStore.SerializerOptions)
            ?? throw new InvalidDataException("El proyecto del intercambio está vacío.");
        // Results computed elsewhere are kept in the archive, not taken as current results.
        foreach (var trace in state.Traces) trace.Calculations.Clear();
        // The archive is the incoming document, so it keeps the original results even though the
        // traces were cleared above.
        state.ExchangeArchive = JsonSerializer.SerializeToElement(document, JsonFileStore.SerializerOptions);
        string[] warnings =
        [
            $"Intercambio de {(document.SourcePlatform.Length > 0 ? document.SourcePlatform : "otra plataforma")} {document.SourceVersion}: revisa la configuración de cada rampa antes de calcular.",
            "Los resultados originales se conservan archivados; recalcular es una acción explícita."
        ];
        return new ExchangeImportResult(state, true, warnings, document.ResultSnapshots);
    }
}
