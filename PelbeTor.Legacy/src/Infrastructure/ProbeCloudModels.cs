/*
 * Data shapes for the cloud library: the account and the bearer identity built from it, an
 * envelope wrapping one profile with its cloud id, owner, revision, hashes and access grant, and a
 * mutable cache holding a user's envelopes with a schema version and last sync time.
 */
using System.Text.Json.Serialization;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Desktop.Infrastructure;

public sealed record ProbeCloudUser(string Id, string Email, string Name);
public sealed record ProbeCloudIdentity(string AccessToken, ProbeCloudUser User, DateTimeOffset ExpiresAtUtc);

public sealed record ProbeCloudEnvelope
{
	/// <summary>
	/// The server's id field maps here; SaveProfile puts it in the PUT route and sends Revision
	/// alongside.
	/// </summary>
	[JsonPropertyName("id")] public string CloudId { get; init; } = "";
	public string OwnerId { get; init; } = "";
	public string OwnerName { get; init; } = "";
	public string SourceProfileId { get; init; } = "";
	public int Revision { get; init; }
	public string ProfileSha256 { get; init; } = "";
	public string ScientificHash { get; init; } = "";
	public string Access { get; init; } = "";
	public string GrantId { get; init; } = "";
	/// <summary>
	/// Defaults to a new profile so a body without this property still gives a non-null Profile.
	/// </summary>
	public ProbeProfile Profile { get; init; } = new();
	public ProbeReferenceMeasurement? ReferenceMeasurement { get; init; }
}

public sealed class ProbeCloudCache
{
	public int SchemaVersion { get; set; } = 1;
	public string UserId { get; set; } = "";
	public string UserEmail { get; set; } = "";
	public DateTimeOffset? LastSyncUtc { get; set; }
	public List<ProbeCloudEnvelope> Profiles { get; set; } = [];
}
