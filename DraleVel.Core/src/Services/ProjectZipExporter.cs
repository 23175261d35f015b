using System.IO.Compression;

namespace DraleVel.Services;

/// <summary>
/// Bundles the project's files and folders (picked by <see cref="ProjectFileManifest"/>) into a
/// zip archive, tagged with an empty entry named after the project.
/// </summary>
public static class ProjectZipExporter
{
    public const string ArchiveTagExtension = ".archivetag";

    public static bool TryExport(Types.Project project, string destinationPath, out string message)
    {
        try
        {
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            using ZipArchive archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create);

            foreach (string relativePath in ProjectFileManifest.GetFiles(project))
            {
                string sourcePath = Path.Combine(project.ProjectFolder, relativePath);
                // Manifest files that do not exist are skipped without any message.
                if (File.Exists(sourcePath)) archive.CreateEntryFromFile(sourcePath, relativePath);
            }

            // Folders are added recursively, with every file under them.
            foreach (string relativeFolder in ProjectFileManifest.GetFolders(project))
            {
                string sourceFolder = Path.Combine(project.ProjectFolder, relativeFolder);
                if (!Directory.Exists(sourceFolder)) continue;

                foreach (string sourcePath in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    // Zip entry names are always forward-slash relative, regardless of OS path separator.
                    string entryName = Path.GetRelativePath(project.ProjectFolder, sourcePath).Replace('\\', '/');
                    archive.CreateEntryFromFile(sourcePath, entryName);
                }
            }

            // A zero-byte entry named after the project, written after all the files.
            archive.CreateEntry(project.Name + ArchiveTagExtension);

            message = "Exported project to " + destinationPath;
            return true;
        }
        catch (Exception ex)
        {
            message = "Couldn't export project: " + ex.Message;
            return false;
        }
    }
}
