/*
 * Records where a scientific exchange archive was retained and what it should contain, so the
 * archive can be found and checked later. Create validates a package, copies its manifest
 * identity, hashes the archive file and stamps the retention time. Validate enforces the field
 * formats, and ValidateCollection applies it to a whole ledger. OpenAsync re-imports the archive
 * and rejects it if its manifest no longer matches the recorded values.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Solvers;
using MathNet.Numerics.Random;
using MathNet.Numerics.Statistics;

namespace PelbeTor.Core;

public sealed record ScientificExchangeReference(string Schema, string RevisionId, string ManifestHash, string ArchivePath, string ArchiveSha256, System.DateTimeOffset RetainedUtc, ScientificExchangeParent Parent, string EngineHash, string ReplayLevel, bool Synthetic)
{
    public const string CurrentSchema = "pelbetor.scientific-exchange-reference.v1";

    public static ScientificExchangeReference Create(ScientificExchangePackage package, string path)
    {
        package.Validate();
        // The path is stored fully qualified and its file is hashed now, so a later open can
        // detect any change to the archive.
        var r = new ScientificExchangeReference(CurrentSchema,package.Manifest.Id,package.Manifest.Fingerprint,
            Path.GetFullPath(path),TraceabilityService.ComputeFileSha256(path),DateTimeOffset.UtcNow,
            package.Manifest.Parent,package.Manifest.Engine.Fingerprint,package.Manifest.ReplayLevel,package.Manifest.Synthetic);
        // Validation runs again here because manifest values may still break reference rules, such
        // as a replay level other than the two accepted ones.
        r.Validate(); return r;
    }

    public void Validate()
    {
        // RevisionId must be 32 hex digits without hyphens, and every hash must be 64 hex
        // characters. A parent that reuses this revision's own id is rejected.
        if (Schema!=CurrentSchema || !Guid.TryParseExact(RevisionId,"N",out _) || !IsHash(ManifestHash) || !IsHash(ArchiveSha256)
            || !IsHash(EngineHash) || string.IsNullOrWhiteSpace(ArchivePath) || ArchivePath.Length>4096
            || !Path.IsPathFullyQualified(ArchivePath) || RetainedUtc==default
            || ReplayLevel is not ("attenuation-preserved-v1" or "processed-original-extraction-v2")
            || Parent is not null && (!Guid.TryParseExact(Parent.Id,"N",out _) || !IsHash(Parent.ManifestHash) || Parent.Id==RevisionId || string.IsNullOrWhiteSpace(Parent.Relationship)))
            throw new InvalidDataException("Invalid scientific exchange project reference.");
    }

    /// <summary>
    /// Ids are compared ordinally, so case matters. Checking stops at the first null, invalid or
    /// repeated entry, or at entry 10001.
    /// </summary>
    public static void ValidateCollection(System.Collections.Generic.IEnumerable<ScientificExchangeReference> values)
    {if (values is null) throw new InvalidDataException("Exchange ledger cannot be null.");var ids=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);int n=0; foreach (var value in values) { if (++n>10000 || value is null) throw new InvalidDataException("Exchange ledger too large or empty entry."); value.Validate(); if (!ids.Add(value.RevisionId)) throw new InvalidDataException("Duplicate exchange revision identifier."); }}
    /// <summary>
    /// Only the exact string "es" selects Spanish; any other value gives English.
    /// </summary>
    public string Describe(string language="es")
    {Validate(); bool es=language=="es"; return(es?"Archivo de intercambio independiente (no resultado aceptado ni validación experimental).":"Standalone exchange archive (not an accepted result or experimental validation).")+"\n"+(es?"Revisión: ":"Revision: ")+RevisionId+" · "+ReplayLevel+(Synthetic?" · SYNTHETIC QA":"")+"\nManifest SHA-256: "+ManifestHash+"\nArchive SHA-256: "+ArchiveSha256+"\nEngine SHA-256: "+EngineHash+(Parent is null?"":"\n"+(es?"Derivada de: ":"Derived from: ")+Parent.Id+" · "+Parent.ManifestHash);}
    /// <summary>
    /// The expected archive hash goes to ImportAsync. Parents match only when both are null, or
    /// when id and relationship are equal and the hashes are equal ignoring case.
    /// </summary>
    public async System.Threading.Tasks.Task<ScientificExchangePackage> OpenAsync(System.Threading.CancellationToken ct=default)
    {Validate(); ct.ThrowIfCancellationRequested(); if (!File.Exists(ArchivePath)) throw new FileNotFoundException("Retained scientific archive is unavailable; locate the preserved copy. No calculation has been changed.",ArchivePath); var package= await ScientificExchangeArchive.ImportAsync(ArchivePath,ct,ArchiveSha256); var parent=package.Manifest.Parent; bool same=Parent is null?parent is null:parent is not null && parent.Id==Parent.Id && parent.Relationship==Parent.Relationship && Same(parent.ManifestHash,Parent.ManifestHash);
        // Ids and replay level are compared exactly, while hashes ignore case.
        if (package.Manifest.Id!=RevisionId || !Same(package.Manifest.Fingerprint,ManifestHash) || !Same(package.Manifest.Engine.Fingerprint,EngineHash) || !same || package.Manifest.Synthetic!=Synthetic || package.Manifest.ReplayLevel!=ReplayLevel) throw new InvalidDataException("Scientific archive revision differs from the retained project ledger."); return package;}
    /// <summary>
    /// A 63-character string fails, and hex digits may be either case.
    /// </summary>
    internal static bool IsHash(string? value)=>value is {Length:64} && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Lets "ABC…" and "abc…" hashes count as equal.
    /// </summary>
    internal static bool Same(string? a,string? b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
