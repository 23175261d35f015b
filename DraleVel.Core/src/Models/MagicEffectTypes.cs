namespace DraleVel.Models;

/// <summary>A value of a magic formula byte and its display label.</summary>
public readonly record struct MagicEffectOption(int Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// The effect types (formula byte 4) and targets (byte 3) of a magic formula, and how byte 1 is
/// read for each effect type.
/// </summary>
public static class MagicEffectTypes
{
    public static readonly MagicEffectOption[] All =
    [
        new(0x00, "None"),
        new(0x01, "Damage"),
        new(0x02, "Damage Undead"),
        new(0x03, "Inflict Status"),
        new(0x04, "Slow"),
        new(0x05, "Frighten"),
        new(0x06, "Restore HP"),
        new(0x07, "Restore All HP"),
        new(0x08, "Cure Status"),
        new(0x09, "Raise Defense"),
        new(0x0A, "Resist Element"),
        new(0x0B, "Unused"),
        new(0x0C, "Double Hits"),
        new(0x0D, "Raise Attack"),
        new(0x0E, "Lower Evasion"),
        new(0x0F, "Restore All HP, Cure All"),
        new(0x10, "Raise Evasion"),
        new(0x11, "Remove Resistance"),
        new(0x12, "Inflict Status if HP < 300"),
    ];

    public static readonly MagicEffectOption[] Targets =
    [
        new(0x01, "All Enemies"),
        new(0x02, "One Enemy"),
        new(0x04, "Caster"),
        new(0x08, "All Allies"),
        new(0x10, "One Ally"),
    ];

    public static readonly string[] ElementLabels = FF1Elements.DefaultElements;

    /// <summary>
    /// How formula byte 1 is read: 0 as a damage/effect value, 1 as ailments inflicted, 2 as
    /// ailments cured, 3 as elements.
    /// </summary>
    public static int UsesChecks(int effectType) => effectType switch
    {
        0x03 or 0x12 => 1,
        0x08 => 2,
        0x0A or 0x11 => 3,
        _ => 0,
    };
}
