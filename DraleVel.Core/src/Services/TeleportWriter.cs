using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes the teleport list back to ROM, one record at a time — each
/// record knows its table and its slot within it.
/// </summary>
public static class TeleportWriter
{
	public static void WriteAll(
		Byte[] rom,
		IEnumerable<TeleportRecord> teleports,
		ProjectData data
	)
	{
		foreach (var teleport in teleports)
		{
			// These keys must match TeleportReader.Tables, or a record lands in another table.
			var (countKey, offsetKey) = teleport.Kind switch
			{
				TeleportKind.FromOverworld =>
					("OnTeleportCount", "OnTeleportOffset"),
				TeleportKind.BetweenStandardMaps =>
					("NnTeleportCount", "NnTeleportOffset"),
				_ => ("NoTeleportCount", "NoTeleportOffset")
			};
			var count = data.RomValues.GetCount(countKey);
			var offset = data.RomValues.GetOffset(offsetKey);
			// A slot outside its table is skipped silently rather than written past the table.
			if (teleport.IndexInKind < 0 || teleport.IndexInKind >= count)
				continue;

			// X, Y and destination are cut to one byte.
			rom[offset + teleport.IndexInKind] = (Byte)teleport.X;
			rom[offset + count + teleport.IndexInKind] = (Byte)teleport.Y;
			if (teleport.HasDestinationMap)
				rom[offset + (count << 1) + teleport.IndexInKind] =
					(Byte)teleport.DestinationMapIndex;
		}
	}
}
