/*
 * Returns a new 16-entry list of exit labels indexed by slot, sized with SetCount and filled in
 * place through a span, the same way as the other default label builders.
 */
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Default 16 exit teleport names.
/// </summary>
public static class DefaultNoTeleportLabels
{
    public static List<string> CreateDefaults()
    {
        const int n = 16;
        var list = new List<string>(n);
        CollectionsMarshal.SetCount(list, n);
        var span = CollectionsMarshal.AsSpan(list);
        span[0] = "Exit: Titan E";
        span[1] = "Exit: Titan W";
        span[2] = "Exit: Ice Cave";
        span[3] = "Exit: Castle Ordeals";
        span[4] = "Exit: Castle Coneria";
        span[5] = "Exit: Earth Cave";
        span[6] = "Exit: Gurgu Volcano";
        span[7] = "Exit: Sea Shrine";
        span[8] = "Exit: Sky Castle";
        // Slots 9 through 15 carry the same placeholder text, so the label alone cannot tell them
        // apart; only the index does.
        span[9] = "Exit: Not used";
        span[10] = "Exit: Not used";
        span[11] = "Exit: Not used";
        span[12] = "Exit: Not used";
        span[13] = "Exit: Not used";
        span[14] = "Exit: Not used";
        span[15] = "Exit: Not used";
        return list;
    }
}
