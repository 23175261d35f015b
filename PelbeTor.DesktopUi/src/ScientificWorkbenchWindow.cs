/*
 * Runs the scientific benchmark page of the workbench window as a fixed sequence: development,
 * selection, freeze, then an independent TEST. The plan lives as JSON text in benchmarkEditor.
 * ReadBenchmarkPlan parses it again on every use, and any edit calls ResetBenchmark, which bumps
 * benchmarkEpoch and clears every stored phase result. Heavy phases run through Run on the thread
 * pool. Before publishing, CheckBenchmarkBinding confirms that the epoch and plan fingerprint are
 * unchanged. A non-null cancellation counts as a calculation in progress and blocks plan changes
 * and new phases, while UpdateBenchmarkActions enables each button from the current state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Picks the Spanish text only when UiText.Language is exactly "es". Any other value, such as
    /// "en" or "fr", gets the English text, so every bilingual label and message goes through this
    /// one check.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// 1,048,576 equals 1 MiB, but it is compared with TextBox.Text.Length, so it counts UTF-16
    /// characters rather than bytes. ReadBenchmarkPlan rejects longer drafts before any JSON
    /// parsing.
    /// </summary>
    private const int BenchmarkDraftLimit = 1_048_576;
    /// <summary>
    /// Holds the plan JSON and is the only source ReadBenchmarkPlan reads. BuildBenchmark wires its
    /// TextChanged event to ResetBenchmark, so typing here discards every phase result.
    /// </summary>
    private readonly TextBox benchmarkEditor = AppTheme.Editor("", 180);
    private readonly TextBlock benchmarkNotice = AppTheme.Text("", 12.5, false, "SurfaceAltText");
    private readonly TextBlock benchmarkSummary = AppTheme.Text("", 12.5, false, "MutedText");
    private readonly DataGrid benchmarkTable = AppTheme.Grid();
    private Button? benchmarkFreezeButton, benchmarkTestButton, benchmarkSaveButton, benchmarkExportButton;
    /// <summary>
    /// ResetBenchmark clears both together. Only the selection result feeds FreezeBenchmark and
    /// enables the freeze button.
    /// </summary>
    private BenchmarkPhaseResult? benchmarkDevelopment, benchmarkSelection;
    /// <summary>
    /// Its presence alone enables the TEST button and makes BenchmarkCanTest true. It is dropped by
    /// every reset, including a TEST run that does not complete.
    /// </summary>
    private BenchmarkFrozenProtocol? benchmarkFrozen;
    /// <summary>
    /// Cleared by ResetBenchmark and before each TEST. Export needs it, and
    /// BenchmarkReviewIsCurrent also needs it.
    /// </summary>
    private BenchmarkReviewDocument? benchmarkDocument;
    /// <summary>
    /// Compared with pendingReview.Id to decide whether the pending review still matches this
    /// benchmark.
    /// </summary>
    private string? benchmarkReviewId;
    /// <summary>
    /// Counter bumped by each ResetBenchmark. Runs capture it at start and compare it afterwards,
    /// so a reset during a run turns the late result and progress messages into no-ops.
    /// </summary>
    private long benchmarkEpoch;

    private WorkbenchSignal? signal;
    private readonly string product;
    private readonly AnalysisSettings initial;
    private readonly Action<ScientificExchangeReference> retainExchange;
    private readonly Action<ScientificReviewRecord> retainExperimentalReview;
    private readonly TextBlock status = Text("", 12.5, false);
    private readonly TextBlock context = Text("", 13, false);
    private readonly TextBlock summary = Text("", 13, false);
    /// <summary>
    /// Starts collapsed and indeterminate: it shows activity without a percentage.
    /// </summary>
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 6, Margin = new Thickness(4), Visibility = Visibility.Collapsed };
    private readonly TabControl tabs = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly DataGrid comparison = Table();
    private readonly DataGrid sensitivity = Table();
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly Dictionary<string, CheckBox> methods = new();
    private readonly CheckBox resampling = Check("Comprobar estabilidad ante perturbaciones operativas (no son réplicas)", true);
    private readonly CheckBox cache = Check("Caché local optativa: reutilizar sólo resultados con señal, receta y motor idénticos");
    private readonly TextBox jobEditor = JsonEditor(260);
    private readonly ComboBox operation = new() { ItemsSource = ScientificWorkbenchJobs.Operations, MinWidth = 220, Margin = new Thickness(4) };
    private readonly TextBlock jobDescription = Text("", 13, false);
    private readonly TextBlock jobSummary = Text("", 13, false);
    private readonly TextBox resultJson = JsonEditor(180, true);
    private readonly Button cancel;
    private readonly List<Button> actions = new();
    private readonly Expander comparisonAdvanced = new() { Margin = new Thickness(4) };
    private readonly TextBlock comparisonSettingsStatus = Text("", 13, false);
    private readonly ComboBox gridSpacing = new() { ItemsSource = new[] { "log", "linear" }, MinWidth = 160, Margin = new Thickness(4) };
    private readonly CheckBox documentedNoise = Check("");
    /// <summary>
    /// Throughout the benchmark code, a non-null value is read as "a calculation is running". It
    /// gates plan changes, new phases and every benchmark button.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// ResetBenchmark clears it only when it holds a BenchmarkReviewDocument, so results owned by
    /// other pages survive a benchmark reset.
    /// </summary>
    private object? lastResult;
    private ReliabilityReview? reliability;
    private ScientificExchangePackage? exchangePackage;
    private ScientificExchangeReplayResult? exchangeReplay;
    private string? exchangeArchivePath;
    private long exchangeEpoch;
    private bool exchangeUpdating;
    private bool exchangeDraftDirty;
    private readonly TextBlock exchangeNotice = Text("", 13, false);
    private readonly TextBlock exchangeDetails = Text("", 13, false);
    private readonly TextBox exchangeEditor = JsonEditor(220);
    private readonly TextBox exchangeExperiments = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox exchangeProcess = new() { Text = "1", MinWidth = 60, Margin = new Thickness(4) };
    private readonly CheckBox exchangeEngineChange = Check("");
    private readonly CheckBox exchangeCache = Check("");
    private readonly CheckBox exchangeOriginalBinding = Check("");
    private Button? exchangeCaptureButton;
    private Button? exchangeReplayButton;
    private Button? exchangeExportButton;
    private Button? exchangeRetainButton;
    private Button? exchangeSaveReviewButton;
    private Button? exchangeReviseButton;
    private readonly TextBox processedExchangeEditor = JsonEditor(220);
    private readonly TextBlock processedExchangeSummary = Text("", 13, false);
    private Button? processedExchangeTemplate;
    private Button? processedExchangeBind;
    private Button? processedExchangeReplay;
    private bool processedExchangeUpdating;
    private bool processedExchangeDirty;
    private ScientificProcessedExtractionEvidence? processedExchangeEvidence;
    private FamilyCalibrationRequest? familyDraft;
    private FamilyCalibrationProfile? familyProfile;
    private FamilyCalibrationPartition? familyPartition;
    private string? frozenFamilyRequestHash;
    private (DataTable Table, DataGrid Grid) familySamples;
    private readonly TextBox familyCovariance = JsonEditor(120);
    private readonly CheckBox familyCovarianceReviewed = Check("");
    private readonly CheckBox familyIndependentErrors = Check("");
    private readonly ComboBox familyMethod = new() { MinWidth = 260, Margin = new Thickness(4) };
    /// <summary>
    /// Defaults to index 0, "unknown", until the user picks a response type.
    /// </summary>
    private readonly ComboBox familyResponse = new() { ItemsSource = new[] { "unknown", "number", "mass", "mass_assumed" }, SelectedIndex = 0, MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBlock familyCalibrationStatus = Text("", 13, false);
    private readonly TextBlock familyMolecularStatus = Text("", 13, false);
    private readonly TextBlock forwardNoiseStatus = Text("", 13, false);
    /// <summary>
    /// 33,554,432 equals 32 MiB worth of characters. The same bound appears as
    /// SampleStudiesJsonLimit and SpectralMnJsonLimit.
    /// </summary>
    private const int JointJsonLimit = 33_554_432;
    private readonly TextBox jointEditor = JsonEditor(220);
    private readonly TextBlock jointSource = Text("", 13, false);
    private readonly TextBlock jointSummary = Text("", 13, false);
    private readonly DataGrid jointTable = Table();
    private readonly CheckBox jointStationary = Check("He revisado que la preparación y las extracciones son estacionarias; no es validación experimental");
    private readonly CheckBox jointRetainReviewed = Check("");
    private readonly List<Action> jointLanguageRefresh = new();
    private Button? jointRunButton;
    private Button? jointExportButton;
    private Button? jointSaveButton;
    private Button? jointRetainButton;
    private Button? jointCaptureButton;
    private ScientificJointReconstructionResult? jointResult;
    private string? jointReviewId;
    private long jointEpoch;
    private bool jointUpdating;
    private bool jointLinkedDraft;
    private readonly string acquisitionFingerprint;
    private readonly Action<ScientificReviewRecord> acceptReview;
    private readonly bool sourceSynthetic;
    private readonly Func<ScientificReviewRecord, CancellationToken, Task> validateSource;
    private readonly string originalContentHash;
    private ScientificReviewRecord? pendingReview;
    private Button? acceptButton;
    private readonly TextBox acceptanceNote = new() { MinHeight = 44, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly CheckBox acceptanceConfirmed = Check("");
    private const int SampleStudiesJsonLimit = 33_554_432;
    private readonly TextBox sampleComparisonEditor = JsonEditor(220);
    private readonly TextBox sampleKineticsEditor = JsonEditor(220);
    private readonly TextBlock sampleComparisonSummary = Text("", 13, false);
    private readonly TextBlock sampleKineticsSummary = Text("", 13, false);
    private readonly TextBlock sampleStudiesDiagnostic = Text("", 13, false);
    private readonly DataGrid sampleComparisonEntries = Table();
    private readonly DataGrid sampleKineticsObservations = Table();
    private readonly GradientDesignPlot sampleKineticsResponsePlot = new() { Height = 220, Margin = new Thickness(4) };
    private readonly GradientDesignPlot sampleKineticsEncodingPlot = new() { Height = 220, Margin = new Thickness(4) };
    private readonly Dictionary<string, TextBox> sampleStudiesFields = new();
    private readonly List<Action> sampleStudiesLabels = new();
    private readonly List<Button> sampleStudiesInputButtons = new();
    private readonly CheckBox sampleStudiesRetainReviewed = Check("");
    private readonly CheckBox sampleKineticsQuantitative = Check("");
    private Button? sampleComparisonRun;
    private Button? sampleKineticsRun;
    private Button? sampleStudiesSave;
    private Button? sampleStudiesExport;
    private Button? sampleStudiesRetain;
    private SampleComparisonResult? sampleComparisonResult;
    private SampleKineticResult? sampleKineticResult;
    private long sampleStudiesEpoch;
    private bool sampleStudiesUpdating;
    private bool sampleComparisonBasicDirty;
    private bool sampleKineticsBasicDirty;
    private string? sampleStudiesReviewId;
    private string? sampleStudiesActive;
    private string? sampleStudiesError;
    private string? sampleStudiesHistoricalKind;
    private const int SpectralMnJsonLimit = 33_554_432;
    private readonly TextBox spectralMnTrainingEditor = SpectralMnEditor("SpectralMnTrainingEditor");
    private readonly TextBox spectralMnQueryEditor = SpectralMnEditor("SpectralMnQueryEditor");
    private readonly TextBox spectralMnDiffusionEditor = SpectralMnEditor("SpectralMnDiffusionEditor");
    private readonly TextBlock spectralMnAudit = Text("", 13, false);
    private readonly TextBlock spectralMnModelSummary = Text("", 13, false);
    private readonly TextBlock spectralMnPredictionSummary = Text("", 13, false);
    private readonly TextBlock spectralMnDisagreementSummary = Text("", 13, false);
    private readonly DataGrid spectralMnScores = Table();
    private readonly DataGrid spectralMnEvaluation = Table();
    private readonly DataGrid spectralMnRegions = Table();
    private readonly List<Action> spectralMnLanguageRefresh = new();
    private readonly List<Button> spectralMnOpenButtons = new();
    private readonly CheckBox spectralMnRetentionReviewed = Check("");
    private Button? spectralMnTrainButton;
    private Button? spectralMnPredictButton;
    private Button? spectralMnCompareButton;
    private Button? spectralMnSaveButton;
    private Button? spectralMnExportButton;
    private Button? spectralMnRetainButton;
    private long spectralMnEpoch;
    private bool spectralMnUpdating;
    private SpectralMnModel? spectralMnModel;
    private SpectralMnPrediction? spectralMnPrediction;
    private SpectralMnDisagreement? spectralMnDisagreement;
    private string? spectralMnReviewId;
    private readonly TextBox spectralMnErrorDetails = JsonEditor(160, true);
    private Exception? spectralMnLastError;
    private string? spectralMnLastErrorRendered;
    public const string UncertaintyBudgetDocumentSchema = "pelbetor.uncertainty-ui-budget.v1";
    private readonly ObservableCollection<UncertaintySourceRow> uncertaintySources = new();
    private readonly DataGrid uncertaintySourceGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = false, MinHeight = 150, MaxHeight = 300, Margin = new Thickness(4), HeadersVisibility = DataGridHeadersVisibility.Column };
    private readonly TextBox uncertaintyCorrelations = JsonEditor(120);
    private readonly CheckBox uncertaintyCorrelationsReviewed = Check("");
    private readonly CheckBox uncertaintyMomentReviewed = Check("");
    private readonly CheckBox uncertaintyMassReviewed = Check("");
    private readonly CheckBox uncertaintyFrozenReviewed = Check("");
    private readonly CheckBox uncertaintyNoiseReviewed = Check("");
    private readonly TextBlock advancedUncertaintyOutput = Text("", 13, false);
    private readonly TextBlock procedureUncertaintyOutput = Text("", 13, false);
    private readonly ComboBox uncertaintyProcedureMode = new() { MinWidth = 260, Margin = new Thickness(4) };
    private readonly TextBox uncertaintyNoiseJson = JsonEditor(120);
    private string? uncertaintyBudgetRevision;
    private string? uncertaintyModelBiasStatus;
    private string? uncertaintyModelBiasEvidence;
    private readonly CheckBox compatibleSupportReviewed = Check("");
    private readonly CheckBox compatibleGaussianReviewed = Check("");
    private readonly TextBlock compatibleMomentOutput = Text("", 13, false);
    private CompatibleMomentResult? compatibleMomentDisplayed;

    /// <summary>
    /// Uses the same rule as the TEST button's enabled state: idle, with a frozen protocol present.
    /// </summary>
    public bool BenchmarkCanTest => cancellation is null && benchmarkFrozen is not null;
    /// <summary>
    /// Returns a JSON round-trip copy, so callers cannot change the stored protocol. The copy holds
    /// only what JsonDefaults.Options serializes, and it is null when nothing is frozen.
    /// </summary>
    public BenchmarkFrozenProtocol? BenchmarkFrozen => benchmarkFrozen is null
        ? null : CloneBenchmark(benchmarkFrozen);
    public BenchmarkReviewDocument? BenchmarkDocument => benchmarkDocument is null
        ? null : CloneBenchmark(benchmarkDocument);

    /// <summary>
    /// Builds the page and stores the freeze, TEST, save and export buttons in fields.
    /// UpdateBenchmarkActions can only toggle them once this has run. The development and selection
    /// buttons stay local and always enabled, so RunBenchmarkPhase itself rejects a second run
    /// while one is active.
    /// </summary>
    private void BuildBenchmark()
    {
        StackPanel panel = Page(L("Banco comparativo científico",
            "Scientific benchmark"));
        panel.Children.Add(Text(L(
            "Comparar procedimientos sin confundir simulación con evidencia experimental",
            "Compare procedures without confusing simulation with experimental evidence"),
            21, true));
        panel.Children.Add(Text(L(
            "Desarrollo → selección → congelación → TEST independiente. El plan fija preparaciones, recetas, soporte medido y criterios antes de generar datos. No cambia el método de sus muestras ni los resultados aceptados.",
            "Development → selection → freeze → independent TEST. The plan fixes preparations, recipes, measured support and criteria before generating data. It does not change your sample method or accepted results."),
            13, false));
        WrapPanel setup = new();
        setup.Children.Add(Action(L("Restaurar plan estándar",
            "Restore standard plan"), () => SetBenchmarkPlan(
                ScientificBenchmark.StandardPlan())));
        setup.Children.Add(Action(L("Abrir plan / dossier…",
            "Open plan / dossier…"), OpenBenchmark));
        setup.Children.Add(AsyncAction(L("Guardar plan + SHA-256…",
            "Save plan + SHA-256…"), SaveBenchmarkPlan));
        panel.Children.Add(setup);
        WrapPanel flow = new();
        Button development = AsyncAction(L("1 · Desarrollo",
            "1 · Development"), () => RunBenchmarkPhase("development"));
        // A fixed Name that does not depend on the display language, so the button can be found by
        // name whatever L returns.
        development.Name = "BenchmarkDevelopment";
        flow.Children.Add(development);
        Button selection = AsyncAction(L("2 · Selección",
            "2 · Selection"), () => RunBenchmarkPhase("selection"));
        selection.Name = "BenchmarkSelection";
        flow.Children.Add(selection);
        benchmarkFreezeButton = Action(L("3 · Congelar protocolo",
            "3 · Freeze protocol"), FreezeBenchmark);
        benchmarkFreezeButton.Name = "BenchmarkFreeze";
        flow.Children.Add(benchmarkFreezeButton);
        benchmarkTestButton = AsyncAction(L("4 · Ejecutar TEST",
            "4 · Run TEST"), RunBenchmarkTest);
        benchmarkTestButton.Name = "BenchmarkTest";
        flow.Children.Add(benchmarkTestButton);
        panel.Children.Add(flow);
        panel.Children.Add(benchmarkNotice);
        // Collapsed by default. Any edit inside it fires TextChanged on benchmarkEditor and throws
        // away a freeze.
        Expander advanced = new()
        {
            Header = L("Avanzado · editar protocolo JSON (invalida congelación)",
                "Advanced · edit JSON protocol (invalidates freeze)"),
            Content = benchmarkEditor, IsExpanded = false,
            Margin = new Thickness(4)
        };
        panel.Children.Add(advanced);
        panel.Children.Add(benchmarkTable);
        panel.Children.Add(benchmarkSummary);
        WrapPanel review = new();
        benchmarkSaveButton = AsyncAction(L(
            "Guardar revisión sintética append-only",
            "Save append-only synthetic review"), SaveBenchmarkReview);
        benchmarkSaveButton.Name = "BenchmarkSaveReview";
        review.Children.Add(benchmarkSaveButton);
        benchmarkExportButton = AsyncAction(L(
            "Exportar dossier + SHA-256…",
            "Export dossier + SHA-256…"), ExportBenchmark);
        benchmarkExportButton.Name = "BenchmarkExport";
        review.Children.Add(benchmarkExportButton);
        panel.Children.Add(review);
        panel.Children.Add(Text(L(
            "TEST queda bloqueado hasta congelar una selección coherente. Cambiar el plan exige una nueva revisión. Los sellos locales certifican integridad y reproducibilidad, no registro previo independiente. Los intervalos con receta fija son condicionados; ruido e identificabilidad pueden seguir desconocidos.",
            "TEST stays locked until a coherent selection is frozen. Editing the plan requires a new review. Local seals certify integrity and reproducibility, not independent preregistration. Fixed-recipe intervals are conditional; noise compatibility and identifiability may remain unknown."),
            13, false));
        // Hooked before the initial plan load below, so even programmatic writes to the editor
        // reset the benchmark state.
        benchmarkEditor.TextChanged += (_, _) => ResetBenchmark();
        // SetBenchmarkPlan throws if a calculation is running. This first load also performs the
        // first ResetBenchmark, which sets the notice and button states.
        SetBenchmarkPlan(ScientificBenchmark.StandardPlan());
    }

    /// <summary>
    /// Deep-copies by serializing and deserializing with the same options. If deserialization gives
    /// null, as the text "null" from a null value would, it throws InvalidDataException instead of
    /// returning null.
    /// </summary>
    private static T CloneBenchmark<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(
            value, JsonDefaults.Options), JsonDefaults.Options)
        ?? throw new InvalidDataException("Missing benchmark payload.");

    /// <summary>
    /// Validates before touching the editor, so an invalid plan leaves the current text and results
    /// in place.
    /// </summary>
    private void SetBenchmarkPlan(BenchmarkPlan plan)
    {
        if (cancellation is not null) throw new InvalidOperationException(L(
            "Cancele el cálculo antes de cambiar el plan.",
            "Cancel the calculation before changing the plan."));
        plan.Validate();
        // Writes the snapshot rather than the caller's object, so later changes to that object do
        // not reach the editor.
        benchmarkEditor.Text = JsonSerializer.Serialize(
            plan.Snapshot(), JsonDefaults.Options);
        // Resets explicitly, so state is cleared even if assigning Text raised no TextChanged
        // event.
        ResetBenchmark();
    }

    /// <summary>
    /// Every caller re-reads the editor through here, so phases, freeze and binding checks all see
    /// the text as it is at that moment.
    /// </summary>
    private BenchmarkPlan ReadBenchmarkPlan()
    {
        if (benchmarkEditor.Text.Length > BenchmarkDraftLimit)
            throw new InvalidDataException("Benchmark plan exceeds 1 MiB.");
        // Input that deserializes to null, such as the literal null, is rejected as a missing
        // plan.
        BenchmarkPlan plan = JsonSerializer.Deserialize<BenchmarkPlan>(
            benchmarkEditor.Text, JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing benchmark plan.");
        plan.Validate();
        // Returns the validated snapshot, whose Fingerprint is the value later compared with a
        // frozen protocol's PlanHash.
        return plan.Snapshot();
    }

    /// <summary>
    /// Returns the page to its editable, unfrozen state and invalidates anything still running by
    /// advancing the epoch.
    /// </summary>
    private void ResetBenchmark()
    {
        // Example: a run started at epoch 4 finishes after an edit moved the epoch to 5.
        // CheckBenchmarkBinding then throws, and that run's progress callbacks stop writing.
        benchmarkEpoch++;
        benchmarkDevelopment = benchmarkSelection = null;
        benchmarkFrozen = null;
        benchmarkDocument = null;
        benchmarkReviewId = null;
        if (lastResult is BenchmarkReviewDocument) lastResult = null;
        // Runs on every reset, so a pending review cannot outlive the benchmark state it
        // described.
        InvalidatePendingReview();
        benchmarkTable.ItemsSource = null;
        benchmarkSummary.Text = "";
        benchmarkNotice.Text = L(
            "Plan editable · TEST bloqueado hasta selección y congelación. Solo datos sintéticos.",
            "Editable plan · TEST locked until selection and freeze. Synthetic data only.");
        UpdateBenchmarkActions();
    }

    /// <summary>
    /// Each button is checked for null, because ResetBenchmark can reach this before BuildBenchmark
    /// has assigned them.
    /// </summary>
    private void UpdateBenchmarkActions()
    {
        bool idle = cancellation is null;
        if (benchmarkFreezeButton is not null)
            benchmarkFreezeButton.IsEnabled = idle && benchmarkSelection is not null;
        if (benchmarkTestButton is not null)
            benchmarkTestButton.IsEnabled = idle && benchmarkFrozen is not null;
        if (benchmarkSaveButton is not null)
            benchmarkSaveButton.IsEnabled = idle && BenchmarkReviewIsCurrent;
        if (benchmarkExportButton is not null)
            benchmarkExportButton.IsEnabled = idle && benchmarkDocument is not null;
    }

    /// <summary>
    /// Saving is allowed only when a document exists and the pending review has kind
    /// "scientific-benchmark" and the id this page recorded. A review pending from another page
    /// does not qualify.
    /// </summary>
    private bool BenchmarkReviewIsCurrent => benchmarkDocument is not null
        && pendingReview?.Kind == "scientific-benchmark"
        && pendingReview.Id == benchmarkReviewId;

    /// <summary>
    /// Checks cancellation first, then the epoch, then the plan fingerprint. Re-reading the plan
    /// can itself throw if the editor now holds invalid or oversized JSON, which also keeps the
    /// result from being published.
    /// </summary>
    private void CheckBenchmarkBinding(long epoch, string planHash, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (benchmarkEpoch != epoch
            || ReadBenchmarkPlan().Fingerprint != planHash)
            throw new InvalidOperationException(
                "Benchmark plan changed during execution; result not published.");
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each message to the synchronization context captured when this
    /// object is created. A message is shown only while a calculation is active and the epoch still
    /// matches, so messages from a stale run are dropped.
    /// </summary>
    private IProgress<string> BenchmarkProgress(long epoch) =>
        new Progress<string>(message =>
        {
            if (cancellation is not null && epoch == benchmarkEpoch)
                benchmarkNotice.Text = message;
        });

    /// <summary>
    /// Each call clears both earlier phase results. Running selection after development therefore
    /// leaves only the selection result stored.
    /// </summary>
    private async Task RunBenchmarkPhase(string phase)
    {
        if (cancellation is not null) throw new InvalidOperationException(
            "A review is already running.");
        // Only these two phases may run here. The test phase goes through RunBenchmarkTest so that
        // it is tied to a frozen protocol.
        if (phase is not ("development" or "selection"))
            throw new ArgumentException(
                "Only development or selection can precede freeze.");
        // Reads the plan before resetting, so malformed editor text throws while the existing
        // results are kept.
        BenchmarkPlan plan = ReadBenchmarkPlan();
        ResetBenchmark();
        // Captured after the reset, so this run owns the new epoch value.
        long epoch = benchmarkEpoch;
        await Run(async token =>
        {
            IProgress<string> updates = BenchmarkProgress(epoch);
            // Runs the phase on the thread pool with the run's token. The binding check below runs
            // after the await.
            BenchmarkPhaseResult result = await Task.Run(
                () => ScientificBenchmark.RunPhase(
                    plan, phase, token, updates), token);
            // If the user edited or reset the plan during the run, this throws and the phase
            // result is never stored or published.
            CheckBenchmarkBinding(epoch, plan.Fingerprint, token);
            if (phase == "development") benchmarkDevelopment = result;
            else benchmarkSelection = result;
            PublishBenchmark(new BenchmarkReviewDocument(
                phase, plan, result, null, null));
        });
    }

    /// <summary>
    /// Runs synchronously on the current thread. Because any edit resets benchmarkSelection, a
    /// non-null selection always comes from the plan text currently in the editor.
    /// </summary>
    private void FreezeBenchmark()
    {
        if (cancellation is not null || benchmarkSelection is null)
            throw new InvalidOperationException(
                "Run selection before freezing the protocol.");
        BenchmarkPlan plan = ReadBenchmarkPlan();
        BenchmarkFrozenProtocol frozen = ScientificBenchmark.Freeze(
            plan, benchmarkSelection);
        // A protocol that fails validation is never stored, so the TEST button stays locked.
        frozen.Validate();
        benchmarkFrozen = frozen;
        PublishBenchmark(new BenchmarkReviewDocument(
            "frozen", plan, null, frozen, null));
    }

    /// <summary>
    /// Re-reads the plan and works on a copy of the frozen protocol, so the worker thread never
    /// shares the stored object.
    /// </summary>
    private async Task RunBenchmarkTest()
    {
        if (cancellation is not null || benchmarkFrozen is null)
            throw new InvalidOperationException(L(
                "Congele primero una selección coherente; TEST aún está bloqueado.",
                "Freeze a coherent selection first; TEST is still locked."));
        BenchmarkPlan plan = ReadBenchmarkPlan();
        BenchmarkFrozenProtocol frozen = CloneBenchmark(benchmarkFrozen);
        frozen.Validate();
        // Ties TEST to the exact plan that was frozen. A mismatched PlanHash stops the run before
        // any calculation starts.
        if (frozen.PlanHash != plan.Fingerprint)
            throw new InvalidDataException(
                "Frozen benchmark belongs to another plan.");
        long epoch = benchmarkEpoch;
        bool completed = false;
        // Clears the previous document and review first, so a stale result cannot be saved or
        // exported while TEST runs. The frozen protocol is kept.
        benchmarkDocument = null;
        lastResult = null;
        InvalidatePendingReview();
        benchmarkTable.ItemsSource = null;
        benchmarkSummary.Text = "";
        await Run(async token =>
        {
            IProgress<string> updates = BenchmarkProgress(epoch);
            BenchmarkRunResult result = await Task.Run(
                () => ScientificBenchmark.RunTest(
                    frozen, token, updates), token);
            CheckBenchmarkBinding(epoch, plan.Fingerprint, token);
            PublishBenchmark(new BenchmarkReviewDocument(
                "test", plan, null, null, result));
            // Set only after a successful binding check and publish, so an exception or
            // cancellation inside the delegate leaves it false.
            completed = true;
        });
        // When the delegate did not finish, the page returns to its editable state. That also
        // drops the frozen protocol, so the selection must be run and frozen again before another
        // TEST.
        if (!completed)
        {
            ResetBenchmark();
            // Refreshes the buttons again after Run has returned.
            UpdateBenchmarkActions();
        }
    }
}
