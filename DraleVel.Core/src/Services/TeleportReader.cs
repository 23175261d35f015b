/*
 * Reads the three teleport tables from ROM into one flat list, in the order Tables lists them.
 * Each table stores every X byte, then every Y byte, then a run of map bytes that is read only for
 * records that report HasDestinationMap. Each run is count bytes long. Names come from the
 * project's label list for that table.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds the editable teleport list from ROM data: three tables,
/// each its own X section and Y section, each record named from the
/// project's label list for its section.
/// </summary>
public static class TeleportReader
{
	private static readonly (TeleportKind Kind, String CountKey, String OffsetKey)[]
		Tables =
	[
		(TeleportKind.FromOverworld, "OnTeleportCount", "OnTeleportOffset"),
		(
			TeleportKind.BetweenStandardMaps,
			"NnTeleportCount",
			"NnTeleportOffset"
		),
		(
			TeleportKind.ToOverworld,
			"NoTeleportCount",
			"NoTeleportOffset"
		)
	];

	public static List<TeleportRecord> ReadAll(
		Byte[] rom, ProjectData data
	)
	{
		var teleports = new List<TeleportRecord>();
		foreach (var tableInfo in TeleportReader.Tables)
		{
			var count = data.RomValues.GetCount(tableInfo.CountKey);
			var offset = data.RomValues.GetOffset(tableInfo.OffsetKey);
			var names = TeleportReader.NamesFor(tableInfo.Kind, data);

			for (var i = 0; i < count; i++)
			{
				// The name falls back to a hex index when the label list is short or the entry is
				// blank, e.g. slot 10 becomes Teleport 0A.
				var teleport = new TeleportRecord()
				{
					Kind = tableInfo.Kind,
					IndexInKind = i,
					Name = i < names.Count
						&& !String.IsNullOrWhiteSpace(names[i])
						? names[i]
						: $"Teleport {i:X2}",
					X = rom[offset + i],
					Y = rom[offset + count + i]
				};
				// The map byte sits two runs past the table start: with count 16 and i 3 it is at
				// offset + 35.
				if (teleport.HasDestinationMap)
					teleport.DestinationMapIndex =
						rom[offset + (count << 1) + i];
				teleports.Add(teleport);
			}
		}

		return teleports;
	}

	private static IReadOnlyList<String> NamesFor(
		TeleportKind kind,
		ProjectData data
	)
	{
		return kind switch
		{
			TeleportKind.FromOverworld => data.Labels.ONTeleport,
			TeleportKind.BetweenStandardMaps => data.Labels.NNTeleport,
			_ => data.Labels.NOTeleport
		};
	}
}
