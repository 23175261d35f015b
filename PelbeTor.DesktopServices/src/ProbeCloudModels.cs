/*
 * Records that carry cloud profile data, holding each profile and its optional reference
 * measurement as raw JSON elements, and grouping them with the user in a library response.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.DesktopServices;

public sealed record ProbeCloudUser(string Id, string Email, string Name);

public sealed record ProbeCloudEnvelope
{
    public string CloudId { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string OwnerName { get; init; } = "";
    public string SourceProfileId { get; init; } = "";
    public int Revision { get; init; }
    public string ProfileSha256 { get; init; } = "";
    public string ScientificHash { get; init; } = "";
    public string Access { get; init; } = "";
    public string GrantId { get; init; } = "";
    public JsonElement Profile { get; init; }
    public JsonElement? ReferenceMeasurement { get; init; }
    /// <summary>
    /// Timestamps stay as strings under the JSON names "created" and "updated", so no date parsing
    /// happens here.
    /// </summary>
    [JsonPropertyName("created")] public string CreatedAt { get; init; } = "";
    [JsonPropertyName("updated")] public string UpdatedAt { get; init; } = "";
    /// <summary>
    /// Computed and ignored in JSON; only the exact, case-sensitive value "shared" makes it true.
    /// </summary>
    [JsonIgnore] public bool IsReadOnly => Access == "shared";
}

public sealed record ProbeCloudLibraryResponse(ProbeCloudUser User, IReadOnlyList<ProbeCloudEnvelope> Profiles);
