/*
 * Builds sealed manifests of NMR input or output files, each entry holding a relative path, size,
 * last-write time and uppercase hex SHA-256. CreateInputManifestAsync picks named acquisition and
 * processed files per experiment number, while CreateDirectoryManifestAsync takes a whole tree;
 * both hash through CreateEvidenceAsync against one root. Audit events are appended as one compact
 * JSON line each, and WriteJsonAndHashAsync returns the hash of exactly the JSON text it wrote.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed class TraceabilityService
{
    /// <summary>
    /// Input identity over the raw data root and each file's relative path, size and
    /// hash.  Timestamps are excluded, while a one-byte drift changes the identity.
    /// </summary>
    public static string ContentFingerprint(DatasetManifest manifest) =>
        ScientificReliability.Hash(new
        {
            kind = "original-input-content-v1", rawRoot = manifest.RawDataRoot,
            files = manifest.Files.OrderBy(f => f.RelativePath, StringComparer.Ordinal)
                .Select(f => new { f.RelativePath, f.Size, f.Sha256 }).ToArray()
        });

    public async Task<DatasetManifest> CreateInputManifestAsync(
        string rawRoot,
        IReadOnlyCollection<int> experimentNumbers,
        int processNumber,
        CancellationToken cancellationToken = default)
    {
        var manifest = new DatasetManifest { RawDataRoot = Path.GetFullPath(rawRoot) };
        string[] names = ["acqus", "acqu", "pulseprogram", "gpnam6"];
        // Experiments are visited in ascending number, so the manifest order does not depend on
        // the caller's collection order; a number listed twice adds its files twice.
        foreach (var experiment in experimentNumbers.OrderBy(value => value))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var experimentDirectory = Path.Combine(rawRoot, experiment.ToString());
            foreach (var name in names)
            {
                var path = Path.Combine(experimentDirectory, name);
                // Absent files are skipped without error, so an experiment may contribute anything
                // from zero to four acquisition entries.
                if (File.Exists(path))
                    manifest.Files.Add(await CreateEvidenceAsync(rawRoot, path, cancellationToken));
            }
            var processedDirectory = Path.Combine(experimentDirectory, "pdata", processNumber.ToString());
            foreach (var name in new[] { "procs", "proc", "1r", "title" })
            {
                var path = Path.Combine(processedDirectory, name);
                if (File.Exists(path))
                    manifest.Files.Add(await CreateEvidenceAsync(rawRoot, path, cancellationToken));
            }
        }
        // Title files of every numbered experiment are sealed too, so that input text
        // cannot change after reimport while the sealed manifest remains valid.
        foreach (var directory in Directory.EnumerateDirectories(rawRoot)
            .Where(p => int.TryParse(Path.GetFileName(p), out _))
            .Select(p => Path.Combine(p, "pdata", processNumber.ToString(), "title")))
        {
            // Here the variable holds a title file path, not a directory; the relative-path check
            // stops a title already added by the loop above from being listed twice.
            if (File.Exists(directory)
                && !manifest.Files.Any(f => f.RelativePath == Path.GetRelativePath(rawRoot, directory)))
                manifest.Files.Add(await CreateEvidenceAsync(rawRoot, directory, cancellationToken));
        }
        return manifest;
    }

    /// <summary>
    /// Seals every file under a directory, optionally filtered, in a stable order.
    /// </summary>
    public async Task<DatasetManifest> CreateDirectoryManifestAsync(
        string directory,
        Func<string, bool>? include = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(directory);
        var manifest = new DatasetManifest { RawDataRoot = root };
        // The include filter sees full paths, and case-insensitive ordinal ordering keeps entry
        // order stable across runs.
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => include?.Invoke(path) ?? true)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            manifest.Files.Add(await CreateEvidenceAsync(root, path, cancellationToken));
        }
        return manifest;
    }

    public async Task AppendAuditAsync(string auditPath, AuditEvent entry, CancellationToken cancellationToken = default)
    {
        // The parent directory is created first so that the first append to a new audit log does
        // not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(auditPath))!);
        // Indentation is switched off on a copy of the shared options, because each event must
        // stay on one line for the log to be read one JSON entry per line.
        var line = JsonSerializer.Serialize(entry, new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = false });
        // UTF-8 without a byte-order mark keeps appended lines free of stray marker bytes.
        await File.AppendAllTextAsync(auditPath, line + Environment.NewLine, new UTF8Encoding(false), cancellationToken);
    }

    public static async Task<string> WriteJsonAndHashAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(value, JsonDefaults.Options);
        await AtomicProjectFile.WriteAsync(path, json, cancellationToken);
        // The hash is taken from the serialized string's UTF-8 bytes in memory, not by reading the
        // file back.
        return ComputeSha256(Encoding.UTF8.GetBytes(json));
    }

    public static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static async Task<FileEvidence> CreateEvidenceAsync(string root, string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // The stream is hashed before FileInfo is read, so size and timestamp come from a second
        // look at the file.
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        var info = new FileInfo(path);
        // LastWriteUtc is recorded for reference only; ContentFingerprint leaves it out, so
        // touching a file without changing its bytes keeps the identity.
        return new FileEvidence
        {
            RelativePath = Path.GetRelativePath(root, path),
            Size = info.Length,
            LastWriteUtc = info.LastWriteTimeUtc,
            Sha256 = Convert.ToHexString(hash)
        };
    }

    private static string ComputeSha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
