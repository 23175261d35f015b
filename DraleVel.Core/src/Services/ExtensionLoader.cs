/*
 * Loads extension assemblies and collects the modules they export as serializers, editors and
 * tools. The three public methods share one private TryLoad. It resolves the full path and returns
 * a cached result when that path has already loaded. Otherwise it reads the DLL into a fresh
 * ExtensionLoadContext, creates qualifying types, and adds a note when a deps.json manifest looks
 * missing. Results are kept in a process-wide cache keyed by full path, ignoring case. The load
 * context sends host assemblies to the default context and resolves other dependencies through the
 * extension's deps.json or its folder.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using DraleVel.Types;

namespace DraleVel.Services;

public static class ExtensionLoader
{
    /// <summary>
    /// Loads extension DLLs into their own load contexts, so an extension's
    /// dependencies stay apart from the host's, while assemblies the host
    /// provides are shared. Results are cached per full DLL path.
    /// </summary>
    public static bool TryLoadSerializers(string dllPath, out IReadOnlyList<ISerializationExtension> serializers, out string message)
    {
        var loaded = TryLoad(dllPath, out var result, out message);
        // When loading fails, result stays null, so the caller gets an empty list along with false
        // and the message.
        serializers = result?.Serializers ?? [];
        return loaded;
    }

    public static bool TryLoadEditors(string dllPath, out IReadOnlyList<IEditorExtension> editors, out string message)
    {
        var loaded = TryLoad(dllPath, out var result, out message);
        editors = result?.Editors ?? [];
        return loaded;
    }

    public static bool TryLoadTools(string dllPath, out IReadOnlyList<IToolExtension> tools, out string message)
    {
        var loaded = TryLoad(dllPath, out var result, out message);
        tools = result?.Tools ?? [];
        return loaded;
    }

    private static bool TryLoad(string dllPath, out LoadResult? result, out string message)
    {
        result = null;
        message = "";
        if (string.IsNullOrWhiteSpace(dllPath))
        {
            message = "No extension DLL path was given.";
            return false;
        }
        // Normalising the path makes relative and absolute forms of one file share a single cache
        // key.
        var fullPath = Path.GetFullPath(dllPath);
        if (!File.Exists(fullPath))
        {
            message = "Couldn't find the extension DLL \"" + fullPath + "\".";
            return false;
        }
        // A cache hit returns the stored warning, so a repeat call reports the same problems as
        // the first. A DLL changed on disk after its first load is not reloaded.
        if (Cache.TryGetValue(fullPath, out var cached))
        {
            result = cached;
            message = cached.Warning;
            return true;
        }
        try
        {
            var context = new ExtensionLoadContext(fullPath);
            // Loading from an in-memory copy of the bytes means the loaded assembly does not lock
            // the file on disk. Its dependencies still pass through the context's Load override.
            var assembly = context.LoadFromStream(new MemoryStream(File.ReadAllBytes(fullPath)));
            var loadResult = Instantiate(assembly);
            var depsNote = DescribeMissingDependencyManifest(fullPath);
            if (depsNote != null)
            {
                // The with expression copies the record, replacing only the warning with the
                // joined text.
                loadResult = loadResult with { Warning = Join(loadResult.Warning, depsNote) };
            }
            // Only successful loads are cached, so a failed path is tried again on the next call.
            Cache[fullPath] = loadResult;
            result = loadResult;
            message = loadResult.Warning;
            return true;
        }
        catch (BadImageFormatException)
        {
            message = "\"" + Path.GetFileName(fullPath) + "\" isn't a managed .NET assembly.";
            return false;
        }
        catch (Exception ex)
        {
            message = "Couldn't load \"" + Path.GetFileName(fullPath) + "\": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns a note only when the DLL has no matching deps.json but its folder suggests it needs
    /// one: another deps.json or a "runtimes" subfolder exists. For example, Foo.hff1.dll beside
    /// runtimes/ without Foo.hff1.deps.json gets a note, while a lone DLL gets null. Any I/O error
    /// also yields null.
    /// </summary>
    public static string? DescribeMissingDependencyManifest(string dllPath)
    {
        try
        {
            var fullPath = Path.GetFullPath(dllPath);
            var folder = Path.GetDirectoryName(fullPath);
            if (folder == null || folder.Length == 0)
            {
                return null;
            }
            var depsName = Path.GetFileNameWithoutExtension(fullPath) + ".deps.json";
            if (File.Exists(Path.Combine(folder, depsName)))
            {
                return null;
            }
            var hasOtherDeps = Directory.EnumerateFiles(folder, "*.deps.json").Any();
            var ownsNativeDependencies = Directory.Exists(Path.Combine(folder, "runtimes"));
            if (!hasOtherDeps && !ownsNativeDependencies)
            {
                return null;
            }
            return "No \"" + depsName + "\" beside the extension DLL - its native dependencies won't load.";
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Join(params string[] parts)
    {
        // Empty parts are dropped, so joining produces no stray spaces.
        return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    private static LoadResult Instantiate(Assembly assembly)
    {
        IEnumerable<Type?> types;
        var warning = "";
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, ex.Types holds null in their places, and those entries
            // are skipped below. The warning quotes at most two distinct loader messages.
            types = ex.Types;
            var details = string.Join("; ", ex.LoaderExceptions.Where(e => e != null).Select(e => e!.Message).Distinct().Take(2));
            warning = "Some types in this extension couldn't be loaded, so anything they declared is missing (" + details + ").";
        }
        var serializers = new List<ISerializationExtension>();
        var editors = new List<IEditorExtension>();
        var tools = new List<IToolExtension>();
        var ignored = new List<string>();
        foreach (var type in types)
        {
            // Only public, concrete classes that implement IExtensionModule and have a public
            // parameterless constructor are created.
            if (type == null || !type.IsClass || type.IsAbstract || !type.IsPublic
                || !typeof(IExtensionModule).IsAssignableFrom(type)
                || type.GetConstructor(Type.EmptyTypes) == null)
            {
                continue;
            }
            try
            {
                var instance = Activator.CreateInstance(type)!;
                // An instance whose ExtensionId is Guid.Empty is named in the warning and never
                // registered.
                if (HasNoIdentity(instance))
                {
                    ignored.Add(type.Name);
                    continue;
                }
                // An instance that implements several roles is added to each matching list as the
                // same object.
                if (instance is ISerializationExtension serializer)
                {
                    serializers.Add(serializer);
                }
                if (instance is IEditorExtension editor)
                {
                    editors.Add(editor);
                }
                if (instance is IToolExtension tool)
                {
                    tools.Add(tool);
                }
            }
            catch
            {
                // One broken type shouldn't hide everything else exported alongside it.
            }
        }
        var ignoredNote = ignored.Count == 0 ? "" : "Ignored " + string.Join(", ", ignored) + " - an extension must set a non-empty ExtensionId to be usable.";
        return new LoadResult(serializers, editors, tools, Join(warning, ignoredNote));
    }

    private static bool HasNoIdentity(object instance)
    {
        return instance is IExtensionModule module && module.ExtensionId == Guid.Empty;
    }

    /// <summary>
    /// Case-insensitive keys let two spellings of one path reach the same entry.
    /// ConcurrentDictionary allows lookups and stores from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LoadResult> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Host assemblies that an extension always shares with the host when the
    /// host can load them, instead of loading its own copy.
    /// </summary>
    public static readonly IReadOnlyList<string> HostOwnedAssemblies = ["DraleVel.Types", "DraleVel.Core", "DraleVel.Features"];

    /// <summary>
    /// Each load result holds one DLL's exported lists plus a combined warning, which may be empty.
    /// </summary>
    private sealed record LoadResult(IReadOnlyList<ISerializationExtension> Serializers, IReadOnlyList<IEditorExtension> Editors, IReadOnlyList<IToolExtension> Tools, string Warning);

    /// <summary>
    /// Each extension DLL gets its own named, non-collectible context, so its assemblies stay
    /// loaded for the life of the process.
    /// </summary>
    private sealed class ExtensionLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;
        private readonly string _extensionFolder;

        public ExtensionLoadContext(string dllPath) : base("DraleVelExtension:" + Path.GetFileName(dllPath))
        {
            // The resolver reads the deps.json that sits beside the given DLL path.
            _resolver = new AssemblyDependencyResolver(dllPath);
            _extensionFolder = Path.GetDirectoryName(dllPath) ?? "";
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null makes the runtime fall back to the default context, so both sides see
            // the same shared types.
            if (IsHostProvided(assemblyName))
            {
                // Host DLLs (e.g. DraleVel.Types) are shared by type identity, so they
                // must always come from the default context.
                return null;
            }
            // Resolves the dependency's own location from the extension's deps.json,
            // reaching into subfolders that a plain probe of the extension's folder
            // would miss.
            var resolved = _resolver.ResolveAssemblyToPath(assemblyName)
                           ?? ProbeAlongsideExtension(assemblyName);
            if (resolved != null)
            {
                // The dependency loads into this extension's context, kept apart from other
                // extensions.
                return LoadFromAssemblyPath(resolved);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            // Native libraries are found only through the resolver. Returning IntPtr.Zero leaves
            // the runtime to its default probing.
            var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (resolved != null)
            {
                return LoadUnmanagedDllFromPath(resolved);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Last-resort lookup for a dependency sitting beside the extension DLL,
        /// used when the resolver finds nothing.
        /// </summary>
        private string? ProbeAlongsideExtension(AssemblyName assemblyName)
        {
            // The probe matches on simple name only, and the candidate's version is not checked.
            var name = assemblyName.Name;
            if (name == null || name.Length == 0)
            {
                return null;
            }
            var candidate = Path.Combine(_extensionFolder, name + ".dll");
            return File.Exists(candidate) ? candidate : null;
        }

        private static bool IsHostProvided(AssemblyName assemblyName)
        {
            // Any name already loaded in the default context counts as host-provided, even if it
            // is not listed. Only when a name is unloaded does the HostOwnedAssemblies list
            // decide.
            return AssemblyLoadContext.Default.Assemblies
                       .Any(a => string.Equals(a.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                   || IsHostOwnedAndAvailable(assemblyName);
        }

        private static bool IsHostOwnedAndAvailable(AssemblyName assemblyName)
        {
            var name = assemblyName.Name;
            if (name == null || name.Length == 0)
            {
                return false;
            }
            if (!HostOwnedAssemblies.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                // A listed name counts only if the default context can load it, and this call
                // loads it there as a side effect. If the load fails, the extension may load its
                // own copy.
                AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
