/*
 * Builds a new list of eight default tileset label strings, indexed 0 to 7. SetCount sizes the
 * list and a span over its backing array fills it, so every slot is set before the list is
 * returned.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

public static class DefaultTilesetLabels
{
    public static List<string> CreateDefaults()
    {
        List<string> tileSetLabels = new(8);
        CollectionsMarshal.SetCount(tileSetLabels, 8);
        var destTileSetLabels = CollectionsMarshal.AsSpan(tileSetLabels);

        destTileSetLabels[0] = "Town";
        destTileSetLabels[1] = "Castle";
        destTileSetLabels[2] = "Earth Cave";
        destTileSetLabels[3] = "Ice Cave";
        destTileSetLabels[4] = "Tower";
        destTileSetLabels[5] = "Shrine";
        destTileSetLabels[6] = "Sky Castle";
        destTileSetLabels[7] = "ToF";

        return tileSetLabels;
    }
}
