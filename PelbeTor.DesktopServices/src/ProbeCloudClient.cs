/*
 * Pairs a desktop device with a remote probe-cloud JSON API through a device-code flow, then uses
 * the resulting bearer session to list, create, update and delete probe profiles and to manage
 * access requests and grants. Every call goes through SendAsync, which checks any session against
 * the injected clock, caps the request body, turns failing statuses into ProbeCloudException codes
 * with an optional retry delay, and hands back a parsed JsonDocument only after media-type, size
 * and duplicate-key checks. Public methods check their inputs before sending and check the parsed
 * reply before returning it. Polling state (lock, next poll time, consumed flag) lives on the
 * ProbeCloudPairing, so BeginPairingAsync must run before any polling.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.DesktopServices;

/// <summary>
/// Holds one HttpClient for all calls and disposes it only if this instance created it.
/// </summary>
public sealed class ProbeCloudClient : IDisposable
{
    /// <summary>
    /// Routes such as "profiles" are resolved against this root; the trailing slash makes new
    /// Uri(ApiRoot, "profiles") append a segment instead of replacing "probe-cloud".
    /// </summary>
    public static readonly Uri ApiRoot = new("https://pelbetor.com/api/lab/v1/probe-cloud/");
    /// <summary>
    /// Shared by request serialization and response deserialization; because matching is
    /// case-sensitive, a reply property binds only when spelled in exact camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 64
    };
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly IProbeCloudClock clock;
    /// <summary>
    /// 64 MiB ceiling for a response body, enforced against both the declared Content-Length and
    /// the bytes actually read.
    /// </summary>
    private const int MaxResponseBytes = 64 * 1024 * 1024;

    /// <summary>
    /// A client passed in stays owned by the caller; otherwise a client is built with redirects,
    /// cookies and default credentials turned off and a 30-second timeout.
    /// </summary>
    public ProbeCloudClient(HttpClient? httpForTests = null, IProbeCloudClock? clock = null)
    {
        this.clock = clock ?? new SystemProbeCloudClock();
        ownsHttp = httpForTests is null;
        http = httpForTests ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false
        })
        { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Requires exactly 32 lowercase hex characters; null, 31 or 33 characters, or a single
    /// uppercase 'A' all fail.
    /// </summary>
    public static bool IsIdentifier(string? value) => value is not null &&
        Regex.IsMatch(value, "^[a-f0-9]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Rejected identifiers surface as 422, the same status the server uses for bad input, before
    /// any request is sent.
    /// </summary>
    private static void RequireId(string id)
    {
        if (!IsIdentifier(id))
            throw new ProbeCloudException("invalid_identity", 422);
    }

    /// <summary>
    /// Turns an HTTP status into a stable error code; any status not listed, such as 404 or 500,
    /// becomes "cloud_request_failed".
    /// </summary>
    private static string ErrorCode(int status)
    {
        return status switch
        {
            401 => "researcher_reconnect",
            403 => "researcher_access_denied",
            409 => "cloud_revision_conflict",
            410 => "pairing_expired",
            422 => "cloud_input_invalid",
            429 => "cloud_rate_limited",
            503 => "laboratory_paused",
            _ => "cloud_request_failed"
        };
    }

    /// <summary>
    /// Sends one JSON request and returns the parsed reply; the caller owns the returned document
    /// and must dispose it, as every caller here does with using.
    /// </summary>
    private async Task<JsonDocument> SendAsync(
        HttpMethod method,
        string route,
        object? body,
        ProbeCloudSession? session,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The session is checked with the clock's current time before any request is built, so a
        // rejected session never reaches the network.
        if (session is not null) session.Validate(clock.UtcNow);
        using var request = new HttpRequestMessage(method, new Uri(ApiRoot, route));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (session is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            // Bodies over 256 KiB of serialized UTF-8 are refused locally with 422 instead of
            // being sent.
            if (bytes.Length > 256 * 1024)
                throw new ProbeCloudException("cloud_input_too_large", 422);
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // ResponseHeadersRead returns once headers arrive, letting the loop below stream the body
        // and stop at the size cap rather than buffering it all first.
        using var response = await http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation).ConfigureAwait(false);
        int statusCode = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // Retry-After may be a delta or an absolute date; a date is turned into a delta
            // against the injected clock, so a past date yields a negative span.
            TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
            if (retryAfter is null && response.Headers.RetryAfter?.Date is { } date)
                retryAfter = date - clock.UtcNow;
            // For 429 the delay is floored at five seconds: a Retry-After of 2 s becomes 5 s, 12 s
            // stays 12 s, and a missing header gives 5 s.
            if (statusCode == 429)
                retryAfter = retryAfter is { } value && value > TimeSpan.FromSeconds(5)
                    ? value
                    : TimeSpan.FromSeconds(5);
            // The numeric status and retry delay travel on the exception; PollPairingOnceAsync
            // depends on StatusCode 429 and RetryAfter to back off instead of failing.
            throw new ProbeCloudException(ErrorCode(statusCode), statusCode, retryAfter);
        }
        if (statusCode is >= 300 and < 400)
            throw new ProbeCloudException("cloud_redirect_rejected", statusCode);
        // MediaType excludes parameters, so "application/json; charset=utf-8" passes; status 0
        // marks errors detected on this side rather than reported by the server.
        string? media = response.Content.Headers.ContentType?.MediaType;
        if (media != "application/json" && media != "application/problem+json")
            throw new ProbeCloudException("cloud_response_invalid", 0);
        // The declared length allows early rejection, but the header can be absent or wrong, so
        // the read loop enforces the cap again.
        if (response.Content.Headers.ContentLength is { } declared &&
            declared > MaxResponseBytes)
            throw new ProbeCloudException("cloud_response_too_large", 0);
        await using var input = await response.Content.ReadAsStreamAsync(cancellation)
            .ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
        {
            // The check runs before writing, so the buffer never exceeds the cap; a body that
            // reaches 64 MiB plus one byte throws during reading.
            if (output.Length + read > MaxResponseBytes)
                throw new ProbeCloudException("cloud_response_too_large", 0);
            output.Write(buffer, 0, read);
        }
        try
        {
            // Depth is limited to 64, matching the serializer options; a malformed body raises
            // JsonException, which is mapped to "cloud_response_invalid" below.
            var document = JsonDocument.Parse(output.ToArray(), new JsonDocumentOptions
            {
                MaxDepth = 64
            });
            // On a duplicate-key failure the document is disposed before rethrowing; ownership
            // passes to the caller only on success.
            try
            {
                ValidateNoDuplicateProperties(document.RootElement);
                return document;
            }
            catch
            {
                document.Dispose();
                throw;
            }
        }
        catch (JsonException)
        {
            throw new ProbeCloudException("cloud_response_invalid", 0);
        }
    }

    /// <summary>
    /// JsonDocument keeps duplicate property names, and lookups would then pick one of them;
    /// walking every object and array rejects any duplicate at any depth. Ordinal comparison treats
    /// "id" and "Id" as different names.
    /// </summary>
    private static void ValidateNoDuplicateProperties(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var found = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!found.Add(property.Name))
                        throw new ProbeCloudException("cloud_response_invalid", 0);
                    ValidateNoDuplicateProperties(property.Value);
                }
                break;
            }
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    ValidateNoDuplicateProperties(item);
                break;
        }
    }

    /// <summary>
    /// A non-object, a missing property and a non-string value (JSON null included) all produce the
    /// same error, so the returned string is never null.
    /// </summary>
    private static string RequiredString(JsonElement value, string property)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out var item) ||
            item.ValueKind != JsonValueKind.String)
            throw new ProbeCloudException("cloud_response_invalid", 0);
        return item.GetString()!;
    }

    /// <summary>
    /// Values with a fraction or outside Int32 range, such as 1.5 or 3000000000, fail TryGetInt32
    /// and are reported as an invalid response.
    /// </summary>
    private static int RequiredInt(JsonElement value, string property)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out var item) ||
            !item.TryGetInt32(out var number))
            throw new ProbeCloudException("cloud_response_invalid", 0);
        return number;
    }

    /// <summary>
    /// Accepts only an absolute https URI on the API's host at the default port, with no user info,
    /// the exact connect path and no fragment; a query string is allowed. IdnHost compares the
    /// ASCII form of the host.
    /// </summary>
    private static Uri VerifyPairingUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" ||
            uri.IdnHost != "pelbetor.com" ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/laboratorio/probe-connect" ||
            uri.Fragment.Length > 0
        )
            throw new ProbeCloudException("pairing_uri_invalid", 0);
        return uri;
    }

    public async Task<ProbeCloudPairing> BeginPairingAsync(
        string deviceName,
        CancellationToken cancellation = default)
    {
        // Device names must be non-blank, at most 80 characters and free of control characters;
        // this is checked before contacting the server.
        if (string.IsNullOrWhiteSpace(deviceName) ||
            deviceName.Length > 80 ||
            deviceName.Any(char.IsControl))
            throw new ProbeCloudException("device_name_invalid", 422);
        // Pairing is started without a session, so no bearer token is attached.
        using var document = await SendAsync(
            HttpMethod.Post,
            "device",
            new { deviceName },
            null,
            cancellation).ConfigureAwait(false);
        var root = document.RootElement;
        var deviceCode = RequiredString(root, "deviceCode");
        var userCode = RequiredString(root, "userCode");
        int expiresIn = RequiredInt(root, "expiresIn");
        int interval = RequiredInt(root, "interval");
        // Limits: deviceCode is 64 lowercase hex characters, userCode 4 to 32 characters without
        // control characters, expiresIn 1 to 600 seconds, interval 5 to 600 seconds.
        if (!Regex.IsMatch(deviceCode, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant) ||
            userCode.Length is < 4 or > 32 ||
            userCode.Any(char.IsControl) ||
            expiresIn is < 1 or > 600 ||
            interval is < 5 or > 600
        )
            throw new ProbeCloudException("pairing_response_invalid", 0);
        // Both verification URIs are checked before the pairing exists, and the clock's time at
        // receipt is recorded alongside the lifetimes.
        return new ProbeCloudPairing(
            deviceCode,
            userCode,
            VerifyPairingUri(RequiredString(root, "verificationUri")),
            VerifyPairingUri(RequiredString(root, "verificationUriComplete")),
            clock.UtcNow,
            expiresIn,
            interval);
    }

    /// <summary>
    /// Returns null while authorization is pending or after a rate limit, a session once granted,
    /// and throws otherwise. The per-pairing lock keeps concurrent callers from polling the same
    /// pairing at once.
    /// </summary>
    public async Task<ProbeCloudSession?> PollPairingOnceAsync(
        ProbeCloudPairing pairing,
        CancellationToken cancellation = default)
    {
        await pairing.PollLock.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // A consumed pairing cannot be polled again, whatever its remaining lifetime.
            if (pairing.Consumed || clock.UtcNow >= pairing.ExpiresAtUtc)
                throw new ProbeCloudException("pairing_expired", 410);
            // Waits out the rest of the poll interval; expiry is checked again afterwards because
            // it may pass during the wait.
            var remaining = pairing.NextPollUtc - clock.UtcNow;
            if (remaining > TimeSpan.Zero)
                await clock.DelayAsync(remaining, cancellation).ConfigureAwait(false);
            if (clock.UtcNow >= pairing.ExpiresAtUtc)
                throw new ProbeCloudException("pairing_expired", 410);
            // The next poll time is set before sending, so even a failed request spaces the
            // following attempt; with an interval of 5, the next poll is 5 s after now.
            pairing.NextPollUtc = clock.UtcNow.AddSeconds(pairing.IntervalSeconds);
            JsonDocument polled;
            try
            {
                polled = await SendAsync(
                    HttpMethod.Post,
                    "device/poll",
                    new { deviceCode = pairing.DeviceCode },
                    null,
                    cancellation).ConfigureAwait(false);
            }
            catch (ProbeCloudException exception) when (exception.StatusCode == 429)
            {
                // Rate limiting leaves the pairing usable but pushes the next poll out to now plus
                // the retry delay when that is later; with RetryAfter 20 s and interval 5 s, the
                // next poll waits 20 s.
                var delaySource = clock.UtcNow + (exception.RetryAfter ?? TimeSpan.FromSeconds(5));
                if (delaySource > pairing.NextPollUtc) pairing.NextPollUtc = delaySource;
                return null;
            }
            catch
            {
                // Any other failure consumes the pairing, so later polls throw "pairing_expired".
                pairing.Consumed = true;
                throw;
            }
            using var document = polled;
            var root = document.RootElement;
            // Only an exact "authorization_pending" status counts as pending; any other reply is
            // final and consumes the pairing even if it turns out invalid.
            if (root.TryGetProperty("status", out var status) &&
                status.ValueKind == JsonValueKind.String &&
                status.GetString() == "authorization_pending")
                return null;
            pairing.Consumed = true;
            if (RequiredString(root, "tokenType") != "Bearer" ||
                !root.TryGetProperty("user", out var userElement))
                throw new ProbeCloudException("pairing_response_invalid", 0);
            ProbeCloudUser user;
            try
            {
                user = JsonSerializer.Deserialize<ProbeCloudUser>(userElement, Json) ??
                    throw new ProbeCloudException("pairing_response_invalid", 0);
            }
            catch (JsonException)
            {
                throw new ProbeCloudException("pairing_response_invalid", 0);
            }
            int expiresIn = RequiredInt(root, "expiresIn");
            // Token lifetime must be 1 s to 30 days (2,592,000 s), and the scopes, compared as a
            // set, must equal exactly the three probe scopes: a repeated "probes:read" still
            // passes, a missing "probes:share" fails.
            if (expiresIn < 1 || expiresIn > 30 * 24 * 60 * 60 ||
                !root.TryGetProperty("scopes", out var scopes) ||
                scopes.ValueKind != JsonValueKind.Array ||
                scopes.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String) ||
                !new HashSet<string>(
                    scopes.EnumerateArray().Select(item => item.GetString() ?? ""),
                    StringComparer.Ordinal).SetEquals(
                        new[] { "probes:read", "probes:write", "probes:share" })
            )
                throw new ProbeCloudException("pairing_response_invalid", 0);
            // Expiry is computed from the clock at receipt, and the new session goes through the
            // same validation SendAsync applies before later calls.
            var session = new ProbeCloudSession
            {
                AccessToken = RequiredString(root, "accessToken"),
                User = user,
                ExpiresAtUtc = clock.UtcNow.AddSeconds(expiresIn)
            };
            session.Validate(clock.UtcNow);
            return session;
        }
        finally
        {
            pairing.PollLock.Release();
        }
    }

    /// <summary>
    /// Loops until a session arrives; it ends otherwise only through an exception such as expiry, a
    /// non-429 failure or cancellation, while PollPairingOnceAsync supplies the spacing between
    /// requests.
    /// </summary>
    public async Task<ProbeCloudSession> CompletePairingAsync(
        ProbeCloudPairing pairing,
        CancellationToken cancellation = default)
    {
        while (true)
        {
            var session = await PollPairingOnceAsync(pairing, cancellation).ConfigureAwait(false);
            if (session is not null) return session;
        }
    }

    public async Task<ProbeCloudLibraryResponse> GetProfilesAsync(
        ProbeCloudSession session,
        CancellationToken cancellation = default)
    {
        using var document = await SendAsync(
            HttpMethod.Get,
            "profiles",
            null,
            session,
            cancellation).ConfigureAwait(false);
        // Parsing and checking of the library reply are handed off with the signed-in user's id.
        return ProbeCloudProfiles.ParseLibraryResponse(document.RootElement, session.User.Id);
    }

    public async Task<ProbeCloudRequests> GetRequestsAsync(
        ProbeCloudSession session,
        CancellationToken cancellation = default)
    {
        using var document = await SendAsync(
            HttpMethod.Get,
            "requests",
            null,
            session,
            cancellation).ConfigureAwait(false);
        ProbeCloudRequests requests;
        try
        {
            requests = JsonSerializer.Deserialize<ProbeCloudRequests>(document.RootElement, Json) ??
                throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        catch (JsonException)
        {
            throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        ValidateRequests(requests, session.User.Id);
        return requests;
    }

    /// <summary>
    /// Public and static so already parsed request data can be checked against any account. Lists
    /// must be non-null, hold at most 200, 200 and 400 entries, contain no null entries and repeat
    /// no id within a list; the same id may appear in different lists.
    /// </summary>
    public static void ValidateRequests(ProbeCloudRequests requests, string accountId)
    {
        RequireId(accountId);
        if (requests.Incoming is null ||
            requests.Outgoing is null ||
            requests.Grants is null ||
            requests.Incoming.Length > 200 ||
            requests.Outgoing.Length > 200 ||
            requests.Grants.Length > 400 ||
            new[] { requests.Incoming, requests.Outgoing, requests.Grants }.Any(values =>
                values.Any(value => value is null) ||
                values.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != values.Length)
        )
            throw new ProbeCloudException("cloud_response_invalid", 0);
        foreach (var group in new[] { requests.Incoming, requests.Outgoing, requests.Grants })
        {
            foreach (var value in group)
            {
                // Every entry in every list needs each text field non-null and within its limit,
                // such as 500 characters for the note and 320 for emails.
                if (!IsIdentifier(value.Id) ||
                    !ValidText(value.Note, 500) ||
                    !ValidText(value.RequesterName, 160) ||
                    !ValidText(value.OwnerName, 160) ||
                    !ValidText(value.ReceiverName, 160) ||
                    !ValidText(value.OwnerEmail, 320) ||
                    !ValidText(value.RequesterEmail, 320)
                )
                    throw new ProbeCloudException("cloud_response_invalid", 0);
            }
        }
        // Incoming requests also need a valid requester id and one of the three known statuses.
        foreach (var value in requests.Incoming)
        {
            if (!IsIdentifier(value.RequesterId) ||
                value.Status is not ("pending" or "approved" or "declined"))
                throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        // Outgoing requests also need a non-blank owner email and a known status.
        foreach (var value in requests.Outgoing)
        {
            if (string.IsNullOrWhiteSpace(value.OwnerEmail) ||
                value.Status is not ("pending" or "approved" or "declined"))
                throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        // A grant must link two different valid accounts, one of them the current account, and be
        // revocable; these failures use the distinct "cloud_account_mismatch" code.
        foreach (var grant in requests.Grants)
        {
            if (!IsIdentifier(grant.OwnerId) ||
                !IsIdentifier(grant.ReceiverId) ||
                !IsIdentifier(grant.CloudId) ||
                grant.OwnerId == grant.ReceiverId ||
                ((grant.OwnerId != accountId && grant.ReceiverId != accountId) || !grant.CanRevoke))
                throw new ProbeCloudException("cloud_account_mismatch", 0);
        }
    }

    /// <summary>
    /// Null fails, while an empty string passes.
    /// </summary>
    private static bool ValidText(string? value, int limit) => value is not null && value.Length <= limit;

    /// <summary>
    /// Fetches library and requests concurrently; Task.WhenAll rethrows if either fails, and the
    /// timestamp is taken once both have finished.
    /// </summary>
    public async Task<ProbeCloudSyncResponse> RefreshAsync(
        ProbeCloudSession session,
        CancellationToken cancellation = default)
    {
        var libraryTask = GetProfilesAsync(session, cancellation);
        var requestTask = GetRequestsAsync(session, cancellation);
        await Task.WhenAll(libraryTask, requestTask).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        var library = await libraryTask.ConfigureAwait(false);
        var requests = await requestTask.ConfigureAwait(false);
        return new ProbeCloudSyncResponse(library, requests, clock.UtcNow);
    }

    /// <summary>
    /// Builds the save body. Ids starting with "builtin-" in any case, such as "BUILTIN-x", are
    /// refused; a revision is added only for updates and must be at least 1; evidence is added only
    /// when Include is set, and only a non-null value is checked against the profile.
    /// </summary>
    private static Dictionary<string, object?> ProfilePayload(
        JsonElement profile,
        ProbeCloudEvidenceUpdate evidence,
        int? revision)
    {
        var normalized = ProbeCloudProfiles.Normalize(profile);
        var identifier = normalized.GetProperty("id").GetString();
        if (identifier?.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase) == true)
            throw new ProbeCloudException("builtin_requires_personal_copy", 422);
        var result = new Dictionary<string, object?> { ["profile"] = normalized };
        if (revision is not null)
        {
            if (revision.Value < 1)
                throw new ProbeCloudException("cloud_revision_invalid", 422);
            result["revision"] = revision.Value;
        }
        if (evidence.Include)
        {
            if (evidence.Value is { ValueKind: not JsonValueKind.Null } value)
                ProbeCloudProfiles.ValidateReferenceMeasurement(value, normalized);
            result["referenceMeasurement"] = evidence.Value;
        }
        return result;
    }

    /// <summary>
    /// A null existing envelope means POST to "profiles"; otherwise PUT to that cloud id with its
    /// revision, allowed only for an owned envelope of the current user whose source profile id is
    /// unchanged.
    /// </summary>
    private async Task<ProbeCloudEnvelope> SaveProfileAsync(
        ProbeCloudSession session,
        JsonElement profile,
        ProbeCloudEvidenceUpdate evidence,
        ProbeCloudEnvelope? existing,
        CancellationToken cancellation)
    {
        if (existing is not null)
        {
            ProbeCloudProfiles.ValidateEnvelope(existing);
            RequireId(existing.CloudId);
            if (existing.Access != "owned" || existing.OwnerId != session.User.Id)
                throw new ProbeCloudException("shared_probe_read_only", 403);
            if (profile.GetProperty("id").GetString() != existing.SourceProfileId)
                throw new ProbeCloudException("cloud_source_id_changed", 422);
        }
        var method = existing is null ? HttpMethod.Post : HttpMethod.Put;
        var path = existing is null ? "profiles" : $"profiles/{existing.CloudId}";
        using var document = await SendAsync(
            method,
            path,
            ProfilePayload(profile, evidence, existing?.Revision),
            session,
            cancellation).ConfigureAwait(false);
        ProbeCloudEnvelope returned;
        try
        {
            // A reply without a "profile" property raises KeyNotFoundException, which is mapped to
            // an invalid-response error like a JSON failure.
            returned = JsonSerializer.Deserialize<ProbeCloudEnvelope>(
                document.RootElement.GetProperty("profile"), Json) ??
                    throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException)
        {
            throw new ProbeCloudException("cloud_response_invalid", 0);
        }
        ProbeCloudProfiles.ValidateEnvelope(returned);
        ProbeCloudProfiles.ValidateAccount(session.User.Id, [returned]);
        // The saved envelope must be owned, keep the source id and carry the locally computed hash
        // of the sent profile; an update must keep its cloud id and raise its revision, so
        // revision 3 must come back as 4 or higher.
        if (returned.Access != "owned" ||
            returned.SourceProfileId != profile.GetProperty("id").GetString() ||
            returned.ProfileSha256 != ProbeCloudProfiles.ProfileHash(profile) ||
            (
                existing is not null && (
                    returned.CloudId != existing.CloudId ||
                    returned.Revision <= existing.Revision
                )
            )
        )
            throw new ProbeCloudException("cloud_response_invalid", 0);
        return returned;
    }

    public Task<ProbeCloudEnvelope> CreateProfileAsync(
        ProbeCloudSession session,
        JsonElement profile,
        ProbeCloudEvidenceUpdate evidence = default,
        CancellationToken cancellation = default)
    {
        return SaveProfileAsync(session, profile, evidence, null, cancellation);
    }

    public Task<ProbeCloudEnvelope> UpdateProfileAsync(
        ProbeCloudSession session,
        ProbeCloudEnvelope existing,
        JsonElement profile,
        ProbeCloudEvidenceUpdate evidence = default,
        CancellationToken cancellation = default)
    {
        return SaveProfileAsync(session, profile, evidence, existing, cancellation);
    }

    /// <summary>
    /// Deletes only an owned envelope of the current user and sends its revision in the body; the
    /// reply is required only to parse as JSON.
    /// </summary>
    public async Task DeleteProfileAsync(
        ProbeCloudSession session,
        ProbeCloudEnvelope existing,
        CancellationToken cancellation = default)
    {
        ProbeCloudProfiles.ValidateEnvelope(existing);
        if (existing.Access != "owned" || existing.OwnerId != session.User.Id)
            throw new ProbeCloudException("shared_probe_read_only", 403);
        using var document = await SendAsync(
            HttpMethod.Delete,
            $"profiles/{existing.CloudId}",
            new { revision = existing.Revision },
            session,
            cancellation).ConfigureAwait(false);
    }

    public async Task<string> RequestAccessAsync(
        ProbeCloudSession session,
        string ownerEmail,
        string note,
        CancellationToken cancellation = default)
    {
        // A light email check (non-blank, at most 320 characters, contains '@', no control
        // characters) plus a 500-character note limit, all done before sending.
        if (string.IsNullOrWhiteSpace(ownerEmail) ||
            ownerEmail.Length > 320 ||
            !ownerEmail.Contains('@') ||
            ownerEmail.Any(char.IsControl) ||
            note.Length > 500)
            throw new ProbeCloudException("cloud_input_invalid", 422);
        using var document = await SendAsync(
            HttpMethod.Post,
            "requests",
            new { ownerEmail, note },
            session,
            cancellation).ConfigureAwait(false);
        // The reply must carry a 32-hex request id and a status of exactly "pending".
        var identifier = RequiredString(document.RootElement, "requestId");
        RequireId(identifier);
        if (RequiredString(document.RootElement, "status") != "pending")
            throw new ProbeCloudException("cloud_response_invalid", 0);
        return identifier;
    }

    public async Task ApproveRequestAsync(
        ProbeCloudSession session,
        string requestId,
        IEnumerable<ProbeCloudEnvelope> explicitOwnedSelection,
        CancellationToken cancellation = default)
    {
        RequireId(requestId);
        var selection = explicitOwnedSelection.ToArray();
        // Between 1 and 200 envelopes with distinct cloud ids are required, and each must be owned
        // by the current user; an empty selection is rejected.
        if (selection.Length is < 1 or > 200 ||
            selection.Select(x => x.CloudId).Distinct(StringComparer.Ordinal).Count() != selection.Length)
            throw new ProbeCloudException("select_specific_owned_probes", 422);
        foreach (var envelope in selection)
        {
            ProbeCloudProfiles.ValidateEnvelope(envelope);
            if (envelope.Access != "owned" || envelope.OwnerId != session.User.Id)
                throw new ProbeCloudException("shared_probe_read_only", 403);
        }
        using var document = await SendAsync(
            HttpMethod.Post,
            $"requests/{requestId}/approve",
            new { grantedProfileIds = selection.Select(x => x.CloudId).ToArray() },
            session,
            cancellation).ConfigureAwait(false);
    }

    public async Task DeclineRequestAsync(
        ProbeCloudSession session,
        string requestId,
        CancellationToken cancellation = default)
    {
        RequireId(requestId);
        // Sends an empty JSON object; any successful JSON reply counts as done.
        using var document = await SendAsync(
            HttpMethod.Post,
            $"requests/{requestId}/decline",
            new { },
            session,
            cancellation).ConfigureAwait(false);
    }

    public async Task RevokeGrantAsync(
        ProbeCloudSession session,
        string grantId,
        CancellationToken cancellation = default)
    {
        RequireId(grantId);
        // Same pattern as declining: the grant id is checked locally, then an empty body is sent.
        using var document = await SendAsync(
            HttpMethod.Delete,
            $"grants/{grantId}",
            new { },
            session,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends DELETE to "device/token" with the session's bearer token; the session object itself is
    /// left unchanged here.
    /// </summary>
    public async Task DisconnectAsync(
        ProbeCloudSession session,
        CancellationToken cancellation = default)
    {
        using var document = await SendAsync(
            HttpMethod.Delete,
            "device/token",
            new { },
            session,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// An injected test client is left for its owner to dispose.
    /// </summary>
    public void Dispose()
    {
        if (ownsHttp) http.Dispose();
    }
}
