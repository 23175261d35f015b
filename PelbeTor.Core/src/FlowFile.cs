/*
 * Immutable pairing of a file path with its SHA-256 hash.
 */
using System.IO;
namespace PelbeTor.Core;

public sealed record FlowFile(string Path, string Sha256);
