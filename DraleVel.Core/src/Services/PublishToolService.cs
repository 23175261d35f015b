using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Prepares the open project for a run, then copies the working ROM into the user's
/// Documents folder under the project's name.
/// </summary>
public static class PublishToolService
{
    public static bool TryPublish(ProjectSession session, out string message)
    {
        if (session is null)
        {
            message = "No project is currently open.";
            return false;
        }

        // When preparation fails, its message is passed back unchanged and no copy is made.
        if (!session.Serialization.PrepareForRun(session.Project, session.LastSaveTimestamp, out message))
            return false;

        try
        {
            string documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string extension = Path.GetExtension(session.Project.WorkingRomPath);
            // The extension comes from the working ROM file. An existing file of the same name in
            // Documents is overwritten.
            string destinationPath = Path.Combine(documentsFolder, session.Project.Name + extension);
            File.Copy(session.Project.WorkingRomPath, destinationPath, overwrite: true);

            message = "Published to " + destinationPath;
            return true;
        }
        catch (Exception ex)
        {
            message = "Couldn't publish: " + ex.Message;
            return false;
        }
    }
}
