/*
 * Builds nine separate zero-filled byte lists of 128 entries each; each inner list is its own
 * instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

public static class DefaultTintTiles
{
    public static List<List<byte>> CreateDefaults() =>
        Enumerable.Range(0, 9)
            .Select(_ => Enumerable.Repeat((byte)0, 128).ToList())
            .ToList();
}
