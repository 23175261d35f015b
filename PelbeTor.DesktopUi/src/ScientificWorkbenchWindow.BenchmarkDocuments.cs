/*
 * Loads, shows, saves and exports synthetic benchmark plans and review dossiers in the workbench
 * window. Imported JSON may be a stored review record, an export that wraps one under "record", or
 * a bare plan or dossier nested under up to three "result" objects; a string "stage" property
 * marks a dossier rather than a plan. Dossiers are validated, their phases are restored into
 * window fields, and they are then passed to PublishBenchmark, which keeps a clone, registers a
 * review record and rebuilds the results grid. Saves and exports run through Run with a
 * cancellation token and write a .sha256 file beside the JSON. Test-prefixed members call these
 * steps and read window state directly.
 */
using PelbeTor.Core;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfMouse = System.Windows.Input.Mouse;
using WpfCursors = System.Windows.Input.Cursors;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Validates before any state changes, so an invalid document leaves the window as it was; the
    /// window then keeps the CloneBenchmark result rather than the caller's instance.
    /// </summary>
    private void PublishBenchmark(BenchmarkReviewDocument document)
    {
        document.Validate();
        benchmarkDocument = CloneBenchmark(document);
        SetReviewResult("scientific-benchmark", benchmarkDocument, synthetic: true);
        // A new record is created only when no review is pending, so an existing pending review
        // and its id survive a republish.
        pendingReview ??= ScientificReviewRecord.CreateForAcquisition(
            "scientific-benchmark", document.Plan.Fingerprint, benchmarkDocument, synthetic: true);
        benchmarkReviewId = pendingReview.Id;
        // Picks the rows to show: the document's own phase result first, then the run's TEST
        // phase, then the frozen selection; if all are null, the grid is left empty.
        var phase = document.PhaseResult ?? document.RunResult?.Test ?? document.FrozenProtocol?.Selection;
        benchmarkTable.AutoGenerateColumns = false;
        benchmarkTable.Columns.Clear();
        foreach (var (path, title) in new[] { ("RecipeId", L("Receta", "Recipe")),
            ("Scenario", L("Escenario", "Scenario")), ("Executed", L("Ejecutados", "Executed")),
            ("Converged", L("Convergidos", "Converged")),
            ("FailedOrNonconverged", L("Fallidos / no convergidos", "Failed / nonconverged")),
            ("MeanRelativeDBias", L("Sesgo D firmado", "Signed D bias")),
            ("MeanAbsoluteRelativeDError", L("Error D absoluto", "Absolute D error")),
            ("MeanReservedRelativeError", L("Error reservado", "Reserved error")),
            ("MeanShapeWassersteinLogD9", "Wasserstein log D"),
            ("MeanTotalAmplitudeRelativeError", L("Error amplitud", "Amplitude error")),
            ("PromotionStatus", L("Límite de promoción", "Promotion limit")) })
        {
            // Columns whose path starts with "Mean" use six significant digits, so 0.000123456789
            // displays as 0.000123457; the other columns use the default format.
            benchmarkTable.Columns.Add(new DataGridTextColumn { Header = title,
                Binding = new System.Windows.Data.Binding(path)
                    { StringFormat = path.StartsWith("Mean", StringComparison.Ordinal) ? "G6" : null } });
        }
        benchmarkTable.ItemsSource = phase?.Summaries;
        benchmarkSummary.Text = ScientificReviewReporting.BenchmarkSummary(document, UiText.Language);
        // The notice reports TEST as locked until a frozen protocol is held in benchmarkFrozen.
        benchmarkNotice.Text = L("Revisión sintética ", "Synthetic review ") + document.Stage +
            " · SHA-256 " + document.Plan.Fingerprint +
            (benchmarkFrozen is null ? L(" · TEST bloqueado", " · TEST locked") : L(" · protocolo congelado", " · frozen protocol"));
        // Runs after the table and notice are set, so acceptance and the action buttons see the
        // new document.
        UpdateReviewAcceptance();
        UpdateBenchmarkActions();
    }
    private void OpenBenchmark()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON|*.json",
            Title = L("Abrir plan o dossier sintético", "Open synthetic plan or dossier"),
        };
        if (ShowFileDialog(dialog) != true) return;
        // Checks the size on disk before reading, so a file over 33,554,432 bytes is never loaded
        // into memory.
        if (new FileInfo(dialog.FileName).Length > 32L * 1024 * 1024)
            throw new InvalidDataException("Benchmark file exceeds 32 MiB.");
        ImportBenchmark(File.ReadAllText(dialog.FileName));
    }
    private void ImportBenchmark(string json)
    {
        // Import is refused while a run holds a cancellation source, so phase state cannot change
        // under it.
        if (cancellation is not null) throw new InvalidOperationException("Cancel before importing another protocol.");
        // Counts characters rather than bytes, which also covers JSON passed straight in through
        // the test hook.
        if (json.Length > 32 * 1024 * 1024) throw new InvalidDataException("Benchmark file exceeds 32 MiB.");
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Benchmark JSON must be an object.");
        ScientificReviewRecord? stored = null;
        var source = document.RootElement;
        // A string "kind" marks a stored review record; only unaccepted synthetic records of kind
        // scientific-benchmark are accepted, and their Result becomes the JSON that is parsed
        // next.
        if (Named(source, "kind").ValueKind == JsonValueKind.String)
        {
            stored = JsonSerializer.Deserialize<ScientificReviewRecord>(source, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing stored benchmark review.");
            stored.Validate();
            if (stored.Kind != "scientific-benchmark" || !stored.Synthetic || stored.IsAccepted)
                throw new InvalidDataException("Not a synthetic benchmark review.");
            source = stored.Result;
        }
        else if (Named(source, "record") is { ValueKind: JsonValueKind.Object } exported)
        {
            stored = JsonSerializer.Deserialize<ScientificReviewRecord>(exported, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing exported benchmark review.");
            stored.Validate();
            if (stored.Kind != "scientific-benchmark" || !stored.Synthetic || stored.IsAccepted)
                throw new InvalidDataException("Not a synthetic benchmark review.");
            source = stored.Result;
        }
        // Unwraps at most three nested "result" objects, stopping at the first level without one;
        // for example, {"result":{"result":{...}}} reaches the innermost object after two steps.
        for (var depth = 0; depth < 3; depth++)
        {
            if (Named(source, "result") is not { ValueKind: JsonValueKind.Object } inner) break;
            source = inner;
        }
        // Without a string "stage", the JSON is read as a plain plan, which is configured but not
        // published.
        if (Named(source, "stage").ValueKind != JsonValueKind.String)
        {
            SetBenchmarkPlan(JsonSerializer.Deserialize<BenchmarkPlan>(source, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing benchmark plan."));
            return;
        }
        var imported = JsonSerializer.Deserialize<BenchmarkReviewDocument>(source, JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing benchmark dossier.");
        imported.Validate();
        SetBenchmarkPlan(imported.Plan);
        // Development data is kept only for a development-stage dossier; selection comes from the
        // phase result at selection stage and otherwise from the frozen protocol or the run's
        // frozen copy.
        benchmarkDevelopment = imported.Stage == "development" ? imported.PhaseResult : null;
        benchmarkSelection = imported.Stage == "selection" ?
            imported.PhaseResult : imported.FrozenProtocol?.Selection ?? imported.RunResult?.Frozen.Selection;
        benchmarkFrozen = imported.FrozenProtocol ?? imported.RunResult?.Frozen;
        PublishBenchmark(imported);
        // PublishBenchmark may have created a fresh record, so it is replaced here by a snapshot
        // of the imported one, keeping that record's id.
        if (stored is not null)
        {
            pendingReview = stored.Snapshot();
            benchmarkReviewId = stored.Id;
            UpdateReviewAcceptance();
            UpdateBenchmarkActions();
        }

        // Matches names case-insensitively and takes the first match; a missing name or a
        // non-object value yields a default element, whose ValueKind is Undefined, so the callers'
        // kind checks fail without throwing.
        static JsonElement Named(JsonElement value, string name) => value.ValueKind is JsonValueKind.Object
            ? value.EnumerateObject().FirstOrDefault(
                p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
            : default;
    }
    private async Task SaveBenchmarkPlan()
    {
        // The plan is read from the form before the dialog opens.
        var plan = ReadBenchmarkPlan();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON|*.json", FileName = "benchmark-plan.json",
            Title = L("Guardar plan sintético", "Save synthetic plan"),
        };
        if (ShowFileDialog(dialog) == true)
            await Run(token => WriteBenchmarkJson(dialog.FileName, plan, token));
    }
    private async Task SaveBenchmarkReview()
    {
        // Saving requires a current review, so pendingReview is known to be set here.
        if (!BenchmarkReviewIsCurrent)
            throw new InvalidOperationException("Calculate or import a coherent typed benchmark review first.");
        var review = pendingReview!.Snapshot();
        // Reviews go under local application data, in "resin" when the product name contains
        // "Resin" in any case, and in "prime" otherwise.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeTor", "ScientificBenchmarks",
            product.Contains("Resin", StringComparison.OrdinalIgnoreCase) ? "resin" : "prime");
        string? saved = null;
        await Run(async token => { saved = await new ScientificReviewRepository(directory).SaveAsync(review, token); token.ThrowIfCancellationRequested(); });
        // The status line changes only when the save has produced a path.
        if (saved is not null) status.Text = L("Revisión sintética guardada sin sobrescribir: ",
            "Synthetic review saved without overwriting: ") + saved;
    }
    private async Task ExportBenchmark()
    {
        // Exports a validated clone, so the written file is checked independently of the stored
        // dossier.
        var document = benchmarkDocument is null ? throw new InvalidOperationException("No benchmark dossier to export.")
            : CloneBenchmark(benchmarkDocument);
        document.Validate();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON|*.json", FileName = "benchmark-" + document.Stage + ".json",
            Title = L("Exportar dossier sintético completo", "Export complete synthetic dossier"),
        };
        if (ShowFileDialog(dialog) == true)
            await Run(token => WriteBenchmarkJson(dialog.FileName, document, token));
    }
    private static async Task WriteBenchmarkJson<T>(string path, T value, CancellationToken token)
    {
        // The hash returned for the written JSON goes to a sibling file with a trailing newline;
        // it is written only after the JSON write completes.
        var hash = await TraceabilityService.WriteJsonAndHashAsync(path, value, token);
        await AtomicProjectFile.WriteAsync(path + ".sha256", hash + "\n", token);
    }
    /// <summary>
    /// Test hooks that drive the same private steps as the UI, without file dialogs.
    /// </summary>
    public void TestConfigureBenchmarkPlan(BenchmarkPlan plan) => SetBenchmarkPlan(plan);
    public Task TestRunBenchmarkPhase(string phase) => RunBenchmarkPhase(phase);
    public void TestFreezeBenchmark() => FreezeBenchmark();
    public Task TestRunBenchmarkTest() => RunBenchmarkTest();
    public void TestImportBenchmarkDocument(string json) => ImportBenchmark(json);
    public string TestExportBenchmarkDocumentJson() => JsonSerializer.Serialize(
        benchmarkDocument ?? throw new InvalidOperationException("No benchmark dossier."), JsonDefaults.Options);
    public Task TestExportBenchmarkDocument(string path, CancellationToken token = default) =>
        WriteBenchmarkJson(path, benchmarkDocument is null
            ? throw new InvalidOperationException("No benchmark dossier.") : CloneBenchmark(benchmarkDocument), token);
    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    public void TestCancelBenchmark() => cancellation?.Cancel();
    public ReliabilityReview? Reliability => reliability;
    public int AvailableTabs => tabs.Items.Count;
    public string CurrentStatus => status.Text;
}
