/*
 * Runs a local Python neural DOSY runner on a request, then stores and reloads the results as
 * hash-checked revisions. RunAsync validates and copies the request, runs the runner in a private
 * temporary directory and checks the JSON response. It ties the response to the exact request
 * bytes and runner file by their SHA-256 hashes and wraps it in a revision. SaveNewAsync writes a
 * batch of 1–512 validated revisions plus a ".sha256" sidecar and never replaces an existing name.
 * LoadAsync accepts only an archive whose sidecar matches, then revalidates every revision through
 * ValidateRevision.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Core;

public static class NeuralDosyService
{
    /// <summary>
    /// Rejects a revision unless its schema, product, runner hash, request hash, output and any
    /// present quality or refinement parts agree; null optional parts are skipped.
    /// </summary>
    private static void ValidateRevision(NeuralDosyRevision r)
    {
        // The \A and \z anchors demand exactly 64 hex digits with nothing around them, not even
        // the trailing newline that $ would allow.
        if (r.Schema != "pelbetor.neural-dosy.revision.v1" || string.IsNullOrWhiteSpace(r.Product) || r.RunnerSha256 is null || !System.Text.RegularExpressions.Regex.IsMatch(r.RunnerSha256, @"\A[0-9A-Fa-f]{64}\z")) throw new InvalidDataException("Invalid neural revision metadata.");
        // The request hash is rebuilt by reserializing Input with default options, as RunAsync
        // does, so a match requires identical bytes. The comparison below is ordinal and
        // case-sensitive, and ToHexString yields uppercase.
        var inputHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(r.Input)));
        if (inputHash != r.RequestSha256) throw new InvalidDataException("Archived neural request was changed.");
        r.Output.Validate(r.Input, r.RequestSha256);
        if (r.Output.Runtime.GetProperty("RunnerSha256").GetString() != r.RunnerSha256) throw new InvalidDataException("Archived runner hash mismatch.");
        r.QualityAssessment?.Validate(r.Input, r.Output);
        r.PhysicalRefinement?.Validate(r);
        r.PredictiveRefinement?.Validate(r);
    }

    /// <summary>
    /// The size check reads only file metadata, so an oversized archive is refused before any bytes
    /// are loaded.
    /// </summary>
    public static async Task<NeuralDosyRevision[]> LoadAsync(string path, CancellationToken ct = default)
    {
        if (new FileInfo(path).Length > 150_000_000L)
            throw new InvalidDataException("Neural archive exceeds resource limit.");
        var bytes = await File.ReadAllBytesAsync(path,ct);
        // The sidecar is trimmed and compared case-insensitively, so the trailing newline
        // SaveNewAsync writes and lowercase hex are both accepted.
        var expected=(await File.ReadAllTextAsync(path+".sha256",ct)).Trim();
        if (!string.Equals(expected, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Neural archive SHA256 mismatch.");
        var b = JsonSerializer.Deserialize<Batch>(bytes) ?? throw new InvalidDataException("Empty neural archive.");
        // The 1–512 range matches the bound SaveNewAsync enforces; one invalid revision below
        // rejects the whole archive.
        if (b.Schema != "pelbetor.neural-dosy.batch.v1" || b.Revisions is null || b.Revisions.Length is < 1 or > 512) throw new InvalidDataException("Unknown neural archive.");
        foreach (var r in b.Revisions) ValidateRevision(r);
        return b.Revisions;
    }

    /// <summary>
    /// Reports the input assessment through inputProgress before the child process starts, then
    /// returns a revision whose QualityAssessment combines that assessment with the response.
    /// </summary>
    public static async Task<NeuralDosyRevision> RunAsync(
        NeuralDosyRequest request,
        NeuralDosyRuntimeOptions runtime,
        string product,
        CancellationToken ct = default,
        IProgress<SampleDiffusionLinearReview>? inputProgress = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate(true);
        // Copies every array, including each inner row and group, so a caller changing its arrays
        // afterwards cannot alter the request that is hashed and archived.
        request = request with
        {
            BSi = request.BSi.ToArray(),
            Ppm = request.Ppm.ToArray(),
            WidthPpm = request.WidthPpm.ToArray(),
            SignedSpectra = request.SignedSpectra.Select(r => r.ToArray()).ToArray(),
            ColumnGroups = request.ColumnGroups.Select(g => g.ToArray()).ToArray(),
            ExcludedColumnGroups = request.ExcludedColumnGroups.Select(g => g.ToArray()).ToArray(),
        };
        // Only the exact method name "DRECT" selects the DRECT sources; any other method uses the
        // DREAM directory.
        var owner = request.Method == "DRECT" ? runtime.DrectSourceDirectory : runtime.DreamSourceDirectory;
        foreach (var p in new[] { runtime.PythonExecutable, runtime.RunnerScript })
            if (!Path.IsPathFullyQualified(p) || !File.Exists(p)) throw new FileNotFoundException("Configure el intérprete Python y el runner local. / Configure the local Python interpreter and runner.", p);
        if (!Path.IsPathFullyQualified(owner) || !Directory.Exists(owner)) throw new DirectoryNotFoundException("Seleccione las fuentes locales del método; no se descargan pesos automáticamente. / Select the method's local sources; weights are not downloaded automatically.");
        // The input analysis runs on the thread pool with the same token, so cancelling stops the
        // wait before any temporary files exist.
        var inputAssessment = await Task.Run(
            () => NeuralDosyDiagnostics.AnalyzeInput(request, ct),
            ct);
        inputProgress?.Report(inputAssessment);
        // A GUID in "N" form gives each run its own directory, so concurrent runs never share
        // request or response files.
        var work = Path.Combine(Path.GetTempPath(), "PelbeTor-Neural-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var input = Path.Combine(work, "request.json");
            var output = Path.Combine(work, "response.json");
            // The bytes written for the runner are the bytes hashed, so requestSha256 describes
            // exactly what the runner read.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request);
            await File.WriteAllBytesAsync(input, bytes, ct);
            var requestSha256=Convert.ToHexString(SHA256.HashData(bytes));
            // The runner is hashed before it starts. The response must report this hash, and the
            // file is hashed again afterwards to detect a change during the run.
            var runnerHash=TraceabilityService.ComputeFileSha256(runtime.RunnerScript);
            var psi = new ProcessStartInfo(runtime.PythonExecutable)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = work
            };
            // ArgumentList passes each value as its own argument without shell quoting; "-I" runs
            // Python in isolated mode, ignoring PYTHON* environment variables and user
            // site-packages.
            foreach (var a in new[] { "-I", runtime.RunnerScript, "--request", input, "--output", output, "--source-root",owner })
                psi.ArgumentList.Add(a);
            NeuralDosyResponse r;
            using (var process = Process.Start(psi) ?? throw new IOException("Neural process did not start."))
            {
                // Both streams are drained concurrently before waiting, so a child filling a pipe
                // buffer cannot stall while nothing reads it.
                var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
                var stderrTask = process.StandardError.ReadToEndAsync(ct);
                try { await process.WaitForExitAsync(ct); }
                catch (OperationCanceledException)
                {
                    // Cancellation must stop all descendants of the local runner.
                    // Do not expose raw stderr here: it may contain local paths or
                    // partial method diagnostics, and a user action is not itself a
                    // reason to claim that the process failed.
                    try { if (!process.HasExited) process.Kill(true); }
                    catch (InvalidOperationException) { }
                    throw;
                }
                var stderr = await stderrTask;
                await stdoutTask;
                // Only the first 6000 characters of stderr go into the message, for example the
                // first 6000 of a 20000-character trace.
                if (process.ExitCode != 0 || !File.Exists(output)) throw new InvalidOperationException("IA no ejecutada / AI not executed: " + stderr[..Math.Min(stderr.Length, 6000)]);
                // Responses over 30,000,000 bytes are refused before being read into memory.
                if (new FileInfo(output).Length > 30_000_000L) throw new InvalidDataException("Neural response resource limit exceeded.");
                r = JsonSerializer.Deserialize<NeuralDosyResponse>(await File.ReadAllTextAsync(output, ct)) ?? throw new InvalidDataException("Empty neural response.");
                r.Validate(request,requestSha256);
                // The protocol is checked after general validation, so a response from an older
                // runner is rejected even if otherwise well formed.
                if (r.Protocol != "shift-b-linear30-ppm-ascending-v2")
                    throw new InvalidDataException("El runner es anterior a la corrección del orden ppm. Actualice el paquete; las revisiones anteriores siguen disponibles. / The runner predates the ppm-order correction. Update the package; earlier reviews remain readable.");
                if (r.Runtime.GetProperty("RunnerSha256").GetString()!=runnerHash) throw new InvalidDataException("Neural response was produced by a different runner.");
                if (!string.Equals(runnerHash, TraceabilityService.ComputeFileSha256(runtime.RunnerScript), StringComparison.Ordinal)) throw new IOException("Neural runner changed while executing.");
                return new NeuralDosyRevision(
                    "pelbetor.neural-dosy.revision.v1",
                    DateTimeOffset.UtcNow,
                    product,
                    request,
                    r,
                    requestSha256,
                    runnerHash,
                    runtime.PythonExecutable,
                    owner)
                {
                    QualityAssessment = NeuralDosyDiagnostics.Assess(request, r, inputAssessment)
                };
            }
        }
        finally { foreach (var f in new[] { "request.json", "response.json" }) { var p = Path.Combine(work, f); if (File.Exists(p)) File.Delete(p); } if (!Directory.EnumerateFileSystemEntries(work).Any()) Directory.Delete(work); }
    }

    /// <summary>
    /// Writes a new archive and sidecar under fresh names, or leaves neither published if a later
    /// step fails.
    /// </summary>
    public static async Task SaveNewAsync(
        string path,
        NeuralDosyRevision[] revisions,
        CancellationToken ct = default)
    {
        // Rejects the batch before any validation or file work when it holds fewer than 1 or more
        // than 512 revisions.
        if (revisions.Length is < 1 or > 512)
            throw new ArgumentException("Require 1–512 neural revisions.");
        // Validate the complete archive contract before it becomes a
        // rerunnable evidence artifact. A malformed or silently failed item in
        // one accession must not be hidden behind a partially saved batch.
        foreach (var revision in revisions) ValidateRevision(revision);
        // The full path fixes the sidecar name and the staged names to one directory.
        path = Path.GetFullPath(path);
        var sidecar = path + ".sha256";
        // This is an early refusal; the moves below use overwrite: false, so a file appearing in
        // between still is not replaced.
        if (File.Exists(path) || File.Exists(sidecar))
            throw new IOException("Una revisión anterior no se sobrescribe. Elija otro nombre. / An earlier review is never overwritten; choose another name.");

        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new Batch("pelbetor.neural-dosy.batch.v1", revisions),
            new JsonSerializerOptions { WriteIndented = true });
        // The same 150,000,000-byte limit LoadAsync enforces, checked before anything touches
        // disk.
        if (bytes.Length > 150_000_000)
            throw new InvalidDataException(
                "La evidencia supera el límite de archivo de 150 MB. Guarde menos revisiones juntas; no se ha escrito ni sustituido ningún resultado. / Evidence exceeds the 150 MB archive limit. Save fewer reviews together; no result has been written or replaced.");
        // The archive and its hash file are both staged before either name is
        // exposed: the hash is published first, and it is withdrawn again if
        // the archive itself cannot be published.
        var stage = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        var stageHash = stage + ".sha256";
        // Uppercase hex written with a newline, which LoadAsync trims.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        bool publishedHash = false;
        try
        {
            // CreateNew fails if the staged name already exists.
            await using (var stream = new FileStream(stage, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);
            }
            await using (var stream = new FileStream(stageHash, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(hash + "\n"), ct);
                await stream.FlushAsync(ct);
            }
            // Last cancellation point; once the hash is moved, both moves run uncancelled.
            ct.ThrowIfCancellationRequested();
            // The sidecar is published before the archive, so an archive name never appears
            // without its hash.
            File.Move(stageHash, sidecar, overwrite: false);
            publishedHash = true;
            File.Move(stage, path, overwrite: false);
        }
        catch
        {
            // The sidecar is removed only if it still holds this batch's hash, so a sidecar
            // written by someone else is left alone.
            if (publishedHash && File.Exists(sidecar) && File.ReadAllText(sidecar).Trim() == hash)
                File.Delete(sidecar);
            throw;
        }
        finally
        {
            // Removes whatever staged file was not moved, on success or failure.
            if (File.Exists(stage)) File.Delete(stage);
            if (File.Exists(stageHash)) File.Delete(stageHash);
        }
    }

    /// <summary>
    /// The archive's top-level JSON shape: a schema tag and the revision array that LoadAsync
    /// returns.
    /// </summary>
    public sealed record Batch(string Schema, NeuralDosyRevision[] Revisions);
}

/// <summary>Sign-faithful normalized observation with its negative and zero rows and upward steps.</summary>
public sealed record NeuralDosySignedShape(
    double[] NormalizedSignedObserved,
    int[] NegativeOriginalRows,
    int[] ZeroOriginalRows,
    int[] UpwardStepStartRows,
    int[] UpwardStepEndRows,
    double[] UpwardStepAmounts,
    double NegativePartNormL2,
    double MaximumUpwardStep);
