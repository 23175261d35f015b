/*
 * Runs a Python prediction script as a child process: the request goes in as JSON on standard
 * input, and the JSON it prints on standard output comes back. Interpreter picks the Python
 * executable, and GeometryRuntimeLaunch supplies the executable, working directory and arguments
 * actually started. Launch failures, empty output, a nonzero exit code or an ok flag of false
 * become StructurePredictionException with a code. Cancellation kills the process tree and is
 * rethrown once the process ends.
 */
using System.Text;
using System.Text.Json;
using PelbeTor.Shared;
using System.Diagnostics;

namespace PelbeTor.DesktopUi;

public static class StructureDiffusionPython
{
    public static readonly string ModelDirectory = Path.Combine(AppContext.BaseDirectory, "SmallMoleculeDiffusion");

    /// <summary>
    /// Tries four sources in order: a runtime bundled under the model directory, the
    /// PELBETOR_CHEM_PYTHON variable, a per-user virtual environment under local application data,
    /// and finally the bare name python resolved by PATH lookup.
    /// </summary>
    private static string Interpreter()
    {
        string bundled = Path.Combine(ModelDirectory, "runtime", "python.exe");
        if (File.Exists(bundled))
        {
            return bundled;
        }

        string? configured = Environment.GetEnvironmentVariable("PELBETOR_CHEM_PYTHON");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        string localEnvironment = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelbeTor",
            "SmallMoleculeDiffusion", "venv", "Scripts", "python.exe");
        return File.Exists(localEnvironment) ? localEnvironment : "python";
    }

    public static async Task<JsonElement> PredictAsync(object request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string script = Path.Combine(ModelDirectory, "predict.py");
        if (!File.Exists(script))
        {
            throw new FileNotFoundException("predict.py", script);
        }
        // UTF-8 without a byte-order mark, so the JSON on stdin begins with its first character.
        UTF8Encoding encoding = new UTF8Encoding(false);
        using GeometryRuntimeLaunch runtime = GeometryRuntimeLaunch.Create(Interpreter(), ModelDirectory);
        ProcessStartInfo start = new ProcessStartInfo(runtime.Executable)
        {
            WorkingDirectory = runtime.WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = encoding,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding
        };
        foreach (string argument in runtime.Arguments)
        {
            start.ArgumentList.Add(argument);
        }
        foreach (string variable in new[] { "OPENBLAS_NUM_THREADS", "OMP_NUM_THREADS", "MKL_NUM_THREADS" })
        {
            start.Environment[variable] = "1";
        }
        using Process process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            throw new StructurePredictionException("missing_dependencies", error.Message);
        }
        using CancellationTokenRegistration registration = ct.Register(() =>
        {
            try { process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        });
        // Both streams are drained before input is written, so a child that fills an output pipe
        // while still reading cannot stall the exchange.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        // If the child exits before reading all input, the write fails with IOException; that case
        // is ignored, and the output and exit code decide the result.
        try
        {
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request).AsMemory(), ct);
            process.StandardInput.Close();
        }
        catch (System.IO.IOException) when (process.HasExited)
        {
        }
        // This wait takes no token; cancellation ends it by killing the process, and the next
        // check then throws.
        await process.WaitForExitAsync();
        await Task.WhenAll(stdoutTask, stderrTask);
        ct.ThrowIfCancellationRequested();
        string stdout = await stdoutTask;
        if (string.IsNullOrWhiteSpace(stdout))
        {
            string stderr = await stderrTask;
            throw new StructurePredictionException("python_start", stderr.Trim());
        }
        using JsonDocument document = JsonDocument.Parse(stdout);
        JsonElement root = document.RootElement;
        // A missing ok property throws from GetProperty; without an error field, the message falls
        // back to stderr.
        if (process.ExitCode != 0 || !root.GetProperty("ok").GetBoolean())
        {
            string? code = root.TryGetProperty("code", out JsonElement element) ? element.GetString() : null;
            string? message = root.TryGetProperty("error", out element)
                ? element.GetString()
                : await stderrTask;
            throw new StructurePredictionException(code!, message!);
        }
        // Cloned because the parsed document is disposed when the method returns.
        return root.Clone();
    }
}
