using System.Globalization;

namespace DraleVel.Types;

// The app's hex display convention: `$22D` in text.
public static class HexNumber
{
    // $22D. Negative values keep their sign rather than wrapping, so a bad value is still visible.
    public static string Format(int value) => value < 0 ? $"-${-(long)value:X}" : $"${value:X}";

    // Accepts `$22D`, `0x22D`, `22D`, and a signed form, ignoring surrounding whitespace, case, and whether there's a `$` at all - what a person types in a
    // hex input, or what comes back out of one, where the prefix carries no meaning and the same value can arrive either way. Returns false when the text
    // isn't a hex number at all (empty, or not a number) rather than treating that as zero.
    public static bool TryParse(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string s = text.Trim();
        bool neg = false;
        // The sign is stripped before the prefix, so "-$1F" and "- 0x1F" parse. "$-1F" fails,
        // because NumberStyles.HexNumber allows no sign.
        if (s.StartsWith("-", System.StringComparison.Ordinal))
        {
            neg = true;
            s = s.Substring(1).TrimStart();
        }
        else if (s.StartsWith("+", System.StringComparison.Ordinal))
            s = s.Substring(1).TrimStart();
        if (s.StartsWith("$", System.StringComparison.Ordinal))
            s = s.Substring(1);
        else if (s.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
            s = s.Substring(2);
        // HexNumber reads the digits as a 32-bit pattern, so values above 7FFFFFFF wrap:
        // "FFFFFFFF" gives -1. Too many digits fail.
        if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            value = 0;
            return false;
        }
        // The check keeps an already-negative result negative, so "-FFFFFFFF" stays -1 rather than
        // becoming 1.
        if (neg && value >= 0)
            value = -value;
        return true;
    }
}
