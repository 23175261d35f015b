/*
 * Immutable record describing one catalog file: length, SHA-256 string, schema version, JSON
 * policy and optional provenance.
 */
using System.Text.Json;

namespace PelbeTor.Core.Storage;

public sealed record PeakCatalogFile(
	string FileName,
	string Path,
	long Length,
	string Sha256,
	string SchemaVersion,
	string ResearchDate,
	JsonElement Policy,
	JsonElement? Provenance);
