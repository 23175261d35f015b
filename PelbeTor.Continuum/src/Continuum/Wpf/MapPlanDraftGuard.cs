using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Wpf;

/// <summary>Compares a map plan by value, checking the automatic support proposal through its serialized hash.</summary>
public static class MapPlanDraftGuard
{
    /// <summary>True only when both plans exist and meaningful plan fields and raw support proposals are both unchanged.</summary>
    public static bool MatchesApplied(MapPlan draft, MapPlan applied)
    {
        // A missing draft or applied plan never counts as matching.
        if (draft is null || applied is null)
            return false;

        // Clearing AutomaticSupport on both copies lets record equality compare every other field
        // by value, while the support proposal is checked separately through its serialized hash.
        var meaningfulMatch = draft with { AutomaticSupport = null } ==
            applied with { AutomaticSupport = null };
        return meaningfulMatch &&
            BatchJson.Hash(draft.AutomaticSupport) == BatchJson.Hash(applied.AutomaticSupport);
    }
}
