/*
 * Describes one teleport of a given kind and index, with its X/Y position and destination map.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class TeleportRecord
    {
        public required TeleportKind Kind { get; init; }
        public required int IndexInKind { get; init; }
        public required string Name { get; init; }
        public int X { get; set; }
        public int Y { get; set; }
        public int DestinationMapIndex { get; set; }

        /// <summary>
        /// For ToOverworld, DestinationMapIndex has no destination map to refer to.
        /// </summary>
        public bool HasDestinationMap => Kind != TeleportKind.ToOverworld;
    }
}
