using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded defaults for armor type labels.
/// Code will use these defaults if the file is missing or fails to load.
/// </summary>
public static class DefaultArmorTypes
{
    /// <summary>
    /// Returns a new list of 4 entries on each call. Each index is an armor type value, so the
    /// order must stay as is.
    /// </summary>
    public static List<string> CreateDefaults()
    {
        List<string> list = new(4);
        CollectionsMarshal.SetCount(list, 4);
        Span<string> span = CollectionsMarshal.AsSpan(list);

        // 0
        span[0] = "Body";

        // 1
        span[1] = "Shield";

        // 2
        span[2] = "Head";

        // 3
        span[3] = "Arms";

        return list;
    }
}
