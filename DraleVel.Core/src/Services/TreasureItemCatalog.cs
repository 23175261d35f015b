using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Lookup values for the Treasures editor's Item combo: Items,
/// Weapons, Armor, Gold, and Spells laid out as one list, in that
/// order.
/// </summary>
public static class TreasureItemCatalog
{
	public static List<String> BuildNames(Byte[] rom, ProjectData data)
	{
		var names = new List<String>();
		// Combo positions follow this append order, so reordering the calls shifts every item's
		// index.
		names.AddRange(RomText.GetItemNames(rom, data, 0));
		names.AddRange(RomText.GetWeaponNames(rom, data, 0));
		names.AddRange(RomText.GetArmorNames(rom, data, 0));
		names.AddRange(RomText.GetGoldNames(rom, data, 0));
		names.AddRange(RomText.GetSpellNames(rom, data, 0));
		return names;
	}
}
