/*
 * Builds a new list of named RAM addresses, each wrapped by the private Value helper into a
 * RamValue carrying its name, display name, address, description and reserved flag. The first four
 * entries are base addresses marked reserved. The rest are range bounds for the orb and consumable
 * blocks, plus one address per individual flag or item. Every call returns a separate list.
 */
using DraleVel.Types;

namespace DraleVel.Models;

/// <summary>
/// RAM validation / inventory addresses, using descriptive names.
/// </summary>
public static class DefaultRamValues
{
    public static List<RamValue> CreateDefaults()
    {
        // The collection expression targets the List<RamValue> return type, so it yields a new
        // list. The range pairs line up with the single entries: item_orb_start 0x6032 to
        // item_orb_last 0x6035 spans orb_fire through orb_earth, and item_qty_start 0x6036 to
        // item_qty_last 0x603B spans item_tent through item_soft. item_stop is 0x603C, one past
        // item_last.
        return
        [
            Value("unsram", 0x6000, "Base address of non-save (work) RAM", reserved: true),
            Value("bridgescene", 0x6016, "Address of bridge scene flag", reserved: true),
            Value("gold", 0x601C, "Base address of gold count", reserved: true),
            Value("items", 0x6020, "Base address of items", reserved: true),
            Value("item_orb_start", 0x6032, "Base address of the Orb items"),
            Value("item_orb_last", 0x6035, "Address of the last Orb item"),
            Value("item_qty_start", 0x6036, "Base address of the first consumable item"),
            Value("item_qty_last", 0x603B, "Address of the last consumable item"),
            Value("item_last", 0x603B, "Address of the last valid item"),
            Value("item_stop", 0x603C, "Address after the last valid item address"),
            Value("ship_vis", 0x6000, "Address of ship visibility flag", displayName: "Ship"),
            Value("airship_vis", 0x6004, "Address of airship visibility flag", displayName: "Airship"),
            Value("bridge_vis", 0x6008, "Address of bridge visibility flag", displayName: "Bridge"),
            Value("canal_vis", 0x600C, "Address of canal visibility flag", displayName: "Canal"),
            Value("has_canoe", 0x6012, "Address of canoe availablity flag", displayName: "Has Canoe"),
            Value("item_lute", 0x6021, "Lute", displayName: "Lute"),
            Value("item_crown", 0x6022, "Crown"),
            Value("item_crystal", 0x6023, "Matoya's Crystal"),
            Value("item_herb", 0x6024, "Herb to wake the Elf Prince", displayName: "Herb"),
            Value("item_mystickey", 0x6025, "Mystic Key"),
            Value("item_tnt", 0x6026, "TNT"),
            Value("item_adamant", 0x6027, "Adamant"),
            Value("item_slab", 0x6028, "Lefeinish Slab"),
            Value("item_ruby", 0x6029, "Ruby"),
            Value("item_rod", 0x602A, "Sarda's Rod"),
            Value("item_floater", 0x602B, "Floater (aka Levistone)"),
            Value("item_chime", 0x602C, "Lefeinish Chime"),
            Value("item_tail", 0x602D, "Rat's Tail"),
            Value("item_cube", 0x602E, "Transport Cube"),
            Value("item_bottle", 0x602F, "Fairy Bottle"),
            Value("item_oxyale", 0x6030, "Oxyale"),
            Value("item_canoe", 0x6031, "Canoe (shows up on the item screen)", displayName: "Canoe (item)"),
            Value("orb_fire", 0x6032, "Fire Orb"),
            Value("orb_water", 0x6033, "Water Orb"),
            Value("orb_air", 0x6034, "Sky Orb"),
            Value("orb_earth", 0x6035, "Earth Orb"),
            Value("item_tent", 0x6036, "Tent count", displayName: "Tent"),
            Value("item_cabin", 0x6037, "Cabin count", displayName: "Cabin"),
            Value("item_house", 0x6038, "House count", displayName: "House"),
            Value("item_heal", 0x6039, "Heal potion count", displayName: "Heal Potion"),
            Value("item_pure", 0x603A, "Pure potion count", displayName: "Pure Potion"),
            Value("item_soft", 0x603B, "Soft potion count", displayName: "Soft Potion")
        ];
    }

    /// <summary>
    /// An omitted displayName falls back to the internal name, so item_crown is shown as
    /// "item_crown" while item_lute, given "Lute", is shown as Lute. reserved defaults to false, so
    /// only entries that pass true are flagged.
    /// </summary>
    private static RamValue Value(string name, int address, string desc, bool reserved = false, string? displayName = null)
    {
        // The address is stored in the Value property, and entries may share one: unsram and
        // ship_vis both use 0x6000.
        return new RamValue
        {
            Name = name,
            DisplayName = displayName ?? name,
            Value = address,
            Description = desc,
            Reserved = reserved
        };
    }
}
