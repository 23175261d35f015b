using DraleVel.Types;

namespace DraleVel.Services;

public static class ExtensionScanner
{
    /// <summary>
    /// Lists every conventionally-named extension DLL under
    /// "&lt;folder&gt;/&lt;extension name&gt;/", sorted by name. Returns an empty
    /// list if the folder can't be read.
    /// </summary>
    public static List<string> EnumerateExtensionFiles(string folder)
    {
        var found = new List<string>();
        if (!Directory.Exists(folder))
        {
            return found;
        }
        try
        {
            // Only one level down is searched. DLLs directly in the folder or nested deeper are
            // not listed.
            foreach (var subFolder in Directory.GetDirectories(folder))
            {
                found.AddRange(Directory.GetFiles(subFolder, "*" + ExtensionNaming.ConventionSuffix));
            }
        }
        catch (Exception)
        {
            // Any failure discards everything found so far.
            return new List<string>();
        }
        // Sorting gives a stable, case-insensitive load order.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>
    /// The project's own "extensions" folder.
    /// </summary>
    public static string GetProjectExtensionsFolder(Project project)
    {
        return Path.Combine(project.ProjectFolder, "extensions");
    }
}
