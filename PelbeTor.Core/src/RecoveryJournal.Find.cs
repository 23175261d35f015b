using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed partial class RecoveryJournal<T>
{
 // Scans root/product for session folders that no live journal holds (owner.lock can be opened
 // exclusively). Interrupted sessions are those whose index is not closed; recent ones include
 // closed sessions too. Each candidate is the index's current revision, verified by schema,
 // product, id, length and SHA-256; when it cannot be read the newest other committed revision is
 // offered instead and marked UsedFallback. Unreadable folders are skipped. Newest first.
 static IReadOnlyList<RecoveryCandidate<T>> Find(string root,string product,JsonSerializerOptions options,bool includeClosed)
 {
  if(product!="prime" && product!="resin")throw new ArgumentException("Unknown recovery product.",nameof(product));
  string productRoot=Path.Combine(Path.GetFullPath(root),product);
  RejectReparseAncestors(productRoot);
  if(!Directory.Exists(productRoot))return [];
  var readOptions=new JsonSerializerOptions(options){IgnoreReadOnlyProperties=true};
  var found=new List<RecoveryCandidate<T>>();
  foreach(string folder in Directory.EnumerateDirectories(productRoot))
  {
   if(!Guid.TryParseExact(Path.GetFileName(folder),"N",out _))continue;
   try
   {
    // A folder whose lock is held belongs to a running session and is not a recovery candidate.
    using(new FileStream(Path.Combine(folder,"owner.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
    var index=JsonSerializer.Deserialize<Index>(File.ReadAllText(Path.Combine(folder,"index.json")),readOptions);
    if(index is null || index.Schema!="pelbetor.recovery.index.v1" || index.Product!=product || (index.Closed && !includeClosed) || string.IsNullOrEmpty(index.CurrentId))continue;
    var order=new List<string>{index.CurrentId};
    order.AddRange((index.CommittedIds??[]).Reverse().Where(id=>id!=index.CurrentId));
    for(int i=0;i<order.Count;i++)
    {
     if(TryRead(folder,order[i],product,readOptions,out var entry,out var state)){found.Add(new RecoveryCandidate<T>(folder,entry!,state!,i>0));break;}
    }
   }
   catch(IOException){}
   catch(UnauthorizedAccessException){}
   catch(JsonException){}
  }
  return found.OrderByDescending(c=>c.Entry.CreatedUtc).ToArray();
 }

 static bool TryRead(string folder,string id,string product,JsonSerializerOptions options,out RecoveryEntry? entry,out T? state)
 {
  entry=null;state=default;
  if(!Guid.TryParseExact(id,"N",out _))return false;
  string path=Path.Combine(folder,id+".json");
  if(!File.Exists(path))return false;
  try
  {
   var stored=JsonSerializer.Deserialize<Stored>(File.ReadAllText(path),options);
   if(stored is null || stored.Schema!="pelbetor.recovery.v1" || stored.Product!=product || stored.Entry is null || stored.Entry.Id!=id)return false;
   byte[] bytes=Inflate(Convert.FromBase64String(stored.Gzip),stored.Entry.Bytes);
   if(!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),stored.Entry.Sha256,StringComparison.OrdinalIgnoreCase))return false;
   state=JsonSerializer.Deserialize<T>(bytes,options);
   if(state is null)return false;
   entry=stored.Entry;return true;
  }
  catch(Exception ex) when(ex is InvalidDataException or JsonException or FormatException or IOException){return false;}
 }
}
