namespace DraleVel.Models
{
    /// <summary>
    /// What a local-map tile does: its flags and, for each kind, the index its value byte gives.
    /// </summary>
    public class LocalTileDataRecord
    {
        public bool Move { get; set; }
        public bool Fight { get; set; }
        public bool Teleport { get; set; }
        public bool Warp { get; set; }
        public bool Shop { get; set; }
        public bool Tc { get; set; }
        public bool Special { get; set; }
        public int TextIndex { get; set; }
        public int FightIndex { get; set; }
        public int TeleportIndex { get; set; }
        public int ShopIndex { get; set; }
        public int TcIndex { get; set; }
        public int SpecialIndex { get; set; }
    }
}
