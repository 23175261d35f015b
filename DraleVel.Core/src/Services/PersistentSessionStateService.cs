using System.Text.Json;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Shared load/save for a project's <c>.ff1s</c> file - one JSON array of owner-keyed
/// entries, written in whatever order it's handed.
/// </summary>
public static class PersistentSessionStateService
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// The file is named after the project, so renaming a project changes the path.
    /// </summary>
    public static string GetFilePath(Project project) =>
        Path.Combine(project.ProjectFolder, $"{project.Name}.ff1s");

    /// <summary>
    /// A missing or malformed file just means "no prior state".
    /// </summary>
    public static List<PersistentSessionStateEntry> Load(Project project)
    {
        // With no project folder there is nothing to load. Save likewise writes nothing.
        if (string.IsNullOrEmpty(project.ProjectFolder))
            return [];

        var filePath = GetFilePath(project);
        if (!File.Exists(filePath))
            return [];

        // Only JSON errors are treated as empty state. I/O errors still propagate.
        try
        {
            return JsonSerializer.Deserialize<List<PersistentSessionStateEntry>>(File.ReadAllText(filePath),
                       SerializerOptions)
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static void Save(Project project, List<PersistentSessionStateEntry> entries)
    {
        if (string.IsNullOrEmpty(project.ProjectFolder))
            return;

        Directory.CreateDirectory(project.ProjectFolder);
        // The whole file is rewritten each time, with no merge against what is on disk.
        var json = JsonSerializer.Serialize(entries, SerializerOptions);
        File.WriteAllText(GetFilePath(project), json);
    }
}
