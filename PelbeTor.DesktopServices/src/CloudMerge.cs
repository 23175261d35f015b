/*
 * Records for a local probe profile, its origin, and an optional explicit link to a cloud profile.
 */
using System.Text.Json;

namespace PelbeTor.DesktopServices;

/// <summary>An explicitly linked local profile.</summary>
public sealed record ProbeCloudLink(string AccountId, string OwnerId, string CloudId);

public sealed record ProbeCloudLocalProfile(JsonElement Profile, string Origin, ProbeCloudLink? CloudLink = null);
