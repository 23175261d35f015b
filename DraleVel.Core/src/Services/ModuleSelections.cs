using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class ModuleSelections
{
    /// <summary>
    /// The order is the built-in (when given), then discovered modules named for this slot, then
    /// the excluded entry. FindCandidate returns the first match, so this order decides ties.
    /// </summary>
    public static IReadOnlyList<T> BuildCandidates<T>(string slotName, T builtin,
        IReadOnlyList<T> discovered, T excluded)
        where T : class, IModuleCandidate
    {
        var candidates = new List<T>();
        candidates.AddRange(builtin is null ? [] : [builtin]);
        // A null discovered list counts as empty. Candidates without a module are dropped.
        candidates.AddRange((discovered ?? []).Where(c => c.Module is { } module && module.Name == slotName));
        candidates.Add(excluded);
        return candidates.AsReadOnly();
    }

    /// <summary>
    /// First match wins, in candidate order - so a slot resolves to its first discovered match, and
    /// two extensions claiming the same <c>ExtensionId</c> resolve ambiguously to whichever sorts
    /// first (see <see cref="DescribeDuplicateIds"/>).
    /// </summary>
    public static T FindCandidate<T>(IReadOnlyList<T> candidates, string sourcePath, Guid extensionId)
        where T : class, IModuleCandidate
    {
        // Excluded and built-in selections match by kind, not by exact path.
        if (EditorModuleReference.IsExcluded(sourcePath))
        {
            return candidates.FirstOrDefault(c => EditorModuleReference.IsExcluded(c.SourcePath));
        }
        if (EditorModuleReference.IsBuiltin(sourcePath))
        {
            return candidates.FirstOrDefault(c => EditorModuleReference.IsBuiltin(c.SourcePath));
        }
        // An exact path-and-id match comes first, then an id-only match. An empty id never matches
        // on id alone. The result is null when nothing matches.
        var byId = candidates.FirstOrDefault(c => Matches(c, sourcePath, extensionId))
            ?? (extensionId != Guid.Empty
                ? candidates.FirstOrDefault(c => c.ExtensionId == extensionId)
                : null);
        return byId;
    }

    public static bool Matches(IModuleCandidate candidate, string sourcePath, Guid extensionId)
        => string.Equals(candidate.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)
            && candidate.ExtensionId == extensionId;

    public static string DescribeDuplicateIds(IEnumerable<IModuleCandidate> discovered)
    {
        // Only non-empty ids count. One module listed twice, with the same Name and DisplayName,
        // is not a clash; a clash needs different modules sharing one id.
        var clashes = (discovered ?? [])
            .Where(c => c.Module is not null && c.ExtensionId != Guid.Empty)
            .GroupBy(c => c.ExtensionId)
            .Where(g => g.Select(c => (c.Module.Name, c.Module.DisplayName)).Distinct().Count() > 1)
            .Select(g => $"{g.Key} is claimed by "
                + string.Join(" and ", g.Select(c => c.Module.DisplayName).Distinct().Select(n => $"\"{n}\"")))
            .ToList();
        return clashes.Count == 0
            ? ""
            : "Two extensions share one identity, so the app can't tell them apart: "
                + string.Join("; ", clashes) + ". Whoever wrote them needs to give each its own ExtensionId.";
    }

    /// <summary>
    /// A slot with no entry gives an empty path and Guid.Empty.
    /// </summary>
    public static string GetSourcePath<T>(this List<T> selections, string slotName) where T : IModuleSelection
        => Find(selections, slotName)?.SourcePath ?? "";

    public static Guid GetExtensionId<T>(this List<T> selections, string slotName) where T : IModuleSelection
        => Find(selections, slotName)?.ExtensionId ?? Guid.Empty;

    public static bool IsExcluded<T>(this List<T> selections, string slotName) where T : IModuleSelection
        => EditorModuleReference.IsExcluded(selections.GetSourcePath(slotName));

    /// <summary>
    /// True when this slot holds a sourcePath and the candidate that resolved isn't an extension at
    /// all - the project names a module the machine can't find.
    /// </summary>
    public static bool StoredModuleIsMissing<T>(this List<T> selections, string slotName,
        IModuleCandidate resolved) where T : IModuleSelection
    {
        var reference = selections.GetSourcePath(slotName);
        return !EditorModuleReference.IsBuiltin(reference)
            && !EditorModuleReference.IsExcluded(reference)
            && resolved.Module is null;
    }

    public static void SetSourcePath<T>(this List<T> selections, string slotName, string sourcePath,
        Guid extensionId, Func<string, T> create) where T : IModuleSelection
    {
        var current = Find(selections, slotName);
        // Extension selections are always explicit; built-in remains the absence of a setting.
        if (EditorModuleReference.IsBuiltin(sourcePath))
        {
            if (current is not null)
            {
                selections.Remove(current);
            }
            return;
        }
        // create is called only when the slot has no entry yet, and the new entry is filled before
        // it is added.
        if (current is null)
        {
            var fresh = create(slotName);
            fresh.SourcePath = sourcePath;
            fresh.ExtensionId = extensionId;
            selections.Add(fresh);
        }
        else
        {
            current.SourcePath = sourcePath;
            current.ExtensionId = extensionId;
        }
    }

    /// <summary>
    /// Slot names compare case-sensitively. Only the first entry with that name is ever read or
    /// changed.
    /// </summary>
    private static T Find<T>(List<T> selections, string slotName) where T : IModuleSelection
        => selections.FirstOrDefault(s => s.SlotName == slotName);
}
