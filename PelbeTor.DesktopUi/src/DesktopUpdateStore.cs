/*
 * Keeps each product's pinned update trust and its highest observed release in a DPAPI-encrypted
 * file. Load decrypts and validates the state. Configure pins trust and refuses any later change
 * of key fingerprint or channel. Observe verifies a feed envelope again against the stored
 * sequence, then records the new high-water mark and an optional staged update. Each writer takes
 * a named mutex derived from the file path, then runs Load, changes the state and calls Save. Load
 * takes no lock on its own.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// An empty HighestPackageSha256 means no release has been recorded yet; Validate accepts only 0 or
/// 64 characters.
/// </summary>
public sealed class DesktopUpdateState
{
    public DesktopUpdateTrust? Trust{get;set;}
    public long HighestSequence{get;set;}
    public string HighestPackageSha256{get;set;}="";
    public StagedDesktopUpdate? Staged{get;set;}
}

public sealed class DesktopUpdateStore
{
    private readonly string path;private readonly byte[] entropy;private readonly string product;
    public DesktopUpdateStore(string product,string? root=null)
    {
        if(product is not("prime"or"resinatonce"))throw new ArgumentException("Unknown update product.");
        // The state file is root/product.dpapi. Its entropy, like the handoff's, is bound to the
        // product, so the file cannot be decrypted under the other product's store.
        this.product=product;path=Path.Combine(root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","UpdateTrust"),product+".dpapi");
        entropy=Encoding.UTF8.GetBytes("PelbeTor.secure-update.v1|"+product);
    }
    public DesktopUpdateState Load()
    {
        // A missing file yields an empty state: no trust, sequence 0, nothing staged.
        if(!File.Exists(path))return new();
        if(new FileInfo(path).Length>128L*1024)throw new InvalidDataException("Protected update state exceeds its bound.");
        var protectedBytes=File.ReadAllBytes(path);
        var plain=ProtectedData.Unprotect(protectedBytes,entropy,DataProtectionScope.CurrentUser);
        try{var state=JsonSerializer.Deserialize<DesktopUpdateState>(plain,JsonDefaults.Options)??throw new InvalidDataException("Empty protected update state.");Validate(state);return state;}
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    public void Configure(DesktopUpdateTrust trust)
    {
        using var mutex=EnterWrite();
        try{
        trust.Validate();
        if(trust.Product!=product)throw new InvalidDataException("Trust belongs to another product.");
        var state=Load();
        // The first call pins any valid trust. Repeating the call with the same key fingerprint
        // and channel overwrites the trust; any other change throws.
        if(state.Trust is var old&&old is not null&&(SecureDesktopUpdate.KeyFingerprint(old.PinnedPublicKeyPem)!=SecureDesktopUpdate.KeyFingerprint(trust.PinnedPublicKeyPem)||old.Channel!=trust.Channel))throw new InvalidDataException("Changing a pinned signing key or channel requires an independently authenticated owner migration; it is not accepted automatically.");
        state.Trust=trust;
        Save(state);
        }finally{mutex.ReleaseMutex();}
    }
    public void Observe(VerifiedDesktopUpdate update,StagedDesktopUpdate? staged=null)
    {
        using var mutex=EnterWrite();
        try{
        var state=Load();var trust=state.Trust??throw new InvalidDataException("No independently pinned update trust.");
        // The already-authenticated envelope is revalidated against the currently persisted monotonic state at the write boundary.
        var envelope=new DesktopUpdateEnvelope(Convert.ToBase64String(update.Payload),Convert.ToBase64String(update.Signature));
        var latest=SecureDesktopUpdate.VerifyFeed(JsonSerializer.SerializeToUtf8Bytes(envelope,JsonDefaults.Options),trust,state.HighestSequence,DateTimeOffset.UtcNow);
        // A sequence seen before must keep its package. For example, if sequence 7 was recorded
        // with hash A, then sequence 7 with hash B throws.
        if(latest.Release.Sequence==state.HighestSequence&&state.HighestPackageSha256.Length>0&&state.HighestPackageSha256!=latest.Release.PackageSha256)throw new InvalidDataException("An observed release sequence cannot be reused for a different package.");
        // A staged update is accepted only if its hash, sequence and product all equal the release
        // just verified.
        if(staged is not null&&(staged.PackageSha256!=latest.Release.PackageSha256||staged.Sequence!=latest.Release.Sequence||staged.Product!=product))throw new InvalidDataException("Staged release does not match authenticated update.");
        // Without a new staged argument, the previously staged update is kept. Validate in Save
        // still requires its sequence to be no higher than the new high-water mark.
        state.HighestSequence=latest.Release.Sequence;state.HighestPackageSha256=latest.Release.PackageSha256;if(staged is not null)state.Staged=staged;Save(state);
        }finally{mutex.ReleaseMutex();}
    }
    private System.Threading.Mutex EnterWrite()
    {
        // The name is built from a SHA-256 of the full state path, so every store pointing at the
        // same file in one session shares this mutex.
        var name="Local\\PelbeTor.Update."+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path))));
        var mutex=new System.Threading.Mutex(false,name);
        // An abandoned mutex passes ownership to this thread, so it is treated as acquired. Save
        // replaces the file whole, so the stored state on disk is either the old or the new
        // version.
        bool acquired;try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(System.Threading.AbandonedMutexException){acquired=true;}
        // After 10 seconds of waiting, the handle is disposed before throwing, so the caller does
        // not leak it.
        if(!acquired){mutex.Dispose();throw new IOException("Another update operation owns the protected update state.");}
        return mutex;
    }
    private void Validate(DesktopUpdateState state)
    {
        // The sequence must not be negative, and the hash must be empty or 64 characters long.
        if(state.HighestSequence<0||state.HighestPackageSha256 is null||(state.HighestPackageSha256.Length!=0&&state.HighestPackageSha256.Length!=64))throw new InvalidDataException("Invalid protected update sequence.");
        state.Trust?.Validate();if(state.Trust is {Product:var p}&&p!=product)throw new InvalidDataException("Protected update state belongs to another product.");
        // A staged update must belong to this product and must not be ahead of the highest
        // sequence.
        if(state.Staged is {} staged&&(staged.Product!=product||staged.Sequence>state.HighestSequence))throw new InvalidDataException("Invalid staged-update binding.");
    }
    private void Save(DesktopUpdateState state)
    {
        Validate(state);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain=JsonSerializer.SerializeToUtf8Bytes(state,JsonDefaults.Options);
        byte[] protectedBytes;try{protectedBytes=ProtectedData.Protect(plain,entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plain);}
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(protectedBytes);stream.Flush(true);}
        // File.Replace swaps an existing file in one step; on the first save, Move creates the
        // file. Either way, the finally block deletes any temp file left behind.
        if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
