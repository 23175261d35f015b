/*
 * Holds a named X/Y overworld coordinate; the name is fixed once set.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class OverworldMiscCoordinate
    {
        public required string Name { get; init; }
        public int X { get; set; }
        public int Y { get; set; }
    }
}
