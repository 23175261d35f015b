namespace DraleVel.Models
{
    /// <summary>
    /// One entry of the magic formula table (spells first, then potions) with the spell-only price,
    /// battle message and learned-by permissions. Byte 1 is either EffectFlags or Damage, as
    /// MagicEffectTypes.UsesChecks says.
    /// </summary>
    public class MagicRecord
    {
        public required string Name { get; set; }
        public int MagicId { get; set; }
        public bool IsPotion { get; set; }
        public int Accuracy { get; set; }
        public int Damage { get; set; }
        public bool[] EffectFlags { get; set; } = new bool[8];
        public bool[] Elements { get; set; } = new bool[8];
        public int Target { get; set; }
        public int EffectType { get; set; }
        public int GraphicIndex { get; set; }
        public int PaletteIndex { get; set; }
        public int Byte7 { get; set; }
        public int Price { get; set; }
        public int BattleMessageIndex { get; set; }
        public bool[] LearnedBy { get; set; } = new bool[12];
    }
}
