using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes AI scripts back, the inverse of AiRomReader. The terminator bytes are left as they are.
/// </summary>
public static class AiRomWriter
{
	public static void WriteAll(Byte[] rom, List<AiRecord> records, ProjectData data)
	{
		foreach (var record in records)
			AiRomWriter.Write(rom, record, data);
	}

	public static void Write(Byte[] rom, AiRecord record, ProjectData data)
	{
		var offset = data.RomValues.GetOffset("AiOffset") + record.AiId * data.RomValues.GetCount("AiBytes");
		rom[offset] = (Byte)record.MagicRate;
		rom[offset + 1] = (Byte)record.AbilityRate;
		for (var i = 0; i < record.Magic.Length; i++)
			rom[offset + AiRomReader.MagicStart + i] = (Byte)record.Magic[i];
		for (var i = 0; i < record.Ability.Length; i++)
			rom[offset + AiRomReader.AbilityStart + i] = (Byte)record.Ability[i];
	}
}
