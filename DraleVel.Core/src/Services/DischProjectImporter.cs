using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DraleVel.Services;

/// <summary>
/// Extracts a disch 1.0 release archive (plain <c>.zip</c>) into a disch project's asm root,
/// skipping the two external ca65/ld65 compiler binaries. Existing files of the same name
/// are overwritten (<c>ZipFileExtensions.ExtractToFile(overwrite: true)</c>); stale files are
/// not removed.
/// </summary>
public static class DischProjectImporter
{
    // Archives either root everything at a single 'Final Fantasy Disassembly/' directory
    // or place the files at the archive root; the empty prefix covers the latter.
    private static readonly string[] CandidatePrefixes = ["Final Fantasy Disassembly/", ""];

    /// <summary>
    /// These are compared against entry.Name, the file name alone, so they are skipped in any
    /// folder, whatever the case.
    /// </summary>
    private static readonly string[] ExcludedFileNames = ["ca65.exe", "ld65.exe"];

    public static void ExtractToAsmRoot(string zipPath, string asmRoot)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);

        // The location of nesheader.bin picks the root prefix. Candidates are tried in order, so
        // the nested layout wins if both exist, and entries outside the chosen prefix are ignored.
        string? detected = FindNesHeaderPrefix(archive);
        if (detected is null)
        {
            throw new InvalidDataException($"Could not find nesheader.bin in the archive (expected at \"Final Fantasy Disassembly/nesheader.bin\" or \"nesheader.bin\").");
        }
        string rootPrefix = detected;

        Directory.CreateDirectory(asmRoot);
        // The trailing separator stops a sibling folder such as "asm2" from passing the prefix
        // check meant for "asm".
        string fullRoot = Path.GetFullPath(asmRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Backslash separators are normalized so both prefix matching and path building see
            // '/'.
            string normalized = entry.FullName.Replace('\\', '/');
            if (!normalized.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string relative = normalized.Substring(rootPrefix.Length);
            // An empty relative path is the prefix directory's own entry.
            if (relative.Length == 0 || ExcludedFileNames.Contains(entry.Name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            string destination = Path.Combine(asmRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            // Entries that resolve outside the root, for example through "..", are skipped
            // silently instead of failing the import.
            if (!Path.GetFullPath(destination).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // An empty Name marks a directory entry.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // Parent folders are created because archives may omit directory entries.
            string? parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    private static string? FindNesHeaderPrefix(ZipArchive archive)
    {
        foreach (string candidate in CandidatePrefixes)
        {
            string target = candidate + "nesheader.bin";
            if (archive.Entries.Any(e => string.Equals(e.FullName.Replace('\\', '/'), target, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }
        return null;
    }
}
