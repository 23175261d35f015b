using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded labels for text blocks (0x00-0xFF).
/// Code will use these defaults if the file is missing or fails to load.
/// </summary>
public static class DefaultDialogueTextLabels
{
    /// <summary>
    /// Produces 256 labels. For example, index 255 gives "Text: FF", and X2 pads index 5 to "05".
    /// </summary>
    public static List<string> CreateDefaults() => [.. Enumerable.Range(0, 256).Select(i => $"Text: {i:X2}")];
}
