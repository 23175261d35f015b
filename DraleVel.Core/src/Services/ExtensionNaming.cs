namespace DraleVel.Services;

/// <summary>
/// An individual extension's own file is named with the
/// <c>.hff1.dll</c> convention. This doesn't restrict what assemblies the
/// extension actually loads - dependencies keep whatever name they have - it
/// just tells the host which files under "extensions/" to treat as extension
/// entry points.
/// </summary>
public static class ExtensionNaming
{
    public const string ConventionSuffix = ".hff1.dll";
    public const string ScanPattern = "*" + ConventionSuffix;

    public static bool IsConventional(string path)
    {
        var name = Path.GetFileName(path);
        // The name must be longer than the suffix, so a file named just ".hff1.dll" doesn't count.
        // Case is ignored.
        return name.Length > ConventionSuffix.Length && name.EndsWith(ConventionSuffix, StringComparison.OrdinalIgnoreCase);
    }

    public static string? DescribeNonConformingName(string path)
    {
        // Returns null for a conventional name. Otherwise it returns an advisory message only, and
        // loading is not refused.
        return IsConventional(path) ? null : "\"" + Path.GetFileName(path) + "\" doesn't follow the " + ConventionSuffix + " extension naming convention. It will still work.";
    }
}
