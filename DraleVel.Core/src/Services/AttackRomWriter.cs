using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes special attacks back, the inverse of AttackRomReader. Names, graphic and palette bytes
/// are left as they are.
/// </summary>
public static class AttackRomWriter
{
	public static void WriteAll(Byte[] rom, List<AttackRecord> attacks, ProjectData data)
	{
		foreach (var attack in attacks)
			AttackRomWriter.Write(rom, attack, data);
	}

	public static void Write(Byte[] rom, AttackRecord attack, ProjectData data)
	{
		var offset = data.RomValues.GetOffset("AttackOffset")
			+ attack.AttackId * data.RomValues.GetCount("AttackBytes");

		rom[offset] = (Byte)attack.Accuracy;
		rom[offset + 1] = attack.IsAilmentEffect ? RomBinary.SetByteFlags(attack.Ailments) : (Byte)attack.Damage;
		rom[offset + 2] = RomBinary.SetByteFlags(attack.Elements);
		rom[offset + 3] = attack.TargetsWholeParty ? AttackRomReader.WholePartyTarget : AttackRomReader.OneTarget;
		// Switching an attack to or from an ailment effect changes its effect type; otherwise the
		// type read from ROM is kept.
		rom[offset + 4] = attack.IsAilmentEffect
			? AttackRomReader.AilmentEffectType
			: attack.TypeRawValue == AttackRomReader.AilmentEffectType ? (Byte)0x01 : attack.TypeRawValue;
	}
}
