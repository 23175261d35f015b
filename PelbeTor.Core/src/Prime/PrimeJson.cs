using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// JSON I/O of Prime documents (sessions, batch documents, options, diagnostics): one set of
/// serializer options, deep copies by round trip, content hashes of the serialized form, and saves
/// that replace the target only once the new file is complete.
/// </summary>
public static class PrimeJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonDefaults.Options)
    {
        // Unconverged or empty results carry NaN; they must survive a save and reopen.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        MaxDepth = 256
    };

    /// <summary>A deep copy made by serializing and reading back, so the copy shares no mutable state.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    public static T? Clone<T>(T? value) => value is null ? default
        : JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options), Options);

    /// <summary>Lower-case hex SHA-256 of the value's serialized JSON (of "null" for null).</summary>
    public static string Hash(object? value) =>
        Convert.ToHexString(SHA256.HashData(value is null ? "null"u8.ToArray() : JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options))).ToLowerInvariant();

    public static async Task<T> ReadAsync<T>(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");
    }

    /// <summary>Reads a saved session and checks it (study fingerprint and results) before returning it.</summary>
    public static async Task<PrimeSession> OpenAsync(string path, CancellationToken ct = default)
    {
        var session = await ReadAsync<PrimeSession>(path, ct).ConfigureAwait(false);
        session.Validate();
        return session;
    }

    /// <summary>Writes the value to a temporary file beside <paramref name="path"/> and then moves it
    /// over the target, so an interrupted save never leaves a half-written document.</summary>
    public static async Task SaveAsync<T>(string path, T value, CancellationToken ct = default)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await JsonSerializer.SerializeAsync(stream, value, value?.GetType() ?? typeof(T), Options, ct).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
