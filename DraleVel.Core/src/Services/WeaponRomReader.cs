using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads weapons straight out of ROM, as edit models in table order.
/// Each weapon lives across several tables — stats block, use
/// permissions, price — all keyed by the weapon's index, plus a name
/// in RomText. A weapon record is 8 bytes: hit percent, damage,
/// critical, spell index, elements, enemy categories, graphic id,
/// palette id.
/// </summary>
public static class WeaponRomReader
{
	public static List<WeaponRecord> ReadAll(Byte[] rom, ProjectData data)
	{
		var names = RomText.GetWeaponNames(rom, data, 0);
		var count = data.RomValues.GetCount("WeaponCount");
		var weapons = new List<WeaponRecord>(count);
		for (var i = 0; i < count; i++)
		{
			var weapon = WeaponRomReader.Read(rom, i, data);
			// Weapons beyond the name list get the placeholder "<error>" instead of throwing.
			weapon.Name = i < names.Count ? names[i] : "<error>";
			weapons.Add(weapon);
		}

		return weapons;
	}

	public static WeaponRecord Read(
		Byte[] rom, Int32 index, ProjectData data
	)
	{
		// The stride comes from WeaponDataBytes, but fields are read at +0 to +7, so it must be at
		// least 8.
		var dataOffset = data.RomValues.GetOffset("WeaponDataOffset")
			+ index * data.RomValues.GetCount("WeaponDataBytes");
		// Permissions and prices are two-byte little-endian words; weapon 3's entry sits 6 bytes
		// past its table start.
		var permsOffset = data.RomValues.GetOffset("WeaponPermsOffset")
			+ index * sizeof(UInt16);
		var priceOffset = data.RomValues.GetOffset("WeaponPriceOffset")
			+ index * sizeof(UInt16);
		var elementsByte = rom[dataOffset + 4];
		var enemiesByte = rom[dataOffset + 5];
		var permsValue = RomBinary.GetLittleEndianWord(rom, permsOffset);

		// Raw byte values are kept alongside the decoded flags.
		return new WeaponRecord
		{
			Name = String.Empty,
			Damage = rom[dataOffset + 1],
			HitPercent = rom[dataOffset],
			Crit = rom[dataOffset + 2],
			Spell = rom[dataOffset + 3],
			Price = RomBinary.GetLittleEndianWord(rom, priceOffset),
			Elements = RomBinary.GetByteFlags(elementsByte),
			EnemyCategories = RomBinary.GetByteFlags(enemiesByte),
			Users = RomBinary.ValueToPermissionFlags(permsValue),
			ElementsValue = elementsByte,
			EnemyCategoriesValue = enemiesByte,
			PermsValue = permsValue,
			GraphicId = rom[dataOffset + 6],
			PaletteId = rom[dataOffset + 7],
			WeaponId = index
		};
	}
}
