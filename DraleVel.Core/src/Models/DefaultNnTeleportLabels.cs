/*
 * Builds a fresh 64-element list of label strings whose index is the slot number, filling every
 * position through a span over the list's backing storage rather than by repeated Add calls. Each
 * call to CreateDefaults allocates a new list, so callers can edit or reorder their copy without
 * affecting later calls.
 */
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Default 64 teleport entries: end locations only.
/// </summary>
public static class DefaultNnTeleportLabels
{
    public static List<string> CreateDefaults()
    {
        // The count also fixes the highest valid index at 63, so adding or removing a label means
        // changing this constant and the assignments together.
        const int n = 64;
        var list = new List<string>(n);
        // SetCount must run before AsSpan, because the span covers only Count elements; with Count
        // still 0 the span would be empty and each assignment below would throw.
        CollectionsMarshal.SetCount(list, n);
        // The span aliases the list's internal array, so it must not be kept past any later resize
        // of the list; here it is used only before the list is returned.
        var span = CollectionsMarshal.AsSpan(list);
        span[0] = "Coneria Castle 1";
        span[1] = "Time Warp";
        span[2] = "Marsh Cave 1";
        span[3] = "Marsh Cave 2";
        span[4] = "Marsh Cave 3";
        span[5] = "Earth Cave 1";
        span[6] = "Earth Cave 2";
        span[7] = "Earth Cave 3";
        span[8] = "Earth Cave 4";
        span[9] = "Gurgu 1";
        span[10] = "Gurgu 2";
        span[11] = "Gurgu 3";
        span[12] = "Gurgu 4";
        span[13] = "Gurgu 5";
        span[14] = "Gurgu 6";
        span[15] = "Ice Cave 1";
        span[16] = "Ice Cave 2";
        span[17] = "Ice Cave 3";
        span[18] = "Ice Cave 4";
        span[19] = "Ice Cave 5";
        span[20] = "Ice Cave 6";
        span[21] = "Ice Cave 7";
        span[22] = "Castle Ordeals 1";
        span[23] = "Castle Ordeals 2";
        span[24] = "Castle Ordeals 3";
        span[25] = "Bahamut's Room";
        span[26] = "Castle Ordeal 4";
        span[27] = "Castle Ordeal 5";
        span[28] = "Castle Ordeal 6";
        span[29] = "Castle Ordeal 7";
        span[30] = "Castle Ordeal 8";
        span[31] = "Castle Ordeal 9";
        span[32] = "Sea Shrine 1";
        span[33] = "Sea Shrine 2";
        span[34] = "Sea Shrine 3";
        span[35] = "Sea Shrine 4";
        span[36] = "Sea Shrine 5";
        span[37] = "Sea Shrine 6";
        span[38] = "Sea Shrine 7";
        span[39] = "Sea Shrine 8";
        span[40] = "Sea Shrine 9";
        span[41] = "Mirage Tower 1";
        span[42] = "Mirage Tower 2";
        span[43] = "Sky Palace 1";
        span[44] = "Sky Palace 2";
        span[45] = "Sky Palace 3";
        span[46] = "Sky Palace 4";
        span[47] = "Sky Palace 5";
        span[48] = "ToF 1";
        span[49] = "ToF 2";
        span[50] = "ToF 3";
        span[51] = "ToF 4";
        span[52] = "ToF 5";
        span[53] = "ToF 6";
        span[54] = "ToF 7";
        span[55] = "ToF 8";
        span[56] = "ToF 9";
        span[57] = "ToF 10";
        span[58] = "Castle Ordeal 10";
        span[59] = "Castle Ordeal 11";
        span[60] = "Castle Ordeal 12";
        span[61] = "Castle Ordeal 13";
        span[62] = "Coneria Castle";
        span[63] = "Rescue Princess";
        return list;
    }
}
