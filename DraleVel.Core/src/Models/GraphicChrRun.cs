/*
 * Names one contiguous span of tiles: an offset name, a starting tile and a count.
 */
namespace DraleVel.Models;

public sealed record GraphicChrRun(string OffsetName, int TileCount)
{
    public int TileOffset { get; init; }
}
