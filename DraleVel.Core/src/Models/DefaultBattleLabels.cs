using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded labels for battles (0x00–0x7F).
/// Code will use these defaults if the file is missing or fails to load.
/// </summary>
public static class DefaultBattleLabels
{
    /// <summary>
    /// Produces 128 labels with two uppercase hex digits. For example, index 10 gives "Battle: 0A"
    /// and index 127 gives "Battle: 7F".
    /// </summary>
    public static List<string> CreateDefaults() => [.. Enumerable.Range(0, 128).Select(i => $"Battle: {i:X2}")];
}
