/*
 * Names six purposes a preferred folder can be set for.
 */
namespace DraleVel.Models
{
    public enum PreferredFolderKind
    {
        Archive,
        ImageImportExport,
        MapImportExport,
        ProjectParent,
        Extensions,
        CleanPrototype
    }

}
