/*
 * Saves an installation's identity state together with a verified staged update in a
 * DPAPI-encrypted file, so it can be recovered later for the same install directory. Prepare
 * checks the staged update and any lease, adds a 24-hour expiry, encrypts for the current user
 * with product-bound entropy, and writes the file atomically. The file path comes from a hash of
 * the target directory. Read finds the same file from the install directory, decrypts it, rejects
 * a wrong product, directory, executable location or expiry, verifies again and returns the state.
 * Both calls must get the same product and root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
namespace PelbeTor.DesktopUi;

public static class DesktopIdentityHandoff {
    private sealed record Handoff(string Schema, string Product, string TargetDirectory, DateTimeOffset ExpiresUtc, InstallationState State, StagedDesktopUpdate Update);
    /// <summary>
    /// The entropy ties the ciphertext to the product, so a blob written for "prime" does not
    /// unprotect when read as "resinatonce".
    /// </summary>
    private static byte[] Entropy(string product)=>Encoding.UTF8.GetBytes($"PelbeTor.controlled-update-handoff.v1|{product}");
    private static string FileFor(string product,string targetDirectory,string? root=null){
        if(product is not ("prime" or "resinatonce"))throw new ArgumentException("Unknown product.");
        // Taking the full path, trimming the trailing separator and upper-casing makes "C:\App\"
        // and "c:\app" hash to the same file name. This matches the case-insensitive directory
        // comparison in Read.
        var normalized=Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var bytes=Encoding.UTF8.GetBytes(normalized);
        var hash=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The result is root/product/64 lowercase hex characters plus ".dpapi".
        return Path.Combine(root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","UpdateHandoffs"),product,hash+".dpapi");
    }
    public static void Prepare(InstallationState state,StagedDesktopUpdate staged,string? root=null){
        if(state.Product!=staged.Product)throw new InvalidDataException("Identity and staged product differ.");
        SecureDesktopUpdate.VerifyStaged(staged);
        if(state.Lease is {} oldLease)InstallationService.Verify(oldLease,state.InstallationId,state.Product,state.PublicKey);
        // The target directory recorded here must later match both the install directory and the
        // staged update's own directory, or Read rejects the record.
        var handoff=new Handoff("pelbetor.update-handoff.v1",state.Product,Path.GetFullPath(staged.Directory),DateTimeOffset.UtcNow.AddHours(24),state,staged);
        var plain=JsonSerializer.SerializeToUtf8Bytes(handoff,InstallationService.Json);
        byte[] protectedBytes;
        // The plaintext is wiped in the finally block even when Protect throws.
        try{protectedBytes=ProtectedData.Protect(plain,Entropy(state.Product),DataProtectionScope.CurrentUser);}
        finally{CryptographicOperations.ZeroMemory(plain);}
        var file=FileFor(state.Product,staged.Directory,root);Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The code writes to a unique CreateNew temp file, flushes it to disk, then moves it over
        // the target, so a reader sees either the old file or the new one, never a partial write.
        // The finally block removes the temp file if the move never happened.
        try{using(var fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(protectedBytes);fs.Flush(true);}File.Move(temp,file,overwrite:true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public static InstallationState? Read(string product,string installDirectory,string? root=null){
        var file=FileFor(product,installDirectory,root);if(!File.Exists(file))return null;
        // The 512 KiB bound is checked before any bytes are read or decrypted.
        if(new FileInfo(file).Length>512L*1024)throw new InvalidDataException("Update handoff exceeds its bound.");
        var plain=ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy(product),DataProtectionScope.CurrentUser);
        try{
            var h=JsonSerializer.Deserialize<Handoff>(plain,InstallationService.Json)??throw new InvalidDataException("Empty update handoff.");
            // The expiry must be in the future and no more than 24 hours ahead, the same window
            // that Prepare sets.
            if(h.Schema!="pelbetor.update-handoff.v1"||h.Product!=product||h.State is null||h.Update is null||h.State.Product!=product||h.ExpiresUtc<=DateTimeOffset.UtcNow||h.ExpiresUtc>DateTimeOffset.UtcNow.AddHours(24)||!Path.GetFullPath(h.TargetDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update handoff does not match this installation or has expired.");
            // The staged update's directory must equal the install directory, and its executable
            // must sit directly inside that directory, not in a subfolder.
            if(!Path.GetFullPath(h.Update.Directory).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||!Path.GetDirectoryName(Path.GetFullPath(h.Update.Executable))!.Equals(Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Handoff executable belongs to a different staged directory.");
            SecureDesktopUpdate.VerifyStaged(h.Update);
            if(h.State.Lease is {} lease)InstallationService.Verify(lease,h.State.InstallationId,product,h.State.PublicKey);
            return h.State;
        }finally{CryptographicOperations.ZeroMemory(plain);}
    }
}
