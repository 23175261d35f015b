/*
 * Keeps one InstallationState per product and install directory, encrypted with Windows DPAPI for
 * the current user plus product-specific entropy. The constructor derives a storage path from a
 * hash of the normalised install directory and opens an exclusive lock file that stays held until
 * Dispose. Because of that lock, a second instance for the same user, product and directory fails
 * during construction. Load decrypts and deserializes the file, returning null when none exists.
 * Save serializes and encrypts the state, then replaces the file through a temporary copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

// Windows user protection is not a secret hosting boundary. Online installs are
// deliberately not silently transferable to another Windows user on this PC.
public sealed class ProtectedInstallationStore : IInstallationStore, IDisposable
{
    private readonly string path;
    private readonly byte[] entropy;
    private readonly FileStream processLock;

    public ProtectedInstallationStore(string product, string? installDirectory = null, string? storageRoot = null)
    {
        // Only these three names are accepted, because the product becomes both a path segment and
        // part of the entropy.
        if (product is not ("prime" or "resinatonce" or "legacy")) throw new ArgumentException("Producto desconocido.");
        // Normalises to a full path with no trailing separator, uppercased, so "C:\App\" and
        // "c:\app" produce the same installation id.
        string installPath = Path.GetFullPath(installDirectory ?? AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // Keeps the first 24 hex characters, which is 96 bits of the SHA-256 of the normalised
        // path.
        string installId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installPath)))
            .ToLowerInvariant()[..24];
        string root = storageRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Installations");
        path = Path.Combine(root, product, installId, "identity.dpapi");
        // The entropy binds the ciphertext to the product, so a blob saved for "prime" does not
        // unprotect under "legacy" even for the same Windows user.
        entropy = Encoding.UTF8.GetBytes("PelbeTor.desktop-access.v1|" + product);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // Untrusted projects enter this process below, so block every other
            // process using the same Windows identity and protected key.
            processLock = new FileStream(Path.Combine(Path.GetDirectoryName(path)!, "session.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("Esta copia ya está abierta para este usuario de Windows, o no puede bloquear su identidad. " +
                "Use la ventana existente o ciérrela antes de abrirla de nuevo. Sus proyectos no se han modificado.", exception);
        }
    }

    public InstallationState? Load()
    {
        // A missing file means no identity yet and returns null, while an unreadable file throws
        // below.
        if (!File.Exists(path)) return null;
        try
        {
            // Files larger than 256 KiB are rejected before any bytes are read or decrypted.
            if (new FileInfo(path).Length > 262144)
                throw new InvalidDataException("Identidad demasiado grande.");
            byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            try
            {
                // A JSON literal null deserializes to null and is treated as invalid, and the
                // decrypted plaintext is zeroed in every case.
                return JsonSerializer.Deserialize<InstallationState>(json, InstallationService.Json)
                    ?? throw new InvalidDataException("Identidad vacía.");
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException)
        {
            // Only decryption, JSON and size/empty failures are wrapped here; IO errors such as
            // access denied propagate unchanged.
            throw new InvalidDataException("No se puede leer la identidad protegida de esta copia. No la borre ni se vuelva a registrar para eludir un bloqueo. Contacte con soporte; los proyectos no se han modificado.", exception);
        }
    }

    public void Save(InstallationState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state, InstallationService.Json);
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser);
            // The temporary file sits beside the target so the move stays in one directory, and
            // the random suffix together with CreateNew prevents clobbering another file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(protectedBytes);
                    stream.Flush(flushToDisk: true);
                }
                // If writing fails, the existing identity file is left untouched, and the outer
                // finally removes any temporary file left behind.
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// Releasing the lock lets another process open this installation again.
    /// </summary>
    public void Dispose() => processLock.Dispose();
}
