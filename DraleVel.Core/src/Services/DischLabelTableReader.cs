namespace DraleVel.Services;

/// <summary>
/// Reads a consecutive run of Disch instructions that all share one width specifier - <c>.BYTE</c> or
/// <c>.WORD</c> - as a verbatim list of raw operand tokens (<c>$xx</c>/<c>&lt;label</c>/<c>&gt;label</c>/
/// <c>^label</c>/plain label/plain number), trailing <c>; comments</c> stripped, exactly as written.
/// </summary>
public static class DischLabelTableReader
{
    /// <returns>Every operand token, one per comma-separated value, across every consecutive
    /// <paramref name="elementSize"/>-matching instruction starting at or after
    /// <paramref name="startLine"/> (comment-only/blank lines skipped; stops at a label or the first
    /// significant line that isn't one).</returns>
    public static List<string> ReadLabels(DischSourceDocument document, int startLine, int elementSize)
    {
        string directive = DischTableReader.DirectiveFor(elementSize);
        var labels = new List<string>();

        for (int i = startLine; i < document.Lines.Count; i++)
        {
            DischLine line = document.Lines[i];
            if (!line.IsSignificant) continue;
            // A label ends the table. A label on startLine itself yields an empty list.
            if (line.TopLevelLabel is not null || line.LocalLabel is not null) break;

            string code = DischSourceDocument.StripComment(line.Text).TrimStart();
            if (!code.StartsWith(directive, StringComparison.OrdinalIgnoreCase)) break;

            // Empty fields are dropped, so "$01,,$02" gives two tokens. Tokens are kept as text
            // and never evaluated.
            foreach (string token in code[directive.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                labels.Add(token);
        }

        return labels;
    }
}
