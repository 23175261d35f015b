using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraleVel.Services
{
    /// <summary>
    /// Reads and writes a pointer table's <c>.WORD</c> (or <c>.BYTE</c>) elements as
    /// addresses rather than as raw bytes. Every element is a label token: the base label
    /// on its own, or the base label followed by <c>+</c> or <c>-</c> and a constant
    /// expression. A loaded element resolves to <c>base + delta</c>; a saved element is
    /// kept verbatim when it still resolves to its original address, and otherwise
    /// rewritten as <c>baseLabel + delta</c>, <c>baseLabel - delta</c>, or <c>baseLabel</c>
    /// on its own for a zero delta.
    /// </summary>
    public static class DischSymbolOffsetTable
    {
        /// <summary>
        /// This returns one address per label token. Any token that doesn't start with baseLabel
        /// throws in Evaluate.
        /// </summary>
        public static List<int> ReadAddresses(
            DischSourceDocument document,
            int startLine,
            int elementSize,
            string baseLabel,
            int baseAddress)
        {
            var result = new List<int>();

            foreach (string token in DischLabelTableReader.ReadLabels(document, startLine, elementSize))
            {
                result.Add(Evaluate(token, baseLabel, baseAddress));
            }

            return result;
        }

        /// <param name="offsetFormat">
        /// A <c>{index}</c>-keyed expression for how to spell an address's offset off
        /// <c>baseLabel</c> (see <see cref="TryFormatOffset"/>); <c>null</c> leaves every
        /// rewritten address at its plain delta. The format is only used when it evaluates
        /// back to the actual offset, and falls back to the plain delta otherwise.
        /// </param>
        public static void WriteAddresses(
            DischSourceDocument document,
            int startLine,
            int elementSize,
            string baseLabel,
            int baseAddress,
            IReadOnlyList<int> addresses,
            string? offsetFormat = null)
        {
            // The current tokens are read first, so an element whose address is unchanged keeps
            // its exact spelling.
            List<string> original = DischLabelTableReader.ReadLabels(document, startLine, elementSize);
            string[] tokens = new string[addresses.Count];
            for (int i = 0; i < addresses.Count; i++)
            {
                // Addresses past the end of the original list have no token to keep, so they are
                // always spelled fresh.
                if (i < original.Count &&
                    Evaluate(original[i], baseLabel, baseAddress) == addresses[i])
                {
                    tokens[i] = original[i];
                    continue;
                }

                // The offset may be negative when the address lies below the base label.
                int offset = addresses[i] - baseAddress;
                string? base0x80Offset = offsetFormat == null
                    ? null
                    : TryFormatOffset(offset, offsetFormat);
                // With no usable format the plain delta is spelled out. Offset 0 gives
                // "baseLabel", 5 gives "baseLabel + 5", and -3 gives "baseLabel - 3".
                tokens[i] = base0x80Offset != null
                    ? $"{baseLabel} + {base0x80Offset}"
                    : offset == 0 ? baseLabel : offset > 0 ? $"{baseLabel} + {offset}" : $"{baseLabel} - {-offset}";
            }

            DischLabelTableWriter.WriteLabels(document, startLine, elementSize, tokens);
        }

        /// <summary>
        /// Returns <paramref name="format"/> with <c>{index}</c> replaced by the index at which
        /// the linear family it describes evaluates to <paramref name="offset"/>, or
        /// <c>null</c> when the family has no positive slope, no such index exists, or the
        /// result doesn't evaluate back to <paramref name="offset"/>.
        /// </summary>
        public static string? TryFormatOffset(int offset, string format)
        {
            // The format is treated as linear in {index}, so two samples fix the line. For
            // example, if it evaluates to 2 at index 0 and 6 at index 1, the slope is 4. Offset 14
            // then gives index 3, while offsets 15 or 1 give null.
            int at0 = EvaluateFormat(format, 0);
            int slope = EvaluateFormat(format, 1) - at0;

            // A zero slope would divide by zero. An offset below at0 would need a negative index.
            if (slope <= 0 || offset < at0 || (offset - at0) % slope != 0)
            {
                return null;
            }

            string candidate = format
                .Replace("{index}", ((offset - at0) / slope).ToString(CultureInfo.InvariantCulture));
            // Re-evaluating the filled-in candidate catches formats that aren't truly linear but
            // happened to pass the two-point check.
            return DischExpression.TryEvaluate(candidate, out int value) && value == offset
                ? candidate
                : null;
        }

        /// <summary>
        /// A format that isn't a constant expression throws here, rather than quietly falling back
        /// to the plain delta.
        /// </summary>
        private static int EvaluateFormat(string format, int index)
        {
            string substituted = format.Replace("{index}",
                index.ToString(CultureInfo.InvariantCulture));

            return DischExpression.TryEvaluate(substituted, out int value)
                ? value
                : throw new InvalidOperationException(
                    $"OffsetFormat '{format}' doesn't evaluate to a constant expression (tried '{substituted}').");
        }

        /// <summary>
        /// The prefix test is ordinal and case-sensitive. A token such as "Tbl2" against base "Tbl"
        /// leaves the suffix "2", which doesn't start with a sign, so it throws.
        /// </summary>
        public static int Evaluate(string token, string baseLabel, int baseAddress)
        {
            if (token.StartsWith(baseLabel, StringComparison.Ordinal))
            {
                string suffix = token[baseLabel.Length..].Trim();
                if (suffix.Length == 0)
                {
                    return baseAddress;
                }

                if ((suffix[0] is '+' or '-')
                    && DischExpression.TryEvaluate("0" + suffix, out int delta))
                {
                    return baseAddress + delta;
                }
            }

            throw new InvalidOperationException(
                $"Unrecognized table token '{token}' - expected '{baseLabel}' optionally followed by + or - a constant expression.");
        }
    }

    /// <summary>
    /// Reads the raw bytes of a <c>.BYTE</c>/<c>.WORD</c>/<c>.FARADDR</c> table across
    /// consecutive directive lines, skipping lines that aren't significant, until the first
    /// line that doesn't carry the directive. The directive is picked by the table's element
    /// size.
    /// </summary>
    public static class DischTableReader
    {
        /// <summary>
        /// There is no count limit, so callers take only the bytes they need. Non-significant lines
        /// inside the table are skipped. The scan stops at the first significant line that lacks
        /// the directive.
        /// </summary>
        public static byte[] ReadBytes(DischSourceDocument document, int startLine, int elementSize)
        {
            string directive = DirectiveFor(elementSize);
            var bytes = new List<byte>();

            for (int i = startLine; i < document.Lines.Count; i++)
            {
                DischLine line = document.Lines[i];

                if (!line.IsSignificant)
                {
                    continue;
                }

                // The comment is removed before splitting, so text after ';' never becomes an
                // element.
                string code = StripLeadingLabel(
                    DischSourceDocument.StripComment(line.Text).TrimStart(),
                    line);

                if (!code.StartsWith(directive, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // Empty entries, such as those from a trailing or doubled comma, are dropped. The
                // writer skips the same empty tokens, so the element indices agree.
                string[] elements = code[directive.Length..]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                foreach (string element in elements)
                {
                    // Only literals are accepted here. A symbolic element throws.
                    if (!DischLiteral.TryParse(element, out int value))
                    {
                        throw new InvalidOperationException(
                            $"Unrecognized table literal '{element}' at line {i + 1}.");
                    }

                    AppendElement(bytes, value, elementSize);
                }
            }

            return [.. bytes];
        }

        internal static string StripLeadingLabel(string code, DischLine line)
        {
            // A labeled directive line (e.g. `nameTable: .byte $02, ...`) carries its own label
            // ahead of the directive; strip it so the directive match still works.
            string? label = line.LocalLabel ?? line.TopLevelLabel;
            // The local label takes precedence over the top-level label.
            if (label == null)
            {
                return code;
            }

            string prefix = label + ":";
            // If the line doesn't start with its label, for example because the label sits on an
            // earlier line, the code is returned unchanged.
            return code.StartsWith(prefix, StringComparison.Ordinal)
                ? code[prefix.Length..].TrimStart()
                : code;
        }

        internal static string DirectiveFor(int elementSize) => elementSize switch
        {
            1 => ".BYTE",
            2 => ".WORD",
            3 => ".FARADDR",
            _ => throw new ArgumentOutOfRangeException(
                nameof(elementSize), "Table element size must be 1 (.BYTE), 2 (.WORD), or 3 (.FARADDR)."),
        };

        /// <summary>
        /// Elements are stored little-endian, and bits beyond the element size are dropped. For
        /// example, 0x123456 at size 2 gives 0x56, 0x34.
        /// </summary>
        private static void AppendElement(List<byte> values, int value, int elementSize)
        {
            values.Add((byte)(value & 0xFF));

            if (elementSize >= 2)
            {
                values.Add((byte)((value >> 8) & 0xFF));
            }

            if (elementSize >= 3)
            {
                values.Add((byte)((value >> 16) & 0xFF));
            }
        }
    }

    /// <summary>
    /// Writes the tables <see cref="DischTableReader"/> reads - the same directive
    /// scan-and-continue model - rewriting each element's token in place while keeping the
    /// surrounding spacing, leading label and trailing comment of each line.
    /// </summary>
    public static class DischTableWriter
    {
        /// <summary>
        /// The values must split evenly into elements of elementSize bytes each.
        /// </summary>
        public static void WriteBytes(DischSourceDocument document, int startLine, int elementSize, byte[] values)
        {
            if (values.Length % elementSize != 0)
            {
                throw new ArgumentException(
                    $"Table values length ({values.Length}) isn't a multiple of elementSize ({elementSize}).",
                    nameof(values));
            }

            int[] elements = ToElements(values, elementSize);
            // The original token is passed along so the formatter can base the new spelling on it.
            WriteTokens(document, startLine, elementSize, elements.Length, (token, index) =>
                DischLiteral.Format(token, elements[index]));
        }

        /// <summary>
        /// Calls <paramref name="format"/> once per element, in stream order, and substitutes
        /// each result back at that element's original token position. Every token is passed
        /// through <paramref name="format"/>, literal or not.
        /// </summary>
        internal static void WriteTokens(
            DischSourceDocument document,
            int startLine,
            int elementSize,
            int count,
            Func<string, int, string> format)
        {
            string directive = DischTableReader.DirectiveFor(elementSize);
            int written = 0;

            // Writing stops once count elements are done. Later tokens and lines are left
            // untouched.
            for (int i = startLine; i < document.Lines.Count && written < count; i++)
            {
                DischLine line = document.Lines[i];

                if (!line.IsSignificant)
                {
                    continue;
                }

                string text = line.Text;
                // Everything from the first ';' onward is kept verbatim.
                int commentIndex = text.IndexOf(';');
                int commentStart = commentIndex >= 0 ? commentIndex : text.Length;
                string beforeComment = text[..commentStart];
                string code = DischTableReader.StripLeadingLabel(beforeComment.TrimStart(), line);

                if (!code.StartsWith(directive, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // code is always a suffix of beforeComment, so the length difference locates it.
                // For "  lbl: .byte 1,2", that is 16 - 9 = 7, plus 5 gives 12, just after ".byte".
                int directiveStart = beforeComment.Length - code.Length + directive.Length;
                // The split keeps empty entries so that Join restores the original commas exactly.
                string[] tokens = text[directiveStart..commentStart].Split(',');
                for (int t = 0; t < tokens.Length && written < count; t++)
                {
                    string raw = tokens[t];
                    string trimmed = raw.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    // The whitespace around each token is preserved and only the token itself is
                    // replaced.
                    int leading = raw.Length - raw.TrimStart().Length;
                    int trailing = raw.Length - raw.TrimEnd().Length;
                    tokens[t] = raw[..leading]
                        + format(trimmed, written)
                        + raw[(raw.Length - trailing)..];
                    written++;
                }

                string rewrittenCode = text[..directiveStart]
                    + string.Join(',', tokens)
                    + text[commentStart..];

                document.ReplaceLine(i, rewrittenCode);
            }

            // Lines already rewritten stay rewritten when this throws.
            if (written < count)
            {
                throw new InvalidOperationException(
                    $"Only found room to write {written} of {count} table element(s) starting at line {startLine + 1}.");
            }
        }

        /// <summary>
        /// This reassembles little-endian elements. For example, {0x34, 0x12} at size 2 becomes
        /// 0x1234.
        /// </summary>
        private static int[] ToElements(byte[] values, int elementSize)
        {
            var elements = new int[values.Length / elementSize];
            for (int i = 0; i < elements.Length; i++)
            {
                int value = 0;
                for (int b = 0; b < elementSize; b++)
                {
                    value |= values[i * elementSize + b] << (8 * b);
                }
                elements[i] = value;
            }
            return elements;
        }
    }
}
