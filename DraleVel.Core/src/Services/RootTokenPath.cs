namespace DraleVel.Services;

/// <summary>
/// Stored paths begin with *PROJECT* or *APPROOT* so they keep resolving when those folders move. A
/// path with no token is used as is.
/// </summary>
public static class RootTokenPath
{
    public const string AppRootToken = "*APPROOT*";
    public const string ProjectToken = "*PROJECT*";

    public static string AppRootFolder => AppContext.BaseDirectory;

    public static bool IsAppRoot(string storedPath) => storedPath != null && HasToken(storedPath, AppRootToken);
    public static bool IsProject(string storedPath) => storedPath != null && HasToken(storedPath, ProjectToken);

    /// <summary>
    /// Rewrites an absolute path against a known root, preferring the
    /// project folder if the path falls inside the project. Returns
    /// <paramref name="absolutePath"/> unchanged if it isn't inside either root.
    /// </summary>
    public static string Format(string absolutePath, string? projectFolder)
    {
        // The project is tried first, so a project inside the app folder still gets *PROJECT*
        // paths.
        if (!string.IsNullOrEmpty(projectFolder) && TryMakeRelative(projectFolder, absolutePath, out string relative))
            return $"{ProjectToken}/{relative}";

        if (TryMakeRelative(AppRootFolder, absolutePath, out relative))
            return $"{AppRootToken}/{relative}";

        return absolutePath;
    }

    /// <summary>
    /// Resolves a stored path against whichever token it starts with, or
    /// returns it untouched if it has no token at all. Tokenless paths are
    /// assumed to already be absolute, the way they always have been.
    /// </summary>
    public static bool TryResolve(string storedPath, string? projectFolder, out string absolutePath, out string message)
    {
        absolutePath = "";
        message = "";

        // A null storedPath resolves to "" and still returns true.
        string trimmed = (storedPath ?? "").Trim();

        if (HasToken(trimmed, ProjectToken))
        {
            if (string.IsNullOrWhiteSpace(projectFolder))
            {
                message = "This path is stored inside the project, but no project folder is available to resolve it against.";
                return false;
            }
            absolutePath = CombineWithRemainder(projectFolder, trimmed, ProjectToken);
            return true;
        }

        if (HasToken(trimmed, AppRootToken))
        {
            absolutePath = CombineWithRemainder(AppRootFolder, trimmed, AppRootToken);
            return true;
        }

        absolutePath = trimmed;
        return true;
    }

    /// <summary>
    /// The match ignores case and needs no separator after the token, so "*project*foo" counts too.
    /// </summary>
    public static bool HasToken(string storedPath, string token) =>
        storedPath.StartsWith(token, StringComparison.OrdinalIgnoreCase);

    private static string CombineWithRemainder(string root, string storedPath, string token)
    {
        string remainder = storedPath[token.Length..].TrimStart('/', '\\');
        string[] parts = remainder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return Path.GetFullPath(Path.Combine([root, .. parts]));
    }

    private static bool TryMakeRelative(string root, string absolutePath, out string relative)
    {
        relative = "";

        string fullRoot = Path.GetFullPath(root);
        string fullAbsolute = Path.GetFullPath(absolutePath);

        // When the two paths share no root, for example different drives, the full target path
        // comes back.
        string candidate = Path.GetRelativePath(fullRoot, fullAbsolute);

        // A result that escapes the root either comes back rooted or contains
        // a ".." segment.
        if (Path.IsPathRooted(candidate) || candidate.Split(new[] { '/', '\\' }).Contains(".."))
            return false;

        // Forward slashes keep the stored form the same on every platform.
        relative = candidate.Replace('\\', '/');
        return true;
    }
}
