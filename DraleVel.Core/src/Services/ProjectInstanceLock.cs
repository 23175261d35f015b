using System.Security.Cryptography;
using System.Text;

namespace DraleVel.Services;

/// <summary>
/// Cross-process lock on a project so only one running DraleVel instance opens a given
/// project at a time. Holds an exclusive, non-sharing handle on a lock file under the user's
/// application-data folder; the OS releases it if the process dies uncleanly, so a crash never
/// strands the project.
/// </summary>
public sealed class ProjectInstanceLock : IDisposable
{
    /// <summary>
    /// This path is under the per-user application-data folder, so the lock only excludes instances
    /// run by the same user.
    /// </summary>
    private static readonly string LockFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraleVel", "locks");

    /// <summary>
    /// Null when the lock is non-enforcing. Dispose sets it to null, so disposing twice is
    /// harmless.
    /// </summary>
    private FileStream? _handle;

    private ProjectInstanceLock(string projectFilePath, FileStream? handle)
    {
        ProjectFilePath = projectFilePath;
        _handle = handle;
    }

    public string ProjectFilePath { get; }

    /// <summary>
    /// Tries to claim the project. Returns false only when another live process already holds
    /// it (an IOException). If the lock file itself can't be created — read-only data folder,
    /// denied permissions, etc. — the project is allowed anyway (non-enforcing lock) rather than
    /// refused outright.
    /// </summary>
    public static bool TryAcquire(string projectFilePath, out ProjectInstanceLock? acquired)
    {
        acquired = null;

        // If the folder can't be created or the path can't be built, this counts as success with a
        // non-enforcing lock.
        string lockPath;
        try
        {
            Directory.CreateDirectory(LockFolder);
            lockPath = Path.Combine(LockFolder, KeyFor(projectFilePath) + ".lock");
        }
        catch (Exception)
        {
            acquired = new ProjectInstanceLock(projectFilePath, null);
            return true;
        }

        try
        {
            // FileShare.None is what makes a second open fail with IOException. The file is never
            // written or deleted; only the handle is released.
            var handle = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            acquired = new ProjectInstanceLock(projectFilePath, handle);
            return true;
        }
        catch (IOException)
        {
            return false; // genuine contention — another live process holds it
        }
        catch (Exception)
        {
            acquired = new ProjectInstanceLock(projectFilePath, null);
            return true;
        }
    }

    /// <summary>
    /// Compares normalised keys, so differently written paths to the same file match.
    /// </summary>
    public bool IsFor(string projectFilePath) => KeyFor(projectFilePath) == KeyFor(ProjectFilePath);

    public void Dispose()
    {
        _handle?.Dispose();
        _handle = null;
    }

    // Two different paths can resolve to one file (differing case, symlink/junction)
    // — normalise to one absolute, link-resolved, case-folded key per on-disk file.
    private static string KeyFor(string projectFilePath)
    {
        string full = Path.GetFullPath(projectFilePath);
        try
        {
            FileSystemInfo? target = new FileInfo(full).ResolveLinkTarget(returnFinalTarget: true);
            if (target is not null) full = target.FullName;
        }
        catch (Exception)
        {
            // No link resolution possible — the normalised path is the best key we have.
        }
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) full = full.ToUpperInvariant(); // case-insensitive FS
        // Hashing gives a fixed-length name that is valid as a file name, whatever the path's
        // length or characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)));
    }
}
