/*
 * Runs an external Python job script on a job file and streams its standard output lines to an
 * optional progress sink. Standard error is read concurrently so neither pipe blocks the child.
 * Cancellation kills the process tree. Output and error are saved to python.log next to the job,
 * and a nonzero exit code raises an exception carrying the error text.
 */
namespace PelbeTor.Core;
using System.Diagnostics;
using MathNet.Numerics.LinearAlgebra;

/// <summary>
/// If no executable is given, the first candidate path that exists is used, else bare "python"
/// resolved from PATH. The working directory is the job file's folder, so python.log lands there.
/// The log is written only after a normal exit and before the exit-code check, so failed runs still
/// leave a log.
/// </summary>
public static class DosyPythonRunner{public static string FindPython()=>new[]{Path.Combine(AppContext.BaseDirectory,"DosyPython","python.exe"),@"E:\ARTICULOS-CIENTIFICOS\NEW_ITERATIVE_ILT\rai-ilt\.venv\Scripts\python.exe"}.FirstOrDefault(File.Exists)??"python";public static async Task RunAsync(string executable,string core,string job,IProgress<string>? progress=null,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var wd=Path.GetDirectoryName(Path.GetFullPath(job))!;var start=new ProcessStartInfo(string.IsNullOrWhiteSpace(executable)?FindPython():executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=wd};foreach(var a in new[]{"-B","-u","-X","utf8",Path.Combine(core,"support-s","resin_job.py"),job})start.ArgumentList.Add(a);using var p=new Process{StartInfo=start};try{if(!p.Start())throw new InvalidOperationException("Could not start Python.");}catch(Exception e){throw new InvalidOperationException("RAI-S / DOME-S require a local Python with NumPy and SciPy. Select Python in Advanced mode. "+e.Message,e);}var stderrTask=p.StandardError.ReadToEndAsync(ct);var lines=new List<string>();using var registration=ct.Register(()=>{try{if(!p.HasExited)p.Kill(true);}catch(InvalidOperationException){}});while(await p.StandardOutput.ReadLineAsync(ct) is{} line){lines.Add(line);progress?.Report(line);}await p.WaitForExitAsync(ct);ct.ThrowIfCancellationRequested();string err=await stderrTask;await File.WriteAllTextAsync(Path.Combine(wd,"python.log"),string.Join(Environment.NewLine,lines)+Environment.NewLine+err,ct);if(p.ExitCode!=0)throw new InvalidOperationException("RAI-S/DOME-S failed; originals unchanged. "+err);}}
