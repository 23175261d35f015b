using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core.IO;

/// <summary>
/// A JCAMP-DX parameter set (acqus, procs) as stored on an acquisition: raw value text keyed by
/// the upper-cased name without "##$", looked up without regard to case. Arrays keep their
/// "(first..last)" declaration, which fixes the index of their first element.
/// </summary>
public sealed class JcampParameters
{
    private static readonly Regex Declaration = new(@"^\s*\(\s*(\d+)\s*\.\.\s*(\d+)\s*\)", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, string> _values;

    private JcampParameters(Dictionary<string, string> values) => _values = values;

    public IReadOnlyDictionary<string, string> Values => _values;

    public static JcampParameters FromValues(IEnumerable<KeyValuePair<string, string>> values)
    {
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A later spelling of the same key in another case replaces the earlier one.
        foreach (var pair in values) copy[Normalize(pair.Key)] = pair.Value ?? "";
        return new JcampParameters(copy);
    }

    /// <summary>Text value with surrounding angle brackets removed; null when the key is absent.</summary>
    public string? Text(string key)
    {
        if (!_values.TryGetValue(Normalize(key), out var raw)) return null;
        var value = raw.Trim();
        return value.StartsWith('<') && value.EndsWith('>') ? value[1..^1].Trim() : value;
    }

    /// <summary>The value as one invariant number; null when absent, an array or not numeric.</summary>
    public double? Scalar(string key)
    {
        var text = Text(key);
        return text is not null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Every number of the value after its "(a..b)" declaration. A token that is not a number
    /// throws FormatException rather than being skipped, so indexes never shift.
    /// </summary>
    public double[] Numbers(string key)
    {
        if (!_values.TryGetValue(Normalize(key), out var raw)) return [];
        return Body(raw).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Element <paramref name="index"/> of a numeric array such as P or D; null when absent or malformed.</summary>
    public double? ArrayValue(string key, int index)
    {
        if (!_values.TryGetValue(Normalize(key), out var raw)) return null;
        double[] numbers;
        try { numbers = Numbers(key); }
        catch (FormatException) { return null; }
        var position = index - First(raw);
        return position >= 0 && position < numbers.Length ? numbers[position] : null;
    }

    /// <summary>Element <paramref name="index"/> of an array of bracketed strings such as GPNAM.</summary>
    public string? TextArrayValue(string key, int index)
    {
        if (!_values.TryGetValue(Normalize(key), out var raw)) return null;
        var labels = Regex.Matches(Body(raw), "<([^>]*)>").Select(m => m.Groups[1].Value.Trim()).ToArray();
        var position = index - First(raw);
        return position >= 0 && position < labels.Length ? labels[position] : null;
    }

    private static int First(string raw)
    {
        var declared = Declaration.Match(raw);
        return declared.Success ? int.Parse(declared.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    private static string Body(string raw)
    {
        var declared = Declaration.Match(raw);
        return declared.Success ? raw[declared.Length..] : raw;
    }

    private static string Normalize(string key) => key.Trim().TrimStart('#', '$').ToUpperInvariant();
}
