/*
 * Produces a new 32-entry list of entry labels where the list position is the slot number, sizing
 * the list with SetCount and writing straight into its backing span.
 */
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Default 32 entry teleport names with "Enter: " prefix.
/// </summary>
public static class DefaultOnTeleportLabels
{
    public static List<string> CreateDefaults()
    {
        // The index range is 0 to 31; the span writes below rely on SetCount having made exactly
        // this many elements addressable.
        const int n = 32;
        var list = new List<string>(n);
        CollectionsMarshal.SetCount(list, n);
        var span = CollectionsMarshal.AsSpan(list);
        // Cardia appears in five slots (0, 17, 27, 28 and 29), each distinguished only by the
        // numeric suffix in its label.
        span[0] = "Enter: Cardia - 1";
        span[1] = "Enter: Coneria";
        span[2] = "Enter: Provoka";
        span[3] = "Enter: Elfland";
        span[4] = "Enter: Melmond";
        span[5] = "Enter: Crescent Lake";
        span[6] = "Enter: Gaia";
        span[7] = "Enter: Onrac";
        span[8] = "Enter: Leifen";
        span[9] = "Enter: Coneria Castle";
        span[10] = "Enter: Elfland Castle";
        span[11] = "Enter: Northwest Castle";
        span[12] = "Enter: Castle of Ordeals";
        span[13] = "Enter: Temple of Fiends";
        span[14] = "Enter: Earth Cave";
        span[15] = "Enter: Gurgu Volcano";
        span[16] = "Enter: Ice Cave";
        span[17] = "Enter: Cardia - 2";
        span[18] = "Enter: Bahamut's Room";
        span[19] = "Enter: Waterfall";
        span[20] = "Enter: Dwarf Cave";
        span[21] = "Enter: Matoya's Cave";
        span[22] = "Enter: Sarda's Cave";
        span[23] = "Enter: Marsh Cave";
        span[24] = "Enter: Mirage Tower";
        span[25] = "Enter: Titan's Tunnel - E";
        span[26] = "Enter: Titan's Tunnel - W";
        span[27] = "Enter: Cardia - 3";
        span[28] = "Enter: Cardia - 4";
        span[29] = "Enter: Cardia - 5";
        // The last two slots share identical placeholder text, so matching on the string cannot
        // separate them.
        span[30] = "Enter: Not Used";
        span[31] = "Enter: Not Used";
        return list;
    }
}
