using System.Diagnostics;
using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Launches the configured Run tool against a project's working ROM.
/// </summary>
public static class RunToolService
{
    /// <summary>
    /// Starts the configured Run executable with the project's working ROM
    /// substituted in. All failures - nothing configured, a failed pre-run
    /// check, or the process not starting - are reported through
    /// <paramref name="message"/> rather than thrown, since a broken run tool
    /// shouldn't bring down the editor.
    /// </summary>
    public static bool TryLaunch(ProjectSession? session, out string message)
    {
        // Settings are reloaded on every launch, so changes made in App Settings apply without a
        // restart.
        AppSettings settings = AppSettingsService.Load();

        if (string.IsNullOrWhiteSpace(settings.RunExePath))
        {
            message = "No Run executable is configured - set one in App Settings first.";
            return false;
        }

        // A null session skips the pre-run check and launches with an empty ROM path.
        if (session != null
            && !session.Serialization.PrepareForRun(session.Project, session.LastSaveTimestamp, out message))
            return false;

        string workingRomPath = session?.Project.WorkingRomPath ?? "";

        try
        {
            // Every %1 is replaced and the path is quoted, so a path with spaces stays one
            // argument. Without %1 no ROM path is passed.
            string arguments = settings.RunParamString.Replace("%1", $"\"{workingRomPath}\"");
            Process.Start(new ProcessStartInfo
            {
                FileName = settings.RunExePath,
                Arguments = arguments,
                UseShellExecute = true,
            });
            message = $"Launched {settings.RunExePath}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Couldn't launch {settings.RunExePath}: {ex.Message}";
            return false;
        }
    }
}
