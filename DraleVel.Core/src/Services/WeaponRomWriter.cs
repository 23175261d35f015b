/*
 * Writes each weapon's eight-byte stats record, its price word and its permission word back to the
 * ROM tables. All three offsets come from the record's WeaponId rather than its position in the
 * list.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes weapons back into ROM. Names are not written.
/// </summary>
public static class WeaponRomWriter
{
	public static void WriteAll(
		Byte[] rom, List<WeaponRecord> weapons, ProjectData data
	)
	{
		foreach (var weapon in weapons)
			WeaponRomWriter.Write(rom, weapon, data);
	}

	public static void Write(
		Byte[] rom, WeaponRecord weapon, ProjectData data
	)
	{
		var index = weapon.WeaponId;
		var dataOffset = data.RomValues.GetOffset("WeaponDataOffset")
			+ index * data.RomValues.GetCount("WeaponDataBytes");
		var permsOffset = data.RomValues.GetOffset("WeaponPermsOffset")
			+ index * sizeof(UInt16);
		var priceOffset = data.RomValues.GetOffset("WeaponPriceOffset")
			+ index * sizeof(UInt16);

		// The cast keeps only the stat's low byte, so a damage of 300 is stored as 44.
		rom[dataOffset + 1] = (Byte)weapon.Damage;
		rom[dataOffset] = (Byte)weapon.HitPercent;
		rom[dataOffset + 2] = (Byte)weapon.Crit;
		rom[dataOffset + 3] = (Byte)weapon.Spell;
		// These two bytes are rebuilt from the flag lists, so ElementsValue and
		// EnemyCategoriesValue are never what gets written.
		rom[dataOffset + 4] = RomBinary.SetByteFlags(weapon.Elements);
		rom[dataOffset + 5] = RomBinary.SetByteFlags(weapon.EnemyCategories);
		rom[dataOffset + 6] = (Byte)weapon.GraphicId;
		rom[dataOffset + 7] = (Byte)weapon.PaletteId;
		RomBinary.SetLittleEndianWord(
			rom,
			priceOffset,
			weapon.Price
		);
		RomBinary.SetLittleEndianWord(
			rom,
			permsOffset,
			RomBinary.PermissionFlagsToValue(weapon.Users)
		);
	}
}
