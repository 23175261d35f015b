using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Reads the path of the first <c>.INCBIN "path"</c> at or after a known line.
/// </summary>
public static class DischIncbinReader
{
    /// <summary>
    /// The path is the text between the first pair of quotes. An empty pair does not match.
    /// </summary>
    private static readonly Regex IncbinPattern = new(
        @"\.INCBIN\s+""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <returns>The first significant <c>.INCBIN</c> path found at or after <paramref name="startLine"/>.</returns>
    /// <exception cref="InvalidOperationException">The first significant statement at/after
    /// <paramref name="startLine"/> isn't an <c>.INCBIN</c>.</exception>
    public static string ReadPath(DischSourceDocument document, int startLine)
    {
        for (int i = startLine; i < document.Lines.Count; i++)
        {
            DischLine line = document.Lines[i];
            // Blank and comment-only lines are skipped. The first significant line decides the
            // result, with no further searching.
            if (!line.IsSignificant) continue;

            var m = IncbinPattern.Match(line.Text);
            if (m.Success) return m.Groups[1].Value;
            // Reported line numbers are 1-based.
            throw new InvalidOperationException($"Expected an .INCBIN directive at line {i + 1}, found '{line.Text.Trim()}'.");
        }

        throw new InvalidOperationException($"No .INCBIN directive found at/after line {startLine + 1}.");
    }
}
