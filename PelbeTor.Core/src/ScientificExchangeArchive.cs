/*
 * Writes a validated exchange package to a ZIP archive and reads one back under fixed bounds.
 * Export writes manifest.json, an integrity.json holding the SHA-256 of the exact manifest bytes,
 * and one payloads/<id>.bin entry per original into a temp file, then moves that file into place
 * and returns the archive's hash. Import captures the whole file in memory and checks every entry
 * before reading any of them. It rebuilds the package only when the digest, the declared lengths
 * and the payload set all agree.
 */
using System.IO.Compression;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Stored as integrity.json. ManifestSha256 must equal the hash of manifest.json's bytes as
/// written, so import checks those bytes before deserializing them.
/// </summary>
public sealed record ScientificExchangeArchiveIntegrity(string Schema, string ManifestSha256);

public static class ScientificExchangeArchive
{
    const string IntegritySchema = "pelbetor.scientific-exchange-integrity.v1";
    /// <summary>
    /// Returns the SHA-256 of the written archive file. It fails if a file already exists at path,
    /// because the final move does not overwrite, and any failure removes the temp file.
    /// </summary>
    public static async Task<string> ExportAsync(ScientificExchangePackage package, string path, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        package.Validate(ct); // The sealed snapshot, not a mutable caller dictionary, is authoritative.
        // Everything below reads only the snapshot, which is validated again so the archive holds
        // exactly what was checked.
        var snapshot = package.Snapshot();
        snapshot.Validate(ct);
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // The temp file sits beside the destination, so the final move is a rename within one
        // directory. CreateNew fails rather than reuse a colliding name.
        var temp = Path.Combine(directory, ".exchange-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 8192, FileOptions.Asynchronous);
            // leaveOpen keeps the file stream usable after the archive is disposed, which is when
            // the ZIP central directory is written, so the flush below covers it.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(snapshot.Manifest, JsonDefaults.Options);
                await Add(zip, "manifest.json", manifestBytes, ct);
                await Add(zip, "integrity.json", JsonSerializer.SerializeToUtf8Bytes(
                    new ScientificExchangeArchiveIntegrity(IntegritySchema, ScientificExchange.BytesHash(manifestBytes)), JsonDefaults.Options), ct);
                foreach (var original in snapshot.Manifest.Originals.OrderBy(o => o.Id, StringComparer.Ordinal))
                    await Add(zip, "payloads/" + original.Id + ".bin", snapshot.Payloads[original.Id], ct);
            }
            await stream.FlushAsync(ct);
            // The handle is closed before the move: it was opened without sharing, so the move and
            // the hash below could not otherwise reach the file.
            await stream.DisposeAsync();
            // This is the last cancellation point. After the move the archive stays at the
            // destination, and the finally block finds no temp file to delete.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, destination, overwrite: false);
            return TraceabilityService.ComputeFileSha256(destination);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    static async Task Add(ZipArchive zip, string name, byte[] bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await stream.WriteAsync(bytes, ct);
    }
    /// <summary>
    /// When expectedArchiveSha256 is given, it must be 64 hex digits that match the captured bytes,
    /// compared case-insensitively. The method returns a snapshot of the rebuilt package.
    /// </summary>
    public static async Task<ScientificExchangePackage> ImportAsync(string path, CancellationToken ct = default, string? expectedArchiveSha256 = null)
    {
        ct.ThrowIfCancellationRequested();
        var compressed = new FileInfo(path).Length;
        ScientificExchange.Require(compressed >= 1 && compressed <= 285_278_208L,
            "Exchange archive is empty or exceeds the compressed input limit.");
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 8192,
            FileOptions.Asynchronous);
        // The length is checked again on the open handle, since the file may have changed after
        // FileInfo read it.
        compressed = file.Length;
        ScientificExchange.Require(compressed >= 1 && compressed <= 285_278_208L,
            "Opened archive length exceeds bounded input limit.");
        var archiveBytes = new byte[(int)file.Length];
        await file.ReadExactlyAsync(archiveBytes, ct);
        // One extra read must hit end of file. Otherwise the file grew after its length was taken
        // and the captured bytes are incomplete.
        var observed = new byte[1];
        ScientificExchange.Require(await file.ReadAsync(observed, ct) == 0,
            "Archive changed during capture.");
        if (expectedArchiveSha256 is not null)
        {
            ScientificExchange.Require(expectedArchiveSha256.Length == 64 &&
                expectedArchiveSha256.All(Uri.IsHexDigit) && string.Equals(
                    expectedArchiveSha256, ScientificExchange.BytesHash(archiveBytes),
                    StringComparison.OrdinalIgnoreCase),
                "Archive bytes differ from the saved project reference.");
        }

        try
        {
            // Parsing the in-memory copy makes every later check see the same bytes that were
            // hashed above.
            using var captured = new MemoryStream(archiveBytes, writable: false);
            using var zip = new ZipArchive(captured, ZipArchiveMode.Read);
            // The range of 3 to 258 entries matches 1 to 256 originals plus manifest and
            // integrity. Entry names must be unique even when case is ignored.
            ScientificExchange.Require(zip.Entries.Count is >= 3 and <= 258
                && zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == zip.Entries.Count, "Duplicate or oversized ZIP entry set.");
            foreach (var candidate in zip.Entries) // No extraction path or symlink sink exists.
            {
                // The upper 16 bits of ExternalAttributes carry the Unix mode, and file type
                // 0xa000 marks a symbolic link.
                var unix = (candidate.ExternalAttributes >> 16) & 0xf000;
                // Only the two fixed names and payload entries named signal or 32 hex digits pass,
                // so directory entries and any other path are rejected.
                var safe = unix != 0xa000 && (candidate.FullName is "manifest.json" or "integrity.json" ||
                    System.Text.RegularExpressions.Regex.IsMatch(candidate.FullName, @"\Apayloads/(signal|[A-Fa-f0-9]{32})\.bin\z",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant));
                ScientificExchange.Require(safe, "Archive contains a directory, symlink, unsafe path or unsupported entry; nothing is extracted.");
            }
            var manifestBytes = await Read(zip.GetEntry("manifest.json") ?? throw new InvalidDataException("Missing exchange manifest."), 16_777_216L, ct);
            var integrity = JsonSerializer.Deserialize<ScientificExchangeArchiveIntegrity>(
                await Read(zip.GetEntry("integrity.json") ?? throw new InvalidDataException("Missing exchange integrity envelope."), 4096, ct),
                JsonDefaults.Options) ?? throw new InvalidDataException("Empty exchange integrity envelope.");
            ScientificExchange.Require(integrity.Schema == IntegritySchema && integrity.ManifestSha256 == ScientificExchange.BytesHash(manifestBytes),
                "Retained manifest bytes do not match their integrity digest.");
            var manifest = JsonSerializer.Deserialize<ScientificExchangeManifest>(manifestBytes, JsonDefaults.Options) ?? throw new InvalidDataException("Empty exchange manifest.");
            ScientificExchange.Require(ScientificExchange.IsSupportedSchema(manifest.Schema) && manifest.Originals?.Length is >= 1 and <= 256 && manifest.Originals.All(o => o is not null),
                "Unsupported exchange contract version or missing original inventory.");
            // Sum over long values throws OverflowException on overflow, and the catch below turns
            // that into InvalidDataException.
            ScientificExchange.Require(manifest.Originals.Sum(o => o.Length) <= 268_435_456L && manifest.Originals.All(o => o.Length is >= 0 and <= 67_108_864L), "Declared originals exceed exchange limits.");
            var payloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var original in manifest.Originals)
            { ct.ThrowIfCancellationRequested(); ScientificExchange.Require(original.Id == "signal" || Guid.TryParseExact(original.Id, "N", out _), "Unsafe original ID."); var entry = zip.GetEntry("payloads/" + original.Id + ".bin") ?? throw new InvalidDataException("Missing conserved original payload."); ScientificExchange.Require(entry.Length == original.Length, "Original payload length differs from manifest."); ScientificExchange.Require(payloads.TryAdd(original.Id, await Read(entry, original.Length, ct)), "Duplicate original ID."); }
            // Every entry name already matched the allowed pattern and is unique, so equal counts
            // prove that no payload lacks a manifest original.
            ScientificExchange.Require(zip.Entries.Count == payloads.Count + 2, "Archive contains undeclared payloads.");
            var imported = new ScientificExchangePackage(manifest, payloads); imported.Validate(ct); ct.ThrowIfCancellationRequested(); return imported.Snapshot();
        }
        catch (JsonException e) { throw new InvalidDataException("Scientific exchange JSON is corrupt or incompatible.", e); }
        catch (OverflowException e) { throw new InvalidDataException("Scientific exchange length arithmetic overflow.", e); }
    }
    /// <summary>
    /// Returns exactly entry.Length bytes and refuses entries over the limit or over int.MaxValue.
    /// It loops because a read may return fewer bytes, treats an early end as truncation, and
    /// requires one more read to return nothing.
    /// </summary>
    static async Task<byte[]> Read(ZipArchiveEntry entry, long limit, CancellationToken ct)
    {
        ScientificExchange.Require(entry.Length >= 0 && entry.Length <= limit && entry.Length <= int.MaxValue, "ZIP entry exceeds its bounded uncompressed limit.");
        var bytes = new byte[(int)entry.Length]; await using var stream = entry.Open(); var position = 0;
        while (position < bytes.Length) { ct.ThrowIfCancellationRequested(); var n = await stream.ReadAsync(bytes.AsMemory(position), ct); if (n == 0) throw new InvalidDataException("Truncated original payload."); position += n; }
        var extra = new byte[1]; ScientificExchange.Require(await stream.ReadAsync(extra, ct) == 0, "ZIP payload expands beyond its declared length.");
        return bytes;
    }
}
