using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// One level-up group: a list of per-level entries.
/// </summary>
public class ClassLevelUpGroup
{
    /// <summary>
    /// Numeric identifier of the group.
    /// </summary>
    public int GroupId { get; set; }

    /// <summary>Per-level data in storage order.</summary>
    public List<ClassLevelUpEntry> Levels { get; set; } = [];
}

/// <summary>
/// One level-up entry: six level-up flags and eight spell / charge flags.
/// </summary>
public class ClassLevelUpEntry
{
    /// <summary>
    /// Six level-up flags, in on-disk order.
    /// </summary>
    public bool[] SaivlFlags { get; set; } = new bool[6];

    /// <summary>
    /// Eight spell / charge flags, in on-disk order:
    ///
    /// <list type="bullet">
    ///   <item>CONST   byte 1 bit 0</item>
    ///   <item>AWARE   byte 1 bit 1</item>
    ///   <item>HEALER  byte 2 bit 4</item>
    ///   <item>SOFT    byte 2 bit 5</item>
    ///   <item>TEMPR   byte 2 bit 6</item>
    ///   <item>ZETA    byte 2 bit 7</item>
    ///   <item>ASDA AV byte 2 bit 1</item>
    ///   <item>VEIL    byte 2 bit 0</item>
    /// </list>
    /// </summary>
    public bool[] SpellFlags { get; set; } = new bool[8];
}
