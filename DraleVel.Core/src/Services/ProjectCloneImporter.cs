namespace DraleVel.Services;

/// <summary>
/// Copies an existing project's <b>already-unpacked</b> folder into a fresh, user-named
/// project folder as-is (no archive format involved at all - unlike
/// <see cref="ProjectArchiveImporter"/>, which extracts a <c>.ArchiveFF1</c> first) and
/// renames its project file/ROM/dialog/extension-script files to match the new project's own name.
/// </summary>
public static class ProjectCloneImporter
{
    /// <param name="sourceProjectFilePath">
    /// Full on-disk path of an existing project file (<c>.ff1r</c>/<c>.ff1a</c>) inside the
    /// folder to copy. Its directory is copied whole; the file's own name is the original
    /// name every file to rename shares.
    /// </param>
    public static bool TryClone(
        string sourceProjectFilePath,
        string newProjectName,
        string parentFolder,
        out string? projectFilePath,
        out string message)
    {
        projectFilePath = null;

        if (string.IsNullOrWhiteSpace(sourceProjectFilePath) || !File.Exists(sourceProjectFilePath))
        {
            message = "Choose a valid DALLARO project file.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(newProjectName))
        {
            message = "Enter a new project name.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(parentFolder))
        {
            message = "Choose a project parent folder.";
            return false;
        }

        try
        {
            var sourceFolder = Path.GetDirectoryName(sourceProjectFilePath);
            // GetDirectoryName returns null for a root path, leaving nothing to copy.
            if (string.IsNullOrEmpty(sourceFolder))
            {
                message = "Couldn't determine the source project's own folder.";
                return false;
            }

            Directory.CreateDirectory(parentFolder);
            var destination = Path.Combine(parentFolder, newProjectName);
            // An existing folder is refused so that the clone never merges into or overwrites
            // another project.
            if (Directory.Exists(destination))
            {
                message = $"A project folder named \"{newProjectName}\" already exists there - won't overwrite it.";
                return false;
            }

            // The new folder may not sit inside the folder being copied.
            var fullSource = Path.GetFullPath(sourceFolder + Path.DirectorySeparatorChar);
            var fullDestination = Path.GetFullPath(destination + Path.DirectorySeparatorChar);
            var pathComparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (fullDestination.StartsWith(fullSource, pathComparison))
            {
                message = "Choose a parent folder outside the source project's own folder.";
                return false;
            }

            Directory.CreateDirectory(destination);
            // Copies subfolders recursively, so the folders listed in ProjectFileManifest come
            // along unchanged.
            CopyDirectoryContents(sourceFolder, destination);

            // Key off the source project file's own original name, which all project files share.
            var originalName = Path.GetFileNameWithoutExtension(sourceProjectFilePath);
            foreach (var file in Directory.EnumerateFiles(destination, "*")
                         .Where(x => string.Equals(Path.GetFileNameWithoutExtension(x), originalName, StringComparison.Ordinal)))
            {
                var ext = Path.GetExtension(file);
                // Enumeration is top-level only, so every matched file sits directly in
                // destination.
                var newFile = Path.Combine(destination, newProjectName + ext);
                File.Move(file, newFile);

                // If both a .ff1r and a .ff1a are present, the one renamed last becomes
                // projectFilePath.
                if (string.Equals(ext, ".ff1r", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".ff1a", StringComparison.OrdinalIgnoreCase))
                {
                    projectFilePath = newFile;
                }
            }

            if (projectFilePath == null)
            {
                message = "That folder didn't contain a project file (.ff1r/.ff1a).";
                return false;
            }

            // Called with the already-moved path, so the file is renamed on disk before its
            // contents are updated.
            ProjectFileService.RenameProjectFile(projectFilePath, newProjectName);

            message = $"Cloned project to {destination}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Couldn't clone project: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Depth-first copy of every file and subfolder. Empty subfolders are recreated too.
    /// </summary>
    private static void CopyDirectoryContents(string sourceFolder, string destinationFolder)
    {
        foreach (var file in Directory.EnumerateFiles(sourceFolder))
        {
            // Files that already exist at the target are overwritten.
            File.Copy(file, Path.Combine(destinationFolder, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceFolder))
        {
            var destinationDirectory = Path.Combine(destinationFolder, Path.GetFileName(directory));
            Directory.CreateDirectory(destinationDirectory);
            CopyDirectoryContents(directory, destinationDirectory);
        }
    }
}
