/*
 * Talks to the cloud probe library over JSON HTTP. A device-code association (StartDevice, then
 * PollDevice until the account approves) yields a bearer identity, and each later call sends that
 * identity's token to read or save profiles, handle inheritance requests and grants, or delete the
 * device token. Every public call goes through Send, which builds the request, caps the response
 * size, turns error statuses into user-facing messages and returns a parsed JSON document.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Desktop.Infrastructure;

public sealed class ProbeCloudClient : IDisposable
{
	private readonly HttpClient http;
	private const string Base = "https://probe-library.example/api/lab/v1/probe-cloud/";

	public ProbeCloudClient(HttpClient? client = null)
	{
		// Redirects are turned off only on the client built here; a caller-supplied HttpClient
		// keeps its own handler, but its timeout is still overwritten to 25 seconds.
		http = client ?? new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
		http.Timeout = TimeSpan.FromSeconds(25);
	}

	/// <summary>
	/// Only headers are awaited first, so a declared Content-Length above 4 MiB fails before the
	/// body is read.
	/// </summary>
	private async Task<JsonDocument> Send(HttpMethod method, string route, object? body, string? token,
		CancellationToken cancellation = default, bool pendingAllowed = false)
	{
		// Base ends in a slash, so routes are relative segments joined by plain concatenation,
		// e.g. "device/poll".
		using var request = new HttpRequestMessage(method, new Uri(Base + route));
		if (body != null)
			request.Content = JsonContent.Create(body, options: ProbeProfiles.SerializerOptions);
		if (token != null)
			request.Headers.Authorization = new("Bearer", token);
		using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)
			.ConfigureAwait(false);
		if (response.Content.Headers.ContentLength is > 4 * 1024 * 1024)
			throw new InvalidOperationException("Respuesta de biblioteca demasiado grande.");
		var text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
		// The header can be missing, so the decoded text is checked too; text.Length counts
		// characters, so this second limit is in characters rather than bytes.
		if (text.Length > 4 * 1024 * 1024)
			throw new InvalidOperationException("Respuesta de biblioteca demasiado grande.");
		// The error body is read but not used; only the status picks the message, and any unlisted
		// status, including 5xx, gets the generic one.
		if (!response.IsSuccessStatusCode)
		{
			var message = response.StatusCode switch
			{
				System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
					=> "La cuenta no tiene acceso o la asociación caducó. Vuelve a asociarla.",
				System.Net.HttpStatusCode.Conflict => "La sonda cambió en la nube; sincroniza y revisa antes de actualizar.",
				System.Net.HttpStatusCode.UnprocessableEntity
					=> "La sonda o su referencia no superan la validación. Si has cambiado G100, evalúa una nueva calibración con su evidencia; no se ha sobrescrito la referencia de la nube.",
				System.Net.HttpStatusCode.Gone => "La solicitud de asociación ha caducado.",
				System.Net.HttpStatusCode.TooManyRequests => "Espera antes de volver a comprobar la asociación.",
				_ => "No se pudo contactar con la biblioteca en la nube."
			};
			throw new InvalidOperationException(message);
		}
		// JsonDocument holds pooled memory, so every caller disposes the result with using.
		return JsonDocument.Parse(text);
	}

	/// <summary>
	/// Posts a fixed client name without a token; the returned record's DeviceCode is what
	/// PollDevice sends back.
	/// </summary>
	public async Task<ProbeCloudDevice> StartDevice(CancellationToken cancellation = default)
	{
		using var document = await Send(HttpMethod.Post, "device", new
		{
			clientName = "PelbeTor Legacy desktop"
		}, null, cancellation).ConfigureAwait(false);
		return document.RootElement.Deserialize<ProbeCloudDevice>(ProbeProfiles.SerializerOptions)
			?? throw new InvalidOperationException("Asociación no válida.");
	}

	public async Task<ProbeCloudIdentity?> PollDevice(ProbeCloudDevice device, CancellationToken cancellation = default)
	{
		using var document = await Send(HttpMethod.Post, "device/poll", new { deviceCode = device.DeviceCode },
			null, cancellation).ConfigureAwait(false);
		// A pending status returns null so the caller keeps polling; any other success body must
		// hold user, accessToken and expiresIn, or GetProperty throws.
		if (document.RootElement.TryGetProperty("status", out var status)
			&& status.GetString() == "authorization_pending")
			return null;
		var user = document.RootElement.GetProperty("user").Deserialize<ProbeCloudUser>(
			ProbeProfiles.SerializerOptions) ?? throw new InvalidOperationException("Cuenta no válida.");
		// A JSON null token becomes an empty string rather than failing here.
		var token = document.RootElement.GetProperty("accessToken").GetString() ?? "";
		var expiresIn = document.RootElement.GetProperty("expiresIn").GetInt32();
		// Expiry uses the local clock at receipt: expiresIn 3600 received at 10:00 UTC gives 11:00
		// UTC.
		return new ProbeCloudIdentity(token, user, DateTimeOffset.UtcNow.AddSeconds(expiresIn));
	}

	public async Task<ProbeCloudLibrary> Library(ProbeCloudIdentity identity, CancellationToken cancellation = default)
	{
		using var document = await Send(HttpMethod.Get, "profiles", null, identity.AccessToken,
			cancellation).ConfigureAwait(false);
		var library = document.RootElement.Deserialize<ProbeCloudLibrary>(ProbeProfiles.SerializerOptions)
			?? throw new InvalidOperationException("Biblioteca vacía.");
		// A library whose user differs from the associated account is rejected, so another
		// account's profiles are never returned under this identity.
		if (library.User.Id != identity.User.Id)
			throw new InvalidOperationException("La biblioteca no corresponde a la cuenta asociada.");
		return library;
	}

	/// <summary>
	/// Creates with POST when existing is null; otherwise PUTs to the envelope's cloud id with its
	/// cached Revision, and a 409 answer surfaces as the sync-and-review message.
	/// </summary>
	public async Task SaveProfile(ProbeCloudIdentity identity, ProbeProfile profile,
		ProbeReferenceMeasurement? measurement, ProbeCloudEnvelope? existing = null)
	{
		var body = new Dictionary<string, object?> { ["profile"] = profile };
		if (measurement != null)
			body["referenceMeasurement"] = measurement;
		if (existing != null)
			body["revision"] = existing.Revision;
		using var response = await Send(existing == null ? HttpMethod.Post : HttpMethod.Put,
			existing == null ? "profiles" : "profiles/" + existing.CloudId, body, identity.AccessToken);
	}

	public async Task<ProbeCloudRequests> Requests(ProbeCloudIdentity identity)
	{
		using var document = await Send(HttpMethod.Get, "requests", null, identity.AccessToken).ConfigureAwait(false);
		// A JSON null body falls back to three empty lists instead of throwing.
		return document.RootElement.Deserialize<ProbeCloudRequests>(ProbeProfiles.SerializerOptions)
			?? new ProbeCloudRequests([], [], []);
	}

	public async Task RequestInheritance(ProbeCloudIdentity identity, string ownerEmail, string note)
	{
		using var response = await Send(HttpMethod.Post, "requests", new
		{
			ownerEmail,
			note
		}, identity.AccessToken);
	}

	public async Task Decide(ProbeCloudIdentity identity, string requestId, bool approve, string[] ids)
	{
		// requestId is escaped because it becomes a path segment; approval sends the chosen
		// profile ids, decline an empty object.
		using var response = await Send(HttpMethod.Post,
			"requests/" + Uri.EscapeDataString(requestId) + (approve ? "/approve" : "/decline"), approve
			? new { profileIds = ids }
			: new { }, identity.AccessToken);
	}

	public async Task Revoke(ProbeCloudIdentity identity, string grantId)
	{
		// These DELETE requests still carry an empty JSON object as body.
		using var response = await Send(HttpMethod.Delete, "grants/" + Uri.EscapeDataString(grantId), 
			new { }, identity.AccessToken);
	}

	public async Task Disconnect(ProbeCloudIdentity identity)
	{
		using var response = await Send(HttpMethod.Delete, "device/token", 
			new { }, identity.AccessToken);
	}

	/// <summary>
	/// Disposes the HttpClient even when the caller supplied it.
	/// </summary>
	public void Dispose() => http.Dispose();
}
