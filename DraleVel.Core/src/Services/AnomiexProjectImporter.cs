using System.IO.Compression;
using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Unpacks a raw <c>.zip</c> disassembly (not an archived project) into an Anomiex project's <c>asm/</c> folder,
/// stripping the archive folder prefix that holds the bank files.
/// </summary>
public static class AnomiexProjectImporter
{
    /// <summary>
    /// This regex is case-sensitive: "b0.txt" and "b12.txt" match, but "B0.TXT" does not.
    /// </summary>
    private static readonly Regex BankFileNamePattern = new("^b[0-9]+\\.txt$", RegexOptions.Compiled);

    /// <summary>Extracts <paramref name="zipPath"/> into <paramref name="asmRoot"/>.</summary>
    /// <exception cref="InvalidDataException">Thrown if no path in the archive contains a bank file
    /// (<c>bXX.txt</c>) anywhere.</exception>
    public static void ExtractToAsmRoot(string zipPath, string asmRoot)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        // Only entries under the first bank file's folder are extracted. Everything else in the
        // archive is skipped.
        string prefix = FindBankFilePrefix(archive)
                        ?? throw new InvalidDataException(@"Could not find any ""bXX.txt"" bank file in the archive.");

        Directory.CreateDirectory(asmRoot);
        string rootFull = Path.GetFullPath(asmRoot);
        // The trailing separator stops a sibling folder such as "asm2" from passing the
        // containment check against root "asm".
        string rootPrefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Entries may use backslashes. Normalizing to '/' makes the prefix comparison work for
            // both forms.
            string fullName = entry.FullName.Replace('\\', '/');
            if (!fullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            string relative = fullName[prefix.Length..];
            // This is the prefix folder's own entry, which maps to the root itself.
            if (relative.Length == 0)
                continue;
            string destination = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose resolved path lands outside asmRoot, for example via "..", are
            // skipped.
            if (!destination.StartsWith(rootPrefix, StringComparison.Ordinal))
                continue;
            // An empty Name marks a directory entry.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            string? parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            // Existing files are overwritten, so extracting again replaces earlier source.
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>The directory prefix (inside the archive, "/"-joined, ending with "/" or empty) of the first
    /// <c>bXX.txt</c> file found, or <c>null</c> if no such file exists anywhere.</summary>
    private static string? FindBankFilePrefix(ZipArchive archive)
    {
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string fullName = entry.FullName.Replace('\\', '/');
            int slash = fullName.LastIndexOf('/');
            string name = slash < 0 ? fullName : fullName[(slash + 1)..];
            if (BankFileNamePattern.IsMatch(name))
                return slash < 0 ? "" : fullName[..(slash + 1)];
        }
        return null;
    }
}
