/*
 * Lists the file and folder names that belong in a project's working directory, chosen by project
 * type. Both types share the project file, the .ff1d, .ff1s and .dialogue files and the two
 * extension settings files. Rom also adds workrom.nes, and Asm adds a .asmrecs file and an asm
 * folder.
 */
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The exact set of project-local files/folders a project type's own working directory
/// contains, per project type.
/// </summary>
public static class ProjectFileManifest
{
    /// <summary>
    /// Any other type value throws ArgumentOutOfRangeException, and GetFolders does the same.
    /// </summary>
    public static IReadOnlyList<string> GetFiles(ProjectType type, string projectName) => type switch
    {
        ProjectType.Rom =>
        [
            projectName + ProjectFileService.GetExtension(ProjectType.Rom),
            projectName + ".ff1d",
            projectName + ".ff1s",
            projectName + ".dialogue",
            "workrom.nes",
            "sharedextensionsettings.json",
            "privateextensionsettings.json"
        ],
        ProjectType.Asm =>
        [
            projectName + ProjectFileService.GetExtension(ProjectType.Asm),
            projectName + ".ff1d",
            projectName + ".ff1s",
            projectName + ".dialogue",
            projectName + ".asmrecs",
            "sharedextensionsettings.json",
            "privateextensionsettings.json"
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    public static IReadOnlyList<string> GetFolders(ProjectType type) => type switch
    {
        ProjectType.Rom => ["extensions"],
        ProjectType.Asm => ["asm", "extensions"],
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// These overloads take the type and name from the project itself.
    /// </summary>
    public static IReadOnlyList<string> GetFiles(Project project) => GetFiles(project.Type, project.Name);

    public static IReadOnlyList<string> GetFolders(Project project) => GetFolders(project.Type);
}
