/*
 * Shared serializer options: camelCase web naming, but case-sensitive property names, duplicate
 * and unknown properties rejected, nesting capped at 32 levels, and indented output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Continuum.Application;

/// <summary>Security- and compatibility-oriented JSON defaults.</summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false, AllowDuplicateProperties = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 32, WriteIndented = true,
    };
}
