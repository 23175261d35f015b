/*
 * Builds the default display labels for shops as a list of 70 strings, where the position of each
 * string is the shop index it names. The labels come in blocks keyed by a short prefix, with
 * numbered placeholders filling a block where no town name is given.
 */
using System.Runtime.InteropServices;

namespace DraleVel.Models;

public static class DefaultShopLabels
{
    /// <summary>
    /// Each call returns a new list the caller may edit; entries are read by index, so their order
    /// must not change.
    /// </summary>
    public static List<string> CreateDefaults()
    {
        // Must equal the highest index written plus one, 69 + 1 = 70, and agrees with the
        // ShopCount default of 70; a larger value leaves null labels, a smaller one throws on the
        // first write past the end.
        const int Count = 70;
        var result = new List<string>(Count);
        // SetCount sizes the list to 70 null entries so the span below can fill them by index.
        CollectionsMarshal.SetCount(result, Count);
        var values = CollectionsMarshal.AsSpan(result);
        // Indices 0–9 are the Wep block, 10–19 Arm, 20–29 Wht, 30–39 Blk, 40–49 Cnc and 50–59 Inn,
        // each ten entries long.
        values[0] = "Wep-Coneria";
        values[1] = "Wep-Provoka";
        values[2] = "Wep-Elfland";
        values[3] = "Wep-Melmond";
        values[4] = "Wep-Crescent Lake";
        values[5] = "Wep-Gaia";
        values[6] = "Wep-1";
        values[7] = "Wep-2";
        values[8] = "Wep-3";
        values[9] = "Wep-4";
        values[10] = "Arm-Coneria";
        values[11] = "Arm-Provoka";
        values[12] = "Arm-Elfland";
        values[13] = "Arm-Melmond";
        values[14] = "Arm-Crescent Lake";
        values[15] = "Arm-Gaia";
        values[16] = "Arm-1";
        values[17] = "Arm-2";
        values[18] = "Arm-3";
        values[19] = "Arm-4";
        values[20] = "Wht-Coneria";
        values[21] = "Wht-Provoka";
        values[22] = "Wht-Elfland";
        values[23] = "Wht-Melmond";
        values[24] = "Wht-Crescent Lake";
        values[25] = "Wht-Elfland 2";
        values[26] = "Wht-Gaia";
        values[27] = "Wht-Gaia 2";
        values[28] = "Wht-Onrac";
        values[29] = "Wht-Lefein";
        values[30] = "Blk-Coneria";
        values[31] = "Blk-Provoka";
        values[32] = "Blk-Elfland";
        values[33] = "Blk-Melmond";
        values[34] = "Blk-Crescent Lake";
        values[35] = "Blk-Elfland 2";
        values[36] = "Blk-Gaia";
        values[37] = "Blk-Gaia 2";
        values[38] = "Blk-Onrac";
        values[39] = "Blk-Lefein";
        values[40] = "Cnc-Coneria";
        values[41] = "Cnc-Elfland";
        values[42] = "Cnc-Crescent Lake";
        values[43] = "Cnc-Gaia";
        values[44] = "Cnc-Onrac";
        values[45] = "Cnc-Provoka";
        values[46] = "Cnc-1";
        values[47] = "Cnc-2";
        values[48] = "Cnc-3";
        values[49] = "Cnc-4";
        values[50] = "Inn-Coneria";
        values[51] = "Inn-Provoka";
        values[52] = "Inn-Elfland";
        values[53] = "Inn-Melmond";
        values[54] = "Inn-Crescent Lake";
        values[55] = "Inn-Gaia";
        values[56] = "Inn-Onrac";
        values[57] = "Inn-1";
        values[58] = "Inn-2";
        values[59] = "Inn-3";
        // The Itm block holds only nine entries, 60–68, and the final index 69 is the single
        // Caravan label.
        values[60] = "Itm-Coneria";
        values[61] = "Itm-Provoka";
        values[62] = "Itm-Elfland";
        values[63] = "Itm-Crescent Lake";
        values[64] = "Itm-Gaia";
        values[65] = "Itm-Onrac";
        values[66] = "Itm-1";
        values[67] = "Itm-2";
        values[68] = "Itm-3";
        values[69] = "Caravan";
        return result;
    }
}
