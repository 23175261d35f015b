/*
 * Builds a new eight-entry list of enemy category names, indexed 0 to 7, filling a pre-sized list
 * through a span, so each index must be set or it stays null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded defaults for the 8 enemy category names.
/// </summary>
public static class DefaultEnemyCategories
{
    public static List<string> CreateDefaults()
    {
        List<string> list = new(8);
        CollectionsMarshal.SetCount(list, 8);
        Span<string> span = CollectionsMarshal.AsSpan(list);

        span[0] = "Special";
        span[1] = "Dragon";
        span[2] = "Giant";
        span[3] = "Undead";
        span[4] = "Were";
        span[5] = "Water";
        span[6] = "Mage";
        span[7] = "Regenerative";

        return list;
    }
}
