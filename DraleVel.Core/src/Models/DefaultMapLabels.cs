/*
 * Supplies the default display name of each local map. Each call builds a new list, so a caller
 * may rename entries in its copy without changing later defaults.
 */
using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// A label's position in the list is its map number, so inserting or removing a label shifts the
/// default name of every later map. The list holds 61 entries, for maps 0 to 60.
/// </summary>
public static class DefaultMapLabels
{
    /// <summary>
    /// One label per local map, indexed by map number 0-60 (MapCount).
    /// </summary>
    public static List<string> CreateDefaults() =>
    [
        "Coneria", "Pravoka", "Elfland", "Melmond", "Crescent Lake", "Gaia", "Onrac", "Lefein",
        "Coneria Castle 1F", "Elfland Castle", "Northwest Castle", "Castle of Ordeals 1F", "Temple of Fiends",
        "Earth Cave B1", "Gurgu Volcano B1", "Ice Cave B1", "Cardia", "Bahamut's Room B1", "Waterfall",
        "Dwarf Cave", "Matoya's Cave", "Sarda's Cave", "Marsh Cave B1", "Mirage Tower 1F", "Coneria Castle 2F",
        "Castle of Ordeals 2F", "Castle of Ordeals 3F", "Marsh Cave B2", "Marsh Cave B3", "Earth Cave B2",
        "Earth Cave B3", "Earth Cave B4", "Earth Cave B5", "Gurgu Volcano B2", "Gurgu Volcano B3",
        "Gurgu Volcano B4", "Gurgu Volcano B5", "Ice Cave B2", "Ice Cave B3", "Bahamut's Room B2",
        "Mirage Tower 2F", "Mirage Tower 3F", "Sea Shrine B5", "Sea Shrine B4", "Sea Shrine B3",
        "Sea Shrine B2", "Sea Shrine B1", "Sky Palace 1F", "Sky Palace 2F", "Sky Palace 3F", "Sky Palace 4F",
        "Sky Palace 5F", "Temple of Fiends 1F", "Temple of Fiends 2F", "Temple of Fiends 3F",
        "Temple of Fiends 4F (Earth)", "Temple of Fiends 5F (Fire)", "Temple of Fiends 6F (Water)",
        "Temple of Fiends 7F (Air)", "Temple of Fiends 8F (Chaos)", "Titan's Tunnel",
    ];
}
