using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

// Discovers the serialisers a project can choose from: the catalogue baked into the app,
// the extensions under <approot>/extensions, and any that travelled with the project.
public static class SerializerCatalog
{
    // What the app carries about itself, as candidates. These are instances that already
    // exist - nothing is loaded from disk - so there's no failure mode to report.
    public static IReadOnlyList<SerializerCandidate> GetBuiltins()
    {
        var candidates = new List<SerializerCandidate>();

        candidates.AddRange(BuiltinSerializationExtensions.All
            .Select(s => new SerializerCandidate(SerializerReference.BuiltinToken, s)));

        return candidates;
    }

    // The serialisers the app knows about: the baked-in catalogue plus anything under
    // <approot>/extensions.
    public static IReadOnlyList<SerializerCandidate> Discover(string extensionsFolder = null)
    {
        string folder = extensionsFolder ?? SerializerReference.AppExtensionsFolder;

        var candidates = new List<SerializerCandidate>();

        candidates.AddRange(GetBuiltins());
        // Built-ins come first, then the app's extensions. A DLL that fails to load gives no
        // candidate and no error here.
        candidates.AddRange(DiscoverIn(folder));

        return candidates;
    }

    // The same, plus the project's own copy of an extension.
    public static IReadOnlyList<SerializerCandidate> DiscoverForProject(Project project, string extensionsFolder = null)
    {
        string projectFolder = ExtensionScanner.GetProjectExtensionsFolder(project);

        var candidates = new List<SerializerCandidate>();

        candidates.AddRange(Discover(extensionsFolder));
        // Project copies are added after the app's. The project folder is passed so each reference
        // can be written relative to the project rather than as a machine path.
        candidates.AddRange(DiscoverIn(projectFolder, project.ProjectFolder));

        return candidates;
    }

    // Files lying loose in the extensions folder itself are not loaded: a bundle has to be
    // unpacked, and an extension needs its own subfolder.
    public static string DescribeMisplacedExtensions(string extensionsFolder = null)
    {
        string folder = extensionsFolder ?? SerializerReference.AppExtensionsFolder;

        if (!Directory.Exists(folder))
            return null;

        string[] entries;

        try
        {
            // A folder that can't be listed gives no warning rather than an exception. The same
            // happens when the folder is absent.
            entries = Directory.GetFiles(folder);
        }
        catch (Exception)
        {
            return null;
        }

        // Only files directly in the folder are checked. Anything inside a subfolder is where it
        // belongs.
        string bundles = SortedNames(entries.Where(SerializerBundle.IsBundlePath));
        string misplaced = SortedNames(entries.Where(ExtensionNaming.IsConventional));

        // Null means there is nothing to warn about, so the caller can test for null with a single
        // check.
        if (bundles == null && misplaced == null)
            return null;

        string folderName = ExtensionsFolderDisplayName(folder);

        var parts = new List<string>(2);

        // A bundle is never loaded here; the message names the way out.
        if (bundles != null)
            parts.Add($"Ignored {bundles} - unpack each bundle into its own subfolder under \"{folderName}\".");

        if (misplaced != null)
            parts.Add($"Ignored {misplaced} - each extension needs its own subfolder under \"{folderName}\".");

        return string.Join(" ", parts);
    }

    private static string SortedNames(IEnumerable<string> paths)
    {
        // Sorted case-insensitively so the same folder always gives the same message. Null rather
        // than an empty string when nothing matched.
        var names = paths.Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToList();

        return names.Count == 0 ? null : string.Join(", ", names);
    }

    // The folder's own name, as the person sees it.
    private static string ExtensionsFolderDisplayName(string folder)
    {
        // The trim stops a trailing separator from producing an empty name: "C:/app/extensions/"
        // gives "extensions".
        return Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    // One problem per extension DLL whose dependency manifest names something missing,
    // joined into a single warning. It is not a gate: the extensions are still loaded.
    public static string DescribeDependencyProblems(string extensionsFolder = null)
    {
        var problems = new List<string>();

        foreach (string dllPath in ExtensionScanner.EnumerateExtensionFiles(extensionsFolder ?? SerializerReference.AppExtensionsFolder))
        {
            string problem = ExtensionLoader.DescribeMissingDependencyManifest(dllPath);

            if (problem != null)
                problems.Add(problem);
        }

        // Null when every manifest is complete. Each problem is expected to be its own sentence,
        // since they are joined with a space.
        return problems.Count == 0 ? null : string.Join(" ", problems);
    }

    /// <summary>
    /// Runs lazily: nothing is scanned until the caller's AddRange enumerates it.
    /// </summary>
    private static IEnumerable<SerializerCandidate> DiscoverIn(string folder, string projectFolder = null)
    {
        foreach (string dllPath in ExtensionScanner.EnumerateExtensionFiles(folder))
        {
            // A DLL that fails to load is skipped, and its error is dropped. Discovery never stops
            // on a bad file.
            if (!ExtensionLoader.TryLoadSerializers(dllPath, out IReadOnlyList<ISerializationExtension> serializers, out _))
                continue;

            string sourcePath = SerializerReference.Format(dllPath, projectFolder);

            foreach (ISerializationExtension serializer in serializers)
                yield return new SerializerCandidate(sourcePath, serializer);
        }
    }
}
