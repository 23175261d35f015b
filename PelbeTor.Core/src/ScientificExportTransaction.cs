/*
 * Publishes a set of scientific export files into a destination folder as one unit. The
 * constructor creates a GUID-named stage folder inside the destination. Callers write their files
 * there, then call WriteReceiptAsync to hash every staged file into a receipt, then call Commit to
 * move each top-level staged entry into the destination, with the receipt moved last. Commit
 * refuses to start if any name already exists at the destination, and any failure while moving
 * undoes the moves made so far. Dispose rolls back an uncommitted transaction and deletes the
 * stage folder.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace PelbeTor.Core;

/// <summary>
/// Whole-artifact scientific publication transaction.
/// <para>All scientific files are staged, receipted and then published in a
/// no-clobber order, with the receipt published last.</para>
/// </summary>
public sealed class ScientificExportTransaction : IDisposable
{
    private readonly string target;
    /// <summary>
    /// Records each entry moved into the destination, with the file hashes and subfolders it had,
    /// so Rollback removes only what this transaction published.
    /// </summary>
    private readonly List<PublishedItem> published = [];
    /// <summary>
    /// Set only after every staged entry has been moved without error; once it is true, Dispose
    /// skips rollback.
    /// </summary>
    private bool committed;

    public string StageFolder { get; }

    public ScientificExportTransaction(string targetFolder)
    {
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetFolder));
        // A COMPLETED.json in the destination marks an earlier finished export, so the constructor
        // throws before creating anything.
        if (File.Exists(Path.Combine(target, "COMPLETED.json")))
            throw new IOException(
                "Use a new export destination: a completed scientific export is never overwritten.");
        Directory.CreateDirectory(target);
        // The stage sits inside the destination, so Commit's moves are renames within that folder.
        // The random GUID keeps the stage name apart from any exported name.
        StageFolder = Path.Combine(target, ".scientific-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(StageFolder);
    }

    public async Task WriteReceiptAsync(string name, string schema, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // ToArray runs the listing and hashing before the receipt is written, so the receipt does
        // not list itself. Paths are sorted ordinally and use forward slashes, so a given staged
        // tree always yields the same file list.
        var files = EnumerateFilesWithoutLinks(StageFolder)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => new { relativePath = Path.GetRelativePath(StageFolder, p).Replace('\\', '/'),
                               sha256 = TraceabilityService.ComputeFileSha256(p) })
            .ToArray();
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(StageFolder, name), new
        {
            schema,
            transactionId = Guid.NewGuid().ToString("N"),
            createdUtc = DateTimeOffset.UtcNow,
            files,
            note = "Receipt is published last; no pre-existing destination files are replaced."
        }, ct);
    }

    public void Commit(string receiptName, CancellationToken ct,
        IProgress<string>? progress = null, string? dataPublishedLast = null)
    {
        // The sort key puts ordinary entries first (0), then the optional dataPublishedLast entry
        // (1), then the receipt (2), with ties broken by ordinal path. For example, with data.csv,
        // plot.png and receipt.json staged and dataPublishedLast set to data.csv, the publish
        // order is plot.png, data.csv, receipt.json.
        var items = Directory.EnumerateFileSystemEntries(StageFolder)
            .OrderBy(p => Path.GetFileName(p) == receiptName ? 2 : Path.GetFileName(p) == dataPublishedLast ? 1 : 0)
            .ThenBy(p => p, StringComparer.Ordinal)
            .ToArray();
        if (!items.Any(p => Path.GetFileName(p) == receiptName))
            throw new InvalidDataException("A scientific export completion receipt is required.");
        // Every destination name is checked before any move, so a name clash fails the call with
        // nothing published.
        foreach (var item in items)
        {
            var destination = Path.Combine(target, Path.GetFileName(item));
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new IOException("Scientific export destination already contains " + Path.GetFileName(item) +
                    ". Choose a new destination; nothing was overwritten.");
        }
        progress?.Report("scientific-export-before-publish");
        ct.ThrowIfCancellationRequested();
        try
        {
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                var destination = Path.Combine(target, Path.GetFileName(item));
                var isDirectory = Directory.Exists(item);
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Scientific export staging cannot contain reparse points.");
                // The hashes and folder list are taken before the move, giving Rollback a record
                // of what was placed. A single file is stored under an empty key.
                var files = isDirectory
                    ? EnumerateFilesWithoutLinks(item).ToDictionary(
                        p => Path.GetRelativePath(item, p), TraceabilityService.ComputeFileSha256)
                    : new Dictionary<string, string> { [string.Empty] = TraceabilityService.ComputeFileSha256(item) };
                var dirs = isDirectory
                    ? new[] { "." }.Concat(EnumerateDirectoriesWithoutLinks(item)
                        .Select(p => Path.GetRelativePath(item, p))).ToArray() : [];
                if (isDirectory) Directory.Move(item, destination);
                else File.Move(item, destination, false);
                published.Add(new(destination, isDirectory, files, dirs));
                progress?.Report("scientific-export-published:" + Path.GetFileName(item));
            }
            // A cancellation after the last move still rolls everything back, so committed is set
            // only when the whole publish completes.
            ct.ThrowIfCancellationRequested();
            committed = true;
        }
        catch
        {
            // The caught exception is rethrown after the published entries have been undone.
            Rollback(); throw;
        }
    }

    private void Rollback()
    {
        // Entries are undone in reverse publish order, so the receipt, which was moved last, is
        // removed first.
        foreach (var item in published.AsEnumerable().Reverse())
        {
            foreach (var file in item.Files)
            {
                var path = item.Directory ? Path.Combine(item.Path, file.Key) : item.Path;
                // A file is deleted only if it is still a plain file, has no reparse-point folder
                // above it, and matches the hash recorded at publish. Anything changed or replaced
                // since then is left in place.
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 &&
                    !HasReparseAncestor(Path.GetDirectoryName(path)!, target) &&
                    TraceabilityService.ComputeFileSha256(path) == file.Value) File.Delete(path);
            }
            // Longer relative paths are tried first, so nested folders come before their parents.
            // A folder is removed only when it is empty, so folders still holding files that were
            // kept remain.
            foreach (var directory in item.Directories.OrderByDescending(p => p.Length))
            {
                var path = Path.GetFullPath(Path.Combine(item.Path, directory));
                if (Directory.Exists(path) && !HasReparseAncestor(path, target) && !Directory.EnumerateFileSystemEntries(path).Any())
                    Directory.Delete(path, false);
            }
        }
        published.Clear();
    }

    public void Dispose()
    {
        // Rollback touches only the entries in published, so disposing before Commit changes
        // nothing in the destination except the stage.
        if (!committed) Rollback();
        // Only the isolated GUID stage is removed, never a public output path.
        if (Directory.Exists(StageFolder)) RemovePrivateStage(StageFolder);
    }

    /// <summary>
    /// Yields every file under root depth-first and throws on the first reparse point it finds,
    /// root included, so hashing only ever reads entries that are not links.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesWithoutLinks(string root)
    {
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Scientific export staging cannot contain reparse points.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Scientific export staging cannot contain reparse points.");
            if ((attributes & FileAttributes.Directory) == 0) yield return entry;
            else foreach (var child in EnumerateFilesWithoutLinks(entry)) yield return child;
        }
    }

    /// <summary>
    /// Yields each subfolder before its own children and throws on any reparse point. The root
    /// itself is not yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectoriesWithoutLinks(string root)
    {
        foreach (var path in Directory.EnumerateDirectories(root))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Scientific export staging cannot contain reparse points.");
            yield return path;
            foreach (var child in EnumerateDirectoriesWithoutLinks(path)) yield return child;
        }
    }

    /// <summary>
    /// Walks upward from directory and returns true at the first existing reparse-point folder,
    /// stop itself included. Reaching the filesystem root without meeting stop (compared
    /// case-insensitively) also returns true, so paths outside the destination are not deleted.
    /// </summary>
    private static bool HasReparseAncestor(string directory, string stop)
    {
        for (;;)
        {
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return true;
            if (string.Equals(directory, stop, StringComparison.OrdinalIgnoreCase)) return false;
            var parent = Path.GetDirectoryName(directory);
            if (parent is null) return true;
            directory = parent;
        }
    }

    private static void RemovePrivateStage(string directory)
    {
        // A reparse point is deleted as a link without recursing into it, so the contents of its
        // target are not touched.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            Directory.Delete(directory, false); return;
        }
        foreach (var child in Directory.EnumerateFileSystemEntries(directory))
        {
            if ((File.GetAttributes(child) & FileAttributes.Directory) != 0) RemovePrivateStage(child);
            else File.Delete(child);
        }
        Directory.Delete(directory, false);
    }

    /// <summary>
    /// Path is the destination path. Files maps each relative path to its SHA-256, using an empty
    /// key for a plain file. Directories lists relative folders, with "." first, and is empty for a
    /// plain file.
    /// </summary>
    private sealed record PublishedItem(string Path, bool Directory,
        Dictionary<string, string> Files, string[] Directories);
}
