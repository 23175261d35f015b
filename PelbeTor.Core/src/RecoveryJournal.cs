using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

// RecoveryEntry and RecoveryCandidate<T> are declared once, in LocalRecovery.cs.

// A bounded undo history with one cursor. UndoTarget/RedoTarget name the neighbouring committed revision so an
// editor can swap its complete state at once. Hash equality coalesces unchanged captures.
public sealed partial class RecoveryJournal<T>:IDisposable
{
 // Bound decompression instead of trusting the compressed payload: a hostile journal file naming a
 // stale/oversized Length could otherwise force an arbitrarily large inflate before belt-and-suspenders
 // length checking runs afterwards.
 const int MaxInflatedBytes=128*1024*1024;
 // Bound the SUM of retained revisions, not only their count: ten very large decompositions could otherwise
 // pin an unbounded amount of memory until the cap drops the oldest.
 const long MaxStoredBytes=256L*1024*1024;
 readonly List<(RecoveryEntry Entry,byte[] Bytes)> history=[];
 readonly SemaphoreSlim gate=new(1,1);
 readonly object stateLock=new();
 readonly JsonSerializerOptions options;
 readonly string product;
 readonly int limit;
 int cursor=-1;
 readonly FileStream owner;
 bool disposed;

 public string Folder{get;}
 public bool CanUndo{get{lock(stateLock)return cursor>0;}}
 public bool CanRedo{get{lock(stateLock)return cursor>=0 && cursor<history.Count-1;}}
 public string CurrentHash{get{lock(stateLock)return cursor<0?"":history[cursor].Entry.Sha256;}}
 public IReadOnlyList<RecoveryEntry> Entries{get{lock(stateLock)return history.Select(p=>p.Entry).ToArray();}}
 public RecoveryEntry CurrentEntry{get{lock(stateLock)return cursor<0?null:history[cursor].Entry;}}

