/*
 * Maps a stored editor module path to the level and source text shown for a candidate, checked in
 * a fixed order: the excluded token first, then built-in, then app root, then a path starting with
 * *PROJECT*; anything else counts as custom.
 */
using DraleVel.Types;

namespace DraleVel.Services
{
    public static class EditorModuleReference
    {
        public const string ExcludedToken = "*EXCLUDED*";

        /// <summary>
        /// Surrounding whitespace and letter case are ignored, so " *excluded* " matches; null is
        /// never excluded.
        /// </summary>
        public static bool IsExcluded(string? storedPath) =>
            storedPath != null && storedPath.Trim().Equals(ExcludedToken, System.StringComparison.OrdinalIgnoreCase);

        public static bool IsBuiltin(string? storedPath) =>
            !IsExcluded(storedPath) && SerializerReference.IsBuiltin(storedPath);

        public static string DescribeLevel(string? storedPath)
        {
            if (IsExcluded(storedPath))
            {
                return "Excluded";
            }

            if (IsBuiltin(storedPath))
            {
                return "Built-in";
            }

            if (SerializerReference.IsAppRoot(storedPath))
            {
                return "App";
            }

            return storedPath is not null && storedPath.TrimStart().StartsWith("*PROJECT*", System.StringComparison.OrdinalIgnoreCase)
                ? "Project"
                : "Custom";
        }

        public static string DescribeSource(string? storedPath) =>
            IsExcluded(storedPath) ? ExcludedToken : IsBuiltin(storedPath) ? "*BUILTIN*" : storedPath!.Trim();
    }
}
