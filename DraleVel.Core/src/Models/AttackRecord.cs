namespace DraleVel.Models;

/// <summary>
/// Represents a single Special Attack from the separate enemy attack data file.
///
/// Attack layout (32 bytes total):
///  Byte 0    — Accuracy scale factor (0–255, 255 = always hit, 0 = never hit)
///    Byte 1    — Bits 0–6 = Base damage; Bit 7 = Attack Multiplier (halve / halve again)
///    Byte 2    — Bits 0–2 = Type; Bit 3 = Uses Set (drink/weaponskill items); Bit 7 = Targets Whole Party
///  Byte 3    — Bit 7 = Triple Chance
///  Bytes 4–5 — Elemental Target flags
///  Bytes 6–7 — Ailments it inflicts
///  Bytes 8–15  — Special status target flags
///  Bytes 16–31 — Name (ASCII)
/// </summary>
public class AttackRecord
{
    /// <summary>The display name of the attack (from bytes 16–31).</summary>
    public required string Name { get; set; }

    /// <summary>The ID used when this attack is executed.</summary>
    public int AttackId { get; set; }

    /// <summary>Hit-chance scale factor (byte 0; 255 = always hit, 0 = never hit).</summary>
    public int Accuracy { get; set; }

    /// <summary>
    /// If <c>true</c>, this Special Attack always targets the whole party.
    /// Used only when <see cref="IsAilmentEffect"/> is <c>false</c>.
    /// </summary>
    public bool TargetsWholeParty { get; set; }

    /// <summary>
    /// If <c>true</c>, this Special Attack delivers an ailment to its target. As a result,
    /// the normal flow of attack resolution is skipped, the <see cref="Damage"/>, <see cref="TargetsWholeParty"/>,
    /// <see cref="Elements"/>, and <see cref="Ailments"/> fields for this attack are ignored.
    /// </summary>
    public bool IsAilmentEffect { get; set; }

    /// <summary>Base damage (bits 0–6 of byte 1).</summary>
    public int Damage { get; set; }

    /// <summary>Raw type byte value.</summary>
    public byte TypeRawValue { get; set; }

    /// <summary>8-element bool array mapping to ElS1 flags from bytes 4–5.</summary>
    public bool[] Elements { get; set; } = new bool[8];

    /// <summary>8-element bool array mapping to special status target flags from bytes 8–15.</summary>
    public bool[] Ailments { get; set; } = new bool[8];
}
