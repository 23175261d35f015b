/*
 * Runs batch and station work from the main window and keeps two start-button captions in step
 * with the UI language. A planned batch is written into a fresh results folder. Its receipt is
 * reloaded if one was written, the workspace is refreshed, and only then is any failure rethrown.
 * Station work is a prepare/execute pair on an orchestrator, with the prepared plan carried back
 * as the UI plan's payload. The two classes after the window are the serialized working snapshot
 * and an optional batch-receipt identity.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.SharedUI;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs an already-planned two-sided batch as one execution task. The calling prompt owns
    /// cancellation UI and passes its token so the batch writer is cancelled, not an unrelated session screen.
    /// </summary>
    private async Task ExecutePlannedBatchAsync(
        PrimeBatchDocument document,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // The folder name joins a local timestamp with the first eight hex digits of a new GUID,
        // so two batches started in the same second still get distinct folders.
        var batchFolder = Path.Combine(
            resultsRoot,
            "lote_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss") +
            "_" +
            Guid.NewGuid().ToString("N")[..8]);
        // The failure is held rather than thrown at once, so the receipt reload and workspace
        // refresh below still run after an error or cancellation.
        Exception? failure = null;
        try
        {
            var options = ReadOptions();
            // Confirmation runs the explicit two-sided plan; no pulmonary provider is passed.
            await PrimeBatch.RunAsync(
                    document,
                    batchFolder,
                    progress,
                    ct: ct,
                    zentetixReportFigureProvider: null,
                    options: options,
                    rampMeanReportFigureProvider: new AutomaticPrimeRampMeanReportProvider())
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        var receipt = Path.Combine(batchFolder, "batch.prime.json");
        // The reload gets the default token rather than ct, so a batch cancelled partway still
        // applies whatever receipt it managed to write.
        if (File.Exists(receipt)) await ApplyBatchDocumentAsync(document, receipt, default).ConfigureAwait(true);
        RefreshBatchWorkspace();
        // Capture and Throw rethrow the original exception with its original stack trace, not a
        // new one from this line.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private async Task<RalvinoStationUiPlan> PrepareStationPlanAsync(
        RalvinoPrimeStationOrchestrator orchestrator,
        string folder,
        CancellationToken ct)
    {
        var plan = await orchestrator.PrepareAsync(Study, ReadOptions(true, null), folder, ct);
        return new RalvinoStationUiPlan(
            plan.SourceContextSha256,
            plan.Summary,
            plan.OutputDirectory,
            plan.CanExecute,
            plan.ValidationIssues,
            plan,
            plan.ReviewConfigurationJson);
    }

    private async Task<string> ExecuteStationPlanAsync(
        RalvinoPrimeStationOrchestrator orchestrator,
        RalvinoStationUiPlan plan,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // The cast only succeeds for plans built by PrepareStationPlanAsync, which stores the
        // orchestrator's plan as the payload.
        var execution = await orchestrator.ExecuteAsync(
            (RalvinoPrimeStationPlan)plan.Payload, Study, ReadOptions(true, null), progress, ct);
        // The result is three lines: the status, the audit receipt path, and the receipt hash
        // prefixed with SHA256.
        return $"{execution.Status}\n{execution.AuditReceiptPath}\nSHA256 {execution.AuditReceiptSha256}";
    }

    private void BindStartButtonCaptions(Button button, Button started)
    {
        void ApplyCaptions()
        {
            button.Content = UiText.Language == "es" ? "DOSY 2rr · comprobar entrada…" : "DOSY 2rr · input firewall…";
            started.Content = UiText.Language == "es" ? "Primeros pasos" : "Get started";
        }
        void OnLanguageChanged(object? sender, EventArgs args) => ApplyCaptions();
        ApplyCaptions();
        UiText.LanguageChanged += OnLanguageChanged;
        // Unsubscribing when the window closes stops the language event from keeping this window
        // and its buttons referenced.
        Closed += (_, _) => UiText.LanguageChanged -= OnLanguageChanged;
    }
}
public sealed class PrimeWorkingSnapshot
{
    public PrimeSession Session { get; set; } = new();
    /// <summary>
    /// ProjectPath is never written to JSON, so a deserialized snapshot has it empty until it is
    /// set again.
    /// </summary>
    [JsonIgnore]
    public string ProjectPath { get; set; } = "";
    public Dictionary<string, string> Editor { get; set; } = new();
    public double? SelectedPpm { get; set; }
    /// <summary>
    /// Both recovery fields are left out of the JSON when null, so a single-study snapshot carries
    /// no batch keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeBatchRecoveryReference? BatchRecovery { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BatchUnavailableReason { get; set; }
}
/// <summary>
/// Exact identity of the master-table receipt a program recovery snapshot belonged to.
/// It is absent for an ordinary single-study workspace and therefore cannot resurrect
/// a current batch unless both the receipt and the interpreted row match byte-for-byte.
/// </summary>
public sealed class PrimeBatchRecoveryReference
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? SelectedEntryId { get; set; }
    public string DocumentId { get; set; } = "";
    public string DocumentBinding { get; set; } = "";
}
