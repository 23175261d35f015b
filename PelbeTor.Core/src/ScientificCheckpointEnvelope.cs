/*
 * A checkpoint record holding schema, key, payload text, and a SHA-256 string.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PelbeTor.Core;

public sealed record ScientificCheckpointEnvelope(string Schema, string Key, string PayloadSha256, string Payload);
