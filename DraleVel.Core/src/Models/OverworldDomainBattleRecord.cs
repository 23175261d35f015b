/*
 * Holds encounter data for one domain at DomainX/DomainY, with three arrays each preallocated to
 * eight slots.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class OverworldDomainBattleRecord
    {
        public int DomainX { get; set; }
        public int DomainY { get; set; }
        public int[] BattleIds { get; set; } = new int[8];
        public bool[] FormationFlags { get; set; } = new bool[8];
        public int[] Probabilities { get; set; } = new int[8];
    }
}
