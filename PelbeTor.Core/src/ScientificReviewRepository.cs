/*
 * Stores scientific review records as one JSON file per record in a directory and reads back the
 * records that match a fingerprint. Saving validates a snapshot, writes it to a uniquely named
 * temporary file, then moves it into place. Loading checks each file's size, content and name
 * before filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Core;

public sealed class ScientificReviewRepository
{
    private readonly string directory;
    /// <summary>
    /// Resolving to an absolute path once means a later change of the process's current directory
    /// does not move the store.
    /// </summary>
    public ScientificReviewRepository(string directory) { this.directory=Path.GetFullPath(directory); }
    public async Task<string> SaveAsync(ScientificReviewRecord record,CancellationToken ct=default)
    {
        // Validation runs on the snapshot, so the serialized bytes are exactly what was checked.
        ct.ThrowIfCancellationRequested(); var snapshot=record.Snapshot(); snapshot.Validate(cancellationToken:ct); ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(directory);
        string path=Path.Combine(directory,snapshot.Id+".json");
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(snapshot,JsonDefaults.Options);
        string staging=Path.Combine(directory,".review-"+Guid.NewGuid().ToString("N")+".tmp");
        // File.Move without overwrite throws if a record with this Id already exists, so an
        // existing file is never replaced; the finally then removes the staging file.
        try { await using(var stream=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None,8192,FileOptions.Asynchronous)) { await stream.WriteAsync(bytes,ct); await stream.FlushAsync(ct);} ct.ThrowIfCancellationRequested(); File.Move(staging,path); return path;}
        finally { if(File.Exists(staging)) File.Delete(staging);}    
    }
    public async Task<ScientificReviewRecord[]> LoadForSourceAsync(string sourceFingerprint,CancellationToken ct=default)
    {
        if(!Directory.Exists(directory)) return Array.Empty<ScientificReviewRecord>();
        var records=new List<ScientificReviewRecord>();
        foreach(string path in Directory.EnumerateFiles(directory,"*.json").Order(StringComparer.Ordinal))
        {
            // A file over 40 MiB (41,943,040 bytes) aborts the whole load rather than being
            // skipped.
            ct.ThrowIfCancellationRequested(); if(new FileInfo(path).Length>40L*1024*1024) throw new InvalidDataException("Scientific review file too large.");
            var record=JsonSerializer.Deserialize<ScientificReviewRecord>(await File.ReadAllBytesAsync(path,ct),JsonDefaults.Options)
                ?? throw new InvalidDataException("Empty scientific review record.");
            record.Validate(cancellationToken:ct);
            if(Path.GetFileNameWithoutExtension(path)!=record.Id) throw new InvalidDataException("Scientific review filename and identifier do not match.");
            // Either fingerprint matches. Because OrderBy is stable and files were enumerated in
            // ordinal order, records with equal CreatedUtc keep filename order.
            if(record.SourceFingerprint==sourceFingerprint || record.AcquisitionFingerprint==sourceFingerprint) records.Add(record.Snapshot());
        } return records.OrderBy(r=>r.CreatedUtc).ToArray();
    }
}
