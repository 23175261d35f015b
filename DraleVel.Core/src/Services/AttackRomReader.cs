using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the enemies' special attacks. They share the magic formula layout (AttackBytes per
/// attack): accuracy, effect byte, elements, target, effect type, graphic, palette. For an
/// ailment effect (effect type 3) the effect byte holds the ailments; otherwise it is the damage.
/// </summary>
public static class AttackRomReader
{
	/// <summary>The effect type that inflicts ailments (MagicEffectTypes "Inflict Status").</summary>
	internal const Byte AilmentEffectType = 0x03;
	/// <summary>Target byte for the whole party; any other value is read as one target.</summary>
	internal const Byte WholePartyTarget = 0x01;
	internal const Byte OneTarget = 0x02;

	public static List<AttackRecord> ReadAll(Byte[] rom, ProjectData data)
	{
		var names = RomText.GetAttackNames(rom, data, 0);
		var count = data.RomValues.GetCount("AttackCount");
		var attacks = new List<AttackRecord>(count);
		for (var i = 0; i < count; i++)
		{
			var attack = AttackRomReader.Read(rom, i, data);
			attack.Name = i < names.Count ? names[i] : "<error>";
			attacks.Add(attack);
		}

		return attacks;
	}

	public static AttackRecord Read(Byte[] rom, Int32 index, ProjectData data)
	{
		var offset = data.RomValues.GetOffset("AttackOffset")
			+ index * data.RomValues.GetCount("AttackBytes");
		var effectType = rom[offset + 4];
		var isAilment = effectType == AilmentEffectType;

		return new AttackRecord
		{
			Name = String.Empty,
			AttackId = index,
			Accuracy = rom[offset],
			Damage = isAilment ? 0 : rom[offset + 1],
			Ailments = isAilment ? RomBinary.GetByteFlags(rom[offset + 1]) : new bool[8],
			Elements = RomBinary.GetByteFlags(rom[offset + 2]),
			TargetsWholeParty = rom[offset + 3] == WholePartyTarget,
			IsAilmentEffect = isAilment,
			TypeRawValue = effectType
		};
	}
}
