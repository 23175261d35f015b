/*
 * Downloads, checks and unpacks signed desktop updates into an isolated staging folder, then
 * re-checks that folder before it is used. A signed feed is fetched with CheckAsync, or passed to
 * VerifyFeed directly, and yields a VerifiedDesktopUpdate. DownloadAndStageAsync or
 * StageLocalPackageAsync then verifies that update again against the package and extracts the ZIP
 * under a fresh directory. That directory gets a per-file hash manifest, a copy of the signed feed
 * and STAGED.json, in that order. VerifyStaged later recomputes those hashes and file counts
 * against the disk, and any failure during staging leaves a FAILED.json marker beside the partial
 * output.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Native TLS update client with strict feed, signature, package and staging bounds.</summary>
public sealed class SecureDesktopUpdate : IDisposable
{
    /// <summary>
    /// 3 GiB (3,221,225,472 bytes) caps the downloaded or local package and any single entry's
    /// declared size, while 8 GiB caps the summed declared sizes of all entries.
    /// </summary>
    public const long MaximumPackageBytes = 3L * 1024 * 1024 * 1024;
    public const long MaximumExpandedBytes = 8L * 1024 * 1024 * 1024;
    private const long PackageLimit = MaximumPackageBytes;
    private const long ExpandedLimit = MaximumExpandedBytes;
    private readonly HttpClient http;

    /// <summary>
    /// Without a transport, redirects are not followed, so a 3xx reaches ValidateResponse and is
    /// rejected, and automatic decompression is off, so a Content-Encoding header stays visible and
    /// is refused. A caller-supplied handler keeps its own settings, and Dispose releases it with
    /// the client.
    /// </summary>
    public SecureDesktopUpdate(HttpMessageHandler? transport = null)
    {
        HttpMessageHandler configured = transport ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None };
        http = new HttpClient(configured) { Timeout = TimeSpan.FromMinutes(15) };
    }

    /// <summary>
    /// Returns the parsed Uri only for an absolute https address on one fixed host and port 443
    /// with no user info or fragment, and otherwise throws, so callers can wrap a request target in
    /// it.
    /// </summary>
    public static Uri OfficialUri(string text) => Uri.TryCreate(text, UriKind.Absolute, out Uri? u) && u!.Scheme == "https" && u.Host == "updates.example" && u.Port == 443 && u.UserInfo.Length == 0 && u.Fragment.Length == 0 ? u : throw new InvalidDataException("Updates require the fixed HTTPS origin updates.example; redirects and credentials in URLs are forbidden.");

    /// <summary>
    /// Hashes the DER SubjectPublicKeyInfo rather than the PEM text, so two PEM renderings of the
    /// same key give the same 64-character uppercase hex fingerprint.
    /// </summary>
    public static string KeyFingerprint(string pem)
    {
        using RSA key = RSA.Create();
        key.ImportFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The signature is checked over the raw decoded payload bytes before that payload is parsed as
    /// a manifest. Every size bound is applied first: 131,072 bytes of feed, 90,000 base64
    /// characters (about 67,500 bytes) and then 65,536 decoded bytes.
    /// </summary>
    public static VerifiedDesktopUpdate VerifyFeed(byte[] feed, DesktopUpdateTrust trust, long minimumSequence, DateTimeOffset now)
    {
        trust.Validate();
        if (feed.Length > 1 << 17 || minimumSequence < 0) throw new InvalidDataException("Update feed exceeds its bound.");
        DesktopUpdateEnvelope env = JsonSerializer.Deserialize<DesktopUpdateEnvelope>(feed, JsonDefaults.Options) ?? throw new InvalidDataException("Empty signed feed.");
        if (env.Payload is null || env.Signature is null || env.Payload.Length > 90_000 || env.Signature.Length > 8192) throw new InvalidDataException("Invalid signed feed envelope.");
        byte[] payload = Convert.FromBase64String(env.Payload), signature = Convert.FromBase64String(env.Signature);
        if (payload.Length > 65536 || signature.Length > 8192) throw new InvalidDataException("Manifest/signature exceeds its bound.");
        using RSA key = RSA.Create();
        key.ImportFromPem(trust.PinnedPublicKeyPem);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Update signature does not match the independently pinned key.");
        SignedRelease r = JsonSerializer.Deserialize<SignedRelease>(payload, JsonDefaults.Options) ?? throw new InvalidDataException("Empty update manifest.");
        // Example: with minimumSequence 7, a release with sequence 6 fails, and an expiry equal to
        // now or more than 90 days after now also fails. The package hash must be exactly 64 hex
        // characters.
        if (r.Product != trust.Product || r.Channel != trust.Channel || r.Sequence < minimumSequence || r.Sequence < 1 || !Version.TryParse(r.Version, out _) || r.ExpiresUtc <= now || r.ExpiresUtc > now.AddDays(90) || r.PackageSha256 is null || r.PackageSha256.Length != 64 || r.PackageSha256.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Update product, channel, monotonic sequence, expiry or package hash is invalid.");
        // The return value is unused; the call only throws if the download address is off the
        // fixed origin.
        OfficialUri(r.DownloadUrl);
        return new VerifiedDesktopUpdate(r, payload, signature, KeyFingerprint(trust.PinnedPublicKeyPem));
    }

    /// <summary>
    /// The feed address from trust must also pass OfficialUri, and the response body is capped at
    /// 131,072 bytes before VerifyFeed runs with the current UTC time.
    /// </summary>
    public async Task<VerifiedDesktopUpdate> CheckAsync(DesktopUpdateTrust trust, long minimumSequence, CancellationToken ct = default)
    {
        trust.Validate();
        using HttpResponseMessage response = await http.GetAsync(OfficialUri(trust.FeedUrl), HttpCompletionOption.ResponseHeadersRead, ct);
        ValidateResponse(response);
        // This only rejects early when the header is present; a missing length compares false, and
        // CopyBoundedAsync still enforces the cap on the bytes actually received.
        if (response.Content.Headers.ContentLength > 1 << 17) throw new InvalidDataException("Update feed exceeds its bound.");
        using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream output = new();
        await CopyBoundedAsync(stream, output, 1 << 17, ct);
        return VerifyFeed(output.ToArray(), trust, minimumSequence, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The explicit 3xx test comes before EnsureSuccessStatusCode so that redirects fail with their
    /// own message instead of a generic HTTP error.
    /// </summary>
    private static void ValidateResponse(HttpResponseMessage response)
    {
        int code = (int)response.StatusCode;
        if (code is >= 300 and < 400) throw new InvalidDataException("Update redirects are forbidden.");
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentEncoding.Count != 0) throw new InvalidDataException("Unexpected encoded update response.");
    }

    public async Task<StagedDesktopUpdate> DownloadAndStageAsync(VerifiedDesktopUpdate update, DesktopUpdateTrust trust, long minimumSequence, string stagingRoot, string currentExecutable, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Revalidate the complete item immediately before the authenticated download.
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(new DesktopUpdateEnvelope(Convert.ToBase64String(update.Payload), Convert.ToBase64String(update.Signature)), JsonDefaults.Options);
        // Re-running VerifyFeed with the present time rejects an update whose expiry passed, or
        // whose sequence fell below minimumSequence, after CheckAsync returned it.
        VerifiedDesktopUpdate verified = VerifyFeed(serialized, trust, minimumSequence, DateTimeOffset.UtcNow);
        string stage = CreateStage(stagingRoot, verified.Release.Product, currentExecutable);
        // CreateNew cannot collide here because the stage directory is a new GUID folder.
        string package = Path.Combine(stage, "package.zip");
        try
        {
            using HttpResponseMessage response = await http.GetAsync(OfficialUri(verified.Release.DownloadUrl), HttpCompletionOption.ResponseHeadersRead, ct);
            ValidateResponse(response);
            if (response.Content.Headers.ContentLength > PackageLimit) throw new InvalidDataException("Package exceeds 3 GiB.");
            using (Stream input = await response.Content.ReadAsStreamAsync(ct))
            using (FileStream output = new(package, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await CopyBoundedAsync(input, output, PackageLimit, ct);
                await output.FlushAsync(ct);
                // The second flush asks the OS to write the file to disk before ZIP parsing reads
                // it back.
                output.Flush(flushToDisk: true);
            }
            // ZIP/signature parsing and hashing are CPU-bound and may process gigabytes;
            // keep them off HttpClient's caller context.
            return await Task.Run(() => StageVerifiedPackageAsync(package, verified, trust, minimumSequence, stage, currentExecutable, progress, ct), ct);
        }
        catch { await MarkFailedAsync(stage); throw; }
    }

    /// <summary>
    /// The stage directory is named from trust.Product, and all signature and package checks happen
    /// inside StageVerifiedPackageAsync, so a failure still leaves a marked stage directory.
    /// </summary>
    public static async Task<StagedDesktopUpdate> StageLocalPackageAsync(string package, VerifiedDesktopUpdate update, DesktopUpdateTrust trust, long minimumSequence, string stagingRoot, string currentExecutable, CancellationToken ct = default)
    {
        string stage = CreateStage(stagingRoot, trust.Product, currentExecutable);
        try { return await Task.Run(() => StageVerifiedPackageAsync(package, update, trust, minimumSequence, stage, currentExecutable, progress: null, ct), ct); }
        catch { await MarkFailedAsync(stage); throw; }
    }

    /// <summary>
    /// Example: staging C:\Apps\Tool\stage with the executable in C:\Apps\Tool is rejected because
    /// staging lies inside the install directory, and so is the reverse nesting.
    /// </summary>
    private static string CreateStage(string stagingRoot, string product, string currentExecutable)
    {
        if (product is not ("prime" or "resinatonce")) throw new InvalidDataException("Unknown update product.");
        string staging = Path.GetFullPath(stagingRoot), current = Path.GetFullPath(currentExecutable);
        if (!File.Exists(current)) throw new FileNotFoundException("The current executable must remain available.", current);
        string currentDirectory = Path.GetDirectoryName(current)!;
        if (staging.Equals(currentDirectory, StringComparison.OrdinalIgnoreCase) || Within(staging, currentDirectory) || Within(currentDirectory, staging)) throw new InvalidDataException("Staging must be separate from the running installation.");
        RejectReparseAncestors(staging);
        // Each call gets its own 32-hex-digit GUID folder under the product name, so concurrent or
        // repeated stagings never share files.
        string stage = Path.Combine(staging, product, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Checked again after creation in case an ancestor created by this call turned out to be a
        // reparse point.
        RejectReparseAncestors(stage);
        return stage;
    }

    private static async Task<StagedDesktopUpdate> StageVerifiedPackageAsync(string package, VerifiedDesktopUpdate update, DesktopUpdateTrust trust, long minimumSequence, string stage, string currentExecutable, IProgress<string>? progress, CancellationToken ct)
    {
        // The length check precedes any hashing or ZIP parsing so an oversized local file is
        // refused cheaply.
        if (new FileInfo(package).Length > PackageLimit) throw new InvalidDataException("Package exceeds 3 GiB.");
        // Cryptographically verify the downloaded artifact and revalidate the exact same identity.
        ScientificReleaseVerification.Verify(update.Payload, update.Signature, trust.PinnedPublicKeyPem, trust.Product, trust.Channel, minimumSequence, DateTimeOffset.UtcNow, package);
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(new DesktopUpdateEnvelope(Convert.ToBase64String(update.Payload), Convert.ToBase64String(update.Signature)), JsonDefaults.Options);
        // The result of this second VerifyFeed supplies the version and sequence recorded in
        // STAGED.json.
        VerifiedDesktopUpdate verified = VerifyFeed(serialized, trust, minimumSequence, DateTimeOffset.UtcNow);
        string destination = Path.Combine(stage, "application");
        Directory.CreateDirectory(destination);
        using ZipArchive archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count is < 1 or > 40_000) throw new InvalidDataException("Invalid update entry count.");
        long total = 0; var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string relative = entry.FullName.Replace('\\', '/');
            // Besides path forms that could leave the destination, the upper 16 external-attribute
            // bits hold a Unix mode whose file type 0xA000 is a symbolic link, and bit 0x400 in
            // the low bits is the Windows reparse-point attribute.
            if (relative.Length > 400 || relative.StartsWith('/') || relative.Contains(':') || relative.Split('/').Any(s => s is ".." or "." || s.EndsWith(' ') || s.EndsWith('.')) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Unsafe ZIP path, link, or reparse entry.");
            string target = Path.GetFullPath(Path.Combine(destination, relative));
            // The case-insensitive set treats A.dll and a.dll as one target, so such a pair is
            // rejected as a duplicate.
            if (!Within(target, destination) || !targets.Add(target)) throw new InvalidDataException("Escaping or duplicate ZIP entry.");
            // These totals use the sizes the archive declares; CopyBoundedAsync below holds each
            // entry to that declared size.
            total = checked(total + entry.Length);
            if (total > ExpandedLimit || entry.Length > PackageLimit) throw new InvalidDataException("Expanded update exceeds its limit.");
            if (relative.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            RejectReparseAncestors(target);
            progress?.Report("Staging " + relative);
            using (Stream input = entry.Open())
            using (FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                // With the limit set to the declared length, an entry yielding more bytes throws,
                // and the length check below catches one yielding fewer.
                await CopyBoundedAsync(input, output, entry.Length, ct);
                if (output.Length != entry.Length) throw new InvalidDataException("Truncated update entry.");
                await output.FlushAsync(ct);
                output.Flush(flushToDisk: true);
            }
            // Keys are relative to the application folder in platform separator form, matching how
            // VerifyStaged recombines them with its root.
            files[Path.GetRelativePath(destination, target)] = TraceabilityService.ComputeFileSha256(target);
        }
        ct.ThrowIfCancellationRequested();
        string executableName = trust.Product == "prime" ? "PelbeTorPrime.exe" : "ResinAtOnce.exe";
        // The search covers the whole tree, so exactly one file of that name must exist at any
        // depth.
        string[] executables = Directory.GetFiles(destination, executableName, SearchOption.AllDirectories);
        if (executables.Length != 1) throw new InvalidDataException("Update must contain exactly one expected product executable.");
        string fileManifest = Path.Combine(stage, "files.json");
        // files.json is written before STAGED is built because its hash goes into that record.
        await AtomicProjectFile.WriteAsync(fileManifest, JsonSerializer.Serialize(files, JsonDefaults.Options), ct);
        string actualSha = TraceabilityService.ComputeFileSha256(executables[0]);
        StagedDesktopUpdate staged = new(trust.Product, verified.Release.Version, verified.Release.Sequence, Path.GetDirectoryName(executables[0])!, executables[0], actualSha, verified.Release.PackageSha256, Path.GetFullPath(currentExecutable), TraceabilityService.ComputeFileSha256(currentExecutable), DateTimeOffset.UtcNow, fileManifest, TraceabilityService.ComputeFileSha256(fileManifest));
        string signedFeed = Path.Combine(stage, "release.signed.json");
        await AtomicProjectFile.WriteAsync(signedFeed, JsonSerializer.Serialize(new DesktopUpdateEnvelope(Convert.ToBase64String(update.Payload), Convert.ToBase64String(update.Signature)), JsonDefaults.Options), ct);
        // STAGED.json is written last, after the manifest, executable hash and signed feed already
        // exist in the stage.
        await AtomicProjectFile.WriteAsync(Path.Combine(stage, "STAGED.json"), JsonSerializer.Serialize(staged, JsonDefaults.Options), ct);
        return staged;
    }

    /// <summary>
    /// I/O and access errors are swallowed so the caller's rethrow carries the original staging
    /// failure, not a marker-write error.
    /// </summary>
    private static async Task MarkFailedAsync(string stage)
    {
        try { await AtomicProjectFile.WriteAsync(Path.Combine(stage, "FAILED.json"), "{\"launchable\":false}"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The parent gets exactly one trailing separator before comparison, so C:\a matches C:\a\b but
    /// not C:\ab, and a path equal to the parent returns false.
    /// </summary>
    private static bool Within(string path, string parent) => path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Throws unless the recorded manifest and executable hashes still match, the executable sits
    /// in the recorded directory under the application folder beside files.json, and the on-disk
    /// file count equals the manifest count. Each listed file is then rehashed, so an added,
    /// removed or altered file is detected.
    /// </summary>
    public static void VerifyStaged(StagedDesktopUpdate staged)
    {
        RejectReparseAncestors(staged.FileManifestPath);
        RejectReparseAncestors(staged.Executable);
        if (staged.Product is not ("prime" or "resinatonce") || !File.Exists(staged.FileManifestPath) || new FileInfo(staged.FileManifestPath).Length > 16_777_216 || TraceabilityService.ComputeFileSha256(staged.FileManifestPath) != staged.FileManifestSha256 || TraceabilityService.ComputeFileSha256(staged.Executable) != staged.ExecutableSha256) throw new InvalidDataException("Staged update evidence or executable has changed.");
        string root = Path.Combine(Path.GetDirectoryName(staged.FileManifestPath)!, "application");
        Dictionary<string, string> files = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(staged.FileManifestPath), JsonDefaults.Options) ?? throw new InvalidDataException("Empty staged file manifest.");
        if (!Within(Path.GetFullPath(staged.Executable), root) || !Path.GetDirectoryName(Path.GetFullPath(staged.Executable))!.Equals(Path.GetFullPath(staged.Directory), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Staged executable is outside the application tree.");
        if (files.Count is < 1 or > 40_000 || CountStagedFiles(root) != files.Count) throw new InvalidDataException("Staged file set changed.");
        foreach ((string relative, string hash) in files)
        {
            string path = Path.GetFullPath(Path.Combine(root, relative));
            RejectReparseAncestors(path);
            if (!Within(path, root) || !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || TraceabilityService.ComputeFileSha256(path) != hash) throw new InvalidDataException("Staged application file changed: " + relative);
        }
    }

    /// <summary>
    /// Walks the tree iteratively with a stack, failing on any reparse-point directory or file, and
    /// on more than 40,000 directories or 40,000 files, and returns the file total.
    /// </summary>
    private static int CountStagedFiles(string root)
    {
        int files = 0, visited = 0; Stack<string> stack = new(); stack.Push(root);
        while (stack.Count > 0)
        {
            string current = stack.Pop(); if (++visited > 40_000 || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Staged directory set is unsafe.");
            foreach (string file in Directory.EnumerateFiles(current)) if (++files > 40_000 || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Staged file set is unsafe.");
            foreach (string directory in Directory.EnumerateDirectories(current)) stack.Push(directory);
        }
        return files;
    }
    /// <summary>
    /// For a path that is not an existing directory the check starts at its parent, then walks
    /// every ancestor up to the drive root; ancestors that do not exist yet are skipped.
    /// </summary>
    private static void RejectReparseAncestors(string path)
    {
        string target = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
        for (DirectoryInfo? directory = new(target); directory != null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse paths are forbidden for update staging.");
    }

    /// <summary>
    /// The running total is compared before each write, so at most limit bytes reach the output.
    /// Example: limit 100,000 with two 81,920-byte reads writes the first chunk and throws at
    /// 163,840.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream input, Stream output, long limit, CancellationToken ct)
    {
        byte[] buffer = new byte[81920]; long total = 0;
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
        {
            total = checked(total + read);
            if (total > limit) throw new InvalidDataException("Update stream exceeds its bound.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }
    public void Dispose() => http.Dispose();
}
