using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the five misc-position coordinates as (Name, X, Y) records. The starting position is
/// stored offset by 7 on each axis, which is added back here and removed again by
/// OverworldMiscCoordinateWriter.
/// </summary>
public static class OverworldMiscCoordinateReader
{
    /// <summary>
    /// Same order as OffsetKeys here and in OverworldMiscCoordinateWriter. Index 0 must stay the
    /// starting position, because of the offset of 7.
    /// </summary>
    private static readonly string[] Names =
    [
        "Starting Position",
        "Ship",
        "Airship",
        "Bridge",
        "Canal"
    ];

    private static readonly string[] OffsetKeys =
    [
        nameof(RomOffset.CoordStartingOffset),
        nameof(RomOffset.CoordShipOffset),
        nameof(RomOffset.CoordAirshipOffset),
        nameof(RomOffset.CoordBridgeOffset),
        nameof(RomOffset.CoordCanalOffset)
    ];

    public static List<OverworldMiscCoordinate> ReadAll(byte[] rom, ProjectData data)
    {
        var result = new List<OverworldMiscCoordinate>(Names.Length);
        for (var i = 0; i < Names.Length; i++)
        {
            var offset = data.RomValues.GetOffset(OffsetKeys[i]);
            // Two consecutive bytes per record, X first.
            var x = rom[offset];
            var y = rom[offset + 1];

            // Starting position is stored 7 tiles off on each axis.
            if (i == 0)
            {
                // Byte arithmetic wraps: a stored 0x10 reads as 0x17, and a stored 250 reads as 1.
                x += 7;
                y += 7;
            }

            result.Add(new OverworldMiscCoordinate { Name = Names[i], X = x, Y = y });
        }

        return result;
    }
}
