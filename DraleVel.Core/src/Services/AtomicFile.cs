namespace DraleVel.Services;

/// <summary>
/// File writes that never leave a half-written file: the text goes to a temporary file beside the
/// target, which then replaces it in one move. Failures come back as a message, not an exception.
/// </summary>
public static class AtomicFile
{
    public static bool TryWriteAllText(string path, string text, out string? message)
    {
        string temp = path + ".tmp";
        try
        {
            string? folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
            message = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch { /* best-effort */ }
            message = $"\"{Path.GetFileName(path)}\" couldn't be saved: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Keeps a copy of <paramref name="path"/> beside it under <paramref name="suffix"/> (replacing an
    /// older copy), so a file about to be rewritten isn't lost. A missing file needs no copy.
    /// </summary>
    public static bool TryCopyAside(string path, string suffix, out string? message)
    {
        try
        {
            if (File.Exists(path))
                File.Copy(path, path + suffix, overwrite: true);
            message = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            message = $"\"{Path.GetFileName(path)}\" couldn't be copied aside: {ex.Message}";
            return false;
        }
    }
}
