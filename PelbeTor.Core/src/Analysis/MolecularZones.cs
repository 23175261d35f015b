/*
 * Reads molecular-zones.json from a folder, checks its schema, policy, required fields and
 * cross-references, and exposes the zones, families and sources as read-only collections. It also
 * keeps the file's full path, lowercase SHA-256 and version. Load either returns a catalog that
 * passed every Require check or throws on the first one that fails. The match records pair a zone
 * or family with its evidence, and both report identity as unconfirmed.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Analysis;

public sealed class MolecularZoneCatalog
{
    public const string Schema="pelbetor.molecular-zones.v1";
    /// <summary>
    /// Empty holds no zones, families or sources and is built without the checks in Load, which
    /// reject empty lists.
    /// </summary>
    public static MolecularZoneCatalog Empty{get;}=new([],[],[],"","","");public IReadOnlyList<MolecularZone> Zones{get;}
    public IReadOnlyDictionary<string,MolecularFamily>Families{get;}
    public IReadOnlyDictionary<string,MolecularZoneSource>Sources{get;}
    public string CatalogPath{get;}
    public string CatalogSha256{get;}
    public string Version{get;}
    /// <summary>
    /// Ids become ordinal-keyed dictionaries. ToDictionary would throw on a repeated id, but Load
    /// rejects duplicates before construction.
    /// </summary>
    private MolecularZoneCatalog(MolecularZone[]zones,MolecularFamily[]families,MolecularZoneSource[]sources,string path,string sha256,string version){Zones=Array.AsReadOnly(zones);Families=new ReadOnlyDictionary<string,MolecularFamily>(families.ToDictionary(f=>f.Id,StringComparer.Ordinal));Sources=new ReadOnlyDictionary<string,MolecularZoneSource>(sources.ToDictionary(s=>s.Id,StringComparer.Ordinal));CatalogPath=path;CatalogSha256=sha256;Version=version;}
    public static MolecularZoneCatalog Load(string folder)
    {
        // The hash in the return statement is taken over these same bytes, so CatalogSha256
        // describes exactly the content that was validated.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);var path=Path.GetFullPath(Path.Combine(folder,"molecular-zones.json"));var bytes=File.ReadAllBytes(path);using var doc=JsonDocument.Parse(bytes);var root=doc.RootElement;
        Require(root.GetProperty("SchemaVersion").GetString()==Schema,"Esquema de zonas moleculares desconocido.");var policy=root.GetProperty("Policy");
        // The file is accepted only with candidate matching on and both automatic identity and
        // automatic geometry off.
        Require(policy.GetProperty("CandidateMatchingOnly").GetBoolean()&&!policy.GetProperty("AutomaticIdentityAllowed").GetBoolean()&&!policy.GetProperty("AutomaticGeometryAllowed").GetBoolean(),"Política de orientación molecular incompatible.");
        var zones=JsonSerializer.Deserialize<MolecularZone[]>(root.GetProperty("Zones"),JsonFileStore.SerializerOptions)??[];var families=JsonSerializer.Deserialize<MolecularFamily[]>(root.GetProperty("Families"),JsonFileStore.SerializerOptions)??[];var sources=JsonSerializer.Deserialize<MolecularZoneSource[]>(root.GetProperty("Sources"),JsonFileStore.SerializerOptions)??[];
        // Duplicates are found with ordinal comparison, so ids differing only in case count as
        // distinct.
        Require(zones.Length!=0&&families.Length!=0&&sources.Length!=0,"Faltan zonas, familias o fuentes.");Require(zones.Select(z=>z.Id).Distinct(StringComparer.Ordinal).Count()==zones.Length&&families.Select(f=>f.Id).Distinct(StringComparer.Ordinal).Count()==families.Length&&sources.Select(s=>s.Id).Distinct(StringComparer.Ordinal).Count()==sources.Length,"Identificador molecular duplicado.");
        // A source without a URL needs a local path and a 64-hex-digit SHA-256. A source with a
        // URL needs an absolute https URI with no user info.
        foreach(var s in sources){Require(new[]{s.Id,s.Title,s.Locator,s.Conditions,s.Verification}.All(v=>!string.IsNullOrWhiteSpace(v)),"Fuente molecular incompleta.");Require(s.Url.Length==0?s.LocalPath.Length>0&&s.Sha256.Length==64&&s.Sha256.All(Uri.IsHexDigit):Uri.TryCreate(s.Url,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.UserInfo.Length==0,"Procedencia de fuente molecular inválida.");}
        // Sources are checked first, so every family and zone source id is looked up in a list
        // that has already been validated.
        foreach(var f in families){Require(new[]{f.Id,f.Label,f.Interpretation,f.ShapeGuidance}.All(v=>!string.IsNullOrWhiteSpace(v))&&f.SourceIds.Length>0&&f.SourceIds.All(id=>sources.Any(s=>s.Id==id)),"Familia molecular incompleta o sin fuente.");}
        foreach(var zone in zones)
        {
            // The padding limit uses the raw Nucleus text: exactly "13C" allows up to 2 ppm, any
            // other nucleus 0.5 ppm. For example, 1.5 passes for 13C but 0.6 fails for 1H. Color
            // must be '#' followed by six hex digits.
            Require(new[]{zone.Id,zone.Label,zone.SourceId,zone.Evidence,zone.Checks}.All(v=>!string.IsNullOrWhiteSpace(v))&&PeakMatching.NormalizeNucleus(zone.Nucleus).Length>0&&double.IsFinite(zone.MinPpm)&&double.IsFinite(zone.MaxPpm)&&zone.MinPpm<=zone.MaxPpm&&double.IsFinite(zone.SearchPaddingPpm)&&zone.SearchPaddingPpm>=0&&zone.SearchPaddingPpm<=(zone.Nucleus=="13C"?2:.5)&&(zone.Kind is "orientation"or"published_example"or"operational_orientation")&&zone.Color.Length==7&&zone.Color[0]=='#'&&zone.Color.Skip(1).All(Uri.IsHexDigit)&&zone.Solvents.All(s=>MolecularZoneMatching.NormalizeSolvent(s).Length>0)&&sources.Any(s=>s.Id==zone.SourceId)&&zone.FamilyIds.Length>0&&zone.FamilyIds.All(id=>families.Any(f=>f.Id==id)),"Zona molecular inválida o sin fuente.");
        }
        // A null Version becomes an empty string.
        return new(zones,families,sources,path,Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),root.GetProperty("Version").GetString()??"");
    }
    /// <summary>
    /// Every validation failure is reported as InvalidDataException carrying the given message.
    /// </summary>
    private static void Require(bool condition,string message){if(!condition)throw new InvalidDataException(message);}
}
/// <summary>Correspondencia entre una señal y una zona candidata.</summary>
public sealed record MolecularZoneMatch(MolecularZone Zone,MolecularZoneSource Source,double DistancePpm,bool ContextComplete,string Summary)
{ public bool IsIdentityConfirmed => false; }

/// <summary>Familia molecular apoyada por una o varias referencias y/o zonas.</summary>
public sealed record MolecularFamilyMatch(MolecularFamily Family,
    IReadOnlyList<MolecularZoneMatch>SupportingZones,
    IReadOnlyList<PeakMatch>SupportingReferences,int MatchedWindowCount,int ExpectedWindowCount,string Summary)
{
    /// <summary>
    /// Fixed at false whatever the number of matched windows or references.
    /// </summary>
    public bool IsIdentityConfirmed=>false;
    /// <summary>Nunca se sugiere automáticamente un valor de Q.</summary>
    public double? SuggestedAspectQ=>null;
    /// <summary>
    /// References take precedence: a match with one reference and a published-example zone reports
    /// documentary matches.
    /// </summary>
    public string EvidenceKind=>SupportingReferences.Count>0?"Coincidencias documentales":
        SupportingZones.Any(z=>z.Zone.Kind=="published_example")?"Ejemplo publicado":"Orientación por zona";
}
