namespace DraleVel.Models;

/// <summary>
/// Represents a single armor piece from DATA.
///
/// DATA armor layout (46 bytes total):
///   Byte 0    — Evasion (AC). LOGIC.ASM treats lower =&gt; better in the recalc loop.
///   Bytes 1-8 — equippability flags (bit 0 = first listed class … bit 11 = last)
///   Bytes 9-12 — damage vs. enemy types (4 bytes, 32 flags)
///   Bytes 13-18 — weapon attack profile / accuracy (not affected by this tool)
///   Bytes 19-21 — graphic + spell reference (not affected by this tool)
///   Bytes 22-23 — weapon specials (not affected by this tool)
///   Bytes 24-25 — absorb calculation modifier (not shown per design)
///   Bytes 26-27 — price in gil (uint16 LE)
///   Byte  28    — weapon type (matches weapon 12-bit signature byte 1)
///   Byte  29    — armor / weapon flag (0x00 = armor, 0x80 = weapon)
///   Bytes 30-45 — names (not affected; part of DTE bank)
/// </summary>
public class ArmorRecord
{
    /// <summary>The display name of the armor.</summary>
    public required string Name { get; set; }

    /// <summary>Armor absorb value (DATA bytes 24-25, hidden from editor UI but round-tripped on save).</summary>
    public int Absorb { get; set; }

    /// <summary>Evasion value (DATA byte 0, displayed UNSIGNED). LOGIC.ASM treats LOWER as BETTER in the recalc loop (cmp + bcs selects min).</summary>
    public int Evade { get; set; }

    /// <summary>Spell cast value.</summary>
    public int Spell { get; set; }

    /// <summary>Price in gil (bytes 26-27).</summary>
    public int Price { get; set; }

    /// <summary>Group the item belongs to. Matches the index of the entry.</summary>
    public int TypeValue { get; set; }

    /// <summary>8-element bool array mapping to DEFENSE flags: [0]=normal,[1]=xcaliber,[2]=repel,[3]=ninja,[4]=tree,[5]=floater,[6]=cockatrice,[7]=nonblockable.</summary>
    public bool[] Defense { get; set; } = new bool[8];

    /// <summary>Raw value of the DEFENSE flags as written in DATA layout.</summary>
    public byte DefenseValue { get; set; }

    /// <summary>12-element bool array mapping to PERMS flags: [0]=WHITE,[1]=BLACK,[2]=BARD,[3]=KNIGHT,[4]=MYSTIC,[5]=MONK,[6]=THIEF,[7]=MIXED,[8]=RED,[9]=II_ONLY,[10]=SORC_B,[11]=ROGUE_M.</summary>
    public bool[] Users { get; set; } = new bool[12];

    /// <summary>Raw 32-bit value of the PERMS nibbles (bytes 1-8) as written in DATA layout.</summary>
    public int PermsValue { get; set; }

    /// <summary>0x00 for armor, 0x80 for weapon (DATA byte 29).</summary>
    public byte TypeRawValue { get; set; }

    /// <summary>Armor ID, for identifying the armor.</summary>
    public int ArmorId { get; set; }
}
