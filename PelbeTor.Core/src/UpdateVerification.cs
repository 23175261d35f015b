/*
 * Immutable records describe a desktop update in three forms: a payload and signature received as
 * strings, the same data as bytes with its release, and a staged copy with file hashes.
 */
namespace PelbeTor.Core;

public sealed record DesktopUpdateEnvelope(string Payload, string Signature);

/// <summary>
/// Record equality compares the two byte arrays by reference, so copies with identical contents are
/// not equal.
/// </summary>
public sealed record VerifiedDesktopUpdate(
    SignedRelease Release,
    byte[] Payload,
    byte[] Signature,
    string SigningKeySha256);

public sealed record StagedDesktopUpdate(
    string Product,
    string Version,
    long Sequence,
    string Directory,
    string Executable,
    string ExecutableSha256,
    string PackageSha256,
    string PreviousExecutable,
    string PreviousExecutableSha256,
    DateTimeOffset CreatedUtc,
    string FileManifestPath,
    string FileManifestSha256);
