using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded labels for battle backdrops (1–16, truncated to fit an 80px cell).
/// Code uses these defaults if the TOML file is missing or fails to load.
/// </summary>
public static class DefaultBackdropLabels
{
    /// <summary>
    /// Sixteen entries, one per backdrop. Index 0 is backdrop 1. Labels are kept short so they fit
    /// the 80px cell.
    /// </summary>
    public static List<string> CreateDefaults()
    {
        List<string> list = new(16);
        CollectionsMarshal.SetCount(list, 16);
        Span<string> span = CollectionsMarshal.AsSpan(list);

        span[0] = "Grass";
        span[1] = "Marsh Cave";
        span[2] = "Cave";
        span[3] = "Water";
        span[4] = "Forest";
        span[5] = "ToF";

        span[6] = "Desert";
        span[7] = "Marsh";
        span[8] = "Earth Cave";
        span[9] = "Castle";
        span[10] = "River";
        span[11] = "Tower";

        span[12] = "Sea Shrine";
        span[13] = "Ice Cave";
        span[14] = "Volcano";
        span[15] = "Waterfall";

        return list;
    }
}
