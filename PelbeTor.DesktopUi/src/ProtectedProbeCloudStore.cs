/*
 * Stores a researcher session as a file encrypted with DPAPI for the current Windows user. Save
 * checks the session, encrypts it, writes it to a uniquely named temporary file and moves that
 * over the target. Load reverses the steps and turns any decryption, parse or validation failure
 * into one InvalidDataException. Forget deletes the file. Buffers holding plaintext are zeroed
 * after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>Windows-user DPAPI persistence of the researcher session (access token, user and expiry).</summary>
public sealed class ProtectedProbeCloudStore : IProbeCloudSessionStore
{
    /// <summary>
    /// Save and Load must use the same entropy; with a different value, existing files fail to
    /// decrypt and Load throws InvalidDataException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelbeTor.probe-cloud.researcher.v1");
    private readonly string path;

    public ProtectedProbeCloudStore(string? storageRoot = null)
    {
        var root = storageRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ProbeCloud");
        path = Path.Combine(Path.GetFullPath(root), "researcher-session.dpapi");
    }

    public ProbeCloudSession? Load()
    {
        if (!File.Exists(path)) return null;
        // Files over 64 KiB are rejected before they are read or decrypted.
        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("probe_cloud_protected_session_invalid");
        byte[]? clear = null;
        try
        {
            clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            var payload = JsonSerializer.Deserialize<ProtectedSessionPayload>(clear, ProbeCloudClient.Json)
                ?? throw new InvalidDataException("probe_cloud_protected_session_invalid");
            var session = new ProbeCloudSession { AccessToken = payload.AccessToken, User = payload.User, ExpiresAtUtc = payload.ExpiresAtUtc };
            // Expired sessions still load, so the caller can see who was signed in and decide what
            // to do next.
            session.Validate(DateTimeOffset.UtcNow, allowExpired: true);
            return session;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or ProbeCloudException)
        {
            throw new InvalidDataException("probe_cloud_protected_session_invalid");
        }
        finally { if (clear is not null) CryptographicOperations.ZeroMemory(clear); }
    }

    public void Save(ProbeCloudSession session)
    {
        // An already expired session is refused before anything is written.
        session.Validate(DateTimeOffset.UtcNow, allowExpired: false);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var clear = JsonSerializer.SerializeToUtf8Bytes(new ProtectedSessionPayload(session.AccessToken, session.User, session.ExpiresAtUtc), ProbeCloudClient.Json);
        byte[]? encrypted = null;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            // CreateNew fails if a file with the temporary name already exists instead of writing
            // into it.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                // The data is flushed to disk before the move, so the replaced file never holds
                // partial content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
            // The temporary file is still there only when the move did not happen, so it is
            // removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Forget() { if (File.Exists(path)) File.Delete(path); }

    private sealed record ProtectedSessionPayload(string AccessToken, ProbeCloudUser User, DateTimeOffset ExpiresAtUtc)
    {
        /// <summary>
        /// Replaces the record's generated ToString, which would otherwise print the access token.
        /// </summary>
        public override string ToString() => "Protected researcher session [REDACTED]";
    }
}
