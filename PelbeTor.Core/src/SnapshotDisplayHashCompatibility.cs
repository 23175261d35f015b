/*
 * Checks a stored snapshot hash against a map or ramp source, first by hashing its JSON with the
 * "notice" field removed, then by retrying with the continuous residual text re-rendered in a few
 * cultures. MapMatches and SourceMatches both serialize, strip the map notice and pass to Matches
 * the node to hash and the map node to rewrite.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

// Older snapshots hashed one locale-dependent continuous residual cell.
// Keep verification compatible without making that display text a scientific fingerprint.
internal static class SnapshotDisplayHashCompatibility
{
    /// <summary>
    /// Tried in this order after the plain hash fails; the first culture whose rendering reproduces
    /// the expected hash wins.
    /// </summary>
    private static readonly CultureInfo[] KnownCultures =
        [CultureInfo.GetCultureInfo("es-ES"), CultureInfo.GetCultureInfo("en-GB"),
         CultureInfo.InvariantCulture];
    public static bool MapMatches(DosyMapResult map, string expected)
    {
        var node = JsonSerializer.SerializeToNode(map, JsonDefaults.Options)!.AsObject();
        node.Remove("notice");
        return Matches(node, node, map, expected);
    }

    public static bool SourceMatches(RampMapSource source, string expected)
    {
        var root = JsonSerializer.SerializeToNode(source, JsonDefaults.Options)!.AsObject();
        // Only the nested map's notice is removed, so the hash still covers every other field of
        // the source.
        var mapNode = root["map"]!.AsObject(); mapNode.Remove("notice");
        return Matches(root, mapNode, source.Map, expected);
    }

    private static bool Matches(JsonObject root, JsonObject mapNode, DosyMapResult map, string expected)
    {
        // A match here means no rewrite is needed; the loop below edits mapNode in place, which
        // also changes root because it is a child of it.
        if (ScientificReliability.Hash(root) == expected) return true;
        if (!mapNode.ContainsKey("continuousResidualText")) return false;
        // When attenuation exists but no column has the continuous route, the text is an em dash,
        // so every culture pass hashes the same value.
        bool noRes = map.Attenuation is not null &&
            !map.Attenuation.Columns.Any(c => c.Route == "continuous");
        foreach (var known in KnownCultures)
        {
            // P2 renders a percentage with two decimals; es-ES uses a comma decimal separator,
            // which is why one value can hash differently per culture.
            mapNode["continuousResidualText"] = noRes ? "—" :
                map.RelativeResidual.ToString("P2", known);
            if (ScientificReliability.Hash(root) == expected) return true;
        }
        return false;
    }
}
