namespace DraleVel.Services;

/// <summary>
/// Shared core of the instruction toggles (e.g. <see cref="DischFanfareToggleReader"/>): a single
/// source line holds either the caller's "on" instruction or the two-NOP <c>.BYTE $EA,$EA</c> "off"
/// filler, each mapped to an integer value.
/// </summary>
public static class DischInstructionToggleReader
{
    /// <summary>Two NOPs, 2 bytes. Callers pass their own matched on-value/on-text pair.</summary>
    private const string OffText = ".BYTE $EA,$EA";

    /// <summary>The value reported for <see cref="OffText"/>.</summary>
    public const int OffValue = 0xEAEA;

    public static int Read(DischSourceDocument document, int lineIndex, string onText, int onValue)
    {
        string code = DischSourceDocument.StripComment(document.Lines[lineIndex].Text).Trim();
        // Matched only as the whole trimmed code, case-insensitively.
        if (string.Equals(code, onText, StringComparison.OrdinalIgnoreCase)) return onValue;
        // Any spacing is accepted for the off form, because all spaces are removed before
        // comparing.
        if (IsOffText(code)) return OffValue;

        throw new InvalidOperationException(
            $"Unrecognized toggle instruction at line {lineIndex + 1}: '{code}' - expected '{onText}' or '{OffText}'.");
    }

    /// <returns><see cref="DischLine.Text"/> for <paramref name="lineIndex"/> with its instruction code
    /// replaced - the leading indentation and any trailing <c>; comment</c> preserved.</returns>
    public static string WriteLine(DischSourceDocument document, int lineIndex, int newValue, string onText, int onValue)
    {
        // Any value other than the two known ones throws before the line is touched.
        string codeText = newValue == onValue
            ? onText
            : newValue == OffValue
            ? OffText
            : throw new ArgumentOutOfRangeException(nameof(newValue),
                $"Toggle only supports 0x{onValue:X} (on) or 0x{OffValue:X} (off), got 0x{newValue:X}.");

        // Only the new text is returned; the caller must store it back into the document.
        string line = document.Lines[lineIndex].Text;

        // Keep the original leading indentation and any trailing comment.
        int commentStart = line.IndexOf(';');
        int codeEnd = commentStart >= 0 ? commentStart : line.Length;
        string beforeComment = line[..codeEnd];
        int indentWidth = beforeComment.Length - beforeComment.TrimStart().Length;

        // Spaces between the code and ';' are dropped: "    INC dlgsfx   ; sfx" becomes "    .BYTE
        // $EA,$EA; sfx".
        return beforeComment[..indentWidth] + codeText + line[codeEnd..];
    }

    private static bool IsOffText(string code) =>
        code.Replace(" ", "").Equals(".BYTE$EA,$EA", StringComparison.OrdinalIgnoreCase);
}
