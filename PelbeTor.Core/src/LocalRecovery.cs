/*
 * Declares immutable records for a recovery entry and a generic recovered candidate.
 */
namespace PelbeTor.Core;

public sealed record RecoveryEntry(string Id, DateTimeOffset CreatedUtc, string Reason, string Sha256, int Bytes);
public sealed record RecoveryCandidate<T>(string Folder, RecoveryEntry Entry, T State, bool UsedFallback);
