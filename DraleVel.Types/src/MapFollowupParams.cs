/*
 * Holds a map index and an X,Y position passed as followup parameters between editors, written and
 * read as camelCase JSON with case-insensitive names. TryParse reads into a private all-nullable
 * shape first, so a missing field is told apart from one set to zero, and it reports a readable
 * failure instead of throwing.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleVel.Types;

public sealed class MapFollowupParams
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public int Index { get; init; }
    public int X { get; init; }
    public int Y { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Returns false with a message for blank text, malformed or mistyped JSON, a literal null, or
    /// any missing field; for example {"index":3,"x":5} fails with "followup parameters are missing
    /// y."
    /// </summary>
    public static bool TryParse(string? json, out MapFollowupParams? result, out string failure)
    {
        result = null;
        failure = "";

        if (string.IsNullOrWhiteSpace(json))
        {
            failure = "no followup parameters were supplied.";
            return false;
        }

        Raw? raw;
        try
        {
            raw = JsonSerializer.Deserialize<Raw>(json, Options);
        }
        catch (JsonException ex)
        {
            failure = "followup parameters aren't valid JSON: " + ex.Message;
            return false;
        }

        if (raw is null)
        {
            failure = "followup parameters were empty.";
            return false;
        }

        if (raw.Index is not { } index || raw.X is not { } x || raw.Y is not { } y)
        {
            failure = "followup parameters are missing " + MissingNames(raw) + ".";
            return false;
        }

        result = new MapFollowupParams { Index = index, X = x, Y = y };
        return true;
    }

    /// <summary>
    /// An empty object {} yields "index, x, y".
    /// </summary>
    private static string MissingNames(Raw raw)
    {
        // Every absent field is named, not just the first.
        var missing = new[]
        {
            raw.Index is null ? "index" : "",
            raw.X is null ? "x" : "",
            raw.Y is null ? "y" : ""
        };

        return string.Join(", ",
            new[] { missing[0], missing[1], missing[2] }
                .Where(s => s.Length > 0));
    }

    /// <summary>
    /// Nullable twin of the public properties, used only while parsing.
    /// </summary>
    private sealed class Raw
    {
        public int? Index { get; set; }
        public int? X { get; set; }
        public int? Y { get; set; }
    }
}
