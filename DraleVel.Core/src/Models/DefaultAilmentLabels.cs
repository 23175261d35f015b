using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded defaults for ailment labels.
/// Code will use these defaults if the file is missing or fails to load.
/// </summary>
public static class DefaultAilmentLabels
{
    /// <summary>
    /// Returns a new list of exactly 8 entries on each call. Every index is assigned, so no slot is
    /// null.
    /// </summary>
    public static List<string> CreateDefaults()
    {
        List<string> list = new(8);
        // Count must equal the number of assignments below.
        CollectionsMarshal.SetCount(list, 8);
        Span<string> span = CollectionsMarshal.AsSpan(list);

        // 0
        span[0] = "Death";

        // 1
        span[1] = "Stone";

        // 2
        span[2] = "Poison";

        // 3
        span[3] = "Dark";

        // 4
        span[4] = "Stun";

        // 5
        span[5] = "Sleep";

        // 6
        span[6] = "Mute";

        // 7
        span[7] = "Conf";

        return list;
    }
}
