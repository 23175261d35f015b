using System.IO;

namespace DraleVel.Services;

// The one place a serializer's whereabouts become text, because what's saved has to mean
// something when it's read back by a machine that keeps its extensions somewhere else:
//   *BUILTIN*                                          the catalogue baked into the app
//   *APPROOT*/extensions/<folder>/<dll>                an extension shared by the person's
//                                                      projects, where ExtensionLoader reads;
//                                                      the app's own extensions live here too
//   *PROJECT*/extensions/<folder>/<dll>                an extension that travels with this project
//   C:/Users/me/Desktop/MyMods/extensions/<folder>/<dll>   a DLL anywhere else, kept as an
//                                                          absolute path
public static class SerializerReference
{
    /// <summary>
    /// These tokens are written into saved projects. Changing one breaks reading back references
    /// that were saved with the old text.
    /// </summary>
    public const string BuiltinToken = "*BUILTIN*";
    public const string AppRootToken = "*APPROOT*";
    public const string ProjectToken = "*PROJECT*";

    public const string ExtensionsFolderName = "extensions";

    public static string AppRootFolder => RootTokenPath.AppRootFolder;

    // Where the app's extensions live: a folder named "extensions" in the app root.
    public static string AppExtensionsFolder => Path.Combine(AppRootFolder, ExtensionsFolderName);

    // Built-ins are stored as the token; a blank path counts as built-in too.
    public static bool IsBuiltin(string storedPath)
    {
        // Trimmed, so " *BUILTIN* " still counts as built-in.
        return string.IsNullOrWhiteSpace(storedPath) || storedPath.Trim() == BuiltinToken;
    }

    // Where the serialization DLLs shipped with the app may live can differ per machine.
    public static bool IsAppRoot(string storedPath)
    {
        return RootTokenPath.IsAppRoot(storedPath);
    }

    public static string Format(string absolutePath, string projectFolder)
    {
        return RootTokenPath.Format(absolutePath, projectFolder);
    }

    // The reference to write when adopting a DLL into a project: always the project,
    // never the live path, which would be the person's own Desktop.
    public static string FormatProjectCopy(string extensionFolderName, string dllFileName)
    {
        return $"{ProjectToken}/{ExtensionsFolderName}/{extensionFolderName}/{dllFileName}";
    }

    // The only place a stored path becomes something to open. A *PROJECT* reference with
    // no project is unresolvable rather than an exception: a project copied away from
    // its folder is the expected way it will be opened.
    public static bool TryResolve(string storedPath, string projectFolder, out string absolutePath, out string message)
    {
        if (IsBuiltin(storedPath))
        {
            // Both outs are set on every path. The path is empty, not null.
            absolutePath = "";
            message = "A built-in serializer has no DLL path to resolve.";
            return false;
        }

        // Whatever RootTokenPath reports on failure is replaced by the single message below.
        if (RootTokenPath.TryResolve(storedPath, projectFolder, out absolutePath, out string resolveMessage))
        {
            message = "";
            return true;
        }

        message = "This serializer is stored inside the project, but no project folder is available to resolve it against.";
        return false;
    }

    // What to say about a serializer to someone: the built-in token means nothing to them.
    public static string Describe(string storedPath)
    {
        if (IsBuiltin(storedPath))
            return "built in to DraleVel";

        // Other references are shown trimmed but otherwise exactly as stored, tokens included.
        string value = storedPath.Trim();

        return value;
    }
}
