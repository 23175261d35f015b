using System.IO.Compression;

namespace DraleVel.Services;

/// <summary>
/// Extracts an <c>.ArchiveFF1</c> file (written by <see cref="ProjectArchiveExporter"/>) into
/// a fresh, user-named project folder and renames its project file/ROM/dialog/extension-script
/// files to match the new project's own name.
/// </summary>
public static class ProjectArchiveImporter
{
    /// <param name="archivePath">Full path to the <c>.ArchiveFF1</c> file to import.</param>
    /// <param name="newProjectName">
    /// Name for the new project - also becomes the destination folder's own name
    /// (<paramref name="parentFolder"/><c>/</c><paramref name="newProjectName"/>).
    /// </param>
    /// <param name="parentFolder">Folder to create the new project folder inside.</param>
    /// <param name="projectFilePath">On success, the full path of the imported project file to load.</param>
    /// <param name="message">Human-readable status or error message for the UI.</param>
    public static bool TryImport(
        string archivePath,
        string newProjectName,
        string parentFolder,
        out string? projectFilePath,
        out string message)
    {
        projectFilePath = null;

        if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
        {
            message = "Choose a valid DALLARO archive file.";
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
            Directory.CreateDirectory(parentFolder);
            var destination = Path.Combine(parentFolder, newProjectName);
            // An existing folder is refused so that extraction never mixes into or overwrites
            // another project.
            if (Directory.Exists(destination))
            {
                message = $"A project folder named \"{newProjectName}\" already exists there - won't overwrite it.";
                return false;
            }

            Directory.CreateDirectory(destination);
            ZipFile.ExtractToDirectory(archivePath, destination);

            // The .archivetag marker's own file name is the project's original name; it is
            // removed once read.
            var archiveTag = Directory.EnumerateFiles(destination, "*.archivetag").FirstOrDefault();
            // The marker is required. Without it there is no original name to rename from.
            if (archiveTag == null)
            {
                message = "That file isn't a valid DALLARO archive - no .archivetag marker found inside it.";
                return false;
            }

            // The marker is deleted before renaming so it cannot match the rename filter itself.
            var originalName = Path.GetFileNameWithoutExtension(archiveTag);
            File.Delete(archiveTag);

            // Rename every remaining file sharing the original name to the new project's own
            // name, keeping its extension.
            foreach (var file in Directory.EnumerateFiles(destination, "*")
                         .Where(x => string.Equals(Path.GetFileNameWithoutExtension(x), originalName, StringComparison.Ordinal)))
            {
                var ext = Path.GetExtension(file);
                var newFile = Path.Combine(Path.GetDirectoryName(file)!, newProjectName + ext);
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
                message = "That archive didn't contain a project file (.ff1r/.ff1a).";
                return false;
            }

            // Called with the already-moved path, so the file is renamed on disk before its
            // contents are updated.
            ProjectFileService.RenameProjectFile(projectFilePath, newProjectName);

            message = $"Imported project to {destination}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Couldn't import archive: {ex.Message}";
            return false;
        }
    }
}
