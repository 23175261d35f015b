/*
 * Reads a camelCase JSON reference index and validates it before returning it. It must be schema
 * version 1, read-only, and have AutomaticAssignment explicitly false. It must also hold datasets
 * and records that agree with each other. Search then filters the records by an optional dataset
 * id and whitespace-separated terms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelbeTor.Shared;
using Microsoft.Data.Sqlite;

namespace PelbeTor.ReferenceData;

public sealed record SmallMoleculeReferenceIndex(int SchemaVersion,bool ReadOnly,bool? AutomaticAssignment,
 ReferenceDataset[] Datasets,MolecularReferenceEntry[] Records)
{
 public static SmallMoleculeReferenceIndex Load(string path)
 {
  using var fs=File.OpenRead(path);
  var parsed=JsonSerializer.Deserialize<SmallMoleculeReferenceIndex>(fs,new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.CamelCase});
  // A missing AutomaticAssignment deserializes to null and fails this check just as true does.
  if(parsed is null||parsed.SchemaVersion!=1||!parsed.ReadOnly||parsed.AutomaticAssignment!=false||parsed.Datasets is not{Length:>0}||parsed.Records is not{Length:>0})
   throw new InvalidDataException("Invalid reference index.");
  // Duplicate dataset ids make ToDictionary throw ArgumentException rather than
  // InvalidDataException.
  var counts=parsed.Datasets.ToDictionary(d=>d.Id,d=>d.Count,StringComparer.Ordinal);
  if(parsed.Records.Any(r=>!counts.ContainsKey(r.Dataset)||string.IsNullOrWhiteSpace(r.Id)||r.Sources is not{Length:>0})||
     parsed.Records.Select(r=>(r.Dataset,r.Id)).Distinct().Count()!=parsed.Records.Length||
     parsed.Datasets.Any(d=>parsed.Records.Count(r=>r.Dataset==d.Id)!=d.Count))
   throw new InvalidDataException("Incomplete reference index.");
  return parsed;
 }
 public IEnumerable<MolecularReferenceEntry> Search(string? datasetId,string term)
 {
  // A null separator splits on any whitespace, so a blank term gives no tokens and every record of
  // the dataset matches.
  var tokens=term.Trim().Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
  return Records.Where(r=>(datasetId is null||r.Dataset==datasetId)&&(tokens.Length==0||Match(r,tokens)));
 }
 static bool Match(MolecularReferenceEntry r,string[] tokens)
 {
  const string sep=" ";
  string text=string.Join(sep,[r.Id,r.LabelEs,r.LabelEn,r.ConditionsEs,r.ConditionsEn,
   string.Join(" ",r.Sources.Select(s=>string.Join(sep,[s.Id,s.Title,s.Url,s.Locator])))]);
  // Each token must appear somewhere as a case-insensitive substring, so "ASP water" matches a
  // label containing "aspirin" with conditions mentioning water.
  return tokens.All(t=>text.Contains(t,StringComparison.OrdinalIgnoreCase));
 }
}
public sealed record ReferenceDataset(string Id,int Count);
public sealed record MolecularReferenceEntry(string Dataset,string Id,string LabelEs,string LabelEn,
 string ConditionsEs,string ConditionsEn,ReferenceSource[] Sources);
public sealed record ReferenceSource(string Id,string Title,string Url,string Locator);
