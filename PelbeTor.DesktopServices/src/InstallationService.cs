/*
 * Keeps one desktop installation's identity, signed access lease and signed access policy, and
 * talks to the desktop service by HTTP POST with a bearer token built from the installation id and
 * secret. The constructor only loads a persisted state and refuses it unless every field passes
 * validation; it never makes a new identity. Refresh and registration fetch a lease or policy,
 * check its RSA signature against the pinned key and a fresh nonce, and persist it through the
 * store. CurrentAccess then turns the saved state into a decision. Every public network method
 * takes the same one-slot semaphore, so those calls run one at a time over the shared State.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelbeTor.DesktopServices;

/// <summary>
/// Result of the last online lease check, set only by RefreshCoreAsync; None remains until the
/// first check finishes.
/// </summary>
public enum AccessCheckOutcome { None, Confirmed, Offline, RejectedCredentials, InvalidResponse, Cancelled }

/// <summary>
/// Servicio público mínimo de PelbeTor. Solo existen identidad, un alias opcional,
/// la clave del servicio fijada, autorización y SOLICITUDES DE SOPORTE. Este binario
/// compilado no puede crear, leer, reparar, exportar ni borrar documentos, datos
/// financieros ni variables que el usuario sitúe fuera de su identidad.
/// </summary>
public sealed class InstallationService : IDisposable
{
    /// <summary>
    /// Shared serializer settings for state, envelopes and request bodies: snake_case names,
    /// case-sensitive matching, and nesting capped at 24 levels.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 24
    };
    /// <summary>
    /// Text and outcome of the last lease check, for display; policy refreshes and ticket calls
    /// leave them unchanged.
    /// </summary>
    public string LastConnectionMessage { get; private set; } = "";
    public AccessCheckOutcome LastAccessCheckOutcome { get; private set; }

    /// <summary>
    /// The service root; the HTTP client appends "/api/desktop/" to it, so every route is relative
    /// to that path.
    /// </summary>
    public const string Website = "https://pelbetor.example";
    private readonly HttpClient http;
    private readonly IInstallationStore store;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// One permit, so only one register, refresh or ticket operation touches State and the store at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    private readonly string version;
    private readonly string platform;
    public InstallationState State { get; }

    /// <summary>Carga la identidad existente sin crear otra automáticamente.</summary>
    public InstallationService(string product, string version, string platform,
        IInstallationStore store, HttpMessageHandler? transport = null, Func<DateTimeOffset>? clock = null)
    {
        // Only three product strings are accepted; anything else fails before the store or the
        // HTTP client is touched.
        if (product is not ("prime" or "resinatonce" or "legacy")) throw new ArgumentException("Producto no válido.");
        this.store = store; this.version = version; this.platform = platform;
        // Injectable clock so expiry and clock-skew logic can be driven from tests; the default is
        // UTC now.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The default handler refuses redirects; a supplied transport is used exactly as given.
        var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
        // The base address ends in a slash, so a route such as "check" resolves under
        // /api/desktop/. Requests time out after 15 seconds, and a response body is limited to
        // 1048576 bytes (1 MiB).
        http = new HttpClient(handler)
        {
            BaseAddress = new Uri(Website + "/api/desktop/"),
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 1048576
        };
        // If loading or validation throws, the catch disposes the client and the store before
        // rethrowing, so a failed construction holds nothing open.
        try
        {
            // With no stored state, a blank one carrying only the product is built and run through
            // the same checks.
            State = store.Load() ?? new InstallationState { Product = product };
            // Accepts the state only if the product matches, the id is 32 and the secret 64
            // lowercase hex characters, every string field is non-null, the credential error is at
            // most 600 characters (the cap SendAsync applies), and both policy counters are
            // non-negative.
            if (State.Product == product && State.InstallationId?.Length == 32 && State.Secret?.Length == 64 &&
                Regex.IsMatch(State.InstallationId, @"\A[a-f0-9]{32}\z") &&
                Regex.IsMatch(State.Secret, @"\A[a-f0-9]{64}\z") && State.Label != null && State.PublicKey != null &&
                State.PendingRequestJson != null && State.PendingRequestRoute != null &&
                State.AccessCredentialError != null && State.AccessCredentialError.Length <= 600 &&
                State.PolicyRevision >= 0 && State.PolicyIssuedAt >= 0) return;
            // No se autoregenera ni sobrescribe: otra identidad sería otra instalación
            // lógica y se perderían su vínculo con el servidor y el acceso guardado.
            throw new InvalidDataException("La identidad guardada no corresponde a este producto. No se ha creado otra copia automáticamente.");
        }
        catch { http.Dispose(); (store as IDisposable)?.Dispose(); throw; }
    }

    /// <summary>
    /// Works only from the saved state and the clock, with no network call. The checks run in
    /// priority order: blocked lease, stored credential rejection, registered without a verifiable
    /// lease, clock review, expired lease, automatic policy, active lease, and finally pending or
    /// unregistered.
    /// </summary>
    public AccessDecision CurrentAccess()
    {
        var now = clock(); var observed = State.LastObservedUtc;
        // Example: the last observed time is 10:00 and the clock now reads 09:57. That is 3
        // minutes back, more than the 2-minute tolerance, so the flag is set and stays set.
        if (now < observed && observed - now > TimeSpan.FromMinutes(2)) State.ClockReviewRequired = true;
        // The reference time only moves forward, so a clock set backwards keeps being measured
        // against the latest time seen.
        if (now > observed) State.LastObservedUtc = now;
        // State is persisted only once the notice has been accepted or a policy is cached, so a
        // never-registered copy writes nothing here.
        if (State.NoticeAccepted || State.Policy != null) store.Save(State);
        try
        {
            // A stored lease is re-verified on every call rather than trusted from disk.
            var lease = State.Lease == null ? null :
                Verify(State.Lease, State.InstallationId, State.Product, State.PublicKey);
            DateTimeOffset? expires = lease == null ? null : DateTimeOffset.FromUnixTimeSeconds(lease.ExpiresAt);
            if (lease?.Status == "blocked") return new(false, "blocked", "Copia bloqueada. " + lease.Reason, expires);
            if (State.AccessCredentialError.Length > 0)
                return new(false, "credentials", State.AccessCredentialError);
            if (State.Registered && lease == null) return new(false, "invalid", "No se puede verificar la autorización local. Compruébela en línea sin borrar su identidad.");
            if (State.ClockReviewRequired) return new(false, "clock", "El reloj requiere revisión. Corríjalo y compruebe la autorización en línea.", expires);
            if (lease != null)
            {
                // The lease is treated as expired when now is past its expiry, or more than 120
                // seconds before its issue time.
                if (now.ToUnixTimeSeconds() < lease.IssuedAt - 120 || now >= expires)
                    return new(false, "expired", "La autorización sin conexión ha caducado. Conecte para comprobarla; sus archivos permanecen intactos.", expires);
            }
            // La web puede habilitar un producto ya usado sin rehacer el registro local.
            // La política es firmada con la misma clave fijada que la autorización.
            if (State.Policy != null)
            {
                // This is reached only when no earlier check has returned. An automatic policy
                // within its own window can therefore grant access even while the lease is pending
                // or absent.
                var policy = VerifyPolicy(State.Policy, State.Product, State.PublicKey);
                var policyExpires = DateTimeOffset.FromUnixTimeSeconds(policy.ExpiresAt);
                if (policy.AccessMode == "automatic" &&
                    now.ToUnixTimeSeconds() >= policy.IssuedAt - 120 && now < policyExpires)
                    return new(true, "automatic",
                        "Uso automático habilitado en la web. Se volverá a comprobar la política y, si está registrada, la autorización de esta copia.",
                        policyExpires);
            }
            // Example: a lease that expires tomorrow at 09:00 reports that local time, in general
            // date/time format, as the offline limit.
            if (lease?.Status == "active") return new(true, "active", "Instalación autorizada. Hasta " + expires!.Value.ToLocalTime().ToString("g") + " sin conexión.", expires);
            return lease != null
                ? new(false, "pending", "Registro recibido. Pendiente de aprobación en la web.", expires)
                : new(false, "unregistered", "Registre esta instalación para solicitar autorización.");
        }
        catch (Exception exc) when (exc is CryptographicException or JsonException or FormatException or InvalidDataException or ArgumentException)
        { return new(false, "invalid", "No se puede verificar la autorización local. Compruébela en línea sin borrar su identidad."); }
    }

    /// <summary>
    /// Seconds until the next online check. Without a lease the base is 900; otherwise it is the
    /// lease's value (60 to 900). A policy's fixed 300 caps either one. Example: lease 600 with a
    /// policy gives 300. With neither a lease nor a policy the result is 60.
    /// </summary>
    public int CheckAfterSeconds
    {
        get
        {
            try
            {
                // Any verification failure in this block falls through to the catch below, which
                // returns 60.
                var leaseSeconds = State.Lease == null
                    ? 900
                    : Verify(State.Lease, State.InstallationId, State.Product, State.PublicKey).CheckAfterSeconds;
                if (State.Policy != null)
                    leaseSeconds = Math.Min(leaseSeconds,
                        VerifyPolicy(State.Policy, State.Product, State.PublicKey).CheckAfterSeconds);
                return State.Lease == null && State.Policy == null ? 60 : leaseSeconds;
            }
            catch (Exception exc) when (exc is CryptographicException or JsonException or FormatException or InvalidDataException or ArgumentException)
            { return 60; }
        }
    }

    /// <summary>
    /// Validates a signed policy envelope. It bounds the field sizes, requires the embedded key to
    /// equal the pinned PEM string exactly, and checks an RSA PKCS#1 SHA-256 signature with a key
    /// of at least 2048 bits over the decoded payload. Only then are the fields parsed.
    /// </summary>
    public static AccessPolicy VerifyPolicy(LeaseEnvelope envelope, string product,
        string pinnedKey, string? nonce = null)
    {
        if (envelope.Payload == null || envelope.PublicKey == null || envelope.Signature == null
            || envelope.Payload.Length > 16384 || envelope.PublicKey.Length > 4096
            || envelope.Signature.Length > 1024 || string.IsNullOrWhiteSpace(pinnedKey))
            throw new InvalidDataException("Sobre de política no válido.");
        // The key is compared as text, so any key rotation is rejected until the pinned key in the
        // state is changed.
        if (envelope.PublicKey != pinnedKey)
            throw new CryptographicException("La clave del servicio ha cambiado; requiere revisión, no se acepta automáticamente.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pinnedKey);
        if (rsa.KeySize < 2048) throw new CryptographicException("Clave de firma demasiado corta.");
        // Invalid Base64 throws FormatException here; callers include that type in their catch
        // filters.
        var payload = Convert.FromBase64String(envelope.Payload);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Firma de política no válida.");
        var policy = JsonSerializer.Deserialize<AccessPolicy>(payload, Json)
            ?? throw new InvalidDataException("Política vacía.");
        // A policy must last exactly 900 seconds with a check interval of exactly 300 and carry a
        // 32-character lowercase hex nonce. When a nonce is passed, a response signed for a
        // different request is rejected.
        if (policy.Protocol != 1 || policy.Kind != "access_policy" || policy.Product != product
            || policy.Product is not ("prime" or "resinatonce" or "legacy")
            || policy.AccessMode is not ("controlled" or "automatic")
            || policy.Revision < 1 || policy.IssuedAt < 0
            || policy.ExpiresAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            || policy.ExpiresAt <= policy.IssuedAt
            || policy.ExpiresAt - policy.IssuedAt != 900
            || policy.CheckAfterSeconds != 300
            || policy.Nonce?.Length != 32 || !Regex.IsMatch(policy.Nonce, @"\A[a-f0-9]{32}\z")
            || (nonce != null && policy.Nonce != nonce))
            throw new InvalidDataException("Política ajena, caducidad no válida o respuesta a otra comprobación.");
        return policy;
    }

    /// <summary>
    /// Same envelope and signature checks as VerifyPolicy. The payload must then be a lease for
    /// this installation id and product.
    /// </summary>
    public static AccessLease Verify(LeaseEnvelope envelope, string id, string product, string pinnedKey, string? nonce = null)
    {
        if (envelope.Payload == null || envelope.PublicKey == null || envelope.Signature == null
            || envelope.Payload.Length > 16384 || envelope.PublicKey.Length > 4096
            || envelope.Signature.Length > 1024 || string.IsNullOrWhiteSpace(pinnedKey))
            throw new InvalidDataException("Sobre de autorización no válido.");
        if (envelope.PublicKey != pinnedKey) throw new CryptographicException("La clave del servicio ha cambiado; requiere revisión, no se acepta automáticamente.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pinnedKey); if (rsa.KeySize < 2048) throw new CryptographicException("Clave de firma demasiado corta.");
        var payload = Convert.FromBase64String(envelope.Payload);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Firma de autorización no válida.");
        var lease = JsonSerializer.Deserialize<AccessLease>(payload, Json) ?? throw new InvalidDataException("Autorización vacía.");
        // A lease may last at most 604800 seconds (7 days), must ask for a check every 60 to 900
        // seconds, and needs a non-null reason of at most 500 characters.
        if (lease.Protocol != 1 || lease.InstallationId != id || lease.Product != product
            || lease.Status is not ("active" or "blocked" or "pending")
            || lease.Revision < 1 || lease.IssuedAt < DateTimeOffset.MinValue.ToUnixTimeSeconds()
            || lease.ExpiresAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds() || lease.ExpiresAt <= lease.IssuedAt
            || lease.ExpiresAt - lease.IssuedAt > 604800
            || lease.Nonce?.Length != 32 ||
            !Regex.IsMatch(lease.Nonce, @"\A[a-f0-9]{32}\z") ||
            lease.CheckAfterSeconds is < 60 or > 900 ||
            lease.Reason == null || lease.Reason.Length > 500 ||
            (nonce != null && lease.Nonce != nonce))
            throw new InvalidDataException("Autorización ajena, caducidad no válida o respuesta a otra comprobación.");
        return lease;
    }

    /// <summary>
    /// The argument checks run before the semaphore is taken. The 80-character limit applies to the
    /// untrimmed label.
    /// </summary>
    public async Task<AccessDecision> RegisterAsync(string label, bool noticeAccepted, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (!noticeAccepted) throw new InvalidOperationException("Es necesario leer y aceptar el aviso de registro.");
        if (label.Length > 80) throw new InvalidOperationException("Alias: máximo 80 caracteres.");
        await serial.WaitAsync(ct);
        try
        {
            // The accepted notice is saved before any network call, so a failed request still
            // leaves registration consent recorded.
            State.Label = label.Trim(); State.NoticeAccepted = true;
            store.Save(State);
            // The lease check's own decision is discarded; access is recomputed after the policy
            // refresh so it reflects both results.
            await RefreshCoreAsync(ct);
            await RefreshPolicyCoreAsync(ct);
            return CurrentAccess();
        }
        finally { serial.Release(); }
    }

    /// <summary>
    /// Checks the lease when the copy is registered or its notice was accepted, then refreshes the
    /// policy. Network failures are absorbed by the core methods, so a decision is always returned.
    /// </summary>
    public async Task<AccessDecision> RefreshAsync(CancellationToken ct = default)
    {
        await serial.WaitAsync(ct);
        try
        {
            if (State.Registered || State.NoticeAccepted) await RefreshCoreAsync(ct);
            await RefreshPolicyCoreAsync(ct);
            return CurrentAccess();
        }
        finally { serial.Release(); }
    }

    /// <summary>
    /// Unlike RefreshAsync, this checks the lease only for registered copies.
    /// </summary>
    public async Task<AccessDecision> RefreshPolicyAsync(CancellationToken ct = default)
    {
        await serial.WaitAsync(ct);
        try
        {
            if (State.Registered) await RefreshCoreAsync(ct);
            await RefreshPolicyCoreAsync(ct);
            return CurrentAccess();
        }
        finally { serial.Release(); }
    }

    /// <summary>Caché sin privilegios para saber si se ofrece entrada automática.</summary>
    private async Task RefreshPolicyCoreAsync(CancellationToken ct)
    {
        // A fresh nonce per request; VerifyPolicy demands that the signed reply echo it back.
        var nonce = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.Serialize(new { installation_id = State.InstallationId, secret = State.Secret, nonce }, Json);
        try
        {
            // Posts directly because "policy" is not among the routes SendAsync permits.
            using var request = new HttpRequestMessage(HttpMethod.Post, "policy") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "dai_" + State.InstallationId + "_" + State.Secret);
            request.Headers.UserAgent.ParseAdd("PelbeTorDesktop/1");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // An error status leaves the cached policy and the state untouched, without saving.
            if (!response.IsSuccessStatusCode) return;
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 24 });
            var envelope = document.RootElement.GetProperty("policy").Deserialize<LeaseEnvelope>(Json)!;
            var policy = VerifyPolicy(envelope, State.Product, State.PublicKey, nonce);
            // Una política firmada pero ya caducada por reloj ajeno no puede guardarse como válida.
            var policyNow = clock();
            // Same backward-clock rule as CurrentAccess: a jump of more than 2 minutes sets the
            // review flag.
            if (policyNow < State.LastObservedUtc && State.LastObservedUtc - policyNow > TimeSpan.FromMinutes(2))
                State.ClockReviewRequired = true;
            if (policyNow > State.LastObservedUtc) State.LastObservedUtc = policyNow;
            // A correctly signed policy is cached only while the current clock falls inside its
            // window; otherwise the previous cached policy stays.
            if (policyNow.ToUnixTimeSeconds() >= policy.IssuedAt - 120 &&
                policyNow < DateTimeOffset.FromUnixTimeSeconds(policy.ExpiresAt))
            {
                State.Policy = envelope; State.PolicyRevision = policy.Revision;
                State.PolicyIssuedAt = policy.IssuedAt;
            }
            // Saves even when the policy was not cached, so the clock bookkeeping persists.
            store.Save(State);
        }
        catch (Exception exc) when (exc is OperationCanceledException or HttpRequestException or JsonException
            or InvalidDataException or CryptographicException) { }
    }

    /// <summary>
    /// Performs one online lease check. It verifies the reply against this request's nonce, records
    /// the result in the last outcome and message, and then returns the recomputed decision.
    /// </summary>
    private async Task<AccessDecision> RefreshCoreAsync(CancellationToken ct)
    {
        var nonce = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.Serialize(new { installation_id = State.InstallationId,
            secret = State.Secret, nonce }, Json);
        try
        {
            var root = await SendAsync("check", json, ct);
            var envelope = root.GetProperty("lease").Deserialize<LeaseEnvelope>(Json)!;
            // The lease is verified here but stored only as its envelope; CurrentAccess verifies
            // it again on read.
            Verify(envelope, State.InstallationId, State.Product, State.PublicKey, nonce);
            // Un reloj bruscamente hacia atrás puede rechazar una autorización
            // verdadera durante el saldo normal de dos minutos. Ese caso se marca
            // como revisión local, no como firma inválida ni como bloqueo del servicio.
            var now = clock();
            if (now < State.LastObservedUtc && State.LastObservedUtc - now > TimeSpan.FromMinutes(2))
                State.ClockReviewRequired = true;
            if (now > State.LastObservedUtc) State.LastObservedUtc = now;
            // Replaces the previous lease only after the new one has passed verification.
            State.Lease = envelope;
            store.Save(State);
            LastAccessCheckOutcome = AccessCheckOutcome.Confirmed;
            LastConnectionMessage = "Autorización revisada en línea.";
        }
        catch (OperationCanceledException) { LastAccessCheckOutcome = AccessCheckOutcome.Cancelled; LastConnectionMessage = "Comprobación cancelada. Sus archivos siguen intactos."; }
        catch (DesktopServiceException exc) when ((int?)exc.StatusCode == 401 || (int?)exc.StatusCode == 403)
        {
            // El servidor ha clasificado con certeza que las credenciales no son un
            // cliente válido. Se conserva el aviso, pero sin ninguna autorización.
            State.Lease = null; State.AccessCredentialError = exc.Message;
            // The saved error makes CurrentAccess return "credentials" ahead of every case except
            // a blocked lease.
            store.Save(State);
            LastAccessCheckOutcome = AccessCheckOutcome.RejectedCredentials;
            LastConnectionMessage = string.IsNullOrWhiteSpace(exc.Message) ? "Autorización rechazada por el servicio." : exc.Message;
        }
        catch (DesktopServiceException exc)
        {
            // Any other service error status keeps the stored lease and reports the service's
            // message when one was given.
            LastAccessCheckOutcome = AccessCheckOutcome.InvalidResponse;
            LastConnectionMessage = string.IsNullOrWhiteSpace(exc.Message) ? "El servicio no ha confirmado la comprobación." : exc.Message;
        }
        catch (HttpRequestException) { LastAccessCheckOutcome = AccessCheckOutcome.Offline; LastConnectionMessage = "No se ha podido conectar con pelbetor.example. Se mantiene el acceso del periodo sin conexión válido."; }
        catch (TimeoutException) { LastAccessCheckOutcome = AccessCheckOutcome.Offline; LastConnectionMessage = "El servicio tardó demasiado. Se mantiene el acceso del periodo sin conexión válido."; }
        catch (Exception exc) when (exc is JsonException or FormatException or InvalidDataException or CryptographicException)
        {
            // A malformed or badly signed reply is reported, and the previously saved lease is
            // kept.
            LastAccessCheckOutcome = AccessCheckOutcome.InvalidResponse;
            LastConnectionMessage = "La respuesta o la firma del servicio no son válidas. Se conserva su última autorización válida y un registro técnico local sin guardar credenciales.";
        }
        return CurrentAccess();
    }

    /// <summary>Lee las solicitudes propias. Ruta fija, no entrada libre.</summary>
    public async Task<JsonElement> ReadTicketsAsync(string? ticket = null, long? beforeMessage = null,
        CancellationToken ct = default)
    {
        // Sends no credentials in the body; the bearer header built by SendAsync identifies the
        // installation.
        await serial.WaitAsync(ct);
        try
        {
            // With no ticket the list route is used; with one, that ticket's messages are read,
            // optionally starting before a given message id.
            var route = ticket == null ? "tickets" : "tickets/read";
            var json = JsonSerializer.Serialize(new
            {
                ticket, before_message = beforeMessage
            }, Json);
            return await SendAsync(route, json, ct);
        }
        finally { serial.Release(); }
    }

    /// <summary>Existe un envío pendiente de confirmar.</summary>
    public bool HasPendingMessage => State.PendingRequestJson.Length > 0;

    /// <summary>
    /// Envía el asunto/mensaje como texto literal e inmutable en una ruta fija.
    /// Si la respuesta se pierde, el mensaje se reintenta con el mismo payload y el
    /// mismo request_id. Si está pendiente no se permite enviar otro distinto, de modo
    /// que un fallo de red jamás provoque una segunda solicitud equivalente.
    /// </summary>
    public async Task<JsonElement> SendMessageAsync(Dictionary<string, object?> fields, bool reply,
        CancellationToken ct = default)
    {
        // Only one message can be in flight. A second one is refused until the pending one is
        // confirmed through RetryMessageAsync.
        await serial.WaitAsync(ct);
        try
        {
            if (HasPendingMessage)
                throw new InvalidOperationException("Hay un envío pendiente de confirmar. Reintente ese envío antes de crear otro.");
            // Copies the caller's dictionary before adding a new request_id, so the caller's
            // object is left unchanged.
            fields = new(fields) { ["request_id"] = Guid.NewGuid().ToString("N") };
            // The payload, route and time are saved before sending. If the response is lost, the
            // same body and request_id can be resent.
            State.PendingRequestJson = JsonSerializer.Serialize(fields, Json);
            State.PendingRequestRoute = reply ? "tickets/reply" : "tickets/create";
            State.PendingRequestCreatedAt = clock();
            store.Save(State);
            return await SendPendingCoreAsync(ct);
        }
        finally { serial.Release(); }
    }

    /// <summary>
    /// Resends the stored payload unchanged; it fails when nothing is pending.
    /// </summary>
    public async Task<JsonElement> RetryMessageAsync(CancellationToken ct = default)
    {
        await serial.WaitAsync(ct);
        try
        {
            if (!HasPendingMessage) throw new InvalidOperationException("No hay mensaje pendiente.");
            return await SendPendingCoreAsync(ct);
        }
        finally { serial.Release(); }
    }

    /// <summary>
    /// Rebuilds the body from the saved JSON each time, so a retry carries the same payload and
    /// request_id.
    /// </summary>
    private async Task<JsonElement> SendPendingCoreAsync(CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(new
        {
            installation_id = State.InstallationId, secret = State.Secret,
            payload = JsonDocument.Parse(State.PendingRequestJson).Deserialize<Dictionary<string, object?>>(Json)
        }, Json);
        // If this throws, the lines below are skipped and the message stays pending.
        var root = await SendAsync(State.PendingRequestRoute, json, ct);
        // The route resets to a valid default rather than to empty, which keeps the constructor's
        // non-null checks passing.
        State.PendingRequestJson = ""; State.PendingRequestRoute = "tickets/create"; State.PendingRequestCreatedAt = null;
        store.Save(State);
        return root;
    }

    /// <summary>
    /// The only path for routed calls. It rejects any route outside a fixed list and authenticates
    /// with the bearer token. On an error status it throws DesktopServiceException; on success it
    /// returns the parsed JSON root.
    /// </summary>
    private async Task<JsonElement> SendAsync(string route, string json, CancellationToken ct)
    {
        if (route is not ("register" or "check" or "tickets" or "tickets/read" or "tickets/create" or "tickets/reply"))
            throw new InvalidDataException("Ruta de servicio no válida. El envío pendiente se conserva para revisión.");
        using var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "dai_" + State.InstallationId + "_" + State.Secret);
        request.Headers.UserAgent.ParseAdd("PelbeTorDesktop/1");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"El servicio no ha confirmado la operación (HTTP {(int)response.StatusCode}).";
            // Prefers the service's string "error" field, cut to 600 characters; a body that is
            // not JSON keeps the generic HTTP message.
            try { using var error = JsonDocument.Parse(body); if (error.RootElement.TryGetProperty("error", out var detail) && detail.ValueKind == JsonValueKind.String) message = detail.GetString()![..Math.Min(detail.GetString()!.Length, 600)]; }
            catch (JsonException) { }
            throw new DesktopServiceException(response.StatusCode, message);
        }
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 24 });
        // The root is cloned because the document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Disposes the client and, if it is disposable, the store.
    /// </summary>
    public void Dispose() { http.Dispose(); (store as IDisposable)?.Dispose(); }
}
