using System;

namespace DraleVel.Services
{
    /// <summary>
    /// An address table whose low bytes live in one label's <c>.byte</c> list and whose
    /// high bytes live in another label's <c>.byte</c> list, both of equal length.
    /// <see cref="ReadBytes"/> returns the first <c>count</c> low bytes followed by the first
    /// <c>count</c> high bytes; <see cref="WriteBytes"/> takes the same layout, rebuilds each
    /// address and rewrites the matching half of each element's token in both lists.
    /// </summary>
    public static class DischSplitAddressTable
    {
        public static byte[] ReadBytes(
            DischSourceDocument document,
            int loLine,
            int hiLine,
            int count)
        {
            // Each list is read as one-byte elements up to the first line without the directive,
            // so either list may hold more than count bytes. Only the first count of each are
            // used.
            byte[] lows = DischTableReader.ReadBytes(document, loLine, 1);
            byte[] highs = DischTableReader.ReadBytes(document, hiLine, 1);

            if (lows.Length < count || highs.Length < count)
            {
                throw new InvalidOperationException(
                    $"Split address table at line {loLine + 1} has {lows.Length} low and " +
                    $"{highs.Length} high byte(s); {count} of each are needed.");
            }

            // The low bytes come first, then the high bytes. For count 2 with lows {0x10, 0x20}
            // and highs {0x80, 0x81}, the result is {0x10, 0x20, 0x80, 0x81}.
            Span<byte> addressTable = [.. lows.AsSpan(0, count), .. highs.AsSpan(0, count)];
            return [.. addressTable];
        }

        public static void WriteBytes(DischSourceDocument document, int loLine, int hiLine, byte[] values)
        {
            // An odd length can't be split into a low half and a high half of equal size.
            if (values.Length % 2 != 0)
            {
                throw new ArgumentException(
                    $"Split address table values length ({values.Length}) isn't even.",
                    nameof(values));
            }

            int pointerCount = values.Length / 2;
            var addresses = new int[pointerCount];
            for (int i = 0; i < pointerCount; i++)
            {
                // Element i takes its low byte from the first half and its high byte from the
                // second half. For example, 0x10 | (0x80 << 8) = 0x8010.
                addresses[i] = values[i] | (values[pointerCount + i] << 8);
            }

            // Both lists receive the whole address. The shift argument (0 here, 8 below) picks
            // which byte that list holds.
            DischTableWriter.WriteTokens(document, loLine, 1, pointerCount,
                (token, i) => DischLiteral.FormatOperand(token, addresses[i], 0));
            DischTableWriter.WriteTokens(document, hiLine, 1, pointerCount,
                (token, i) => DischLiteral.FormatOperand(token, addresses[i], 8));
        }
    }
}
