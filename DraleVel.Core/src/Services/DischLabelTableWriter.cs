namespace DraleVel.Services;

/// <summary>
/// Writes a run of <see cref="DischLabelTableReader.ReadLabels"/>'s operand tokens back, in place, to
/// the same run of consecutive <c>.BYTE</c>/<c>.WORD</c> instructions they were read from - each
/// non-empty comma-separated field replaced in order, its surrounding whitespace and any trailing
/// inline comment preserved.
/// </summary>
public static class DischLabelTableWriter
{
    /// <summary>Writes <paramref name="labels"/> over successive non-empty operand fields starting at
    /// <paramref name="startLine"/>, stopping at a label or the first significant line that isn't a
    /// matching directive.</summary>
    /// <exception cref="InvalidOperationException">The run has fewer fields than <paramref name="labels"/> needs.</exception>
    public static void WriteLabels(DischSourceDocument document, int startLine, int elementSize, IReadOnlyList<string> labels)
    {
        string directive = DischTableReader.DirectiveFor(elementSize);

        int written = 0;
        // Stops once every label is written. Remaining fields in the run keep their old text.
        for (int i = startLine; i < document.Lines.Count && written < labels.Count; i++)
        {
            DischLine line = document.Lines[i];
            if (!line.IsSignificant) continue;
            if (line.TopLevelLabel is not null || line.LocalLabel is not null) break;

            string text = line.Text;
            int commentStart = text.IndexOf(';');
            int codeEnd = commentStart >= 0 ? commentStart : text.Length;
            string code = text[..codeEnd];

            string codeTrimmed = code.TrimStart();
            if (!codeTrimmed.StartsWith(directive, StringComparison.OrdinalIgnoreCase)) break;

            // Offset into the full line: indentation width plus directive length, valid because
            // code is a prefix of text.
            int operandsStart = code.Length - codeTrimmed.Length + directive.Length;
            string[] fields = text[operandsStart..codeEnd].Split(',');

            for (int f = 0; f < fields.Length && written < labels.Count; f++)
            {
                string field = fields[f];
                // Empty fields take no label, matching the reader's RemoveEmptyEntries, so label
                // indexes line up with what was read.
                if (field.Trim().Length == 0) continue;

                int leading = field.Length - field.TrimStart().Length;
                int trailing = field.Length - field.TrimEnd().Length;
                // e.g. ".BYTE $01, $02 ; x" with ["<foo", ">foo"] becomes ".BYTE <foo, >foo ; x".
                fields[f] = field[..leading] + labels[written] + field[(field.Length - trailing)..];
                written++;
            }

            // Each line is replaced as it is processed, so lines before a shortfall stay rewritten
            // when the check below throws.
            document.ReplaceLine(i, text[..operandsStart] + string.Join(',', fields) + text[codeEnd..]);
        }

        if (written < labels.Count)
            throw new InvalidOperationException(
                $"Only found room to write {written} of {labels.Count} label(s) starting at line {startLine + 1}.");
    }
}
