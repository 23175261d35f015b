/*
 * Runs a frozen local Python profile model as a child process and turns its output into an
 * experimental review record. Before the run, every configured script, manifest, weight, receipt
 * and source file is hashed and compared with pinned values. After the run, the response is
 * checked against the request, and the request file and every pinned artifact are hashed again.
 * ValidateRevision is the common gate: RunAsync applies it to each new revision, SaveNewAsync to
 * every revision it writes, and LoadAsync to every revision it reads. Batches are written as a
 * JSON archive plus a .sha256 sidecar, using staged files and non-overwriting moves.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using static PelbeTor.Core.NeuralDosyDirectPins;
namespace PelbeTor.Core;
/// <summary>Runs the frozen local direct23 DRECT/DREAM profile model on 23 signed pairs and archives the results as experimental reviews that require review.</summary>
public static class NeuralDosyDirectService
{
    /// <summary>
    /// Shared by SaveNewAsync and LoadAsync, so any archive small enough to be saved passes the
    /// load-time size check.
    /// </summary>
    internal const int MaximumArchiveBytes=150_000_000;
    /// <summary>
    /// Applies both to the runner's response file and to the decoded raw response kept inside an
    /// archived revision.
    /// </summary>
    internal const int MaximumResponseBytes=40_000_000;
    /// <summary>
    /// Uses default serializer options; RequestSha256 is recomputed through this same call, so
    /// changing any serialized input field changes the hash.
    /// </summary>
    internal static byte[] RequestBytes(NeuralDosyRequest input)=>JsonSerializer.SerializeToUtf8Bytes(input);
    /// <summary>
    /// Produces 64 uppercase hex characters; most comparisons in this class use ==, which is
    /// case-sensitive, while LoadAsync compares the sidecar ignoring case.
    /// </summary>
    internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Runs before every typed deserialization of external bytes, so the typed object comes from a
    /// document with one value per property name.
    /// </summary>
    internal static void StrictJson(byte[] bytes)
    {
        // Malformed JSON, or nesting deeper than 64 levels, throws JsonException, which
        // ValidateRevision turns into InvalidDataException.
        using var document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=64});
        RejectDuplicateProperties(document.RootElement);
    }
    /// <summary>
    /// Checks run in a fixed order: metadata and pinned hashes, input, request hash, output against
    /// input, qualification, raw response size and hash, and finally the reparsed raw response
    /// against the typed output.
    /// </summary>
    internal static void ValidateBase(NeuralDosyDirectRevision r)
    {
        // The three source hashes must equal the values that PinRuntime pins and that the manifest
        // must declare.
        Require(r.Schema=="pelbetor.neural-dosy.direct-b23-revision.v1" && r.Status=="requires-review" &&
        !r.ScientificallyAccepted && !string.IsNullOrWhiteSpace(r.Product) && r.CreatedUtc!=default &&
        r.RunnerSha256=="155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211" &&
        r.ModelSha256=="3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A" &&
        r.OriginalRunnerSha256=="6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C","Direct23 revision metadata or experimental status differs.");
        NeuralDosyDirectPreparation.Validate(r.Input);
        Require(r.RequestSha256==Hash(RequestBytes(r.Input)),"Archived direct23 signed request changed.");
        r.Output.Validate(r.Input,r.RequestSha256);
        r.Qualification.Validate(r.Input.Method);
        // A Base64 text of at most 54,000,000 characters decodes to at most 40,500,000 bytes (4
        // characters per 3 bytes); the next check then enforces the exact 40,000,000-byte limit.
        Require(r.RawResponseUtf8Base64.Length>0 && r.RawResponseUtf8Base64.Length<=54_000_000 && NeuralDosyDirectPins.IsHash(r.RawResponseSha256),"Invalid direct23 raw response resource/provenance.");
        // Invalid Base64 throws FormatException, which ValidateRevision wraps.
        var raw=Convert.FromBase64String(r.RawResponseUtf8Base64);
        Require(raw.Length<=MaximumResponseBytes && Hash(raw)==r.RawResponseSha256,"Archived direct23 raw response bytes changed.");
        StrictJson(raw);
        // A JSON literal null deserializes to null and is rejected here.
        var parsed=JsonSerializer.Deserialize<NeuralDosyDirectResponse>(raw)??throw new InvalidDataException("Empty direct23 raw response.");
        // Comparing the hashes ties the stored typed Output to the exact archived bytes, so
        // editing either one alone fails validation.
        Require(ScientificReliability.Hash(parsed)==ScientificReliability.Hash(r.Output),"Direct23 typed output differs from immutable raw response.");
        // GetProperty throws KeyNotFoundException when PythonExecutable is absent;
        // ValidateRevision wraps that error.
        Require(r.PythonExecutable==r.Output.Runtime.GetProperty("PythonExecutable").GetString() && Path.IsPathFullyQualified(r.PythonExecutable) && Path.IsPathFullyQualified(r.SourceDirectory),"Direct23 execution paths/provenance changed.");
    }
    /// <summary>
    /// The optional physical refinement is validated only after the base checks pass, and it
    /// receives the whole revision.
    /// </summary>
    public static void ValidateRevision(NeuralDosyDirectRevision revision)
    {
        // Only the listed parsing and lookup exceptions are wrapped in InvalidDataException, with
        // the original kept as the inner exception; any other exception type propagates unchanged.
        try { ValidateBase(revision); revision.PhysicalRefinement?.Validate(revision); }
        catch(Exception ex) when(ex is JsonException or KeyNotFoundException or InvalidOperationException or NullReferenceException or FormatException or IndexOutOfRangeException) { throw new InvalidDataException("Malformed direct23 revision; no inference or repair performed.",ex); }
    }
    /// <summary>
    /// Returns a map from full path to hash for each pinned file; RunAsync uses it to rehash the
    /// same files after the child exits. Keys ignore case, so two pins that resolve to the same
    /// path make Add throw ArgumentException.
    /// </summary>
    private static Dictionary<string,string> PinRuntime(NeuralDosyDirectRuntimeOptions runtime,string method)
    {
        // Allowed ranges are 1–8 threads and 1–3600 seconds of timeout.
        if(runtime.Threads is<1 or>8 || runtime.TimeoutSeconds is<1 or>3600) throw new ArgumentException("Direct23 thread/time resource limit invalid.");
        var observed=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // The size limit is checked before hashing, so an oversized file is rejected without being
        // read.
        void Pin(string path,string expected,long maximum)
        {
            if(!Path.IsPathFullyQualified(path) || !File.Exists(path)) throw new FileNotFoundException("Configure local direct23 artifacts; no weights are downloaded.",path);
            if(new FileInfo(path).Length>maximum) throw new InvalidDataException("Direct23 artifact resource limit: "+path);
            var hash=TraceabilityService.ComputeFileSha256(path);
            Require(hash==expected,"Unreviewed/changed direct23 artifact: "+path);
            observed.Add(Path.GetFullPath(path),hash);
        }
        // The interpreter is only checked to exist as a fully qualified path; it is not hashed or
        // added to the observed map.
        if(!Path.IsPathFullyQualified(runtime.PythonExecutable) || !File.Exists(runtime.PythonExecutable)) throw new FileNotFoundException("Select the configured local Python interpreter.",runtime.PythonExecutable);
        Pin(runtime.RunnerScript,"155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211",1_000_000);
        Pin(runtime.ModelScript,"3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A",1_000_000);
        Pin(runtime.OriginalRunnerScript,"6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C",1_000_000);
        // The model script must be the file named DirectB23-Model.py in the runner's own
        // directory; full paths are compared ignoring case.
        Require(string.Equals(Path.GetFullPath(runtime.ModelScript),Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime.RunnerScript))!,"DirectB23-Model.py"),StringComparison.OrdinalIgnoreCase),"Frozen runner must load its reviewed adjacent DirectB23-Model.py.");
        // The original runner must sit at that fixed relative location, three directories above
        // the model script's directory.
        Require(string.Equals(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime.ModelScript))!,"../../../desktop/tools/neural-dosy/neural_runner.py")),Path.GetFullPath(runtime.OriginalRunnerScript),StringComparison.OrdinalIgnoreCase),"Configured original adapter is not the frozen model's actual dependency.");
        var manifestPath=method=="DRECT"?runtime.DrectManifestPath:runtime.DreamManifestPath;
        Pin(manifestPath,NeuralDosyDirectPins.Manifest(method),1_000_000);
        // The manifest is read again after Pin has hashed it, and parsed to take the artifact
        // paths.
        using var manifestDocument=JsonDocument.Parse(File.ReadAllBytes(manifestPath));
        var manifest=manifestDocument.RootElement;
        // The manifest must declare the same pinned source hashes and the weight hash that the
        // pins give for this method. A missing property throws KeyNotFoundException here.
        Require(manifest.GetProperty("Schema").GetString()=="pelbetor.neural-dosy.direct-b23-adaptation-manifest.v1" && manifest.GetProperty("Protocol").GetString()=="direct-b23-physical-profile-v1" && manifest.GetProperty("Method").GetString()==method && manifest.GetProperty("Status").GetString()=="TRAINED_FROZEN_PENDING_INDEPENDENT_VALIDATION" && manifest.GetProperty("ModelSourceSha256").GetString()=="3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A" && manifest.GetProperty("RunnerSourceSha256").GetString()=="155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211" && manifest.GetProperty("OriginalRunnerSha256").GetString()=="6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C" && manifest.GetProperty("WeightArtifactSha256").GetString()==NeuralDosyDirectPins.Weights(method),"Frozen direct23 training manifest contract changed.");
        // Weight, training receipt and training plan paths come from the manifest and are checked
        // against its own hashes, with size limits of 100 MB, 10 MB and 10 MB.
        foreach(var property in new[]{(Path:"WeightArtifactPath",Hash:"WeightArtifactSha256",Maximum:100_000_000L),(Path:"TrainingReceiptPath",Hash:"TrainingReceiptSha256",Maximum:10_000_000L),(Path:"TrainingPlanPath",Hash:"TrainingPlanSha256",Maximum:10_000_000L)})Pin(manifest.GetProperty(property.Path).GetString()!,manifest.GetProperty(property.Hash).GetString()!,property.Maximum);
        // The qualification receipt is optional; it is pinned only when a path is configured.
        if(!string.IsNullOrWhiteSpace(runtime.QualificationReceiptPath))Pin(runtime.QualificationReceiptPath,"3FD270802A148A5B07D7A6420F978CB05B192A14CC9679F05E8474F92AB7395C",10_000_000);
        var sourceRoot=method=="DRECT"?runtime.DrectSourceDirectory:runtime.DreamSourceDirectory;
        if(!Path.IsPathFullyQualified(sourceRoot) || !Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException("Select the method's external, local original source directory.");
        var source=NeuralDosyDirectPins.Base(method);
        // Each entry in the method's Files object is a file name relative to the source root, with
        // its expected hash as the value.
        foreach(var p in source.GetProperty("Files").EnumerateObject())Pin(Path.Combine(sourceRoot,p.Name),p.Value.GetString()!,1_000_000);
        // The checkpoint is allowed up to 200 MB, the largest limit among the pinned files.
        Pin(Path.Combine(sourceRoot,source.GetProperty("Checkpoint").GetString()!),source.GetProperty("CheckpointSha256").GetString()!,200_000_000);
        return observed;
    }
    /// <summary>
    /// Reads the stream to its end so the child's pipe keeps emptying, but keeps at most 6000
    /// characters. For example, with 5000 characters already kept, a 2048-character read adds 1000,
    /// and later reads are discarded.
    /// </summary>
    private static async Task<string> DrainAsync(StreamReader reader,CancellationToken ct)
    {
        var text=new StringBuilder();var buffer=new char[2048];int n;
        while((n=await reader.ReadAsync(buffer.AsMemory(),ct))>0)if(text.Length<6000)text.Append(buffer,0,Math.Min(n,6000-text.Length));
        return text.ToString();
    }
    public static async Task<NeuralDosyDirectRevision> RunAsync(NeuralDosyRequest request,NeuralDosyDirectRuntimeOptions runtime,string product,CancellationToken ct=default,IProgress<string>? progress=null)
    {
        ct.ThrowIfCancellationRequested();
        if(string.IsNullOrWhiteSpace(product))throw new ArgumentException("Explicit product provenance required.");
        // The copied and validated input is what gets serialized, hashed, sent to the runner and
        // stored in the revision.
        var input=NeuralDosyDirectPreparation.Copy(request);NeuralDosyDirectPreparation.Validate(input);
        progress?.Report("Direct23: verifying frozen local model, signed23 pairs and failed qualification receipt; no saved result changed.");
        // Pinning does synchronous hashing on the thread pool; the token can stop the task before
        // it starts, but not while it is running.
        var observedCryptographicArtifacts=await Task.Run(()=>PinRuntime(runtime,input.Method),ct);
        ct.ThrowIfCancellationRequested();
        var requestBytes=RequestBytes(input);if(requestBytes.Length>64_000_000)throw new InvalidDataException("Direct23 request resource limit.");
        // A new directory name for each run keeps concurrent runs from sharing request or response
        // files.
        var root=Path.Combine(Path.GetTempPath(),"PelbeTor-Direct23-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The linked token is cancelled either by the caller or after TimeoutSeconds; it covers
        // the file writes, the process wait and both output drains.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(runtime.TimeoutSeconds));var token=timeout.Token;
        try
        {
            var requestPath=Path.Combine(root,"request.json");var responsePath=Path.Combine(root,"response.json");
            await File.WriteAllBytesAsync(requestPath,requestBytes,token);
            var sourceRoot=input.Method=="DRECT"?runtime.DrectSourceDirectory:runtime.DreamSourceDirectory;
            var manifestPath=input.Method=="DRECT"?runtime.DrectManifestPath:runtime.DreamManifestPath;
            var start=new ProcessStartInfo(runtime.PythonExecutable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=root };
            // -I runs Python in isolated mode. ArgumentList passes each element as a separate
            // argument without manual quoting, and the thread count is formatted with the
            // invariant culture.
            foreach(var a in new[]{"-I",runtime.RunnerScript,"--request",requestPath,"--output",responsePath,"--source-root",sourceRoot,"--adaptation",manifestPath,"--threads",runtime.Threads.ToString(System.Globalization.CultureInfo.InvariantCulture)})start.ArgumentList.Add(a);
            using var process=Process.Start(start)??throw new IOException("Direct23 process did not start.");
            // Both drains start before waiting for exit, so neither pipe can fill while the
            // process runs.
            var stdout=DrainAsync(process.StandardOutput,token);var stderr=DrainAsync(process.StandardError,token);
            // On cancellation or timeout, the whole process tree is killed and awaited without a
            // token, then the original cancellation is rethrown with its stack trace preserved.
            try{await process.WaitForExitAsync(token);}catch(OperationCanceledException ex){try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}try{await process.WaitForExitAsync(CancellationToken.None);}catch(InvalidOperationException){}ExceptionDispatchInfo.Capture(ex).Throw();}
            // A nonzero exit code or a missing response file fails the run; the error message
            // includes up to 6000 characters of stderr.
            var message=await stderr;await stdout;if(process.ExitCode!=0 || !File.Exists(responsePath))throw new InvalidOperationException("Direct23 no ejecutado / not executed: "+message);
            if(new FileInfo(responsePath).Length>MaximumResponseBytes)throw new InvalidDataException("Direct23 response resource limit.");
            var rawResponse=await File.ReadAllBytesAsync(responsePath,token);StrictJson(rawResponse);
            var parsed=JsonSerializer.Deserialize<NeuralDosyDirectResponse>(rawResponse)??throw new InvalidDataException("Empty direct23 response.");
            var requestHash=Hash(requestBytes);parsed.Validate(input,requestHash);
            // The manifest is read again to compare the manifest and weight paths the runner
            // reports against the configured ones.
            using var responseAdaptation=JsonDocument.Parse(await File.ReadAllBytesAsync(manifestPath,token));
            var weightPath=responseAdaptation.RootElement.GetProperty("WeightArtifactPath").GetString();
            Require(string.Equals(Path.GetFullPath(parsed.Adaptation.GetProperty("ManifestPath").GetString()!),Path.GetFullPath(manifestPath),StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFullPath(parsed.Adaptation.GetProperty("WeightArtifactPath").GetString()!),Path.GetFullPath(weightPath!),StringComparison.OrdinalIgnoreCase),"Direct23 response artifact paths do not match the actual configured and pinned manifest/weights.");
            // Rehashing the request file and every pinned artifact catches changes made between
            // pinning and the end of the run.
            Require(Hash(await File.ReadAllBytesAsync(requestPath,token))==requestHash,"Direct23 request changed during execution.");foreach(var p in observedCryptographicArtifacts)Require(TraceabilityService.ComputeFileSha256(p.Key)==p.Value,"Direct23 artifact changed during execution: "+p.Key);
            // The new revision goes through the same ValidateRevision checks that LoadAsync
            // applies to each archived revision before it is returned.
            var revision=new NeuralDosyDirectRevision{Product=product,Input=input,Output=parsed,RequestSha256=requestHash,PythonExecutable=parsed.Runtime.GetProperty("PythonExecutable").GetString()!,SourceDirectory=Path.GetFullPath(sourceRoot),RawResponseUtf8Base64=Convert.ToBase64String(rawResponse),RawResponseSha256=Hash(rawResponse),Qualification=NeuralDosyDirectQualification.Frozen(input.Method)};ValidateRevision(revision);
            progress?.Report("Direct23 completed; independent gates NOT qualified; new experimental review only.");return revision;
        }
        finally{
            // Only the two known files are deleted; the directory is removed only if nothing else
            // is left in it.
            foreach(var file in new[]{"request.json","response.json"}){var p=Path.Combine(root,file);if(File.Exists(p))File.Delete(p);}
            if(!Directory.EnumerateFileSystemEntries(root).Any())Directory.Delete(root);
        }
    }
    public static async Task SaveNewAsync(string path,NeuralDosyDirectRevision[] revisions,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        // The 1–512 count range matches the check in LoadAsync. Each copy is validated before
        // anything is written.
        if(revisions.Length is <1 or>512)throw new ArgumentException("Require 1–512 direct23 reviews.");var copy=NeuralDosyDirectPreparation.Copy(revisions);foreach(var r in copy){ct.ThrowIfCancellationRequested();ValidateRevision(r);}
        // An existing sidecar blocks the save even when the archive itself is absent.
        path=Path.GetFullPath(path);var sidecar=path+".sha256";if(File.Exists(path)||File.Exists(sidecar))throw new IOException("Una revisión anterior nunca se sobrescribe. / An earlier review is never overwritten.");
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new Batch("pelbetor.neural-dosy.direct-b23-batch.v1",copy),new JsonSerializerOptions{WriteIndented=true});
        if(bytes.Length>MaximumArchiveBytes)throw new InvalidDataException("Direct23 archive exceeds150 MB; save fewer reviews, no earlier result changed.");
        // The GUID in the staging names keeps concurrent saves to the same target from colliding.
        var stage=path+"."+Guid.NewGuid().ToString("N")+".partial";var stageHash=stage+".sha256";var hash=Hash(bytes);var publishedHash=false;
        try{await using(var f=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await f.WriteAsync(bytes,ct);await f.FlushAsync(ct);}
            // The sidecar holds the uppercase hash followed by a newline; LoadAsync trims it
            // before comparing.
            await using(var f=new FileStream(stageHash,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await f.WriteAsync(Encoding.ASCII.GetBytes(hash+"\n"),ct);await f.FlushAsync(ct);}
            // The sidecar is published before the archive, and neither move overwrites an existing
            // file. If a later step fails, the catch deletes the sidecar only when it still holds
            // this hash, and finally removes any staging files left behind.
            ct.ThrowIfCancellationRequested();File.Move(stageHash,sidecar,false);publishedHash=true;File.Move(stage,path,false);
        }catch{if(publishedHash && File.Exists(sidecar) && File.ReadAllText(sidecar).Trim()==hash)File.Delete(sidecar);throw;}
        finally{if(File.Exists(stage))File.Delete(stage);if(File.Exists(stageHash))File.Delete(stageHash);}
    }
    public static async Task<NeuralDosyDirectRevision[]> LoadAsync(string path,CancellationToken ct=default)
    {
        // The size is checked before reading and again after reading; a missing .sha256 sidecar
        // makes the read below throw.
        ct.ThrowIfCancellationRequested();if(new FileInfo(path).Length>MaximumArchiveBytes)throw new InvalidDataException("Direct23 archive resource limit.");var bytes=await File.ReadAllBytesAsync(path,ct);
        Require(bytes.Length<=MaximumArchiveBytes,"Direct23 archive grew beyond resource limit while opening.");
        Require(string.Equals((await File.ReadAllTextAsync(path+".sha256",ct)).Trim(),Hash(bytes),StringComparison.OrdinalIgnoreCase),"Direct23 archive SHA256 mismatch.");StrictJson(bytes);
        // A null or missing Revisions array fails the length pattern. The schema string keeps
        // other archive kinds from loading here.
        var batch=JsonSerializer.Deserialize<Batch>(bytes)??throw new InvalidDataException("Empty direct23 archive.");Require(batch.Schema=="pelbetor.neural-dosy.direct-b23-batch.v1" && batch.Revisions is{Length:>=1 and <=512},"Unknown direct23 archive; native and direct reviews are separate.");
        foreach(var r in batch.Revisions){ct.ThrowIfCancellationRequested();ValidateRevision(r);}return batch.Revisions;
    }
    public static string Describe(NeuralDosyDirectRevision revision,string language)
    {
        // Any language other than "es" produces English text.
        bool es=language=="es";var refinement=revision.PhysicalRefinement;
        // Failed gates are joined with "; ". When a refinement exists, the text shows the count of
        // columns using the neural prior over the total, for example "3/10".
        return (es?"DIRECT23 EXPERIMENTAL · REVISIÓN NECESARIA. No es el modelo DRECT/DREAM original. Validación independiente: NO CUALIFICADO. ":"EXPERIMENTAL DIRECT23 · REVIEW REQUIRED. Not original DRECT/DREAM. Independent validation: NOT QUALIFIED. ")+string.Join("; ",revision.Qualification.FailedGates)+".\n"+
            (es?"23 adquisiciones originales firmadas; sin interpolación. TTMS y temperatura conservados, aplicados una sola vez al eje D. Sin Mn/Mw/PDI ni incertidumbre experimental calibrada. ":"23 original signed acquisitions; no interpolation. TTMS and temperature retained, applied once to the D axis. No Mn/Mw/PDI or calibrated experimental uncertainty. ")+
        (refinement is null ? (es?"Perfil neuronal adaptado, sin ajuste físico.":"Adapted neural profile, no physical refinement.") : (es?$"IA + ajuste físico separado: {refinement.Columns.Count(static c=>c.UsesNeuralPrior)}/{refinement.Columns.Length} columnas con prior; límite inalterado1,05×NNLS y certificados KKT. No aceptación científica.":$"Separate AI + physical refinement: {refinement.Columns.Count(static c=>c.UsesNeuralPrior)}/{refinement.Columns.Length} columns with prior; unchanged1.05×NNLS budget and KKT certificates. Not scientific acceptance."));
    }
    /// <summary>
    /// Names are compared per object, ordinally and case-sensitively, so "a" and "A" may both
    /// appear. Arrays are searched recursively, and the 64-level depth limit set at parse time
    /// bounds the recursion.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement item){if(item.ValueKind==JsonValueKind.Object){var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in item.EnumerateObject()){if(!seen.Add(p.Name))throw new InvalidDataException("Duplicate direct23 JSON property: "+p.Name);RejectDuplicateProperties(p.Value);}}else if(item.ValueKind==JsonValueKind.Array)foreach(var child in item.EnumerateArray())RejectDuplicateProperties(child);}
    /// <summary>
    /// The Schema string is written by SaveNewAsync and must match exactly in LoadAsync.
    /// </summary>
    public sealed record Batch(string Schema,NeuralDosyDirectRevision[] Revisions);
}
