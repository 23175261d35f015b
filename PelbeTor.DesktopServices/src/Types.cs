namespace PelbeTor.DesktopServices;

public sealed record LeaseEnvelope(string Payload, string Signature, string PublicKey);

public sealed record AccessLease(int Protocol, string InstallationId, string Product, string Status, string Reason, int Revision, string Nonce, long IssuedAt, long ExpiresAt, int CheckAfterSeconds);

public sealed record AccessPolicy(int Protocol, string Kind, string Product, string Nonce, string AccessMode, int Revision, long IssuedAt, long ExpiresAt, int CheckAfterSeconds);

public sealed class InstallationState
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string InstallationId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Each new instance gets its own 32 random bytes, written as 64 lowercase hex characters.
    /// </summary>
    public string Secret { get; set; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public string Product { get; set; } = "";
    public string Label { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public bool NoticeAccepted { get; set; }
    public bool Registered { get; set; }
    /// <summary>
    /// Starts null despite the non-nullable type, so callers must check it before reading the
    /// envelope.
    /// </summary>
    public LeaseEnvelope Lease { get; set; } = null!;
    public string AccessCredentialError { get; set; } = "";
    public string PendingRequestJson { get; set; } = "";
    public string PendingRequestRoute { get; set; } = "";
    /// <summary>
    /// Also starts null despite its type, just like Lease.
    /// </summary>
    public LeaseEnvelope Policy { get; set; } = null!;
    public int PolicyRevision { get; set; }
    public long PolicyIssuedAt { get; set; }
    public DateTimeOffset LastObservedUtc { get; set; }
    public bool ClockReviewRequired { get; set; }
#if ACCESS_TYPES_OTHER_VERSION // other version; InstallationService sets PendingRequestCreatedAt to null and builds some decisions without ExpiresAt
    public DateTimeOffset PendingRequestCreatedAt { get; set; }
#else
    public DateTimeOffset? PendingRequestCreatedAt { get; set; }
#endif
}

#if ACCESS_TYPES_OTHER_VERSION
public sealed record AccessDecision(bool Allowed, string Status, string Message, DateTimeOffset? ExpiresAt);
#else
public sealed record AccessDecision(bool Allowed, string Status, string Message, DateTimeOffset? ExpiresAt = null);
#endif

public sealed class DesktopServiceException(System.Net.HttpStatusCode code, string message) : Exception(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = code;
}
