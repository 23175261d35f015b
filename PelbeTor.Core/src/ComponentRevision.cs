using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>The immutable revision/manifest pair.</summary>
public sealed record ComponentRevisionPointer(string Revision, string ManifestSha256);

/// <summary>A complete post-action list state.</summary>
public sealed record ComponentRevisionUpdate(
    string[] OriginalDirectories,
    string SelectedDirectory,
    string SelectedSignal,
    bool PersistMembership = false);
