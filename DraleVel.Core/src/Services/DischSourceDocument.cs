/*
 * Parses asm text into a list that keeps every original line's text. Each line is marked as
 * significant (non-blank and not starting with ';') and as carrying a top-level label or an '@'
 * local label. The lookups walk this list to turn a label plus an instruction ordinal into a line
 * index: FindTopLevelLabel finds the routine, FindLocalLabel searches only up to the next
 * top-level label, and FindInstructionLine counts significant lines. Callers rewrite single lines
 * with ReplaceLine and write the text back with Serialize, which joins lines with '\n', so CRLF
 * input comes out as LF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// Index equals the line's position in the list; TopLevelLabel and LocalLabel are set only on the
/// line that carries the label, not on the lines under it.
/// </summary>
public sealed record DischLine(int Index, string Text, bool IsSignificant, string? TopLevelLabel, string? LocalLabel);

/// <summary>
/// A parsed, line-preserving view of a disch 1.0 disassembly project's <c>.asm</c> source,
/// with each line's top-level and local label recorded.
/// </summary>
public sealed class DischSourceDocument
{
    /// <summary>
    /// A top-level label must start at column 0 and end with ':'; a local label may be indented and
    /// begins with '@'.
    /// </summary>
    private static readonly Regex TopLevelLabelPattern = new(@"^([A-Za-z_][A-Za-z0-9_]*):", RegexOptions.Compiled);
    private static readonly Regex LocalLabelPattern = new(@"^\s*(@[A-Za-z_][A-Za-z0-9_]*):", RegexOptions.Compiled);

    private readonly List<DischLine> _lines;

    public IReadOnlyList<DischLine> Lines => _lines;

    private DischSourceDocument(List<DischLine> lines) => _lines = lines;

    public static DischSourceDocument Parse(string text)
    {
        // CRLF is folded to LF before splitting; a trailing newline produces a final empty line,
        // which is kept so that Serialize gives the same line count back.
        string[] raw = text.Replace("\r\n", "\n").Split('\n');
        List<DischLine> lines = new(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            string line = raw[i];
            string trimmed = line.TrimStart();
            // A line holding only a comment is not significant, but a line with code followed by a
            // comment is.
            bool significant = trimmed.Length > 0 && !trimmed.StartsWith(';');

            string? topLevelLabel = null;
            string? localLabel = null;
            if (significant)
            {
                // Lines starting with '@' only ever get a local label, so they can never end a
                // top-level scope.
                if (trimmed.StartsWith('@'))
                {
                    Match localMatch = LocalLabelPattern.Match(line);
                    if (localMatch.Success)
                    {
                        localLabel = localMatch.Groups[1].Value;
                    }
                }
                else if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                {
                    Match topMatch = TopLevelLabelPattern.Match(line);
                    if (topMatch.Success)
                    {
                        topLevelLabel = topMatch.Groups[1].Value;
                    }
                }
            }

            lines.Add(new DischLine(i, line, significant, topLevelLabel, localLabel));
        }
        return new DischSourceDocument(lines);
    }

    /// <summary>
    /// The first exact, case-sensitive match wins.
    /// </summary>
    public int FindTopLevelLabel(string name)
    {
        foreach (DischLine line in Lines)
        {
            if (line.TopLevelLabel == name)
            {
                return line.Index;
            }
        }
        throw new InvalidOperationException("Top-level label '" + name + "' not found in asm source.");
    }

    /// <summary>
    /// Searches only within <paramref name="scopeStartLine"/>'s own top-level scope - from
    /// the line after it, stopping at the next top-level label - so a same-named local label
    /// in a neighbouring routine is never matched by mistake.
    /// </summary>
    public int FindLocalLabel(int scopeStartLine, string name)
    {
        for (int i = scopeStartLine + 1; i < Lines.Count; i++)
        {
            DischLine candidate = Lines[i];
            if (candidate.TopLevelLabel != null)
            {
                break;
            }
            if (candidate.LocalLabel == name)
            {
                return i;
            }
        }
        throw new InvalidOperationException($"Local label '{name}' not found within scope starting at line {scopeStartLine + 1}.");
    }

    /// <summary>
    /// The line index of the <paramref name="ordinal"/>-th (1-based) significant, non-comment
    /// line after <paramref name="afterLine"/>.
    /// </summary>
    public int FindInstructionLine(int afterLine, int ordinal)
    {
        if (ordinal < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal), "Instruction offset must be 1 or greater.");
        }

        int seen = 0;
        for (int i = afterLine + 1; i < Lines.Count; i++)
        {
            if (Lines[i].IsSignificant)
            {
                seen++;
                if (seen == ordinal)
                {
                    return i;
                }
            }
        }
        throw new InvalidOperationException($"Only {seen} instruction(s) found after line {afterLine + 1}; requested instruction #{ordinal}.");
    }

    public static string StripComment(string text)
    {
        // The first ';' anywhere cuts the line, including one inside a quoted operand.
        int comment = text.IndexOf(';');
        return comment < 0 ? text : text.Substring(0, comment);
    }

    /// <summary>
    /// Only Text changes; IsSignificant and the labels keep their parsed values, so later label
    /// lookups still see the original line.
    /// </summary>
    public void ReplaceLine(int index, string newText) => _lines[index] = _lines[index] with { Text = newText };

    public string Serialize() => string.Join('\n', _lines.Select(l => l.Text));
}
