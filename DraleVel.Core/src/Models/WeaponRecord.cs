/*
 * Holds one weapon's stats, its flag values and their unpacked bool arrays, and ids for its
 * graphic and palette.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class WeaponRecord
    {
        public required string Name { get; set; }
        public int Damage { get; set; }
        public int HitPercent { get; set; }
        public int Crit { get; set; }
        public int Spell { get; set; }
        public int Price { get; set; }
        public byte ElementsValue { get; set; }
        public byte EnemyCategoriesValue { get; set; }
        public int PermsValue { get; set; }
        public int GraphicId { get; set; }
        public int PaletteId { get; set; }
        public int WeaponId { get; set; }
        public bool[] Elements { get; set; } = new bool[8];
        public bool[] EnemyCategories { get; set; } = new bool[8];
        public bool[] Users { get; set; } = new bool[12];

        /// <summary>
        /// Zero or below yields -1; otherwise 0x80 is subtracted and the result shifted right by
        /// two, e.g. 0x88 → 8 &gt;&gt; 2 = 2.
        /// </summary>
        public int DecodedGraphicId => GraphicId <= 0 ? -1 : ((GraphicId - 0x80) >> 2);
        /// <summary>
        /// Subtracts 32, e.g. PaletteId 40 gives 8.
        /// </summary>
        public int DecodedPaletteId => PaletteId - 32;
    }
}