 public RecoveryJournal(string root,string product,JsonSerializerOptions options,int maxEntries=10)
 {
  if(product!="prime" && product!="resin")throw new ArgumentException("Unknown recovery product.",nameof(product));
  this.product=product;
  // The caller's options are copied, so setting IgnoreReadOnlyProperties does not change their
  // instance.
  this.options=new(options){IgnoreReadOnlyProperties=true};
  // Two is the smallest count that still allows one undo. For example, 1 becomes 2 and 50 becomes
  // 30.
  limit=Math.Clamp(maxEntries,2,30);
  string productRoot=Path.Combine(Path.GetFullPath(root),product);
  RejectReparseAncestors(productRoot);
  Folder=Path.Combine(productRoot,Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(Folder);
  // CreateNew with FileShare.None keeps this session folder exclusively locked until Dispose.
  // AcknowledgeAsync opens the same file, so it fails while a live journal still owns the folder.
  owner=new(Path.Combine(Folder,"owner.lock"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);
 }
 public string Hash(T state)=>Convert.ToHexString(SHA256.HashData(Serialize(state)));
 byte[] Serialize(T state)
 {
  byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(state,options);
  if(bytes.Length>MaxInflatedBytes)throw new InvalidDataException("Recovery snapshot exceeds 128 MiB; save the project explicitly.");
  return bytes;
 }

 public async Task<bool> CaptureAsync(T state,string reason,CancellationToken ct=default)
 {
  // Serializing and hashing happen before the gate is taken, so large states do not block other
  // operations.
  byte[] bytes=Serialize(state);string hash=Convert.ToHexString(SHA256.HashData(bytes));
  await gate.WaitAsync(ct);
  try
  {
   ObjectDisposedException.ThrowIf(disposed,this);
   // An unchanged state writes nothing and returns false, so repeated captures do not fill the
   // history.
   if(hash==CurrentHash)return false;
   var entry=new RecoveryEntry(Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,reason,hash,bytes.Length);
   // Write the payload first, then publish the index before the in-memory cursor changes: a crash before
   // the index is replaced still leaves the previous fully committed state.
   var payload=new Stored("pelbetor.recovery.v1",product,entry,Convert.ToBase64String(Compress(bytes)));
   await AtomicProjectFile.WriteAsync(Path.Combine(Folder,entry.Id+".json"),JsonSerializer.Serialize(payload,options),ct);
   string[] committed;
   // The committed list mirrors what memory will hold after this capture: revisions up to the
   // cursor plus the new one, trimmed to the newest `limit`. With cursor 2 and limit 3 it becomes
   // ids 1, 2 and the new id. The index is written before `history` changes, so a failed write
   // leaves memory untouched.
   lock(stateLock)committed=history.Take(cursor+1).Select(p=>p.Entry.Id).Append(entry.Id).TakeLast(limit).ToArray();
   await WriteIndexAsync(entry.Id,false,ct,committed);
   lock(stateLock)
   {
    // Capturing after an undo discards every redo revision past the cursor, as the committed list
    // above already assumed.
    if(cursor<history.Count-1)history.RemoveRange(cursor+1,history.Count-cursor-1);
    history.Add((entry,bytes));cursor=history.Count-1;
    // Drop the oldest while over EITHER bound (always leave at least the current revision).
    while(history.Count>limit || history.Sum(p=>(long)p.Bytes.Length)>MaxStoredBytes)
    {
     // The newest revision is never dropped, even when it alone exceeds MaxStoredBytes.
     if(history.Count<=1)break;
     history.RemoveAt(0);cursor--;
    }
   }
   PruneFiles();
   return true;
  }
  finally{gate.Release();}
 }

 public T Read(string id)
 {
  // Single throws when the id has already been pruned from history.
  byte[] bytes;lock(stateLock)bytes=history.Single(h=>h.Entry.Id==id).Bytes;
  return JsonSerializer.Deserialize<T>(bytes,options)??throw new InvalidDataException("Empty recovery snapshot.");
 }

 public RecoveryEntry UndoTarget{get{lock(stateLock)return cursor>0?history[cursor-1].Entry:null;}}
 public RecoveryEntry RedoTarget{get{lock(stateLock)return cursor>=0 && cursor<history.Count-1?history[cursor+1].Entry:null;}}

 public async Task SelectAsync(string id,CancellationToken ct=default)
 {
  await gate.WaitAsync(ct);
  try
  {
   int index;lock(stateLock)index=history.FindIndex(h=>h.Entry.Id==id);
   if(index<0)throw new InvalidDataException("Recovery revision no longer available.");
   await WriteIndexAsync(id,false,ct);
   // The cursor moves only after the index write succeeds, so disk and memory agree on the current
   // revision.
   lock(stateLock)cursor=index;
  }
  finally{gate.Release();}
 }

 public async Task CloseAsync(CancellationToken ct=default)
 {
  await gate.WaitAsync(ct);
  // Closing before any capture records an empty current id.
  try{await WriteIndexAsync(CurrentEntry?.Id??"",true,ct);}
  finally{gate.Release();}
 }

 Task WriteIndexAsync(string id,bool closed,CancellationToken ct,string[] committed=null)
 {
  lock(stateLock)committed??=[.. history.Select(h=>h.Entry.Id)];
  var index=new Index("pelbetor.recovery.index.v1",product,id,closed,DateTimeOffset.UtcNow,committed);
  return AtomicProjectFile.WriteAsync(Path.Combine(Folder,"index.json"),JsonSerializer.Serialize(index,options),ct);
 }

 void PruneFiles()
 {
  HashSet<string> stored;
  lock(stateLock)stored=new(history.Select(h=>h.Entry.Id),StringComparer.Ordinal);
  // Only GUID-named snapshot files are candidates, so index.json and owner.lock are never deleted.
  // A file that fails to delete is skipped and tried again on the next prune.
  foreach(string file in Directory.EnumerateFiles(Folder,"*.json"))
   if(Guid.TryParseExact(Path.GetFileNameWithoutExtension(file),"N",out _) && !stored.Contains(Path.GetFileNameWithoutExtension(file)))
    try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}
 }
 static byte[] Compress(byte[] bytes)
 {
  using MemoryStream ms=new();using(GZipStream z=new(ms,CompressionLevel.Fastest,true))z.Write(bytes);
  // ToArray runs after the GZipStream is disposed, so the gzip trailer is already flushed.
  // leaveOpen keeps `ms` readable at that point.
  return ms.ToArray();
 }
 // Reject symlink/junction/reparse ancestors for the whole root↦product path (incl. pre-seeded
 // attacker paths before Directory.CreateDirectory). Recovery is local-only machinery: a reparse
 // component could redirect these files to a shared location and enable DoS / cross-user
 // info disclosure. Missing path components are fine (created normally afterwards).
 static void RejectReparseAncestors(string path)
 {
  // Every ancestor up to the drive root is checked. Components that do not exist yet are skipped.
  for(var dir=new DirectoryInfo(path);dir!=null;dir=dir.Parent)
   if(dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint)!=0)
    throw new InvalidDataException("Reparse paths are forbidden for local recovery.");
 }
 // Stream inflation bounded by the recorded length rather than ReadToEnd: a tampered Length or a
 // compression-bomb payload must not allocate before the length check. Reject past-expected output.
 static byte[] Inflate(byte[] bytes,int expected)
 {
  // A zero length is rejected, since Serialize never produces an empty snapshot.
  if(expected<1 || expected>MaxInflatedBytes)throw new InvalidDataException("Invalid recovery size.");
  using MemoryStream ms=new(bytes);using GZipStream z=new(ms,CompressionMode.Decompress);
  using MemoryStream output=new();var buffer=new byte[8192];int read;
  while((read=z.Read(buffer))>0)
  {
   // The check runs before each write, so output never grows past `expected` even for a payload
   // that inflates without limit.
   if(output.Length+read>expected)throw new InvalidDataException("Recovery decompression limit exceeded.");
   output.Write(buffer,0,read);
  }
  // A shorter stream is rejected too, because Length must match exactly.
  if(output.Length!=expected)throw new InvalidDataException("Truncated recovery snapshot.");
  return output.ToArray();
 }
 public static IReadOnlyList<RecoveryCandidate<T>> FindInterrupted(string root,string product,JsonSerializerOptions options)=>Find(root,product,options,false);
 public static IReadOnlyList<RecoveryCandidate<T>> FindRecent(string root,string product,JsonSerializerOptions options)=>Find(root,product,options,true);

 public static async Task AcknowledgeAsync(RecoveryCandidate<T> candidate,string product,JsonSerializerOptions options,CancellationToken ct=default)
 {
  // Hold the candidate folder's exclusive lock while its index is rewritten as closed.
  using FileStream unlocked=new(Path.Combine(candidate.Folder,"owner.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None);
  // The closed index lists only the acknowledged entry as committed.
  var index=new Index("pelbetor.recovery.index.v1",product,candidate.Entry.Id,true,DateTimeOffset.UtcNow,[candidate.Entry.Id]);
  await AtomicProjectFile.WriteAsync(Path.Combine(candidate.Folder,"index.json"),JsonSerializer.Serialize(index,options),ct);
 }
 public void Dispose(){if(disposed)return;disposed=true;owner.Dispose();}
 sealed record Stored(string Schema,string Product,RecoveryEntry Entry,string Gzip);
 sealed record Index(string Schema,string Product,string CurrentId,bool Closed,DateTimeOffset UpdatedUtc,string[] CommittedIds=null);
}
