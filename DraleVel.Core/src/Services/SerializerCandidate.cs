using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// One serialization extension available to be applied to a project,
/// with everything needed to show it and to tell two of them apart.
/// </summary>
/// <param name="SourcePath">
/// The stored path the extension was loaded from (a <c>*APPROOT*</c> entry,
/// the absolute path of a bundled library, or the built-in marker for a
/// built-in).
/// </param>
/// <param name="Instance">The live serializer instance itself.</param>
public sealed record SerializerCandidate(string SourcePath, ISerializationExtension Instance)
{
    /// <summary>
    /// The stable id the serializer declares for itself.
    /// </summary>
    public Guid Id => Instance.ExtensionId;

    /// <summary>
    /// Machine-readable name the serializer declares for itself - "rom",
    /// and so on.
    /// </summary>
    public string Name => Instance.Name;

    /// <summary>
    /// Friendly name the serializer declares for itself - "ROM",
    /// and so on.
    /// </summary>
    public string DisplayName => Instance.DisplayName;
    /// <summary>
    /// Built-in and app-root status come from the stored path, not from the instance.
    /// </summary>
    public bool IsBuiltin => SerializerReference.IsBuiltin(SourcePath);
    public bool IsAppRoot => SerializerReference.IsAppRoot(SourcePath);

    /// <summary>
    /// Both the path (ignoring case) and the id must match. The same serializer loaded from two
    /// places counts as two candidates.
    /// </summary>
    public bool Matches(string sourcePath, Guid id) =>
        string.Equals(SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase) && Id == id;
}
