namespace DraleVel.Models;

/// <summary>
/// Represents a single character from BATTLECHAR.
///
/// BATTLECHAR layout (32 bytes total):
///   Bytes  0– 1 — Class name (2 ASCII chars, uppercase A–Z)
///   Byte      2 — Class ID (unique index per character, first 8 can designate items/spells)
///   Bytes  3– 4 — Starting HP (uint16 LE)
///   Bytes  5– 9 — Attributes: Str, Agi, Int, Vit, Luck (one byte each)
///   Bytes 10–13 — Weapon damage vs. enemy types (4 bytes as 32 flags)
///   Bytes 14–19 — Weapon attack profile (accuracy)
///   Bytes 20–22 — Class graphic index
///   Bytes 23–24 — Weapon specials
///   Bytes 25–26 — Weapon technical profit (critical hit %)
///   Byte      27 — Constant: $00
///   Bytes 28–29 — Proficiency vs. enemy types (4 bits per type)
///   Byte      30 — Constant: $FE
///   Byte      31 — Constant: $69
/// </summary>
public class ClassRecord
{
    /// <summary>The display name (trimmed ASCII).</summary>
    public required string Name { get; set; }

    /// <summary>Unique index of this character within BATTLECHAR (first 8 can designate items/spells).</summary>
    public int ClassIndex { get; set; }
    /// <summary>
    /// Kept separate from ClassIndex; per the layout above this is byte 2 as stored.
    /// </summary>
    public int ClassId { get; set; }
    /// <summary>
    /// Stored as uint16 LE, so only 0–65535 fits back in the record.
    /// </summary>
    public int StartingHp { get; set; }
    /// <summary>
    /// Str through Luck follow bytes 5–9 in order, one byte each, so each holds 0–255.
    /// </summary>
    public int Str { get; set; }
    public int Agi { get; set; }
    public int Int { get; set; }
    public int Vit { get; set; }
    public int Luck { get; set; }
    public int Damage { get; set; }
    public int Hit { get; set; }
    public int Evade { get; set; }
    public int MagDef { get; set; }
    public int HitPctUp { get; set; }
    public int MagDefUp { get; set; }
}
