/*
 * Keeps one hash-checked JSON cache of cloud probe profiles per account, in a folder named by the
 * lowercase hex SHA-256 of the account id. On disk, the document is wrapped with a schema version
 * and the hash of its canonical JSON. Load checks the size, version and hash before deserializing
 * and validating. Synchronize validates the incoming envelopes and reloads the current cache under
 * the same lock. It then refuses rollbacks or inconsistent changes to cached profiles, replaces
 * the whole profile list, and writes through a staging file moved over the target. The in-process
 * gate and a ".sync.lock" file opened with FileShare.None serialize writers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.DesktopServices;

public sealed record ProbeCloudCacheDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string UserId { get; init; } = "";
    public string UserEmail { get; init; } = "";
    public DateTimeOffset? LastSyncUtc { get; init; }
    public IReadOnlyList<ProbeCloudEnvelope> Profiles { get; init; } = Array.Empty<ProbeCloudEnvelope>();
}

public sealed record ProbeCloudMergeEntry
{
    public string Identity { get; init; } = "";
    public JsonElement Profile { get; init; }
    public string Origin { get; init; } = "";
    public string State { get; init; } = "local";
    public string? LocalSourceProfileId { get; init; }
    public IReadOnlyList<ProbeCloudEnvelope> CloudRecords { get; init; } = Array.Empty<ProbeCloudEnvelope>();
    public bool CanUseCloudAccess { get; init; }
    public bool CanEditLocal { get; init; }
    /// <summary>
    /// Not serialized; true only when State is exactly "conflict", compared case-sensitively.
    /// </summary>
    [JsonIgnore]
    public bool RequiresReview => State == "conflict";
}

/// <summary>Verified, per-account local cache. It is rollback-resistant against accidental corruption, not a substitute for OS file permissions.</summary>
public sealed class ProbeCloudCacheStore
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes, the limit applied both when reading and when writing.
    /// </summary>
    public const int MaximumCacheBytes = 16 * 1024 * 1024;
    public string Root { get; }
    private readonly object gate = new();

    public ProbeCloudCacheStore(string? root = null)
    {
        // With no root given, this resolves to the LocalApplicationData folder plus
        // PelbeTor/probe-library, made absolute.
        Root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeTor", "probe-library"));
    }

    private string CachePath(string accountId)
    {
        ProbeCloudProfiles.ValidateId(accountId);
        // Hashing makes the folder name a fixed 64 hex characters, whatever characters the account
        // id contains.
        var directory = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId))).ToLowerInvariant();
        return Path.Combine(Root, "accounts", directory, "profiles.json");
    }
    public ProbeCloudCacheDocument Load(string accountId)
    {
        lock (gate) return LoadCore(accountId);
    }
    private ProbeCloudCacheDocument LoadCore(string accountId)
    {
        var path = CachePath(accountId);
        // A missing file is not an error: it yields an empty document for the account with no
        // profiles and a null LastSyncUtc, which Validate accepts.
        if (!File.Exists(path)) return new() { UserId = accountId };
        var size = new FileInfo(path).Length;
        // The size is checked before reading so an oversized file is never loaded, and a zero-byte
        // file is rejected rather than treated as missing.
        if (size <= 0 || size > MaximumCacheBytes) throw new InvalidDataException("Invalid probe library cache size.");
        var bytes = File.ReadAllBytes(path);
        // Checked again because the file can change between the size check and the read.
        if (bytes.Length > MaximumCacheBytes)
            throw new InvalidDataException("The probe library cache exceeds its allowed size.");
        using var parsed = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported probe library cache version.");
        var documentElement = root.GetProperty("document");
        var expected = root.GetProperty("documentSha256").GetString() ?? "";
        var actual = ProbeCloudProfiles.Hash(ProbeCloudProfiles.CanonicalJson(documentElement));
        // Plain ordinal string comparison, so a stored hash in different letter case also fails.
        if (expected != actual)
            throw new InvalidDataException("Probe library cache integrity check failed; the previous file has been preserved.");
        var cache = JsonSerializer.Deserialize<ProbeCloudCacheDocument>(documentElement, ProbeCloudProfiles.JsonOptions)
            ?? throw new InvalidDataException("Empty probe library cache.");
        Validate(cache, accountId);
        // The caller gets a new record whose profiles have been passed through ValidateEnvelope
        // again.
        return Copy(cache);
    }
    public ProbeCloudCacheDocument Synchronize(ProbeCloudUser user, IEnumerable<ProbeCloudEnvelope> incoming,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ProbeCloudProfiles.ValidateUser(user);
        // Rejects default(DateTimeOffset) and any non-zero offset, so LastSyncUtc is always stored
        // as UTC.
        if (now == default || now.Offset != TimeSpan.Zero) throw new ArgumentException("The sync timestamp must be explicit UTC.", nameof(now));
        var refreshed = incoming.Select(ProbeCloudProfiles.ValidateEnvelope).ToArray();
        ProbeCloudProfiles.ValidateAccount(user.Id, refreshed);
        lock (gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = CachePath(user.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // While this handle is open, another process opening the same lock file fails, so the
            // read-merge-write below runs one process at a time.
            using var syncLock = new FileStream(path + ".sync.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A corrupt or mismatched existing cache throws here, so a sync never overwrites it.
            var merged = LoadCore(user.Id);
            foreach (var next in refreshed)
            {
                // Only CloudIds already cached are checked; new ones pass, and cached profiles
                // missing from the incoming list are dropped because Profiles becomes the incoming
                // list.
                var existing = merged.Profiles.FirstOrDefault(p => p.CloudId == next.CloudId);
                if (existing is null) continue;
                // Example: cached revision 3, incoming revision 3 with a different profile hash or
                // reference measurement throws, while incoming revision 4 passes whatever its
                // hash.
                if (next.OwnerId != existing.OwnerId || next.SourceProfileId != existing.SourceProfileId ||
                    next.Revision < existing.Revision ||
                    next.Revision == existing.Revision && (next.ProfileSha256 != existing.ProfileSha256 || EvidenceCanonical(next) != EvidenceCanonical(existing)))
                    throw new InvalidDataException("A cloud identity or revision changed inconsistently; refresh and explicitly review. The verified cache was preserved.");
                // The "revision" inside the profile JSON itself must not decrease either,
                // independently of the envelope revision.
                if (next.Profile.GetProperty("revision").GetInt32() < existing.Profile.GetProperty("revision").GetInt32())
                    throw new InvalidDataException("A scientific probe revision cannot be rolled back by a cloud update.");
            }
            // A timestamp equal to the last sync is allowed; only an earlier one is rejected.
            if (merged.LastSyncUtc is { } old && now < old)
                throw new InvalidDataException("A synchronization cannot precede the last verified cache timestamp.");
            var updated = new ProbeCloudCacheDocument { UserId = user.Id, UserEmail = user.Email, LastSyncUtc = now, Profiles = refreshed };
            Validate(updated, user.Id);
            var documentElement = JsonSerializer.SerializeToElement(updated, ProbeCloudProfiles.JsonOptions);
            var envelope = new {
                schemaVersion = 1,
                documentSha256 = ProbeCloudProfiles.Hash(ProbeCloudProfiles.CanonicalJson(documentElement)),
                document = documentElement
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, ProbeCloudProfiles.JsonOptions);
            if (bytes.Length > MaximumCacheBytes)
                throw new InvalidDataException("The verified library exceeds cache storage limits.");
            // The unique name and CreateNew keep the staging file from colliding with another
            // write in the same folder.
            var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    // Flush(true) flushes to disk, so the moved file is complete.
                    stream.Flush(true);
                }
                // Cancelling here still leaves the previous cache in place, and the finally block
                // removes the staging file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(staging, path, true);
            }
            finally
            {
                // After a successful move the staging file no longer exists, so this only removes
                // leftovers from a failed or cancelled write.
                if (File.Exists(staging)) File.Delete(staging);
            }
            return Copy(updated);
        }
    }
    private static string EvidenceCanonical(ProbeCloudEnvelope envelope)
        => envelope.ReferenceMeasurement is { } measurement ? ProbeCloudProfiles.CanonicalJson(measurement) : "null";
    private static ProbeCloudCacheDocument Copy(ProbeCloudCacheDocument cache) => cache with
    {
        Profiles = cache.Profiles.Select(ProbeCloudProfiles.ValidateEnvelope).ToArray()
    };
    private static void Validate(ProbeCloudCacheDocument cache, string accountId)
    {
        ArgumentNullException.ThrowIfNull(cache);
        if (cache.SchemaVersion != 1 || cache.UserId != accountId || cache.Profiles is null ||
            (cache.LastSyncUtc is { } lastSync && lastSync.Offset != TimeSpan.Zero))
            throw new InvalidDataException("The verified probe cache is not compatible with the selected researcher account.");
        ProbeCloudProfiles.ValidateAccount(accountId, cache.Profiles);
        // An empty profile list needs no timestamp, which keeps the empty document from a missing
        // file valid.
        if (cache.Profiles.Count > 0 && cache.LastSyncUtc is null)
            throw new InvalidDataException("Cloud profiles require a verified sync timestamp.");
    }
}
