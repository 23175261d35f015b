using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Reads/writes an opcode line's bare RAM-symbol operand (e.g. the '<c>jwalker_cave_WRAM_ScriptFlags</c>'
/// in '<c>ld a, jwalker_cave_WRAM_ScriptFlags</c>'). Only a plain symbol is accepted - no
/// literal, base or index component.
/// </summary>
public static class DischRamOperandReader
{
    // A bare mnemonic (an optional leading ':' is tolerated and kept unchanged) followed by
    // exactly one simple symbol operand - no index suffix, no arithmetic, no second operand.
    // Anything else fails the match.
    private static readonly Regex OperandPattern = new(
        @"^\s*:?\s*[A-Za-z]{2,4}\s+([A-Za-z_][A-Za-z0-9_]*)\s*$",
        RegexOptions.Compiled);

    public static string ReadSymbol(DischSourceDocument document, int lineIndex)
    {
        string lineText = document.Lines[lineIndex].Text;
        string code = DischSourceDocument.StripComment(lineText);
        // Matching the stripped code lets a trailing comment pass, and the group index still lines
        // up with lineText.
        Match match = OperandPattern.Match(code);
        if (!match.Success)
        {
            throw new System.InvalidOperationException($"No bare RAM-symbol operand found at line {lineIndex + 1}: '{lineText.Trim()}' - expected a plain 'MNEMONIC symbol' form with no indexing/arithmetic.");
        }
        return match.Groups[1].Value;
    }

    /// <summary>
    /// The new symbol is inserted as given, without checking it against the pattern. Text after the
    /// operand, including a comment, is kept.
    /// </summary>
    public static string WriteLine(DischSourceDocument document, int lineIndex, string newSymbol)
    {
        string lineText = document.Lines[lineIndex].Text;
        string code = DischSourceDocument.StripComment(lineText);
        Match match = OperandPattern.Match(code);
        if (!match.Success)
        {
            throw new System.InvalidOperationException($"No bare RAM-symbol operand found at line {lineIndex + 1}: '{lineText.Trim()}' - expected a plain 'MNEMONIC symbol' form with no indexing/arithmetic.");
        }

        Group operandGroup = match.Groups[1];
        return lineText.Substring(0, operandGroup.Index) + newSymbol + lineText.Substring(operandGroup.Index + operandGroup.Value.Length);
    }
}
