/*
 * Defines the request and response contract for a diffusion inversion done outside the program and
 * runs it in one of two ways: as an approved local executable or as a JSON POST to an inversion
 * service. Both paths validate the request first and validate the returned response against that
 * same request. The local path checks approval, path, timeout, placeholders and file hash before
 * it writes anything. It then writes request.json into a folder named by the request id, runs the
 * program there and reads response.json back. PrimeBatchException is only declared here.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Prime inversion request v1: b values (s/m²), D grid (m²/s), ppm axis and the spectra
/// (one per b value) an external engine is asked to invert.</summary>
public sealed class InversionRequest
{
    public string Schema { get; set; } = "prime.inversion-request.v1";
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double[] B { get; set; } = [];
    public double[] D { get; set; } = [];
    public double[] Ppm { get; set; } = [];
    public double[][] Signals { get; set; } = [];

    public void Validate()
    {
        if (Schema != "prime.inversion-request.v1") throw new InvalidDataException("Unsupported inversion request schema.");
        // B may contain 0, but every D entry must be strictly positive.
        if (B.Length < 3 || B.Any(b => !double.IsFinite(b) || b < 0)) throw new InvalidDataException("The request needs at least three finite, non-negative b values.");
        if (D.Length < 2 || D.Any(d => !double.IsFinite(d) || d <= 0)) throw new InvalidDataException("The request needs a positive D grid.");
        // Signals is indexed by b value: Signals[k] is the spectrum measured at B[k] and has
        // Ppm.Length points. For example, 4 b values on a 512-point axis means 4 arrays of 512.
        if (Signals.Length != B.Length || Signals.Any(s => s.Length != Ppm.Length || s.Any(v => !double.IsFinite(v))))
            throw new InvalidDataException("The request needs one finite spectrum per b value on the ppm axis.");
    }
}

/// <summary>Prime inversion response v1: weights per ppm column on the request's D grid.</summary>
public sealed class InversionResponse
{
    public string Schema { get; set; } = "prime.inversion-response.v1";
    public string RequestId { get; set; } = "";
    public string AlgorithmVersion { get; set; } = "";
    public bool Converged { get; set; }
    public double RelativeResidual { get; set; }
    /// <summary>Weights[j][i]: ppm column j, D bin i.</summary>
    public double[][] Weights { get; set; } = [];

    public void Validate(InversionRequest request)
    {
        if (Schema != "prime.inversion-response.v1") throw new InvalidDataException("The engine answered with another schema than prime.inversion-response.v1.");
        // Id is a fresh GUID for each request instance, so a response written for an earlier
        // request with the same data still fails here.
        if (RequestId != request.Id) throw new InvalidDataException("The response belongs to another request.");
        if (string.IsNullOrWhiteSpace(AlgorithmVersion)) throw new InvalidDataException("The response does not name its algorithm version.");
        // Weights is laid out the other way round from Signals, one array per ppm column. A
        // 512-point axis with a 64-bin D grid needs 512 arrays of 64 values, each finite and not
        // negative.
        if (Weights.Length != request.Ppm.Length || Weights.Any(w => w.Length != request.D.Length || w.Any(v => !double.IsFinite(v) || v < 0)))
            throw new InvalidDataException("The response weights must be finite, non-negative and sized ppm × D of the request.");
    }
}

/// <summary>An external inversion program the user approved: absolute path pinned by SHA-256, its
/// arguments with {input} and {output} placeholders.</summary>
public sealed class ExternalAlgorithm
{
    public string Executable { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string[] Arguments { get; set; } = ["{input}", "{output}"];
    public bool ExecutionApproved { get; set; }
    public int TimeoutSeconds { get; set; } = 600;
}

/// <summary>
/// Runs a Prime inversion request through an external engine: a local program the user approved
/// (file pinned by SHA-256, no shell), or an HTTP service (HTTPS, or HTTP on this computer only)
/// after explicit consent. The response is checked against the request and saved beside it; it is
/// never applied to the map automatically.
/// </summary>
public static class ExternalRunner
{
    public static async Task<InversionResponse> RunAsync(ExternalAlgorithm algorithm, InversionRequest request, string resultsRoot, IProgress<string>? progress, CancellationToken ct)
    {
        request.Validate();
        // Approval is checked before the executable is touched on disk.
        if (!algorithm.ExecutionApproved) throw new InvalidOperationException("Apruebe expresamente la ejecución del programa externo (ExecutionApproved=true).");
        if (!Path.IsPathFullyQualified(algorithm.Executable) || !File.Exists(algorithm.Executable))
            throw new FileNotFoundException("Indique la ruta absoluta de un programa existente.", algorithm.Executable);
        // The accepted range is 1 to 86400 seconds, which is one day.
        if (algorithm.TimeoutSeconds is < 1 or > 86400) throw new ArgumentException("Tiempo límite no válido.");
        // Contains matches a substring, so an argument such as "--in={input}" satisfies the check;
        // each placeholder must appear in at least one argument.
        if (!algorithm.Arguments.Any(a => a.Contains("{input}")) || !algorithm.Arguments.Any(a => a.Contains("{output}")))
            throw new ArgumentException("Los argumentos deben contener {input} y {output}.");
        string actual;
        // Convert.ToHexString returns uppercase hex, which is why the comparison below ignores
        // case for a hash pinned in lowercase.
        await using (var stream = File.OpenRead(algorithm.Executable)) actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        if (!actual.Equals(algorithm.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El SHA-256 del programa externo no coincide; no se ejecuta.");
        // The folder is keyed by request id, and CreateDirectory does not fail when it already
        // exists, so running the same request again overwrites request.json there.
        var folder = Path.Combine(resultsRoot, "external_" + request.Id);
        Directory.CreateDirectory(folder);
        string input = Path.Combine(folder, "request.json"), output = Path.Combine(folder, "response.json");
        await PrimeJson.SaveAsync(input, request, ct).ConfigureAwait(false);
        // With the shell disabled and ArgumentList used below, each argument reaches the program
        // as a single argument and is not reparsed.
        var start = new ProcessStartInfo(algorithm.Executable) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in algorithm.Arguments) start.ArgumentList.Add(argument.Replace("{input}", input).Replace("{output}", output));
        progress?.Report("Ejecutando " + Path.GetFileName(algorithm.Executable) + "…");
        using var process = Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar el programa externo.");
        // Both pipes are drained before waiting, so a program that writes a lot of output cannot
        // block on a full pipe buffer while the wait is pending.
        var stdout = process.StandardOutput.ReadToEndAsync(ct); var stderr = process.StandardError.ReadToEndAsync(ct);
        // The linked source fires on the caller's cancellation or when the timeout expires. Either
        // way the whole process tree is killed and the cancellation is rethrown.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(algorithm.TimeoutSeconds));
        try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
        // The log is written before the exit code is checked, so a failed run still leaves
        // engine.log for the message below.
        await File.WriteAllTextAsync(Path.Combine(folder, "engine.log"), await stdout.ConfigureAwait(false) + "\n" + await stderr.ConfigureAwait(false), ct).ConfigureAwait(false);
        if (process.ExitCode != 0) throw new InvalidOperationException($"El programa externo terminó con código {process.ExitCode}; vea engine.log.");
        if (!File.Exists(output)) throw new FileNotFoundException("El programa externo no escribió su respuesta.", output);
        var response = await PrimeJson.ReadAsync<InversionResponse>(output, ct).ConfigureAwait(false);
        response.Validate(request);
        return response;
    }

    public static async Task<InversionResponse> RemoteAsync(HttpClient http, Uri endpoint, InversionRequest request, bool consent, CancellationToken ct)
    {
        if (!consent) throw new InvalidOperationException("La transferencia al servicio de inversión necesita su autorización expresa.");
        // Uri.Host keeps the brackets of an IPv6 literal such as [::1], so they are trimmed before
        // parsing. Any host name other than "localhost" counts as remote, even one that resolves
        // to a loopback address.
        bool loopback = endpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
        // Plain HTTP passes only for loopback hosts, and a URL that carries user info is refused.
        if (!endpoint.IsAbsoluteUri || !(endpoint.Scheme == "https" || endpoint.Scheme == "http" && loopback) || !string.IsNullOrEmpty(endpoint.UserInfo))
            throw new ArgumentException("Use una URL HTTPS concreta; HTTP sólo se admite en este equipo (localhost).");
        // The request is validated only after the consent and endpoint checks, so nothing is
        // serialized for an endpoint that is refused.
        request.Validate();
        using var response = await http.PostAsJsonAsync(endpoint, request, PrimeJson.Options, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"El servicio de inversión respondió HTTP {(int)response.StatusCode}.");
        // A JSON body of null deserializes to null and is reported as an empty response.
        var result = await response.Content.ReadFromJsonAsync<InversionResponse>(PrimeJson.Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("El servicio de inversión devolvió una respuesta vacía.");
        result.Validate(request);
        return result;
    }
}

/// <summary>Raised when a batch operation finds the batch or entry it was started for gone.</summary>
public sealed class PrimeBatchException(string message) : InvalidOperationException(message);
