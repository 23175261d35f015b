/*
 * Saves a project document so the target path is replaced only after the whole new text is on
 * disk. WriteAsync writes to a uniquely named temporary file beside the target, forces it to disk,
 * then swaps it in. A process-wide gate lets only one save run at a time.
 */
namespace PelbeTor.Core;

public static class AtomicProjectFile
{
    /// <summary>
    /// The gate is shared by all paths, so even saves to different files are serialized.
    /// </summary>
    private static readonly SemaphoreSlim SaveGate=new(1,1);

    /// <summary>Writes a complete UTF-8 document through one durable tail-file replacement.</summary>
    /// <param name="path">Final path.</param>
    /// <param name="json">Complete serialized document.</param>
    public static async Task WriteAsync(string path,string json,
        CancellationToken cancellationToken=default)
    {
        string target=Path.GetFullPath(path);
        // The gate is acquired before the try so the finally releases only a gate this call holds.
        await SaveGate.WaitAsync(cancellationToken);
        string? pending=null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // GUID is deliberately after the caller's final file name.
            pending=target+"."+Guid.NewGuid().ToString("N")+".tmp";
            await using(var stream=new FileStream(pending,FileMode.CreateNew,
                FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous))
            {
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(json),cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) pushes the data through the OS cache to disk before the file is
                // swapped in.
                stream.Flush(true);
            }
            // A cancellation seen here leaves the existing target untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // The replace keeps an existing target as target.bak; otherwise the temporary file is
            // simply moved into place.
            if(File.Exists(target))
                File.Replace(pending,target,target+".bak",false);
            else
                File.Move(pending,target,false);
        }
        finally
        {
            // After a successful swap the temporary file no longer exists and Delete does nothing.
            // After a failure it removes the leftover file, ignoring I/O errors so they do not
            // hide the original exception.
            if(pending!=null)try{File.Delete(pending);}catch
            (IOException){}catch(UnauthorizedAccessException){}
            SaveGate.Release();
        }
    }
}
