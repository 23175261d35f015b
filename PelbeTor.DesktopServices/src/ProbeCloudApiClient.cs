/*
 * Defines the data types a Probe cloud client passes around: a session holding a bearer token with
 * its validation rules, a clock abstraction for time and waiting, a device-login pairing handle
 * with polling state, an error type that carries a status code, a three-state evidence update, and
 * request and sync records. Session validation and the exception type share status 401, which
 * marks a failure that needs the researcher to reconnect.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace PelbeTor.DesktopServices;

/// <summary>
/// Server-issued Probe session. The bearer is runtime-only and never serialized.
/// </summary>
public sealed class ProbeCloudSession
{
    [JsonIgnore]
    public string AccessToken { get; init; } = "";
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public ProbeCloudUser User { get; init; } = new("", "", "");
    public override string ToString() => $"Probe researcher account {User.Id}; expires {ExpiresAtUtc:O}; bearer [REDACTED]";
    /// <summary>
    /// Any failed check throws the same researcher_reconnect error with status 401, so
    /// NeedsReconnect is true. The token must be exactly 64 lowercase hex characters. An expiry
    /// equal to now counts as expired, and allowExpired lets an expired but otherwise well-formed
    /// session pass.
    /// </summary>
    public void Validate(DateTimeOffset now, bool allowExpired = false)
    {
        if (User is null || !ProbeCloudClient.IsIdentifier(User.Id) ||
            AccessToken is null || !Regex.IsMatch(AccessToken, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant) ||
            string.IsNullOrWhiteSpace(User.Email) || User.Email.Length > 320 || User.Name is null || User.Name.Length > 160 ||
            ExpiresAtUtc == default || (!allowExpired && ExpiresAtUtc <= now))
            throw new ProbeCloudException("researcher_reconnect", 401);
    }
}

/// <summary>
/// Injecting the clock lets callers replace both the current time and delays instead of reading the
/// wall clock directly.
/// </summary>
public interface IProbeCloudClock
{
    DateTimeOffset UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken cancellation);
}
public sealed class SystemProbeCloudClock : IProbeCloudClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellation) => Task.Delay(delay, cancellation);
}

/// <summary>
/// Complete device-login handle. The device code is runtime-only; callers
/// outside this assembly receive only its public fields.
/// </summary>
public sealed class ProbeCloudPairing
{
    internal string DeviceCode { get; }
    internal DateTimeOffset NextPollUtc { get; set; }
    /// <summary>
    /// Consumed and NextPollUtc are mutable poll state shared by every holder of this pairing,
    /// which is why PollLock guards them.
    /// </summary>
    internal bool Consumed { get; set; }
    // A code is single use; never allow concurrent exchanges.
    internal SemaphoreSlim PollLock { get; } = new(1, 1);
    public string UserCode { get; }
    public Uri VerificationUri { get; }
    public Uri VerificationUriComplete { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public int IntervalSeconds { get; }
    /// <summary>
    /// The interval is raised to at least 5 seconds, so a server interval of 2 becomes 5. The first
    /// poll is then allowed at issued plus 5 seconds, and expiry is issued plus the given number of
    /// seconds.
    /// </summary>
    internal ProbeCloudPairing(string code, string userCode, Uri uri, Uri complete, DateTimeOffset issued, int expiry, int interval)
    { DeviceCode = code; UserCode = userCode; VerificationUri = uri; VerificationUriComplete = complete; ExpiresAtUtc = issued.AddSeconds(expiry); IntervalSeconds = Math.Max(5, interval); NextPollUtc = issued.AddSeconds(IntervalSeconds); }
    public override string ToString() => $"Pairing {UserCode}; expires {ExpiresAtUtc:O}; device credential [REDACTED]";
}

public sealed class ProbeCloudException(string code, int statusCode = 0, TimeSpan? retryAfter = null) : Exception(code)
{
    public string Code { get; } = code; public int StatusCode { get; } = statusCode; public TimeSpan? RetryAfter { get; } = retryAfter;
    /// <summary>
    /// Only 401 and 409 set these flags; a status of 0 or any other value leaves both false.
    /// </summary>
    public bool NeedsReconnect => StatusCode == 401; public bool RequiresReview => StatusCode == 409;
}
/// <summary>
/// Include separates "leave unchanged" from "send a value". Preserve is the default with Include
/// false. Clear sends Include true with a null value. Replace sends Include true with a non-null
/// value.
/// </summary>
public readonly record struct ProbeCloudEvidenceUpdate(bool Include, JsonElement? Value)
{
    public static ProbeCloudEvidenceUpdate Preserve => default;
    public static ProbeCloudEvidenceUpdate Clear => new(true, null);
    public static ProbeCloudEvidenceUpdate Replace(JsonElement value) => value.ValueKind != JsonValueKind.Object
        ? throw new ArgumentException("Replacement evidence must be an object; use Clear for explicit removal.")
        : new(true, value.Clone());
}
public sealed record ProbeCloudRequest
{
    public string Id { get; init; } = "";
    public string RequesterId { get; init; } = "";
    public string RequesterEmail { get; init; } = "";
    public string RequesterName { get; init; } = "";
    public string OwnerEmail { get; init; } = "";
    public string Status { get; init; } = "";
    public string Note { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string ReceiverId { get; init; } = "";
    public string CloudId { get; init; } = "";
    public string OwnerName { get; init; } = "";
    public string ReceiverName { get; init; } = "";
    public string ProfileName { get; init; } = "";
    public string Created { get; init; } = "";
    public string Updated { get; init; } = "";
    public bool CanRevoke { get; init; }
    /// <summary>
    /// Only non-empty fields are joined, in this fixed order, with a middle dot. For example, a
    /// record with just RequesterName and Status set gives "name · status". Id, the other
    /// identifier fields, the timestamps and CanRevoke never appear.
    /// </summary>
    public override string ToString() => string.Join(" · ", new[]{RequesterName,RequesterEmail,OwnerEmail,OwnerName,ReceiverName,ProfileName,Status,Note}.Where(x=>x.Length>0));
}
public sealed record ProbeCloudRequests(ProbeCloudRequest[] Incoming, ProbeCloudRequest[] Outgoing, ProbeCloudRequest[] Grants);
public sealed record ProbeCloudSyncResponse(ProbeCloudLibraryResponse Library, ProbeCloudRequests Requests, DateTimeOffset SyncedAtUtc);
