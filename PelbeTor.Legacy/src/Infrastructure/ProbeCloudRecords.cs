/*
 * Immutable records for device sign-in, the profile library and share requests. The request's
 * string properties default to empty rather than null, so the length checks below need no null
 * guards.
 */
namespace PelbeTor.Desktop.Infrastructure;

public sealed record ProbeCloudDevice(string DeviceCode, string UserCode, string VerificationUri, string VerificationUriComplete, int ExpiresIn, int Interval);

public sealed record ProbeCloudLibrary(ProbeCloudEnvelope[] Profiles, ProbeCloudUser User);

public sealed record ProbeCloudRequest
{
    public string Id { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string RequesterEmail { get; init; } = "";
    public string RequesterName { get; init; } = "";
    public string OwnerEmail { get; init; } = "";
    public string Status { get; init; } = "";
    public string Note { get; init; } = "";
    public string GrantId { get; init; } = "";
    public string CloudId { get; init; } = "";
    public string OwnerName { get; init; } = "";
    public string ReceiverName { get; init; } = "";
    public string? Revoked { get; init; }
    public string ProfileName { get; init; } = "";
    public bool CanRevoke { get; init; }
    /// <summary>
    /// Uses Id when it is non-empty and RequestId otherwise, so either key form identifies the
    /// request.
    /// </summary>
    public string EffectiveId => Id.Length > 0 ? Id : RequestId;

    /// <summary>
    /// Joins only the non-empty parts with a middle dot. CloudId is cut to its first 8 characters,
    /// so a 20-character id contributes 8. "revoked" is added whenever Revoked is set.
    /// </summary>
    public override string ToString()
        => string.Join(" · ", new[] { RequesterEmail, OwnerEmail, OwnerName, ReceiverName, ProfileName, Status, Note,
            CloudId.Length > 0 ? CloudId[..Math.Min(8, CloudId.Length)] : "", Revoked is null ? "" : "revoked" }.Where(x => x.Length > 0));
}

public sealed record ProbeCloudRequests(ProbeCloudRequest[] Incoming, ProbeCloudRequest[] Outgoing, ProbeCloudRequest[] Grants);
