using System.IO;
using System.IO.Compression;

namespace DraleVel.Services;

/// <summary>
/// An .hff1ext serializer package - a zip holding one or more
/// <c>*.hff1.dll</c> extension assemblies plus anything else they need. The
/// zip is unpacked on install and the dlls register from that folder like
/// any other loose extension.
/// </summary>
public static class SerializerBundle
{
    public const string FileExtension = ".hff1ext";

    public static bool IsBundlePath(string path) =>
        Path.GetExtension(path).Equals(FileExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unpacks <paramref name="bundlePath"/> into <paramref name="destinationFolder"/>,
    /// overwriting whatever is already there.
    ///
    /// An entry whose path would resolve outside the destination folder is
    /// skipped rather than written to.
    ///
    /// Bundles built by the library template wrap their payload in a
    /// <c>lib/&lt;libraryName&gt;/</c> folder; when such a folder exists, it is
    /// stripped before writing and entries outside it are skipped. Anything
    /// else extracts entry-for-entry, preserving the original flat layout.
    /// </summary>
    public static bool TryInstall(string bundlePath, string destinationFolder,
        out IReadOnlyList<string> extensionDlls, out string message)
    {
        extensionDlls = Array.Empty<string>();
        message = "";

        try
        {
            // The folder is created before the archive opens, so it exists even when the bundle
            // can't be read.
            Directory.CreateDirectory(destinationFolder);
            using (var archive = ZipFile.OpenRead(bundlePath))
            {
                string contentPrefix = FindContentPrefix(archive);
                // The trailing separator stops a sibling such as "ext2" from passing the
                // containment check for "ext".
                string destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFolder))
                    + Path.DirectorySeparatorChar;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry names end with "/" for folders - nothing to
                    // extract for those, since the file entries already
                    // create whatever folders they need.
                    if (entry.FullName.EndsWith('/') || (entry.Length == 0 && entry.Name.Length == 0))
                        continue;

                    string relativeEntryPath = entry.FullName;
                    if (contentPrefix.Length > 0)
                    {
                        if (!relativeEntryPath.StartsWith(contentPrefix, StringComparison.OrdinalIgnoreCase))
                            continue;
                        relativeEntryPath = relativeEntryPath[contentPrefix.Length..];
                    }

                    // Zip entries use '/'. Mapping it to the platform separator happens before the
                    // path is combined and normalized.
                    string destinationPath = Path.GetFullPath(Path.Combine(destinationFolder,
                        relativeEntryPath.Replace('/', Path.DirectorySeparatorChar)));

                    if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Folder entries are skipped, so each file creates its own folders.
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    entry.ExtractToFile(destinationPath, overwrite: true);
                }
            }

            // Only the top level of the destination is searched, so dlls in subfolders are not
            // listed. Dlls left there by an earlier install are listed too. Sorting keeps the
            // order stable.
            extensionDlls = [.. Directory.GetFiles(destinationFolder, "*.hff1.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)];

            // Extracted files stay in place even when no extension dll is found.
            if (extensionDlls.Count == 0)
            {
                message = $"\"{Path.GetFileName(bundlePath)}\" doesn't contain a .hff1.dll extension.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            message = $"Couldn't read \"{Path.GetFileName(bundlePath)}\": {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the <c>lib/&lt;libraryName&gt;/</c> prefix to strip from
    /// every entry, or "" for a flat bundle. With several distinct
    /// <c>lib/&lt;x&gt;/...</c> folders, the last in case-insensitive order
    /// is used.
    /// </summary>
    private static string FindContentPrefix(ZipArchive archive)
    {
        // "lib/Foo/a.dll" splits into ["lib", "Foo", "a.dll"], giving "Foo". "lib/readme.txt" has
        // only two parts and is ignored.
        var libFolders = archive.Entries
            .Select(e => e.FullName)
            .Where(n => n.StartsWith("lib/", StringComparison.OrdinalIgnoreCase))
            .Select(n => n.Split('/'))
            // "lib", the folder name, and at least one more segment
            .Where(parts => parts.Length > 2)
            .Select(parts => parts[1])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (libFolders.Count == 0)
            return "";

        // For example, folders "Alpha" and "beta" give "lib/beta/".
        return $"lib/{libFolders[libFolders.Count - 1]}/";
    }
}
