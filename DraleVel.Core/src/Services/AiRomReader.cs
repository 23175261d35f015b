using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the enemy AI scripts. Each is AiBytes long: magic rate, ability rate, eight magic slots,
/// a terminator byte, four ability slots and a closing terminator.
/// </summary>
public static class AiRomReader
{
	internal const Int32 MagicStart = 2;
	internal const Int32 AbilityStart = 11;

	public static List<AiRecord> ReadAll(Byte[] rom, ProjectData data)
	{
		var count = data.RomValues.GetCount("AiCount");
		var records = new List<AiRecord>(count);
		for (var i = 0; i < count; i++)
			records.Add(AiRomReader.Read(rom, i, data));
		return records;
	}

	public static AiRecord Read(Byte[] rom, Int32 index, ProjectData data)
	{
		var offset = data.RomValues.GetOffset("AiOffset") + index * data.RomValues.GetCount("AiBytes");
		var record = new AiRecord
		{
			AiId = index,
			MagicRate = rom[offset],
			AbilityRate = rom[offset + 1]
		};
		for (var i = 0; i < record.Magic.Length; i++)
			record.Magic[i] = rom[offset + MagicStart + i];
		for (var i = 0; i < record.Ability.Length; i++)
			record.Ability[i] = rom[offset + AbilityStart + i];
		return record;
	}
}
