using System;
using System.IO;

namespace DraleVel.Types;

// The standard SDK's file operations on a project's Assembly Data Records file. Work the host always does: the path, then what
// "doesn't exist" or "won't write" means which editors would otherwise each guess at differently.
public static class AsmRecordsFile
{
    // Writes the default records file when a project has none, so a game whose disassembly only needs the standard set is covered
    // with no extra authoring. Returns whether it wrote one - there's never one to conflict with.
    public static bool WriteIfMissing(Project project, Func<string> defaultContent)
    {
        // An existing file is never overwritten, even an empty one, and defaultContent isn't
        // called then.
        if (File.Exists(project.AsmRecordsPath))
            return false;
        // This does nothing when the folder exists, and it lets a brand-new project folder take
        // the file.
        Directory.CreateDirectory(project.ProjectFolder);
        File.WriteAllText(project.AsmRecordsPath, defaultContent());
        return true;
    }

    // Appends `section` to the project's records file, returning the failure message or null. When the file ends with a line
    // that isn't terminated, a newline goes first, so the new section doesn't fuse onto that line.
    public static string? TryAppend(Project project, string section)
    {
        try
        {
            // A missing file or folder throws an IOException subtype here, so this returns a
            // message rather than creating the file.
            string existing = File.ReadAllText(project.AsmRecordsPath);
            // An empty file, or one already ending in '\n', gets no separator.
            string sep = existing.Length == 0 || existing.EndsWith('\n') ? "" : "\n";
            File.AppendAllText(project.AsmRecordsPath, sep + section);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }
}
