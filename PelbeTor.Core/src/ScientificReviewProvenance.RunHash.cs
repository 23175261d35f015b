using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public static partial class ScientificReviewProvenance
{
 /// <summary>
 /// The original-content hash of a run: its retained input_manifest.json must still hash to the
 /// run's recorded InputManifestSha256, and the hash is then the manifest's content fingerprint
 /// (raw root, relative paths, sizes and file hashes, no timestamps or run ids). False when the
 /// manifest is missing, altered or unreadable.
 /// </summary>
 public static bool TryRunContentHash(RunRecord run,out string hash)
 {
  hash="";
  if(run is null||!IsHash(run.InputManifestSha256)||string.IsNullOrWhiteSpace(run.OutputDirectory))return false;
  try
  {
   string path=Path.Combine(run.OutputDirectory,"input_manifest.json");
   if(!File.Exists(path))return false;
   byte[] bytes=File.ReadAllBytes(path);
   if(!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),run.InputManifestSha256,StringComparison.OrdinalIgnoreCase))return false;
   var manifest=JsonSerializer.Deserialize<DatasetManifest>(bytes,JsonDefaults.Options);
   if(manifest is null)return false;
   hash=TraceabilityService.ContentFingerprint(manifest);
   return true;
  }
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){hash="";return false;}
 }
}
