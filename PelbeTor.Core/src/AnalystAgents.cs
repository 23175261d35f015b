/*
 * Holds the settings for a local model station and stores them as JSON under the per-user local
 * application data folder. Load and Save both run ValidateLocalEndpoint, so a settings file that
 * fails those checks is neither returned nor written. The record carries one model reply along
 * with its input hash, mode, timing, endpoint and citation ids.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed class RalvinoStationSettings
{
    public string Schema { get; set; } = "pelbetor.ralvino-station.v1";
    public string LocalEndpoint { get; set; } = "http://127.0.0.1:11434/v1/";
    public string TextModel { get; set; } = "gemma3:4b";
    public string VisionModel { get; set; } = "gemma3:4b";
    public bool JevEnabled { get; set; }
    public string JevModel { get; set; } = "jev-1.13.0";
    public string JevApiKeyEnvironment { get; set; } = "TYPESAFE_API_KEY";
    public int MaximumTokens { get; set; } = 768;
    public int TimeoutSeconds { get; set; } = 180;

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Station", "settings.json");
    public Uri ValidateLocalEndpoint()
    {
        if (Schema != "pelbetor.ralvino-station.v1")
            throw new InvalidDataException("Unsupported station settings schema.");
        if (!Uri.TryCreate(LocalEndpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || (!uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) || !IPAddress.IsLoopback(address))))
            throw new ArgumentException("The local model endpoint must use a literal loopback address or localhost; remote endpoints are not allowed.");
        // Both model names are checked, and any name containing "cloud" in any letter case is
        // rejected.
        foreach (var model in new[] { TextModel, VisionModel })
            if (string.IsNullOrWhiteSpace(model) || model.Length > 200 || model.Any(char.IsControl) || model.Contains("cloud", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Select an installed local model, not a cloud model.");
        // Both ranges are inclusive: 32 to 4096 tokens and 5 to 600 seconds.
        if (MaximumTokens is < 32 or > 4096 || TimeoutSeconds is < 5 or > 600)
            throw new ArgumentException("Invalid token or timeout limits.");
        // The environment variable name may contain only ASCII letters, digits and underscores.
        if (string.IsNullOrWhiteSpace(JevModel) || JevModel.Length > 100 || string.IsNullOrWhiteSpace(JevApiKeyEnvironment) || JevApiKeyEnvironment.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            throw new ArgumentException("Invalid Jev model or credential environment variable name.");
        // This ensures exactly one trailing slash, so "/v1" becomes "/v1/" and relative request
        // paths resolve beneath it instead of replacing the last segment.
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    public static RalvinoStationSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file yields a new instance with default values, which is returned without
        // validation.
        if (!File.Exists(path)) return new();
        // The size limit of 32 KiB is checked before the file is read.
        if (new FileInfo(path).Length > 32 * 1024) throw new InvalidDataException("Station settings file is too large.");
        // A JSON literal null deserializes to null and is rejected here.
        var settings = JsonSerializer.Deserialize<RalvinoStationSettings>(File.ReadAllText(path), JsonDefaults.Options) ?? throw new InvalidDataException("Empty station settings.");
        settings.ValidateLocalEndpoint();
        return settings;
    }

    public void Save(string? path = null)
    {
        ValidateLocalEndpoint(); path = Path.GetFullPath(path ?? DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temporary file first means that if serialization or writing
        // throws, the existing settings file is left untouched. The move then replaces the target.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonDefaults.Options));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>
/// Unset metadata defaults to empty strings and an empty citation list rather than null.
/// </summary>
public sealed record RalvinoModelReply(string Text, string Model, string InputSha256, string Mode)
{ public string ModelDigest { get; init; } = ""; public double ElapsedSeconds { get; init; } public string Endpoint { get; init; } = ""; public IReadOnlyList<string> CitationIds { get; init; } = Array.Empty<string>(); public string ModelDecisionJson { get; init; } = ""; }
