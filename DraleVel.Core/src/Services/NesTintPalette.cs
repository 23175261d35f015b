using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds tinted copies of the NES palette. Row 0 is always the plain palette and rows 1-8 the
/// candidate tints.
/// </summary>
public static class NesTintPalette
{
    /// <summary>Per-channel directions (red, green, blue) for rows 1-8: true brightens the
    /// channel, false darkens it.</summary>
    private static readonly bool[][] TintDirections =
    [
        [false, false, false],
        [false, false, true],
        [false, true, false],
        [true, false, false],
        [false, true, true],
        [true, false, true],
        [true, true, false],
        [true, true, true],
    ];

    /// <summary>The tint variant for a tileset row, or the project's own when the row has none.</summary>
    public static byte GetTintVariant(ProjectData data, int row) =>
        row < 0 || row >= data.TilesetTintVariants.Count
            ? data.TintVariant
            : data.TilesetTintVariants[row];

    /// <summary>Row 0 is the plain palette; rows 1-8 shift every colour channel by the variant
    /// amount, up or down according to the row's tint direction.</summary>
    public static uint[][] Build(byte tintVariant)
    {
        // Nine rows: the plain palette plus one row per entry of TintDirections.
        var palettes = new uint[9][];
        palettes[0] = NesPalette.Colors;
        for (int t = 1; t < 9; t++)
        {
            bool[] d = TintDirections[t - 1];
            var shifted = new uint[NesPalette.Colors.Length];
            for (int i = 0; i < NesPalette.Colors.Length; i++)
            {
                uint c = NesPalette.Colors[i];
                // Colours are read as 0xRRGGBB. Anything above bit 23 is dropped from the tinted
                // copies.
                uint r = ShiftChannel(c >> 16 & 0xFF, tintVariant, d[0]);
                uint g = ShiftChannel(c >> 8 & 0xFF, tintVariant, d[1]);
                uint b = ShiftChannel(c & 0xFF, tintVariant, d[2]);
                shifted[i] = r << 16 | g << 8 | b;
            }
            palettes[t] = shifted;
        }
        return palettes;
    }

    /// <summary>
    /// Clamped to 0-255. With amount 20, 250 brightens to 255 and 10 darkens to 0.
    /// </summary>
    private static uint ShiftChannel(uint value, byte amount, bool increase) =>
        increase ? (uint)Math.Min(255, value + amount) : (uint)Math.Max(0, (int)value - amount);

    /// <summary>
    /// Index 0 is the plain row. Names 1-8 follow the order of TintDirections, so a name's index is
    /// its palette row.
    /// </summary>
    public static readonly IReadOnlyList<string> VariantNames =
        ["None", "Black", "Blue", "Green", "Red", "Blue-Green", "Purple", "Yellow", "White"];

    public const int OverworldRow = 0;
}
