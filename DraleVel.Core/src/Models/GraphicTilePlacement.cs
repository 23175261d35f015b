/*
 * Names a counted tile placement tied to one offset and save target.
 */
namespace DraleVel.Models;

public sealed record GraphicTilePlacement(string Name, string OffsetName, int Count, string SaveTarget);
