using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Infrastructure;

/// <summary>
/// Local side of the cloud probe library: the paired identity (DPAPI-protected for the Windows
/// user), one cache of synced envelopes per cloud user, and the reference measurements saved with
/// local calibrations. Everything lives under Root, by default %LOCALAPPDATA%/PelbeTor-Legacy/probe-cloud.
/// </summary>
public sealed class ProbeCloudStore(string? root = null)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelbeTor.Legacy.probe-cloud.identity.v1");

    public string Root { get; } = Path.GetFullPath(root ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor-Legacy", "probe-cloud"));

    private string IdentityPath => Path.Combine(Root, "identity.dpapi");

    private string CachePath(string userId) => Path.Combine(Root, "cache-" + Hash(userId) + ".json");

    private string MeasurementPath(ProbeProfile profile) => Path.Combine(Root, "measurements", Hash(profile.Id.ToLowerInvariant()) + ".json");

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32].ToLowerInvariant();

    /// <summary>Null when nothing is paired or the stored session has expired.</summary>
    public ProbeCloudIdentity? LoadIdentity()
    {
        if (!File.Exists(IdentityPath)) return null;
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(IdentityPath), Entropy, DataProtectionScope.CurrentUser);
        var identity = JsonSerializer.Deserialize<ProbeCloudIdentity>(clear, JsonFileStore.SerializerOptions)
            ?? throw new InvalidDataException("La sesión guardada de la nube no es válida.");
        return identity.ExpiresAtUtc > DateTimeOffset.UtcNow ? identity : null;
    }

    public void SaveIdentity(ProbeCloudIdentity identity)
    {
        Directory.CreateDirectory(Root);
        var clear = JsonSerializer.SerializeToUtf8Bytes(identity, JsonFileStore.SerializerOptions);
        var temporary = IdentityPath + ".tmp";
        File.WriteAllBytes(temporary, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
        File.Move(temporary, IdentityPath, overwrite: true);
    }

    public void ForgetIdentity()
    {
        if (File.Exists(IdentityPath)) File.Delete(IdentityPath);
    }

    /// <summary>The cache of one user; empty (bound to the user) when none was saved.</summary>
    public ProbeCloudCache Load(string userId)
    {
        var path = CachePath(userId);
        if (!File.Exists(path)) return new ProbeCloudCache { UserId = userId };
        var cache = JsonFileStore.Load<ProbeCloudCache>(path);
        if (cache.UserId != userId) throw new InvalidDataException("La caché de la nube pertenece a otra cuenta; no se mezclan bibliotecas.");
        return cache;
    }

    /// <summary>Replaces the user's cache with the library just received (one entry per cloud id).</summary>
    public ProbeCloudCache Synchronize(ProbeCloudUser user, ProbeCloudEnvelope[] profiles, DateTimeOffset now)
    {
        var cache = new ProbeCloudCache
        {
            UserId = user.Id,
            UserEmail = user.Email,
            LastSyncUtc = now,
            Profiles = profiles.DistinctBy(p => p.CloudId).ToList()
        };
        Directory.CreateDirectory(Root);
        JsonFileStore.Save(CachePath(user.Id), cache);
        return cache;
    }

    public ProbeReferenceMeasurement? LoadMeasurement(ProbeProfile profile)
    {
        var path = MeasurementPath(profile);
        return File.Exists(path) ? JsonFileStore.Load<ProbeReferenceMeasurement>(path) : null;
    }

    public void SaveMeasurement(ProbeProfile profile, ProbeReferenceMeasurement measurement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MeasurementPath(profile))!);
        JsonFileStore.Save(MeasurementPath(profile), measurement);
    }

    /// <summary>
    /// The local profiles followed by the enabled cloud profiles, each cloud copy under the id
    /// "cloud-" + its cloud id so it never replaces a local profile.
    /// </summary>
    public static IEnumerable<ProbeProfile> Available(IEnumerable<ProbeProfile> local, IReadOnlyList<ProbeCloudEnvelope> cloud) =>
        local.Concat(cloud.Select(envelope => envelope.Profile with { Id = "cloud-" + envelope.CloudId }));
}
