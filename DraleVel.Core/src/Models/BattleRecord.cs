namespace DraleVel.Models;

/// <summary>
/// Represents a single encounter (battle) from BATTLE.
///
/// Re-used by both Monster1 (Form1) and Monster2 (Form2) editors, since
/// the binary record format and reading/writing logic are identical.
/// </summary>
public class BattleRecord
{
    /// <summary>Stored for round-trip verification only (1 = Form 1, 0 = Form 2).</summary>
    public int BattleType;

    /// <summary>Index 0–15 into the pattern table enum.</summary>
    public int PatternTableIndex;

    /// <summary>Palette for the battle's palette line 0.</summary>
    public byte Palette1;

    /// <summary>Palette for the battle's palette line 1.</summary>
    public byte Palette2;

    /// <summary>Surprise rate of the encounter.</summary>
    public byte SurpriseRate;

    /// <summary>Whether the party is unable to run from this battle.</summary>
    public bool NoRun;

    /// <summary>Picture assignment per monster slot (indexes 0–3).</summary>
    public int[] PicAssignment = new int[4];

    /// <summary>Palette assignment per monster slot (indexes 0–3).</summary>
    public bool[] PaletteAssignment = new bool[4];

    /// <summary>Enemy index per monster slot (indexes 0–3).</summary>
    public byte[] EnemyIndex = new byte[4];

    /// <summary>Form 1 slot quantity-min (0–255).</summary>
    public int[] Form1QtyMin = new int[4];

    /// <summary>Form 1 slot quantity-max (0–255).</summary>
    public int[] Form1QtyMax = new int[4];

    /// <summary>Form 2 slot quantity-min (0–255). Only indices 0–1 are read/written.</summary>
    public int[] Form2QtyMin = new int[2];

    /// <summary>Form 2 slot quantity-max (0–255). Only indices 0–1 are read/written.</summary>
    public int[] Form2QtyMax = new int[2];
}
