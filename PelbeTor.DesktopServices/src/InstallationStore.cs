using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.DesktopServices;

#if INSTALLATION_STATE_REPEAT // repeat; Types.cs holds the copy in use
/// <summary>Estado total y deliberadamente pequeño. No contiene cuadernos ni finanzas.</summary>
public sealed class InstallationState
{
    /// <summary>
    /// Explicit name matches the snake_case policy used elsewhere, so stored files read the same
    /// either way.
    /// </summary>
    [JsonPropertyName("installation_id")] public string InstallationId { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Product { get; set; } = "";
    public string Label { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public bool NoticeAccepted { get; set; }
    public LeaseEnvelope? Lease { get; set; }
    public LeaseEnvelope? Policy { get; set; }
    public long PolicyRevision { get; set; }
    public long PolicyIssuedAt { get; set; }
    /// <summary>
    /// Registration is inferred from a non-empty secret, not from a separate flag.
    /// </summary>
    public bool Registered => Secret.Length > 0;
    public bool ClockReviewRequired { get; set; }
    /// <summary>
    /// Starts at MinValue so the first clock reading always becomes the reference.
    /// </summary>
    public DateTimeOffset LastObservedUtc { get; set; } = DateTimeOffset.MinValue;
    // Texto del cliente pendiente de poderse confirmar. No se cifra: NO puede contener
    // cuadernos, finanzas ni ficheros y no debe tener valor secreto fuera de la identidad.
    public string PendingRequestJson { get; set; } = "";
    /// <summary>
    /// Must hold one of the routes SendAsync accepts, or the pending send fails.
    /// </summary>
    public string PendingRequestRoute { get; set; } = "";
    public DateTimeOffset? PendingRequestCreatedAt { get; set; }
    /// <summary>
    /// Empty means no credential rejection; the service keeps it to 600 characters at most on load.
    /// </summary>
    public string AccessCredentialError { get; set; } = "";
}
#endif

public interface IInstallationStore
{
    InstallationState? Load();
    void Save(InstallationState state);
}
