/*
 * Builds a fresh list that repeats the given tint variant byte RowCount times, which is nine.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

public static class DefaultTilesetTintVariants
{
    public const int RowCount = 9;

    public static List<byte> CreateDefaults(byte tintVariant) =>
        Enumerable.Repeat(tintVariant, RowCount).ToList();
}
