using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes armor back into ROM, the inverse of ArmorRomReader. Names are not written.
/// </summary>
public static class ArmorRomWriter
{
	public static void WriteAll(Byte[] rom, List<ArmorRecord> armors, ProjectData data)
	{
		foreach (var armor in armors)
			ArmorRomWriter.Write(rom, armor, data);
	}

	public static void Write(Byte[] rom, ArmorRecord armor, ProjectData data)
	{
		// The slot comes from ArmorId, not list position.
		var index = armor.ArmorId;
		var dataOffset = data.RomValues.GetOffset("ArmorDataOffset")
			+ index * data.RomValues.GetCount("ArmorDataBytes");
		var permsOffset = data.RomValues.GetOffset("ArmorPermsOffset") + index * sizeof(UInt16);
		var priceOffset = data.RomValues.GetOffset("ArmorPriceOffset") + index * sizeof(UInt16);

		rom[dataOffset] = (Byte)armor.Evade;
		rom[dataOffset + 1] = (Byte)armor.Absorb;
		// Flags are re-encoded from the flag list; DefenseValue is not written.
		rom[dataOffset + 2] = RomBinary.SetByteFlags(armor.Defense);
		rom[dataOffset + 3] = (Byte)armor.Spell;
		rom[data.RomValues.GetOffset("ArmorTypeOffset") + index] = (Byte)armor.TypeValue;
		RomBinary.SetLittleEndianWord(rom, priceOffset, armor.Price);
		RomBinary.SetLittleEndianWord(rom, permsOffset, RomBinary.PermissionFlagsToValue(armor.Users));
	}
}
