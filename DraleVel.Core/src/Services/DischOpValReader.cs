using System;
using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Reads/writes an immediate (<c>#value</c>) operand of a given source line. The caller
/// knows how wide the value is; this type only extracts and replaces the bare immediate token.
/// </summary>
public static class DischOpValReader
{
    /// <summary>
    /// Reads the immediate token's numeric value - either a literal or a known constant.
    /// </summary>
    public static int Read(DischSourceDocument document, int lineIndex, System.Collections.Generic.IReadOnlyDictionary<string, int> constants)
    {
        string token = ExtractOperandToken(document, lineIndex);
        // A literal parse is tried before the constant lookup, so a token that parses as a literal
        // never reaches the constants table.
        if (DischLiteral.TryParse(token, out int literal))
        {
            return literal;
        }

        if (constants.TryGetValue(token, out int constant))
        {
            return constant;
        }

        throw new System.InvalidOperationException($"Unsupported OpVal operand '{token}' at line {lineIndex + 1} - not a bare literal and not a known constant.");
    }

    /// <summary>
    /// Returns the rewritten line text only; the document is unchanged until the caller passes it
    /// to ReplaceLine.
    /// </summary>
    public static string WriteLine(DischSourceDocument document, int lineIndex, int newValue)
    {
        string lineText = document.Lines[lineIndex].Text;
        string code = DischSourceDocument.StripComment(lineText);
        // The match runs on comment-stripped text, but stripping only cuts off the end of the
        // line, so group indexes found here are also valid positions in lineText.
        Match match = ImmediatePattern.Match(code);
        if (!match.Success)
        {
            throw new System.InvalidOperationException($"No immediate (#value) operand found at line {lineIndex + 1}: '{lineText.Trim()}'.");
        }

        Group opGroup = match.Groups[1];
        string remainder = opGroup.Value;

        (string token, string tail) = SplitOperandToken(remainder);
        string replacement = DischLiteral.Format(token, newValue);
        int start = opGroup.Index;
        // The remainder ends where the comment starts, so the last Substring keeps the comment.
        // For "  lda #$0A ; hp", the remainder is "$0A ", the token is "$0A", the tail is " " and
        // "; hp" is appended unchanged.
        return lineText.Substring(0, start) + replacement + tail + lineText.Substring(start + remainder.Length);
    }

    private static string ExtractOperandToken(DischSourceDocument document, int lineIndex)
    {
        string lineText = document.Lines[lineIndex].Text;
        string code = DischSourceDocument.StripComment(lineText);
        Match match = ImmediatePattern.Match(code);
        if (!match.Success)
        {
            throw new System.InvalidOperationException($"No immediate (#value) operand found at line {lineIndex + 1}: '{lineText.Trim()}'.");
        }
        return SplitOperandToken(match.Groups[1].Value).token;
    }

    /// <summary>
    /// Splits an operand remainder (e.g. <c>$63AB, 16</c>) into its bare token and everything
    /// after it (<c>, 16</c>), rejecting empty operands and expressions containing whitespace.
    /// </summary>
    private static (string token, string tail) SplitOperandToken(string operandRemainder)
    {
        // Only the first ',' splits. Everything from it onward, including any further commas, goes
        // into the tail untouched.
        int commentSeparator = operandRemainder.IndexOf(',');
        string tokenPart = commentSeparator >= 0 ? operandRemainder.Substring(0, commentSeparator) : operandRemainder;
        string tailPart = commentSeparator >= 0 ? operandRemainder.Substring(commentSeparator) : "";

        string trimmedLeft = tokenPart.TrimEnd();
        int leadingSpaces = trimmedLeft.Length - trimmedLeft.TrimStart().Length;
        string token = trimmedLeft.Trim();
        if (token.Length == 0)
        {
            throw new System.InvalidOperationException("Empty immediate operand.");
        }
        // Inner whitespace marks an operand such as "FOO + 1", which cannot be rewritten as a
        // single value.
        if (token.Contains(' ') || token.Contains('\t'))
        {
            throw new System.NotSupportedException($"OpVal operand '{token}' is an expression, not a bare literal/constant - not supported (see ASM_SUPPORT_DESIGN.md's OpVal scope note).");
        }

        // For "$63AB , 16" the token is "$63AB" and the tail is " , 16", so the spacing after the
        // token and the ','-part survive the rewrite.
        return (token, tokenPart.Substring(leadingSpaces + token.Length) + tailPart);
    }

    // Captures everything after '#' up to the end of the comment-stripped code;
    // SplitOperandToken then separates the token from any trailing ','-part, which is
    // preserved unchanged in the rewritten line.
    private static readonly Regex ImmediatePattern = new(
        @"#(.+)$",
        RegexOptions.Compiled);
}
