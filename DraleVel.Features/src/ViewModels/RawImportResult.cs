namespace DraleVel.ViewModels;

/// <summary>
/// Outcome of a raw data import: an error, a reason nothing changed, or a
/// pending change set (with any problems found) applied on demand.
/// </summary>
public sealed record RawImportResult
{
    public string? Error { get; init; }

    public string? Unchanged { get; init; }

    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when an apply action was set; Failed and NoChange never set one.
    /// </summary>
    public bool HasChanges => ApplyChanges != null;

    internal Action? ApplyChanges { get; init; }

    public static RawImportResult Failed(string error) => new() { Error = error };

    public static RawImportResult NoChange(string reason) => new() { Unchanged = reason };
}
