/*
 * Prepares and runs mono-exponential fits of a study's narrow signals in two steps. PrepareAsync
 * collects validation problems as issues instead of throwing, detects the narrow signals, and
 * records them with a hash of the study fingerprint and options and with a new output folder.
 * ExecuteAsync runs a plan only if it has no issues and at least one signal, its context hash
 * still matches, and its folder does not exist yet. It then fits each signal in turn and writes
 * results.json and an audit receipt.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace PelbeTor.Core;

/// <summary>A reviewed, not yet executed plan of the Prime station: the signals it will fit, where
/// the results go, and the exact context (study and options) it was prepared for.</summary>
public sealed class RalvinoPrimeStationPlan
{
    public Guid PlanId { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string SourceContextSha256 { get; init; } = "";
    public string OutputDirectory { get; init; } = "";
    public double[] SignalsPpm { get; init; } = [];
    public double HalfWidthPpm { get; init; }
    public IReadOnlyList<string> ValidationIssues { get; init; } = [];
    public bool CanExecute => ValidationIssues.Count == 0 && SignalsPpm.Length > 0;
    public string Summary { get; init; } = "";
    public string ReviewConfigurationJson { get; init; } = "";
}

/// <summary>
/// AuditReceiptSha256 is the lowercase hex SHA-256 of the receipt file's bytes as written.
/// </summary>
public sealed record RalvinoPrimeStationExecution(Guid PlanId, string Status, PeakResult[] Results, string AuditReceiptPath, string AuditReceiptSha256);

/// <summary>
/// Ralvino's Prime station: prepares a plan from the current study (its detected signals and the
/// calibration of the current options) for the user to review, then executes exactly that plan
/// with Core's fitter, refusing it if the study or options changed since it was prepared. Results
/// and an audit receipt (hashes of context, plan and results) are written to the plan's folder.
/// </summary>
public sealed class RalvinoPrimeStationOrchestrator
{
    /// <summary>
    /// The hash covers the whole options object along with the fingerprint, so changing any option
    /// invalidates a prepared plan, not only changes to the calibration.
    /// </summary>
    public static string ContextHash(PrimeStudy study, PrimeMapOptions options) => PrimeJson.Hash(new { study.Fingerprint, Options = options });

    public Task<RalvinoPrimeStationPlan> PrepareAsync(PrimeStudy study, PrimeMapOptions options, string folder, CancellationToken ct) => Task.Run(() =>
    {
        var issues = new List<string>(); double[] signals = [];
        // Only these exception types become issues. Any other exception faults the returned task.
        try { study.Validate(true); Signals.EnsureConventional(study); } catch (Exception e) when (e is InvalidDataException or InvalidOperationException) { issues.Add(e.Message); }
        try { options.Validate(); } catch (Exception e) when (e is InvalidOperationException or ArgumentException) { issues.Add(e.Message); }
        // Detection runs only for a valid study and valid options. Otherwise the signals stay
        // empty and CanExecute is false.
        if (issues.Count == 0)
        {
            // Broad peaks are dropped, and only the ppm positions are kept for the plan.
            signals = Signals.Detect(study).Where(p => !p.Broad).Select(p => p.Ppm).ToArray();
            if (signals.Length == 0) issues.Add("No se detectó ninguna señal estrecha que ajustar.");
        }
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(folder)) issues.Add("Elija una carpeta de salida.");
        // The name uses the UTC time to the second plus the first 8 hex digits of a new GUID, so
        // two plans prepared within the same second still get distinct folders.
        var output = string.IsNullOrWhiteSpace(folder) ? "" : Path.Combine(Path.GetFullPath(folder), "ralvino_prime_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N")[..8]);
        // The window is fixed at ±0.02 ppm, a 0.04 ppm span around each signal.
        const double halfWidth = 0.02;
        return new RalvinoPrimeStationPlan
        {
            SourceContextSha256 = ContextHash(study, options), OutputDirectory = output, SignalsPpm = signals, HalfWidthPpm = halfWidth, ValidationIssues = issues,
            Summary = issues.Count != 0 ? string.Join("\n", issues)
                : $"{study.Name}: ajuste monoexponencial de {signals.Length} señal(es) ({string.Join(", ", signals.Select(p => p.ToString("0.###", CultureInfo.InvariantCulture)))} ppm) ± {halfWidth} ppm; patrones internos {(options.Calibration.UseInternalReferences ? "sí" : "no")}.",
            ReviewConfigurationJson = System.Text.Json.JsonSerializer.Serialize(new { signals, halfWidth, options.Calibration }, PrimeJson.Options)
        };
    }, ct);

    public async Task<RalvinoPrimeStationExecution> ExecuteAsync(RalvinoPrimeStationPlan plan, PrimeStudy study, PrimeMapOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        if (!plan.CanExecute) throw new InvalidOperationException("El plan no se puede ejecutar: " + string.Join("; ", plan.ValidationIssues));
        // Recomputing the hash catches edits made between review and execution.
        if (ContextHash(study, options) != plan.SourceContextSha256)
            throw new InvalidOperationException("El estudio o las opciones cambiaron después de preparar el plan; prepárelo de nuevo.");
        // The folder is created only after every fit succeeds. A cancelled or failed run therefore
        // leaves no folder, and the same plan can be executed again.
        if (Directory.Exists(plan.OutputDirectory)) throw new IOException("La carpeta del plan ya existe; un plan se ejecuta una sola vez.");
        var results = new List<PeakResult>();
        foreach (var ppm in plan.SignalsPpm)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Ajustando {ppm:0.###} ppm…");
            // The fits run one at a time, so the results keep the order of SignalsPpm.
            results.Add(await Task.Run(() => Signals.Fit(study, ppm, plan.HalfWidthPpm, options.Calibration), ct).ConfigureAwait(false));
        }
        Directory.CreateDirectory(plan.OutputDirectory);
        var resultsPath = Path.Combine(plan.OutputDirectory, "results.json");
        await PrimeJson.SaveAsync(resultsPath, results, ct).ConfigureAwait(false);
        var receipt = Path.Combine(plan.OutputDirectory, "audit_receipt.json");
        // ResultsSha256 is computed from the bytes actually written to results.json, so the
        // receipt matches the file on disk.
        await PrimeJson.SaveAsync(receipt, new
        {
            Schema = "pelbetor.ralvino-prime-station.receipt.v1", plan.PlanId, plan.SourceContextSha256, PlanSha256 = PrimeJson.Hash(plan),
            ResultsSha256 = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(resultsPath, ct).ConfigureAwait(false))).ToLowerInvariant(),
            ExecutedUtc = DateTimeOffset.UtcNow, Status = "completed"
        }, ct).ConfigureAwait(false);
        // The receipt is hashed after it is saved, so the caller can later check the file against
        // this value.
        var sha = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(receipt, ct).ConfigureAwait(false))).ToLowerInvariant();
        return new RalvinoPrimeStationExecution(plan.PlanId, "completed", results.ToArray(), receipt, sha);
    }
}
