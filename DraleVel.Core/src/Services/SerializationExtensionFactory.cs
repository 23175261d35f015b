using System;
using System.Collections.Generic;
using System.Linq;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Creates the serialization extension a project was built with.
///
/// All the trouble lives here rather than in each caller: built-ins are
/// looked up among the built-in extensions, user-built ones are loaded out of
/// the dll whose location the project has written down. Either way the match
/// is on the stable id, or the name for projects without one. Callers get
/// back a ready-to-use serializer or a reason why not, with none of the
/// path-resolution logic their own problem.
/// </summary>
public static class SerializationExtensionFactory
{
    /// <summary>
    /// Finds the serializer for <paramref name="project"/>, throwing
    /// <see cref="InvalidOperationException"/> with a readable message where
    /// <see cref="TryCreate"/> would report one instead. For call sites that
    /// are already expected be inside a try-catch
    /// </summary>
    public static ISerializationExtension Create(Project project)
    {
        // The message is the same one TryCreate would have reported.
        if (!TryCreate(project, out ISerializationExtension? serializer, out string message))
            throw new InvalidOperationException(message);
        // Every path where TryCreate returns true sets serializer.
        return serializer!;
    }

    /// <summary>
    /// Finds the serializer for <paramref name="project"/>: among
    /// <see cref="BuiltinSerializationExtensions.All"/> when the project's
    /// serializer path marks a built-in, otherwise in the extension dll the
    /// stored path resolves to.
    /// </summary>
    public static bool TryCreate(Project project, out ISerializationExtension? serializer, out string message)
    {
        serializer = null;
        message = "";

        // Built-ins are found without resolving or loading any dll.
        if (SerializerReference.IsBuiltin(project.SerializerPath))
        {
            ISerializationExtension? builtin = Match(BuiltinSerializationExtensions.All, project);
            if (builtin == null)
            {
                message = $"\"{project.Name}\" was created with the built-in serializer "
                        + $"\"{project.SerializerName}\", which this version of DraleVel doesn't have.";
                return false;
            }
            serializer = builtin;
            return true;
        }

        // The project folder is passed as the base for resolving the stored path.
        if (!SerializerReference.TryResolve(project.SerializerPath, project.ProjectFolder, out string resolvedDll, out string resolveError))
        {
            message = $"\"{project.Name}\" uses the serializer \"{project.SerializerName}\", but its location "
                    + $"couldn't be resolved. {resolveError}";
            return false;
        }

        // One dll can provide several serializers. Match picks the one belonging to this project.
        if (!ExtensionLoader.TryLoadSerializers(resolvedDll, out IReadOnlyList<ISerializationExtension>? loaded, out string loadError))
        {
            message = $"\"{project.Name}\" uses the serializer \"{project.SerializerName}\" from "
                    + $"{SerializerReference.Describe(project.SerializerPath)}, which couldn't be loaded. {loadError}";
            return false;
        }

        ISerializationExtension? match = Match(loaded, project);

        if (match == null)
        {
            message = $"\"{project.Name}\" uses the serializer \"{project.SerializerName}\", but "
                    + $"{SerializerReference.Describe(project.SerializerPath)} no longer provides it.";
            return false;
        }

        serializer = match;
        return true;
    }

    /// <summary>
    /// Looks for the project's serializer in <paramref name="candidates"/>
    /// by its stable id.
    ///
    /// An id of <c>Guid.Empty</c> predates stable ids entirely - only a name
    /// to go on, which is all a project written by an older version carries.
    /// </summary>
    private static ISerializationExtension? Match(
        IEnumerable<ISerializationExtension> candidates, Project project)
    {
        // When an id is present the name is ignored. A renamed serializer with the same id still
        // matches, and one with the same name but another id does not.
        if (project.SerializerId != Guid.Empty)
            return candidates.FirstOrDefault(s => s.ExtensionId == project.SerializerId);
        // The first candidate in order whose name matches exactly (case-sensitive) wins.
        return candidates.FirstOrDefault(s => s.Name == project.SerializerName);
    }
}
