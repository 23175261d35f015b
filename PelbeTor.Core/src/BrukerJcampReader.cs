/*
 * Parses Bruker JCAMP-style parameter text into a case-insensitive map from "##$" keys to raw
 * value text, and offers typed lookups over that map. Parse walks the text line by line. Each
 * "##$KEY=" line starts a new entry, and untagged lines after it are appended with a space. Any
 * other "##" line closes the current entry without starting a new one. The document's getters
 * normalize the requested key, strip a leading parenthesized declaration, then return the text,
 * the first number or every number found in the value.
 */
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public sealed class BrukerJcampDocument
{
    /// <summary>
    /// Matches signed decimals with an optional fraction and exponent, such as "-1.5e3", ".25" or
    /// "7.", for both single and array reads.
    /// </summary>
    private static readonly Regex NumberRegex = new(
        @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly Dictionary<string, string> _values;

    internal BrukerJcampDocument(Dictionary<string, string> values) => _values = values;

    /// <summary>
    /// Angle brackets around a stored value are removed, so "&lt;zg30&gt;" yields "zg30". A GPNAMn
    /// key that is not stored itself is answered from the n-th bracketed item of the GPNAM list.
    /// </summary>
    public string GetString(string key, string fallback = "")
    {
        string normalizedKey = NormalizeKey(key);
        if (_values.TryGetValue(normalizedKey, out string? value))
        {
            value = value.Trim();
            return value.StartsWith('<') && value.EndsWith('>')
                ? value[1..^1].Trim()
                : value.Trim();
        }

        Match genericPartNameKey = System.Text.RegularExpressions.Regex.Match(
            normalizedKey,
            @"^GPNAM(\d+)$");

        if (!genericPartNameKey.Success ||
            !_values.TryGetValue("GPNAM", out string? genericPartNameList))
            return fallback;

        MatchCollection candidates = System.Text.RegularExpressions.Regex.Matches(
            RemoveArrayDeclaration(genericPartNameList),
            "<([^>]*)>");

        // NumberStyles.None accepts plain digits only, and digits that overflow int make the
        // lookup return the fallback.
        if (!int.TryParse(
                genericPartNameKey.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int requestedPart))
        {
            return fallback;
        }

        // Without a "(a..b)" prefix, the list is treated as zero-based.
        int firstPart = 0;
        Match declaredRange = System.Text.RegularExpressions.Regex.Match(
            genericPartNameList,
            @"^\s*\(\s*(\d+)\s*\.\.\s*(\d+)\s*\)");

        // A declared range must agree with the item count; for example, "(0..31)" requires exactly
        // 32 "<...>" items, or the fallback is returned.
        if (declaredRange.Success)
        {
            if (!int.TryParse(
                    declaredRange.Groups[1].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out firstPart) ||
                !int.TryParse(
                    declaredRange.Groups[2].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int lastPart) ||
                lastPart < firstPart ||
                candidates.Count != lastPart - firstPart + 1)
            {
                return fallback;
            }
        }

        // Worked example: with "(1..4)", GPNAM1 maps to index 0 and GPNAM5 to index 4, which is
        // out of range and gives the fallback.
        long candidateIndex = (long)requestedPart - firstPart;

        return candidateIndex >= 0 && candidateIndex < candidates.Count
            ? candidates[(int)candidateIndex].Groups[1].Value.Trim()
            : fallback;
    }

    public double? GetDouble(string key)
    {
        if (!_values.TryGetValue(NormalizeKey(key), out string? raw)) return null;
        string value = RemoveArrayDeclaration(raw);
        Match match = NumberRegex.Match(value);
        // Only the first number is used, so "(0..3) 1 2 3 4" yields 1; missing keys and values
        // with no number give null.
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;
    }

    public int? GetInt(string key)
    {
        double? value = GetDouble(key);
        // Convert.ToInt32 rounds to the nearest integer, with ties going to even (2.5 gives 2),
        // and it throws for values outside the int range.
        return value is null ? null : Convert.ToInt32(value.Value);
    }

    public double[] GetDoubleArray(string key)
    {
        if (!_values.TryGetValue(NormalizeKey(key), out string? raw)) return [];
        string value = RemoveArrayDeclaration(raw);
        // A missing key, or a value with no numbers, yields an empty array.
        return NumberRegex.Matches(value).Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray();
    }

    public bool Contains(string key) => _values.ContainsKey(NormalizeKey(key));

    /// <summary>
    /// Only the text up to the first ')' is dropped; a value that does not start with '(' or has no
    /// ')' is returned trimmed.
    /// </summary>
    private static string RemoveArrayDeclaration(string raw)
    {
        string value = raw.Trim();
        if (value.StartsWith('('))
        {
            int end = value.IndexOf(')');
            if (end >= 0) value = value[(end + 1)..];
        }
        return value;
    }

    /// <summary>
    /// Leading '#' and '$' are stripped so that "##$SW", "$sw" and "SW" all reach the same entry.
    /// </summary>
    private static string NormalizeKey(string key) => key.Trim().TrimStart('#', '$').ToUpperInvariant();
}

public static class BrukerJcampReader
{
    public static BrukerJcampDocument Read(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("No se encontró el archivo Bruker.", path);
        // The file is decoded as Latin-1, so every byte maps to one character and decoding never
        // fails.
        return Parse(File.ReadAllText(path, Encoding.Latin1));
    }

    public static BrukerJcampDocument Parse(string text)
    {
        // Keys are also uppercased when parsed; a repeated key keeps the last value seen.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? currentKey = null;
        var currentValue = new StringBuilder();

        // Commits the pending entry. It must run before each new tag and once after the last line,
        // or the final value would be lost.
        void Flush()
        {
            if (currentKey is null) return;
            result[currentKey] = currentValue.ToString().Trim();
            currentKey = null;
            currentValue.Clear();
        }

        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith("##$", StringComparison.Ordinal))
            {
                Flush();
                int separator = line.IndexOf('=');
                // A "##$" line with no '=' leaves no current key, so the lines that follow it are
                // ignored until the next tag.
                if (separator >= 0)
                {
                    currentKey = line[3..separator].Trim().ToUpperInvariant();
                    currentValue.Append(line[(separator + 1)..].Trim());
                }
            }
            else if (line.StartsWith("##", StringComparison.Ordinal))
            {
                // Other tags, such as "##END=", end the current value so their content is not
                // appended to it.
                Flush();
            }
            else if (currentKey is not null)
            {
                currentValue.Append(' ').Append(line.Trim());
            }
        }

        Flush();
        return new BrukerJcampDocument(result);
    }
}
