using System.Diagnostics;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record MatlabRunResult(int ExitCode, JobStatus Status, string LogPath);

/// <summary>Runs a MATLAB bridge function over a job file and collects its log and status.</summary>
public sealed class MatlabAnalysisService
{
  public async Task<MatlabRunResult> RunAsync(
    string matlabExecutable,
    string projectRoot,
    string jobPath,
    IProgress<string>? progress = null,
    CancellationToken cancellationToken = default,
    bool componentRevision = false,
    bool qualityAudit = false,
    bool dosy = false)
  {
    if (!File.Exists(matlabExecutable))
      throw new FileNotFoundException("No se encontró MATLAB. Revise su ruta en Configuración TRAIn.", matlabExecutable);

    // Each MATLAB process runs exactly one operation: primary analysis,
    // component revision, quality audit, or DOSY reprocessing.
    if (new[] { componentRevision, qualityAudit, dosy }.Count(v => v) > 1)
      throw new ArgumentException("Choose one MATLAB operation.");
    // The bridge name and the file checked below must stay paired, one for each operation flag.
    string bridge = dosy ? "runResinDosyJob" : qualityAudit ? "daltail.auditSavedQuality" :
      componentRevision ? "daltail.reviseComponents" : "runPelbeTorJob";
    string bridgeFile = dosy ? Path.Combine(projectRoot, "runResinDosyJob.m") :
      qualityAudit ? Path.Combine(projectRoot, "+daltail", "auditSavedQuality.m") :
      componentRevision ? Path.Combine(projectRoot, "+daltail", "reviseComponents.m") :
      Path.Combine(projectRoot, "runPelbeTorJob.m");
    if (!File.Exists(bridgeFile))
      throw new FileNotFoundException("No se encontró el puente MATLAB runPelbeTorJob.m.", bridgeFile);

    // The log and job_status.json sit beside the job file, whatever working directory is used.
    string jobDirectory = Path.GetDirectoryName(Path.GetFullPath(jobPath))!;
    Directory.CreateDirectory(jobDirectory);
    string logPath = Path.Combine(jobDirectory, "matlab.log");

    // MATLAB CLI expects a quoted function call, not a raw .m file name.
    // Direct program arguments avoid fragile shell expansion. UTF-8 keeps
    // Spanish messages intact; the log is written later at a fixed path.
    string quotedRoot = projectRoot.Replace("'", "''");
    string quotedJob = jobPath.Replace("'", "''");
    var info = new ProcessStartInfo
    {
      FileName = matlabExecutable,
      ArgumentList = { "-batch", $"addpath('{quotedRoot}'); {bridge}('{quotedJob}');" },
      WorkingDirectory = projectRoot,
      UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = System.Text.Encoding.UTF8,
      StandardErrorEncoding = System.Text.Encoding.UTF8
    };

    using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
    var log = new System.Text.StringBuilder();

    void Received(string? line)
    {
      if (line is null) return;
      lock (log) log.AppendLine(line);
      progress?.Report(line);
    }

    if (!process.Start()) throw new InvalidOperationException("MATLAB no pudo iniciarse.");

    // On cancellation the process is killed and both pipes are drained before rethrowing.
    var stdout = TextEncoding.ReadLinesAsync(process.StandardOutput.BaseStream, Received, true);
    var stderr = TextEncoding.ReadLinesAsync(process.StandardError.BaseStream, Received, true);
    try
    {
      await process.WaitForExitAsync(cancellationToken);
      // The parameterless wait follows the async wait before the pipe readers are awaited, so that
      // no buffered output is lost.
      process.WaitForExit();
      await Task.WhenAll(stdout, stderr);
    }
    catch (OperationCanceledException)
    {
      // Kill(true) ends the whole process tree, including any children MATLAB has started.
      if (!process.HasExited) process.Kill(true);
      await process.WaitForExitAsync(CancellationToken.None);
      await Task.WhenAll(stdout, stderr);
      throw;
    }
    finally
    {
      // Runtime/license noise on stdout must never be mistaken for the analysis
      // record. The operational log still retains engine diagnostics verbatim.
      await File.WriteAllTextAsync(logPath, log.ToString(), new System.Text.UTF8Encoding(false), CancellationToken.None);
    }

    string statusPath = Path.Combine(jobDirectory, "job_status.json");
    JobStatus status;
    // A missing status file becomes a failure that carries the exit code. A status file that
    // deserializes to null gives a default JobStatus.
    if (File.Exists(statusPath))
      status = JsonSerializer.Deserialize<JobStatus>(await File.ReadAllTextAsync(statusPath, cancellationToken), JsonDefaults.Options)
               ?? new JobStatus();
    else
      status = new JobStatus
      {
        Success = false,
        ErrorMessage = $"MATLAB terminó con código {process.ExitCode} sin generar job_status.json."
      };

    return new(process.ExitCode, status, logPath);
  }
}
