/*
 * Defines the project's value types and hand-written JSON converters for RAM and ROM values. Each
 * converter parses the whole object into a JsonDocument, looks properties up by exact name and
 * then case-insensitively, and fills defaults for absent fields, with Name the only field whose
 * absence throws. RAM values are written as $-prefixed hex text, ROM offsets as hex text and ROM
 * counts as bare numbers. Bad input throws JsonException, and for offsets the message shows the
 * corrected text to put in the project data file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleVel.Types;

public enum ProjectType
{
    Rom = 0,
    Asm = 1,
}

/// <summary>
/// Offset is the kind assumed when Kind is absent or unreadable, and it selects the hex rules in
/// RomValueJsonConverter.
/// </summary>
public enum RomValueKind
{
    Offset = 0,
    Count = 1,
}

public class TextTables
{
    public List<string> StdTable { get; set; } = [];
    public List<string> DteTable { get; set; } = [];
}

/// <summary>
/// Name and Kind must be set at construction; the converter reads Kind before Value because Kind
/// decides how Value is parsed.
/// </summary>
public class RomValue
{
    public required string Name { get; set; }
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Group { get; set; } = "";
    public bool Reserved { get; set; }
    public required RomValueKind Kind { get; set; }
    public int Value { get; set; }
}

public class RamValue
{
    public required string Name { get; set; }
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Reserved { get; set; }

    public bool Hidden { get; set; }
    public int Value { get; set; }
}

/// <summary>
/// Reads and writes RamValue by hand so that Value may arrive either as hex text or as a plain JSON
/// number.
/// </summary>
public sealed class RamValueJsonConverter : JsonConverter<RamValue>
{
    public override RamValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole JSON value from the reader, so the reader ends past the
        // object whichever fields are used; the document is disposed when Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // An array, number or string in place of the object is rejected instead of producing an
        // empty RamValue.
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException($"Expected an object for RamValue, found {root.ValueKind}.");

        return new RamValue
        {
            Name = GetString(root, nameof(RamValue.Name)) ?? throw new JsonException("RamValue is missing its required 'Name'."),
            DisplayName = GetString(root, nameof(RamValue.DisplayName)) ?? "",
            Description = GetString(root, nameof(RamValue.Description)) ?? "",
            Reserved = GetBool(root, nameof(RamValue.Reserved)),
            Hidden = GetBool(root, nameof(RamValue.Hidden)),
            Value = ReadValue(root),
        };
    }

    public override void Write(Utf8JsonWriter writer, RamValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString(nameof(RamValue.Name), value.Name);
        writer.WriteString(nameof(RamValue.DisplayName), value.DisplayName);
        writer.WriteString(nameof(RamValue.Description), value.Description);
        writer.WriteBoolean(nameof(RamValue.Reserved), value.Reserved);
        writer.WriteBoolean(nameof(RamValue.Hidden), value.Hidden);
        // X4 pads to at least four uppercase hex digits, e.g. 2016 is written as "$07E0", and
        // larger values simply use more digits.
        writer.WriteString(nameof(RamValue.Value), $"${value.Value:X4}");
        writer.WriteEndObject();
    }

    // RAM addresses are hex, so a string is parsed as hex and a number is taken as-is.
    private static int ReadValue(JsonElement root)
    {
        // A missing Value gives 0 rather than an error.
        if (!TryGetProperty(root, nameof(RamValue.Value), out var element))
            return 0;

        switch (element.ValueKind)
        {
            // A number that fails TryGetInt32, such as a fraction or one beyond int range, matches
            // neither case and falls to default, which throws.
            case JsonValueKind.Number when element.TryGetInt32(out var number):
                return number;
            case JsonValueKind.String:
                var text = element.GetString();
                // Text that HexNumber can't parse throws rather than defaulting to 0.
                if (HexNumber.TryParse(text, out var parsed))
                    return parsed;
                throw new JsonException($"RamValue 'Value' is not a valid address: \"{text}\".");
            default:
                throw new JsonException($"RamValue 'Value' must be a number or string, found {element.ValueKind}.");
        }
    }

    // Exact property name first, then a case-insensitive match.
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement element)
    {
        if (root.TryGetProperty(name, out element))
            return true;

        // The fallback scan returns the first case-insensitive match, so with keys "value" and
        // "VALUE" and no exact "Value", the earlier key wins.
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                element = property.Value;
                return true;
            }
        }
        // A default JsonElement has ValueKind Undefined, so callers that check the kind see no
        // match.
        element = default;
        return false;
    }

    /// <summary>
    /// Only a JSON string counts; a number or null under the name gives null, the same as an absent
    /// property.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => TryGetProperty(root, name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    private static bool GetBool(JsonElement root, string name)
        => TryGetProperty(root, name, out var element) && element.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Reads and writes RomValue with Kind-dependent Value rules: offsets must be $- or 0x-prefixed
/// text, counts are decimal.
/// </summary>
public sealed class RomValueJsonConverter : JsonConverter<RomValue>
{
    public override RomValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException($"Expected an object for RomValue, found {root.ValueKind}.");

        // Kind is read first because ReadValue needs it to choose between the offset and count
        // rules.
        var kind = ReadKind(root);

        return new RomValue
        {
            Name = GetString(root, nameof(RomValue.Name)) ?? throw new JsonException("RomValue is missing its required 'Name'."),
            DisplayName = GetString(root, nameof(RomValue.DisplayName)) ?? "",
            Description = GetString(root, nameof(RomValue.Description)) ?? "",
            Group = GetString(root, nameof(RomValue.Group)) ?? "",
            Reserved = GetBool(root, nameof(RomValue.Reserved)),
            Kind = kind,
            Value = ReadValue(root, kind),
        };
    }

    public override void Write(Utf8JsonWriter writer, RomValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteString(nameof(RomValue.Name), value.Name);
        writer.WriteString(nameof(RomValue.DisplayName), value.DisplayName);
        writer.WriteString(nameof(RomValue.Description), value.Description);
        writer.WriteString(nameof(RomValue.Group), value.Group);
        writer.WriteBoolean(nameof(RomValue.Reserved), value.Reserved);
        // Kind is written by name, e.g. "Offset", which ReadKind parses back ignoring case.
        writer.WriteString(nameof(RomValue.Kind), value.Kind.ToString());

        if (value.Kind == RomValueKind.Offset)
        {
            // An Offset must stay text here, because ReadValue refuses a bare number for an
            // Offset.
            writer.WriteString("Value", HexNumber.Format(value.Value));
        }
        else
        {
            // Counts stay bare numbers, e.g. 12 is written as 12.
            writer.WriteNumber("Value", value.Value);
        }

        writer.WriteEndObject();
    }

    private static RomValueKind ReadKind(JsonElement root)
    {
        // With Kind absent, the entry is read with the offset rules.
        if (!TryGetProperty(root, nameof(RomValue.Kind), out var element))
            return RomValueKind.Offset;
        // Parse either a name
        // or a number.
        return element.ValueKind switch
        {
            JsonValueKind.String when Enum.TryParse<RomValueKind>(element.GetString(), ignoreCase: true, out var kind) => kind,
            JsonValueKind.Number when Enum.IsDefined(typeof(RomValueKind), element.GetInt32()) => (RomValueKind)element.GetInt32(),
            _ => RomValueKind.Offset,
        };
    }

    // Offsets are hex: Write stores an Offset as a quoted "$XXXX" text value,
    // and a bare number is rejected with a hint on how to fix it. Counts are
    // decimal: Write stores a Count as a bare number; a decimal text value is
    // also accepted, as is a prefixed hex text value.
    private static int ReadValue(JsonElement root, RomValueKind kind)
    {
        if (!TryGetProperty(root, nameof(RomValue.Value), out var element))
            return 0;

        switch (element.ValueKind)
        {
            // An Offset given as a bare number is refused even when it fits an int, since the
            // digits could have been meant as decimal or as hex, and the error offers both
            // readings.
            case JsonValueKind.Number when kind == RomValueKind.Offset:
                TryGetProperty(root, nameof(RomValue.Name), out var entryName);
                string numberText = element.ToString();
                string entry = entryName.ToString();

                // The decimal-reading hint is HexNumber.Format of the number and is dropped when
                // the number doesn't fit an int.
                string? decimalHint = element.TryGetInt32(out var decimalValue)
                    ? $"\"{HexNumber.Format(decimalValue)}\"  (if {numberText} was decimal)"
                    : null;

                // For a negative number the $ goes after the sign, e.g. -10 becomes "-$10".
                string hexHint = numberText.StartsWith('-')
                    ? $"\"-${numberText[1..]}\"  (if {numberText} was already hex)"
                    : $"\"${numberText}\"  (if {numberText} was already hex)";

                // When both hints exist they are joined by a newline and "or".
                string fixHint = decimalHint is null ? hexHint : $"{decimalHint}\nor {hexHint}";

                throw new JsonException(
                    $"\nOffset RomValue '{entry}' cannot read numeric Value {numberText}."
                    + "\nReason: Offset values are hex and must be quoted and prefixed with $."
                    + $"\n\nIn the project data file, change the Value of {entry}\nfrom {numberText}\nto {fixHint}");
            // Only Counts reach this case; a Count number that fails TryGetInt32 falls to default
            // and throws.
            case JsonValueKind.Number when element.TryGetInt32(out var number):
                return number;
            case JsonValueKind.String:
                var text = element.GetString();

                // For a Count, plain decimal text such as "12" is read as 12 before any prefix
                // check; an Offset never takes this path, so "12" for an Offset goes on to the
                // prefix check.
                if (kind != RomValueKind.Offset && int.TryParse(text, out var decimalNumber))
                    return decimalNumber;

                // Past the decimal check, text must carry $ or 0x; an Offset given as "1000" is
                // refused and the message suggests "$1000".
                if (!HasBasePrefix(text))
                {
                    TryGetProperty(root, nameof(RomValue.Name), out var name);

                    // Trimming keeps the suggestion free of stray spaces, and a leading minus
                    // stays in front of the $.
                    string raw = (text ?? "").Trim();
                    string suggestion = raw.StartsWith('-')
                        ? $"-${raw[1..]}"
                        : $"${raw}";

                    throw new JsonException(
                        $"Offset RomValue '{name}' cannot read unprefixed Value \"{text}\"."
                        + "\n\nReason: Offset values are hex and must be prefixed with $."
                        + $"\n\nIn the project data file, change the Value of {name}\nfrom \"{text}\"\nto \"{suggestion}\"");
                }

                // Prefixed text such as "$1F" or "0x1F" is handed to HexNumber, and text it can't
                // parse throws.
                if (HexNumber.TryParse(text, out var parsed))
                    return parsed;

                throw new JsonException($"RomValue 'Value' is not a valid number: \"{text}\".");
            default:
                throw new JsonException($"RomValue 'Value' must be a number or string, found {element.ValueKind}.");
        }
    }

    /// <summary>
    /// Checks only the prefix, not the digits: one leading sign is skipped together with any spaces
    /// after it, so " - $10" and "0X10" pass, and "$zz" passes too, leaving digit checks to
    /// HexNumber.
    /// </summary>
    private static bool HasBasePrefix(string? text)
    {
        string value = (text ?? "").Trim();

        if (value.StartsWith("-", StringComparison.Ordinal)
            || value.StartsWith("+", StringComparison.Ordinal))
        {
            value = value[1..].TrimStart();
        }

        return value.StartsWith("$", StringComparison.Ordinal)
            || value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same lookup as in the RAM converter: exact name first, then the first case-insensitive
    /// match.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement element)
    {
        if (root.TryGetProperty(name, out element))
            return true;

        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                element = property.Value;
                return true;
            }
        }
        element = default;
        return false;
    }

    private static string? GetString(JsonElement root, string name)
        => TryGetProperty(root, name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    private static bool GetBool(JsonElement root, string name)
        => TryGetProperty(root, name, out var element) && element.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Only Name is serialized; DisplayName, IconPath and Tooltip are ignored by JSON, so after a load
/// they keep their empty defaults.
/// </summary>
public class Tool
{
    public required string Name { get; init; }
    [JsonIgnore] public string DisplayName { get; init; } = "";
    [JsonIgnore] public string IconPath { get; init; } = "";
    [JsonIgnore] public string Tooltip { get; init; } = "";
}
