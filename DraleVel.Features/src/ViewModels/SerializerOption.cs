/*
 * One serializer choice, or the shared placeholder entry for picking a custom one.
 */
using DraleVel.Services;

namespace DraleVel.ViewModels;

public sealed record SerializerOption(
    Guid Id,
    string Name,
    string DisplayName,
    string SourcePath,
    bool IsCustomPlaceholder = false)
{
    /// <summary>
    /// The placeholder never counts as builtin, whatever its path holds.
    /// </summary>
    public bool IsBuiltin => !IsCustomPlaceholder && SerializerReference.IsBuiltin(SourcePath);

    /// <summary>
    /// Controls that fall back to ToString show Name, not DisplayName.
    /// </summary>
    public override string ToString() => Name;

    public static SerializerOption CustomPlaceholder { get; } = new(
        Id: Guid.Empty,
        Name: "Custom...",
        DisplayName: "Custom...",
        SourcePath: "",
        IsCustomPlaceholder: true);
}
