/*
 * Parses the text of a JCAMP-DX parameter file into a case-insensitive map from each "##$" key to
 * its value text, and reads values back as text, numbers, integers or elements of declared arrays.
 * Parse reads lines in order and holds the current key and its accumulated body until a later "##"
 * line or the end of the text stores them. The lookups share the private declaration and number
 * patterns, so arrays must start with a "(first..last)" range and numbers must match one strict
 * form.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelbeTor.Continuum.Bruker;

/// <summary>
/// Line-wise JCAMP-DX parameter parser. It accepts continuation lines and
/// multi-row arrays, but never contacts an instrument or discovers a data-set path.
/// </summary>
public sealed class BrukerJcamp {
    public static BrukerJcamp Parse(string text) {
        if (text.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("JCAMP text exceeds 8 MiB.");

        var parsed = new BrukerJcamp();
        string? key = null;
        var body = new StringBuilder();

        // Stores the pending key with its trimmed body, if there is one, then resets both. A key
        // seen twice throws, including keys that differ only in case.
        void Flush() {
            if (key is not null && !parsed.values.TryAdd(key, body.ToString().Trim()))
                throw new InvalidDataException("Duplicate JCAMP parameter: " + key);
            key = null;
            body.Clear();
        }

        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line) {
            // Text after the first "$$" on a line is a comment and is dropped before any test.
            string trimmed = line.Split("$$", 2)[0].Trim();
            if (trimmed.StartsWith("##$", StringComparison.Ordinal)) {
                Flush();
                int equals = trimmed.IndexOf('=');
                // Rejects a line with no '=' (index -1) and "##$=" with an empty key (index 3).
                if (equals < 4)
                    throw new InvalidDataException("Malformed JCAMP parameter declaration.");
                key = trimmed[3..equals].Trim().ToUpperInvariant();
                body.Append(trimmed[(equals + 1)..].Trim());
            }
            else if (trimmed.StartsWith("##", StringComparison.Ordinal)) {
                Flush();
            }
            else if (key is not null && trimmed.Length > 0) {
                body.Append(' ').Append(trimmed);
            }
        }
        // Stores the last parameter when the text ends without a closing "##" line.
        Flush();
        return parsed;
    }

    public bool Contains(string key) => values.ContainsKey(key);

    public string Text(string key, string fallback = "") {
        // A missing key of the form GPNAM plus digits is looked up as an element of the stored
        // GPNAM array. For example, "(0..3) <a> <b> <c> <d>" with key GPNAM3 gives first 0, index
        // 3 and label "d". An out-of-range index returns the fallback.
        if (!values.TryGetValue(key, out string? raw)) {
            var match = System.Text.RegularExpressions.Regex.Match(key, @"^GPNAM(\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success && values.TryGetValue("GPNAM", out string? block)) {
                (int first, int count, string bodyText) = ArrayParts(block, "GPNAM");
                string[] labels = System.Text.RegularExpressions.Regex.Matches(bodyText, "<([^>]*)>")
                    .Select(m => m.Groups[1].Value.Trim()).ToArray();
                // Each label must be in angle brackets, the label count must equal the declared
                // count, and nothing else may remain.
                if (labels.Length != count || System.Text.RegularExpressions.Regex.Replace(bodyText, "<[^>]*>", "").Trim().Length > 0)
                    throw new InvalidDataException("Malformed declared GPNAM array.");
                int requestedIndex = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - first;
                return requestedIndex >= 0 && requestedIndex < labels.Length
                    ? labels[requestedIndex] : fallback;
            }
            return fallback;
        }
        raw = raw.Trim();
        // One enclosing pair of angle brackets is removed from a plain text value.
        return raw.StartsWith('<') && raw.EndsWith('>') ? raw[1..^1].Trim() : raw;
    }

    public double Scalar(string key) {
        if (!values.TryGetValue(key, out string? raw))
            throw new InvalidDataException("Missing parameter: " + key);
        return ParseNumber(raw.Trim(), key);
    }

    public double? OptionalScalar(string key) => Contains(key) ? Scalar(key) : null;

    public int Integer(string key) {
        double value = Scalar(key);
        // Only finite values reach this check, because Scalar throws on anything else. A value
        // with a fraction, or one outside the int range, throws.
        if (value != Math.Truncate(value) || value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException("Parameter must be an exact integer: " + key);
        return checked((int)value);
    }

    public double Indexed(string key, int index) {
        if (!values.TryGetValue(key, out string? raw))
            throw new InvalidDataException("Missing array: " + key);
        (int first, int count, string bodyText) = ArrayParts(raw, key);
        string[] tokens = bodyText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length != count)
            throw new InvalidDataException("Declared array length mismatch: " + key);
        if (index < first || index >= first + count)
            throw new InvalidDataException("Index outside declared array: " + key);
        // All tokens are parsed before indexing, so one malformed token throws even when a
        // different element is requested.
        return tokens.Select(t => ParseNumber(t, key)).ToArray()[index - first];
    }

    private static readonly System.Text.RegularExpressions.Regex Declaration =
        new(@"^\s*\(\s*(\d+)\s*\.\.\s*(\d+)\s*\)", RegexOptions.CultureInvariant);
    private static (int First, int Count, string Body) ArrayParts(string raw, string key) {
        var declaration = Declaration.Match(raw);
        // Takes first and last from "(first..last)" at the start of the value. The count is last -
        // first + 1, computed in long so it cannot overflow. The count is limited to 1,000,000.
        // For example, "(0..15)" gives first 0 and count 16.
        if (!declaration.Success || !int.TryParse(declaration.Groups[1].Value, out int first)
            || !int.TryParse(declaration.Groups[2].Value, out int last) || first < 0 || last < first
            || (long)last - first + 1 > 1_000_000)
            throw new InvalidDataException("Invalid array declaration: " + key);
        return (first, last - first + 1, raw[declaration.Length..].Trim());
    }

    private static readonly System.Text.RegularExpressions.Regex Number =
        new(@"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eEdD][+-]?\d+)?$", RegexOptions.CultureInvariant);
    private static double ParseNumber(string token, string key) =>
        Number.IsMatch(token) && double.TryParse(token.Replace('D', 'E').Replace('d', 'e'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out double value) && double.IsFinite(value) ? value : throw new InvalidDataException("Nonfinite, missing or malformed parameter: " + key);

    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
}
