/*
 * Caches computed results as JSON files named by a 64-hex-digit key, verifies signed release
 * manifests, and declares records for assignment hypotheses with expected and observed
 * correlations. Keys hash the input together with hashes of three assemblies, so a changed
 * assembly makes old files unreachable rather than wrong. Each saved payload sits in an envelope
 * carrying a schema tag, the key and the payload's hash. Loading checks all three before
 * deserializing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Copia con huella SHA-256 de resultados, ligada a datos, parámetros y algoritmos, para reanudar sin sustituir procedencia.</summary>
public sealed class ScientificCheckpoint
{
    /// <summary>
    /// The root is made absolute once, so later changes to the working directory do not move the
    /// cache.
    /// </summary>
    private readonly string root;
    public ScientificCheckpoint (string directory) => this.root = Path.GetFullPath (directory);
    /// <summary>
    /// Expression-bodied, so all three assembly files are read and hashed again on every access,
    /// including every call to Key.
    /// </summary>
    public static string EngineFingerprint => ScientificReliability.Hash (new
    {
        schema = "scientific-reliability-v3.1-forward-noise-audit",
        app = TraceabilityService.ComputeFileSha256 (typeof (ScientificReliability).Assembly.Location),
        engine = TraceabilityService.ComputeFileSha256 (typeof (DiffusionInversion.Solvers).Assembly.Location),
        fft = TraceabilityService.ComputeFileSha256 (typeof (MathNet.Numerics.IntegralTransforms.Fourier).Assembly.Location)
    });
    public static string Key<T>(T input) => ScientificReliability.Hash (new { input, engine = EngineFingerprint });
    private string PathFor (string key)
    {
        // Only exactly 64 hex digits pass, which keeps separators and ".." out of the file name.
        // Upper-casing maps "ab…" and "AB…" to one file.
        if (key.Length != 64 || key.Any (c => !Uri.IsHexDigit (c)))
            throw new ArgumentException ("Clave SHA-256 requerida.");
        return Path.Combine (this.root, key.ToUpperInvariant () + ".json");
    }
    public async Task<T?> LoadAsync<T>(string key, CancellationToken ct = default) where T : class
    {
        var file = this.PathFor (key);
        if (!File.Exists (file))
            return null;
        // The read limit is twice the save limit, leaving room for the envelope fields and the
        // escaping of the payload string.
        if (new FileInfo (file).Length > 64 * 1024 * 1024L)
            throw new InvalidDataException ("Punto de control excede el límite de 64 MiB.");
        var envelope = JsonSerializer.Deserialize<ScientificCheckpointEnvelope> (await File.ReadAllTextAsync (file, ct), JsonDefaults.Options)
            ?? throw new InvalidDataException ("Punto de control vacío.");
        // A missing file returns null, while a present but mismatched file throws. Callers can
        // therefore tell "not cached" from "unusable".
        if (envelope.Schema != "pelbetor.checkpoint.v1" || envelope.Key != key.ToUpperInvariant ()
            || ScientificReliability.Hash (envelope.Payload) != envelope.PayloadSha256)
            throw new InvalidDataException ("Punto de control alterado o de otra configuración: no se reutiliza.");
        return JsonSerializer.Deserialize<T> (envelope.Payload, JsonDefaults.Options) ?? throw new InvalidDataException ("Resultado vacío.");
    }
    public async Task SaveAsync<T>(string key, T result, CancellationToken ct = default)
    {
        var target = this.PathFor (key);
        Directory.CreateDirectory (this.root);
        // The hash is taken over this exact string, which is stored verbatim, so LoadAsync
        // rehashes identical text.
        string payload = JsonSerializer.Serialize (result, JsonDefaults.Options);
        if (Encoding.UTF8.GetByteCount (payload) > 32 * 1024 * 1024)
            throw new InvalidDataException ("Resultado demasiado grande para caché.");
        var envelope = new ScientificCheckpointEnvelope ("pelbetor.checkpoint.v1", key.ToUpperInvariant (), ScientificReliability.Hash (payload), payload);
        // A GUID-named temp file in the same directory keeps concurrent saves apart. The target is
        // replaced only after the whole envelope is written.
        string temp = target + "." + Guid.NewGuid ().ToString ("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync (temp, JsonSerializer.Serialize (envelope, JsonDefaults.Options), ct);
            // Cancelling after the write but before the move leaves the target untouched, and the
            // finally block removes the temp file. After a successful move no temp file remains.
            ct.ThrowIfCancellationRequested ();
            File.Move (temp, target, true);
        }
        finally { if (File.Exists (temp)) File.Delete (temp); }
    }
}

public sealed record SignedRelease(string Product, string Version, long Sequence, DateTimeOffset ExpiresUtc, string Channel, string PackageSha256, string DownloadUrl);

/// <summary>Firma RSA-PSS + caducidad + contador monotonizado anti-reversión.</summary>
public static class ScientificReleaseVerification
{
    public static SignedRelease Verify (byte[] payload, byte[] signature, string trustedPublicKeyPem,
        string expectedProduct, string expectedChannel, long minimumSequence, DateTimeOffset now, string packageFile)
    {
        // Size and argument checks run before any key import or signature work.
        if (payload.Length > 64 * 1024 || signature.Length > 8192 || string.IsNullOrWhiteSpace (trustedPublicKeyPem) || minimumSequence < 0)
            throw new ArgumentException ("Manifiesto/firma/clave no válidos.");
        using var rsa = RSA.Create ();
        rsa.ImportFromPem (trustedPublicKeyPem);
        // The signature is checked over the raw bytes before any JSON parsing. A valid signature
        // from a key under 2048 bits is still rejected.
        if (rsa.KeySize < 2048 || !rsa.VerifyData (payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException ("Firma RSA-PSS no válida con la clave confiable.");
        var release = JsonSerializer.Deserialize<SignedRelease> (payload, JsonDefaults.Options) ?? throw new InvalidDataException ("Manifiesto vacío.");
        // A sequence equal to minimumSequence passes, but a lower one is refused. An expiry
        // exactly equal to now counts as expired. The URL must be absolute HTTPS on one fixed host
        // and port 443, with no user info.
        if (release.Product != expectedProduct || release.Channel != expectedChannel || release.Sequence < minimumSequence
            || !Version.TryParse (release.Version, out _) || release.ExpiresUtc <= now || release.PackageSha256.Length != 64
            || release.PackageSha256.Any (c => !Uri.IsHexDigit (c)) || !Uri.TryCreate (release.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps || downloadUri.Host != "downloads.example" || downloadUri.UserInfo.Length != 0 || downloadUri.Port != 443)
            throw new InvalidDataException ("Producto, canal, revisión, caducidad o URL de publicación no válidos.");
        // The comparison ignores case, so a hex digest signed in either case matches.
        if (!string.Equals (TraceabilityService.ComputeFileSha256 (packageFile), release.PackageSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException ("El paquete no coincide con el SHA-256 firmado.");
        return release;
    }
}

/// <summary>Hipótesis de asignación validable y sus correlaciones esperadas y observadas.</summary>
public sealed record ExpectedCorrelation(string Experiment, double X, double Y, double XTolerance, double YTolerance, string Source);
public sealed record ObservedCorrelation(string Experiment, double X, double Y, string PreparationId, string SourceHash);
/// <summary>
/// Array members are held by reference, so equality between two hypotheses compares array identity,
/// not contents.
/// </summary>
public sealed record AssignmentHypothesis(string Id, string Name, string Nucleus, string Solvent,
    double[] RequiredPpm, double[] IncompatiblePpm, double Tolerance, ExpectedCorrelation[] Correlations, string Source);
