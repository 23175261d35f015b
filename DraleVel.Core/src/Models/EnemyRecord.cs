/*
 * Holds one enemy's editable stats as mutable properties.
 */
namespace DraleVel.Models;

public class EnemyRecord
{
    public required string Name { get; set; }
    public int EnemyId { get; set; }
    public int Exp { get; set; }
    public int Gold { get; set; }
    public int Hp { get; set; }
    public int Morale { get; set; }
    /// <summary>
    /// Defaults to -1 when an initializer does not set it.
    /// </summary>
    public int AiIndex { get; set; } = -1;
    public int Agility { get; set; }
    public int Defense { get; set; }
    public int Hits { get; set; }
    public int HitPercent { get; set; }
    public int Strength { get; set; }
    public int Critical { get; set; }
    public byte Byte15 { get; set; }
    /// <summary>
    /// Each of the four flag arrays starts as eight false entries, and every new record gets its
    /// own arrays; the setters accept any array, so a length of eight is not enforced.
    /// </summary>
    public bool[] EffectivenessFlags { get; set; } = new bool[8];
    public bool[] CategoryFlags { get; set; } = new bool[8];
    public bool[] WeaknessFlags { get; set; } = new bool[8];
    public bool[] ResistFlags { get; set; } = new bool[8];
    public int MagicDefense { get; set; }
}
