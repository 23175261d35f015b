namespace DraleVel.Models
{
    /// <summary>The 16 character slots of one local map, one array entry per slot.</summary>
    public class LocalMapSpriteRecord
    {
        public int[] Value { get; set; } = new int[16];
        public int[] X { get; set; } = new int[16];
        public int[] Y { get; set; } = new int[16];
        public bool[] InRoom { get; set; } = new bool[16];
        public bool[] StandStill { get; set; } = new bool[16];
    }
}
