using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads armor straight out of ROM, as edit models in table order. Like weapons, an armor lives
/// across several tables keyed by its index - a 4-byte stats block (evade, absorb, element
/// resistances, spell), use permissions and price words, and a type byte - plus a name in
/// RomText.
/// </summary>
public static class ArmorRomReader
{
	public static List<ArmorRecord> ReadAll(Byte[] rom, ProjectData data)
	{
		var names = RomText.GetArmorNames(rom, data, 0);
		var count = data.RomValues.GetCount("ArmorCount");
		var armors = new List<ArmorRecord>(count);
		for (var i = 0; i < count; i++)
		{
			var armor = ArmorRomReader.Read(rom, i, data);
			// Armor beyond the name list gets the placeholder "<error>", as weapons do.
			armor.Name = i < names.Count ? names[i] : "<error>";
			armors.Add(armor);
		}

		return armors;
	}

	public static ArmorRecord Read(Byte[] rom, Int32 index, ProjectData data)
	{
		var dataOffset = data.RomValues.GetOffset("ArmorDataOffset")
			+ index * data.RomValues.GetCount("ArmorDataBytes");
		var permsOffset = data.RomValues.GetOffset("ArmorPermsOffset") + index * sizeof(UInt16);
		var priceOffset = data.RomValues.GetOffset("ArmorPriceOffset") + index * sizeof(UInt16);
		var defenseByte = rom[dataOffset + 2];
		var permsValue = RomBinary.GetLittleEndianWord(rom, permsOffset);

		return new ArmorRecord
		{
			Name = String.Empty,
			Evade = rom[dataOffset],
			Absorb = rom[dataOffset + 1],
			Defense = RomBinary.GetByteFlags(defenseByte),
			DefenseValue = defenseByte,
			Spell = rom[dataOffset + 3],
			Price = RomBinary.GetLittleEndianWord(rom, priceOffset),
			Users = RomBinary.ValueToPermissionFlags(permsValue),
			PermsValue = permsValue,
			TypeValue = rom[data.RomValues.GetOffset("ArmorTypeOffset") + index],
			ArmorId = index
		};
	}
}
