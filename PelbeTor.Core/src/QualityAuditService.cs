/*
 * Loads a saved quality audit and accepts it only if its schema and flags match and every recorded
 * source and reference file still hashes to its stored SHA-256. RunAsync gathers each distinct
 * resultados.mat behind the selected folders and writes a request into a new output folder. It
 * then runs MATLAB on that request and re-checks the produced audit through LoadVerified. Only
 * after that check passes does it write a manifest holding the audit's hash. Items treats a JSON
 * array or a single object as a sequence of detached elements.
 */
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Loads only complete, verified quality audits and can run the extended MATLAB audit.</summary>
public sealed class QualityAuditService
{
    public static JsonElement LoadVerified(string path)
    {
        // GetProperty throws on any missing field, so an absent field fails the load rather than
        // falling back to a default.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // All three checks must pass; GetBoolean also throws if either flag is not a JSON boolean.
        if (root.GetProperty("schema").GetString() != "quanevia.quality.v1" || !root.GetProperty("readOnly").GetBoolean() || !root.GetProperty("sourcesUnchanged").GetBoolean())
            throw new InvalidDataException("Unsupported or incomplete quality audit.");
        // Through Items, "ramps" may be an array or a single object; any other kind yields an
        // empty list and fails the next check.
        var ramps = Items(root.GetProperty("ramps")).ToArray();
        if (ramps.Length == 0) throw new InvalidDataException("Audit contains no ramps.");
        // Evidence is optional, but duplicate property names make ToDictionary throw.
        if (root.TryGetProperty("sourceArtifacts", out var sources)) SavedQualityAudit.VerifyEvidence(sources.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!));
        foreach (var item in ramps)
        {
            var file = item.GetProperty("sourceFile").GetString()!;
            // Digests are compared case-insensitively, so uppercase and lowercase hex both match.
            if (!File.Exists(file) || !string.Equals(TraceabilityService.ComputeFileSha256(file), item.GetProperty("sourceSha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Audit source is missing or changed: " + file);
        }
        if (root.TryGetProperty("referenceSourceHashes", out var referenceHashes))
        {
            var files = Strings(root.GetProperty("plan").GetProperty("referenceSourceFiles"));
            var hashes = Strings(referenceHashes);
            if (files.Length != hashes.Length) throw new InvalidDataException("Reference evidence count mismatch.");
            // File names and hashes are paired by position, and an empty hash skips checking its
            // file.
            for (var i = 0; i < files.Length; i++)
                if (hashes[i].Length > 0 && (!File.Exists(files[i]) || !string.Equals(TraceabilityService.ComputeFileSha256(files[i]), hashes[i], StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Reviewed reference evidence is missing or changed: " + files[i]);
        }
        // Clone is required because root belongs to the document disposed on return.
        return root.Clone();
        // An array maps each null to ""; a single string becomes a one-element array.
        string[] Strings(JsonElement e) => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [e.GetString() ?? ""];
    }

    public async Task<string> RunAsync(IEnumerable<string> folders, string matlab, string coreRoot, string outputRoot, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var selected = folders.ToArray();
        // One folder holding native results aborts the whole run before anything is written.
        if (selected.Select(ComponentRevisionService.Resolve).Any(p => File.Exists(Path.Combine(p, "native_results.json"))))
            throw new InvalidOperationException(ReferenceText.Pick("La sensibilidad ampliada requiere un resultado MATLAB .mat. Desmarque la opción ampliada para auditar resultados nativos/API.", "Extended sensitivity requires MATLAB .mat results. Clear the extended option to audit native/API results."));
        // Folders that share an original directory collapse case-insensitively, so each .mat file
        // is listed once.
        var files = selected.Select(ComponentRevisionService.OriginalDirectory).Distinct(StringComparer.OrdinalIgnoreCase).Select(ComponentRevisionService.Resolve).Select(p => Path.Combine(p, "resultados.mat")).ToArray();
        if (files.Length == 0 || files.Any(p => !File.Exists(p))) throw new InvalidDataException("Load completed results with saved resultados.mat before auditing.");
        // A UTC timestamp plus eight hex characters of a new GUID gives each run its own folder.
        var destination = Path.Combine(outputRoot, "QualityAudits", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(destination);
        var request = Path.Combine(destination, "quality_request.json");
        await TraceabilityService.WriteJsonAndHashAsync(request, new { matFiles = files, outputDir = destination }, cancellationToken);
        var matlabResult = await new MatlabAnalysisService().RunAsync(matlab, coreRoot, request, progress, cancellationToken, false, true, false);
        // Both the exit code and the reported status must succeed; on failure the created folder
        // is left in place.
        if (matlabResult.ExitCode != 0 || !matlabResult.Status.Success)
            throw new InvalidOperationException(ReferenceText.Pick("La auditoría ampliada falló; resultados originales intactos. ", "Extended audit failed; original results unchanged. ") + matlabResult.Status.ErrorMessage + "\n" + matlabResult.LogPath);
        var path = Path.Combine(destination, "quality_audit.json");
        // If this throws, no manifest is written for the run.
        LoadVerified(path);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(destination, "quality_manifest.json"), new { auditVersion = "0.51.71", createdAtUtc = DateTimeOffset.UtcNow, qualityAudit = TraceabilityService.ComputeFileSha256(path), inputs = files }, cancellationToken);
        return path;
    }

    /// <summary>
    /// Cloning lets the returned elements outlive the document that parsed them.
    /// </summary>
    public static IEnumerable<JsonElement> Items(JsonElement element) => element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().Select(e => e.Clone()) : element.ValueKind == JsonValueKind.Object ? new[] { element.Clone() } : [];
}
