/*
 * Holds a component snapshot with a selection, language and per-component annotations, and
 * Validate checks it whole: the snapshot first, then that the selection and each annotation name a
 * component in it.
 */
namespace PelbeTor.Core;

public sealed class DosyProjectionComponentDocument
{
    public string Schema { get; init; } = "pelbetor.projection-component-document.v1";
    public string? SelectedComponentId { get; init; }
    public DosyProjectionComponentSet Snapshot { get; init; } = new();
    public DosyProjectionComponentAnnotation[] Annotations { get; init; } = [];
    public string Language { get; init; } = "es";

    public void Validate()
    {
        if (Snapshot is null) throw new InvalidDataException("Missing component snapshot.");
        Snapshot.Validate();
        var ids = Snapshot.Components.Select(c => c.EntityId).ToHashSet(StringComparer.Ordinal);
        // Ids compare ordinally, and a null selection passes. Duplicate annotations are caught by
        // count: two for "c1" give one distinct id against a length of two, so it throws.
        if (Schema != "pelbetor.projection-component-document.v1" || Language is not ("es" or "en") || SelectedComponentId is not null && !ids.Contains(SelectedComponentId) || Annotations is null || Annotations.Any(a => a is null || !ids.Contains(a.EntityId) || a.DisplayName is null || a.Notes is null) || Annotations.Select(a => a.EntityId).Distinct(StringComparer.Ordinal).Count() != Annotations.Length)
            throw new InvalidDataException("Invalid component selection or annotation identity. Saved map and fit are not changed.");
    }
}
