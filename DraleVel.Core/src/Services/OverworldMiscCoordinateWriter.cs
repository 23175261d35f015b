using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes a small set of (Name, X, Y) overworld misc-coordinate records back into a ROM byte
/// array - only the two bytes per record ever change.
/// </summary>
public static class OverworldMiscCoordinateWriter
{
    private static readonly string[] OffsetKeys =
    [
        nameof(RomOffset.CoordStartingOffset),
        nameof(RomOffset.CoordShipOffset),
        nameof(RomOffset.CoordAirshipOffset),
        nameof(RomOffset.CoordBridgeOffset),
        nameof(RomOffset.CoordCanalOffset)
    ];

    public static void WriteAll(
        byte[] rom,
        IReadOnlyList<OverworldMiscCoordinate> coords,
        ProjectData data)
    {
        // Records beyond the five known keys are ignored. With fewer records, the remaining ROM
        // bytes are left unchanged. Records are matched by position, not by Name.
        for (var i = 0; i < coords.Count && i < OffsetKeys.Length; i++)
        {
            var offset = data.RomValues.GetOffset(OffsetKeys[i]);
            var x = coords[i].X;
            var y = coords[i].Y;

            // Same (-7,-7) starting-position offset that OverworldMiscCoordinateReader adds back.
            if (i == 0)
            {
                x -= 7;
                y -= 7;
            }

            // Only the low byte is kept. For example, a starting X of 3 becomes -4 and is stored
            // as 252, which the reader turns back into 3.
            rom[offset] = (byte)x;
            rom[offset + 1] = (byte)y;
        }
    }
}
