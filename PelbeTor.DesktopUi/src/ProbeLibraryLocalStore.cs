/*
 * Keeps a personal catalogue of probe profiles as one JSON array on disk and keeps each replaced
 * version of a profile in a history folder. Load reads the whole file, normalizes every entry and
 * rejects duplicate ids. Save normalizes its input, takes an exclusive lock file, reloads the
 * catalogue, archives the old version of a changed profile, and then rewrites the whole array
 * through a temporary file.
 */
using System.Text;
using System.Text.Json;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>Personal probe catalogue with preserved history of replaced drafts; original built-ins are never rewritten.</summary>
public sealed class ProbeLibraryLocalStore
{
    private readonly string path;
    public ProbeLibraryLocalStore(string? root=null)
    {
        // With no root given, the catalogue lives under
        // LocalApplicationData/PelbeTor/probe-library; the file name is personal-profiles.json in
        // either case.
        path=Path.Combine(root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","probe-library"),"personal-profiles.json");
    }
    public IReadOnlyList<JsonElement> Load()
    {
        // A missing catalogue is an empty list, not an error.
        if(!File.Exists(path))return Array.Empty<JsonElement>();
        // The 16 MiB cap is checked before any bytes are read.
        if(new FileInfo(path).Length>16_777_216)throw new InvalidDataException("Personal probe catalogue is too large.");
        using var d=JsonDocument.Parse(File.ReadAllBytes(path));var values=d.RootElement.EnumerateArray().Select(ProbeCloudProfiles.Normalize).ToArray();
        // Ids are compared as exact strings, so "a" and "A" count as different profiles.
        if(values.Select(p=>p.GetProperty("id").GetString()).Distinct().Count()!=values.Length)throw new InvalidDataException("Duplicate personal probe identity.");return values;
    }
    public void Save(JsonElement input)
    {
        var value=ProbeCloudProfiles.Normalize(input);var id=value.GetProperty("id").GetString()!;
        // The prefix check ignores case, so "Builtin-x" is refused too.
        if(id.StartsWith("builtin-",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Create a new personal identifier before changing an original recipe.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a second concurrent Save fail with an IOException instead of
        // waiting; the lock lasts until the method returns.
        using var gate=new FileStream(path+".write.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Load has already ruled out duplicate ids, so SingleOrDefault cannot throw here; no match
        // yields a default element whose ValueKind is Undefined.
        var existing=Load();var old=existing.SingleOrDefault(x=>x.GetProperty("id").GetString()==id);
        if(old.ValueKind!=JsonValueKind.Undefined){
            // Identical content is a no-op: nothing is archived and nothing is written.
            if(ProbeCloudProfiles.ProfileHash(old)==ProbeCloudProfiles.ProfileHash(value))return;
            // For example, old revision 3 with new revision 3 throws, while new revision 4 goes
            // on.
            if(value.GetProperty("revision").GetInt32()<=old.GetProperty("revision").GetInt32())throw new InvalidDataException("Changed personal probe content requires an increased scientific revision. The existing local draft was preserved.");
            var history=Path.Combine(Path.GetDirectoryName(path)!,"personal-history",ProbeCloudProfiles.Hash(id),ProbeCloudProfiles.ProfileHash(old)+".json");
            Directory.CreateDirectory(Path.GetDirectoryName(history)!);
            // An existing history file is checked, never overwritten: it must be at most 256 KiB
            // and hash to the same profile as the entry being replaced.
            if(File.Exists(history)){
                if(new FileInfo(history).Length>262_144)throw new InvalidDataException("The historical personal probe draft is invalid; it was preserved.");
                using var d=JsonDocument.Parse(File.ReadAllBytes(history));
                if(ProbeCloudProfiles.ProfileHash(d.RootElement)!=ProbeCloudProfiles.ProfileHash(old))throw new InvalidDataException("The historical personal probe draft failed its identity/hash check; it was preserved.");
            }else{
                // The draft is written to a unique temp file and flushed to disk, then moved into
                // place without overwriting.
                var temp=history+"."+Guid.NewGuid().ToString("N")+".tmp";
                try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(JsonSerializer.SerializeToUtf8Bytes(old,ProbeCloudProfiles.JsonOptions));f.Flush(true);}File.Move(temp,history,false);}
                finally{if(File.Exists(temp))File.Delete(temp);}
            }
        }
        // The updated profile is moved to the end of the array.
        var values=existing.Where(x=>x.GetProperty("id").GetString()!=id).Append(value).ToArray();
        var next=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The overwriting move replaces the catalogue only after the new bytes are flushed; the
        // finally removes the temp file if any step failed.
        try{using(var s=new FileStream(next,FileMode.CreateNew,FileAccess.Write)){s.Write(JsonSerializer.SerializeToUtf8Bytes(values,ProbeCloudProfiles.JsonOptions));s.Flush(true);}File.Move(next,path,true);}
        finally{if(File.Exists(next))File.Delete(next);}
    }
}
