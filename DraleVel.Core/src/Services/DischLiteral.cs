using System.Globalization;

namespace DraleVel.Services;

/// <summary>
/// One Disch-style assembly value token's value and formatting: <c>$1A4B</c> (hex),
/// <c>%10100101</c> (binary), or plain decimal, plus the byte operators <c>&lt;</c> (low byte),
/// <c>&gt;</c> (high byte) and <c>^</c> (bank byte) applied to such a token, and a simple decimal
/// <c>a+b</c>/<c>a-b</c> sum.
///
/// <para>
/// <see cref="Format"/> preserves the source token's own spelling style, keeping its existing digit
/// width as a minimum and widening only when the new value needs more digits.
/// </para>
/// </summary>
public static class DischLiteral
{
    /// <returns>Whether <paramref name="token"/> is a recognized value syntax.</returns>
    public static bool TryParse(string token, out int value)
    {
        token = token.Trim();

        // Recursive, so the operand may itself be any accepted form: "<$1234" is $34, ">$1234" is
        // $12, "^$123456" is $12.
        if (ByteOperatorShift(token) is { } shift)
        {
            bool wrappedOk = TryParse(token[1..], out int wrapped);
            // Masking keeps the result in 0-255 even for a negative wrapped value.
            value = wrappedOk ? (wrapped >> shift) & 0xFF : 0;

            return wrappedOk;
        }

        // "$" alone and signed hex fail. Eight hex digits parse as two's complement, so
        // "$FFFFFFFF" is -1.
        if (token.StartsWith('$'))
            return int.TryParse(token[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

        if (token.StartsWith('%'))
        {
            string bits = token[1..];
            // Over 32 digits is rejected. Exactly 32 can set the sign bit, so thirty-two 1s give
            // -1.
            if (bits.Length == 0 || bits.Length > 32)
            {
                value = 0;
                return false;
            }

            value = 0;
            foreach (char c in bits)
            {
                if (c is not ('0' or '1'))
                {
                    value = 0;
                    return false;
                }

                value = (value << 1) | (c - '0');
            }

            return true;
        }

        // Plain decimal, optionally signed.
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;

        // Tried last, for decimal sums: "10+5" is 15. The scan starts at index 1 so a leading sign
        // belongs to the left side: "-3-2" is -5, and "1+-2" is -1.
        if (TryParseAdditiveExpression(token, out value))
            return true;

        value = 0;
        return false;
    }

    /// <returns>Whether <paramref name="token"/> is a plain decimal <c>lhs+rhs</c> or <c>lhs-rhs</c>,
    /// split at the first operator (after the first character) for which both sides parse.</returns>
    private static bool TryParseAdditiveExpression(string token, out int value)
    {
        value = 0;

        for (int i = 1; i < token.Length; i++)
        {
            char ch = token[i];
            if (ch is not ('+' or '-')) continue;

            if (int.TryParse(token[..i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lhs)
                && int.TryParse(token[(i + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rhs))
            {
                value = ch == '+' ? lhs + rhs : lhs - rhs;
                return true;
            }
        }

        return false;
    }

    /// <returns><paramref name="value"/> in <paramref name="originalToken"/>'s own spelling - for a
    /// byte-operator token, the original unchanged if it already yields <paramref name="value"/>,
    /// otherwise the wrapped value with just the selected byte replaced. See
    /// <see cref="FormatBare"/>.</returns>
    public static string Format(string originalToken, int value)
    {
        string trimmed = originalToken.Trim();

        if (ByteOperatorShift(trimmed) is { } shift)
        {
            // An operand already yielding the value is returned as written, so unchanged fields
            // keep their spelling.
            if (TryParse(trimmed, out int originalResult) && originalResult == value)
                return trimmed;

            bool wrappedOk = TryParse(trimmed[1..], out int original);
            int baseValue = wrappedOk ? original : 0;
            // Only the selected byte of the wrapped value changes: "<$1234" set to $AB gives
            // "<$12AB", and ">$1234" set to $AB gives ">$AB34".
            int updated = (baseValue & ~(0xFF << shift)) | ((value & 0xFF) << shift);

            return trimmed[0] + FormatBare(trimmed[1..], updated);
        }

        return FormatBare(trimmed, value);
    }

    /// <returns>For a byte-operator token, the operator followed by the whole
    /// <paramref name="operand"/>; otherwise <paramref name="operand"/>'s
    /// <paramref name="shift"/>-selected byte - see <see cref="FormatBare"/>.</returns>
    public static string FormatOperand(string originalToken, int operand, int shift)
    {
        string trimmed = originalToken.Trim();

        // A byte-operator token gets the whole operand behind its operator. Otherwise only the
        // selected byte is written: "$12" with $ABCD and shift 8 gives "$AB".
        return ByteOperatorShift(trimmed) is not null
            ? trimmed[0] + FormatBare(trimmed[1..], operand)
            : FormatBare(trimmed, (operand >> shift) & 0xFF);
    }

    /// <returns>A leading <c>&lt;</c> (0), <c>&gt;</c> (8), or <c>^</c> (16) operator's own
    /// required right-shift, or <c>null</c> for any other value.</returns>
    private static int? ByteOperatorShift(string token) => token.Length < 2 ? null : token[0] switch
    {
        '<' => 0,
        '>' => 8,
        '^' => 16,
        _ => null,
    };

    private static string FormatBare(string trimmed, int value)
    {
        if (trimmed.StartsWith('$'))
        {
            // The existing digit count is a minimum: "$05" set to 7 gives "$07", and set to 300
            // gives "$12C".
            int width = Math.Max(trimmed.Length - 1, 1);
            return "$" + value.ToString("X" + width, CultureInfo.InvariantCulture);
        }

        if (trimmed.StartsWith('%'))
        {
            int width = Math.Max(trimmed.Length - 1, 1);
            // A negative value comes out as 32 two's-complement digits.
            return "%" + Convert.ToString(value, 2).PadLeft(width, '0');
        }

        // Any other spelling, including an "a+b" sum, is rewritten as a single decimal number.
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
