using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Builds a name → integer map of the Disch-style constants files' plain <c>NAME = value</c>
/// assignments, for resolving symbolic addresses - e.g. <c>sprVict_ArmsLOW</c> - into fixed values:
/// one line, one name, a literal or simple <c>symbol +/- literal</c> right-hand side.
/// </summary>
public static class DischConstantsTable
{
    private static readonly Regex AssignmentPattern = new(
        @"^([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.+)$", RegexOptions.Compiled);

    /// <summary>One extra layer of indirection only - enough for e.g. <c>sprVict_ArmsLOW =
    /// sprTit_ArmsLOW + 9</c> (sprTit_ArmsLOW = $2AF7 resolving to sprVict_ArmsLOW = $2B00).</summary>
    private static readonly Regex SymbolPlusLiteralPattern = new(
        @"^([A-Za-z_][A-Za-z0-9_]*)\s*([+\-])\s*(\S+)$", RegexOptions.Compiled);

    /// <returns>Every <c>NAME = value</c> assignment in <paramref name="text"/> that resolved to a
    /// concrete integer - either a value <see cref="DischLiteral.TryParse"/> accepts or one level of
    /// <c>symbol +/- literal</c> - with comments stripped. A symbol reference only resolves if that
    /// symbol's own line appears earlier in <paramref name="text"/>; forward references are silently
    /// skipped.</returns>
    public static IReadOnlyDictionary<string, int> Parse(string text)
    {
        var result = new Dictionary<string, int>();

        // Normalised so CRLF and LF files split into the same lines.
        foreach (string rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = DischSourceDocument.StripComment(rawLine).Trim();
            if (line.Length == 0) continue;

            Match match = AssignmentPattern.Match(line);
            if (!match.Success) continue;

            string name = match.Groups[1].Value;
            string valueText = match.Groups[2].Value.Trim();

            if (DischLiteral.TryParse(valueText, out int value))
            {
                // A name assigned twice keeps its last value.
                result[name] = value;
                continue;
            }

            // Only reached when the whole value isn't a DischLiteral. The base symbol is looked up
            // in the map built so far, so an undefined or later-defined base drops this name
            // silently rather than failing.
            Match symbolExpression = SymbolPlusLiteralPattern.Match(valueText);
            if (symbolExpression.Success
                && result.TryGetValue(symbolExpression.Groups[1].Value, out int baseValue)
                && DischLiteral.TryParse(symbolExpression.Groups[3].Value, out int delta))
            {
                // Plain int arithmetic with no masking; e.g. $2AF7 + 9 gives $2B00, and a base of
                // 0 minus 1 gives -1.
                result[name] = symbolExpression.Groups[2].Value == "+" ? baseValue + delta : baseValue - delta;
            }
        }

        return result;
    }
}
