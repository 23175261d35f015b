/*
 * Holds one overworld tile's properties: special action, dock, forest and teleport flags, teleport
 * destination, fight type and backdrop.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class OverworldTileRecord
    {
        public int TileId { get; set; }
        public int SpecialAction { get; set; }
        public bool Dock { get; set; }
        public bool Forest { get; set; }
        public bool Teleport { get; set; }
        public int TeleportDestination { get; set; }
        public int FightType { get; set; }
        public int BackdropIndex { get; set; }
        /// <summary>
        /// Preallocated with four movement flags.
        /// </summary>
        public bool[] Movement { get; set; } = new bool[4];
    }
}
