using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Continuum.Batch;

/// <summary>
/// Strict JSON for batch and map archives: case-sensitive names, no duplicate or unknown
/// properties, compact output. Clone is a validated-shape deep copy; Hash is the lower-case SHA-256
/// of the same compact JSON, so a value and its clone hash alike.
/// </summary>
public static class BatchJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false, AllowDuplicateProperties = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 64, WriteIndented = false,
    };

    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options) ?? throw new InvalidDataException("Missing archived value.");

    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Options))).ToLowerInvariant();
}
