/*
 * Part of the main window that captures a saved real acquisition as a set of rendered PNGs with a
 * provenance record, and handles the editable-option, preset, workspace-layout and
 * scientific-review commands. Most handlers read or replace the shared `session`, check the `busy`
 * flag, and write the outcome to `Status.Text`. Several handlers record `recoveryRevision`, the
 * acquisition fingerprint or content hashes when they start, and compare them again before
 * committing. This lets the handler refuse to act if the project changed in the meantime. Review
 * acceptances, applications and withdrawals are only ever appended to the session lists, and each
 * one marks the recovery state dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.Prime.LocalAI;
using System.IO;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// Parameterless constructor that passes null to the one-argument constructor.
    /// </summary>
    public MainWindow() : this(null)
    {
    }

    /// <summary>
    /// Renders the main window and a series of workflow windows from a saved real project to PNG
    /// files in `folder`, then writes `provenance-private.json` listing each output with its
    /// SHA-256. The saved project, its study, the raw inversion and the calibration are hashed at
    /// the start and checked again at the end, so any change aborts the capture before the
    /// provenance file is written.
    /// </summary>
    private async Task CaptureWebsiteRealAsync(string folder)
    {
        var args = Environment.GetCommandLineArgs();
        // The value right after the `--website-real` flag is taken as the path of the saved
        // project; the method throws when the flag is the last argument.
        var sourceArgument = Array.IndexOf(args, "--website-real");
        if (sourceArgument + 1 >= args.Length)
            throw new ArgumentException("--website-real requires a saved experimental .prime.json path.");
        var source = Path.GetFullPath(args[sourceArgument + 1]);
        var sourceHash = TraceabilityService.ComputeFileSha256(source);
        var saved = await PrimeJson.ReadAsync<PrimeSession>(source);
        saved.Validate();
        // Synthetic studies and projects without a map are rejected, so every render comes from a
        // real acquisition.
        if (saved.Study is null || saved.Study.Synthetic || saved.Map is null)
 throw new InvalidDataException("A real acquisition with a saved map is required.");
        saved.Study.VerifyOriginals();
        var inputHash = PrimeJson.Hash(saved.Study);
        // Later edits such as renaming the study or rebuilding the view act on this clone, which
        // leaves `saved` available for the hash checks.
        session = PrimeJson.Clone(saved);
        // Detaches the window from any project file and physical input while the capture runs.
        projectPath = ""; physicalInput = null;
        // `ToString(3)` keeps major.minor.build, so version `1.2.3` gives the file prefix
        // `prime-123-`.
        var version = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
        var prefix = "prime-" + version.Replace(".", "") + "-";
        var rawHash = PrimeJson.Hash(session.Map.Raw);
        var calibrationHash = PrimeJson.Hash(session.Map.Calibration);
        await Task.Run(() =>
        {
            // Recomputes, on a thread-pool thread, every hash captured before cloning; a
            // difference means the source or the clone no longer match and the capture stops.
            if (PrimeJson.Hash(saved.Study) != inputHash || TraceabilityService.ComputeFileSha256(source) != sourceHash || PrimeJson.Hash(session.Map.Raw) != rawHash || PrimeJson.Hash(session.Map.Calibration) != calibrationHash)
 throw new InvalidOperationException("Saved experimental acquisition changed during projection validation.");
        });
        if (!session.Map.Projection.IsCurrent)
 throw new InvalidOperationException("Current support-controlled projection required for website capture.");

        // Only the cloned study is renamed and has its root cleared, which is the
        // display-name/path sanitizing stated in the provenance record.
        session.Study.Name = "TP194 · ¹H / CDCl₃ · rampa experimental 10–32";
        session.Study.Root = "";
        PrimeTheme.Apply(false);
        Width = 1600; Height = 1000; RefreshSession();
        Plot.FitSignals();
        var files = new List<object>();
        // Renders a window (an unshown one is first laid out off screen) to <folder>/<name>.png and
        // records the file, its description and its SHA-256 in the provenance outputs.
        void Render(Window window, string name, string description)
        {
            var path = Path.Combine(folder, name + ".png");
            if (!window.IsVisible) PrepareHiddenWindow(window);
            window.UpdateLayout();
            SaveElement(window, path);
            files.Add(new { file = name + ".png", description, sha256 = TraceabilityService.ComputeFileSha256(path) });
        }
        Status.Text = "Caso experimental · proyección revisada en memoria · inversión y originales intactos";
        // The light and dark captures differ only in the theme applied before each render, and the
        // light theme is restored afterwards for the remaining captures.
        Render(this, prefix + "dosy", "Saved experimental DOSY map with current support-controlled projection refreshed in memory; original inversion, calibration and solver status retained.");
        PrimeTheme.Apply(true);
        Render(this, prefix + "dosy-dark", "Same saved map in dark theme, unchanged values.");
        PrimeTheme.Apply(false);
        await EnsureAlignmentAuditAsync(CancellationToken.None, Progress, false);
        // The alignment capture is skipped when no audit is produced, so the outputs list can hold
        // fewer entries.
        if (session.AlignmentAudit is not null)
 Render(new AlignmentWindow(this, Study, session.AlignmentAudit), prefix + "alignment", "Alignment diagnosis on experimental spectra; no alignment applied.");
        // The window is shown far off screen so that its discovery task runs without appearing to
        // the user, and the `finally` block closes it even if discovery or rendering throws.
        var preparation = new PreparationWindow(this, Study, session.Options, session.Instrument,  1){ShowInTaskbar=false,ShowActivated=false,WindowStartupLocation=WindowStartupLocation.Manual,Left=-10000,Top=-10000};
        try { preparation.Show(); await preparation.DiscoveryTask; Render(preparation, prefix + "references", "Internal standard discovery; saved calibration, no new approval."); }
        finally { preparation.Close(); }
        Render(new PreparationWindow(this, Study, session.Options, session.Instrument,  0), prefix + "medium", "Medium, temperature and viscosity settings from the experimental project.");
        Render(new InstrumentWindow(this, Study, session.Instrument, 4.4182), prefix + "instrument", "Probe and b-calibration settings; no changes applied.");
        Render(WorkflowWindows.Spectra(this, Study, 4.4182,  .04), prefix + "spectra", "Measured signed spectra and selected region.");
        var captureLocalMaximum = Signals.LocalMaximum(Study, 4.4182,  .015);
        // Uses `saved.Options` instead of the session's options, and no-op callbacks so that the
        // peak window cannot write results back to the main window.
        var peak = new PeakAnalysisWindow(this, Study, captureLocalMaximum,  .04, saved.Options, DistributionAnalysis.Defaults(), (_, _) => { }, _ => { }, null, null )
 {ShowInTaskbar=false,ShowActivated=false,WindowStartupLocation=WindowStartupLocation.Manual,Left=-10000,Top=-10000};
        try
        {
 peak.Show();
 peak.ChooseMethod("train");
 // Raising the click event runs the same path as pressing Calculate, and awaiting
 // `PendingCalculation` makes the render wait for the result.
 peak.CalculateButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
 await peak.PendingCalculation;
 var distribution = peak.DistributionResult ?? throw new InvalidOperationException("No real-point distribution.");
 Render(peak, prefix + "distribution", "TRAIn calculated from the original experimental region at 4.4182 +/- 0.04 ppm; no linear point mask used.");
 // Region components are computed on a thread pool thread and stored on the distribution before
 // the components window is rendered from it.
 var captureDistribution = distribution; captureDistribution.Components = await System.Threading.Tasks.Task.Run(() => RegionComponents.Calculate(distribution, 6, System.Threading.CancellationToken.None, "valley-basin-native-v2-censored"));
 Render(WorkflowWindows.Components(this, distribution), prefix + "components", "Descriptive separation of the calculated 1D distribution; not chemical identities.");
 peak.ShowLinear();
 Render(peak, prefix + "linear", "OLS ln(I/I0) fit to all valid experimental points.");
 // `Optimize` changes only the linear panel's displayed fit, and this is captured in the dark
 // theme.
 peak.LinearPanel.Optimize();
 PrimeTheme.Apply(true);
 Render(peak, prefix + "linear-dark", "Exploratory R2-selected fit; excluded observations remain visible and are not removed from inversion.");
 PrimeTheme.Apply(false);
        }
        finally { peak.Close(); }
        SelectPpm(7.75);
        Render(StudioWindows.Ralvino(this, new[] { CurrentContext() }, CurrentContext().Fingerprint), prefix + "ralvino", "Documentary hypotheses for the selected experimental region; not an identification or an LLM-training claim.");
        Render(StudioWindows.Examples(this), prefix + "examples", "Published SPEN-DOSY and UF-DEXSY data library; not a reconstruction result.");
        // The mass options are cloned so the PS model, the reviewed flag and the evidence text are
        // set only on this local copy before it is validated and used to rebuild the map view.
        var localMass = PrimeJson.Clone(session.Options.Mass);
        localMass.Model = "ps"; localMass.ApplicabilityReviewed = true;
        localMass.Evidence = "Vista documental exploratoria con curva PS en alta dilución. No establece que esta muestra sea PS ni valida su masa absoluta.";
        ConcentrationPreparation.Require(localMass, Study);
        session.Map.RebuildView(Study, localMass, true, null, System.Threading.CancellationToken.None);
        // After the rebuild, the session takes a copy of the map's options, so the controls
        // reflect the derived view that is rendered next.
        session.Options = PrimeJson.Clone(session.Map.Options); RefreshSession(); Plot.FitSignals();
        Status.Text = "ZenteTix · ejemplo exploratorio con curva PS · no identifica la muestra como PS";
        Render(this, prefix + "zentetix", "Derived high-dilution PS view of the saved real map; original thermal setting retained; illustrative apparent masses, not sample identity or validated absolute masses.");
        // Final integrity check, covering the same four hashes as at the start; the provenance
        // file is written only if all four still match.
        if (inputHash != PrimeJson.Hash(saved.Study) || sourceHash != TraceabilityService.ComputeFileSha256(source) || rawHash != PrimeJson.Hash(session.Map.Raw) || calibrationHash != PrimeJson.Hash(session.Map.Calibration)) throw new InvalidOperationException("Source project, inversion or calibration changed during capture.");
        saved.Study.VerifyOriginals();
        // Records the source path and hashes, the retained original calibration, the local mass
        // ratio and the list of rendered outputs.
        await PrimeJson.SaveAsync(Path.Combine(folder, "provenance-private.json"), new { version, sourceProject = source, sourceProjectSha256 = sourceHash, inputSha256 = inputHash, acquisitionFingerprint = saved.Study.Fingerprint, rawInversionHash = rawHash, calibrationHash, originalCalibration = saved.Map.Calibration, originalCalibrationRetained = true, localConcentrationMassRatio = localMass.ConcentrationMassRatio, outputs = files, realAcquisition = true, retouchedScreenshots = false, privacy = "Actual WPF visual-tree renders; no mockups; no screenshot retouching; display name/path only sanitized" });
    }

    /// <summary>
    /// Installs new options and refreshes the controls and advice without recalculating, and the
    /// status tells the user the previous result is unchanged.
    /// </summary>
    private void UpdateEditableOptions(PrimeMapOptions o, string message)
    {
        // `loading` is true only while controls are synced, and the `finally` resets it even if
        // syncing throws.
        session.Options = o; loading = true;
        try { SyncOptionControls(); } finally { loading = false; }
        RefreshAdvice(); RefreshScientificConfigurationNotice();
        Status.Text = UiText.TranslateDisplay(message) + UiText.T(" El resultado previo no ha cambiado; recalcule para aplicar.");
    }
    private async void ManageReferences_Click(object sender, RoutedEventArgs e)
    {
        await PrepareAsync(1);
    }
    private void NoReference_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        // Starts from the options currently in the controls and turns off only internal
        // references, which keeps reference definitions and thermal settings.
        var o = ReadOptions(true);
        o.Calibration.UseInternalReferences = false;
        UpdateEditableOptions(o, "Modo SIN REFERENCIA INTERNA. Se conservan las definiciones de patrones y la configuración térmica. Informes y valores nuevos quedarán identificados sin referencia.");
    });

    private void RestoreMapOptions_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        // Throws when nothing has been calculated, because the only source of these options is the
        // current map.
        var map = session.Map ?? throw new InvalidOperationException("Calcule o abra un mapa primero.");
        // A clone, so that later edits to the session options do not change the options stored
        // with the map.
        session.Options = PrimeJson.Clone(map.Options);
        loading = true; try { SyncOptionControls(); } finally { loading = false; }
        RefreshAdvice(); Status.Text = "Parámetros recuperados del mapa calculado. La representación, los datos y los resultados se conservan.";
    });
    private void Exclusions_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        var o = ReadOptions(true);
        var dialog = WorkflowWindows.Exclusions(this, Study, o.Solver.Exclusions, selected, Dialogs.Number(HalfWidth.Text));
        // Cancelling the dialog leaves the options untouched.
        if (dialog.ShowDialog() != true)
 return;
        // The solver options are validated with the new exclusions before anything is installed,
        // so an invalid set throws and the session keeps its previous options.
        o.Solver.Exclusions = dialog.Value; o.Solver.Validate();
        UpdateEditableOptions(o, $"{dialog.Value.Length} regiones excluidas configuradas. Los espectros permanecen intactos.");
    });
    private void Spectra_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        WorkflowWindows.Spectra(this, Study, selected , Dialogs.Number(HalfWidth.Text)).ShowDialog();
    });
    private async void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a calculation is running.
        if (busy)
 return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Ajuste Prime|*.prime-preset.json", FileName = "metodo.prime-preset.json" };
        if (Dialogs.Show(dlg) != true)
 return;
        await Work("Guardando parámetros del algoritmo…", async (ct, _) =>
        {
            // The preset is named after the chosen file, with the `.json` extension removed by
            // `GetFileNameWithoutExtension`; for example, `metodo.prime-preset.json` gives the
            // name `metodo.prime-preset`.
            var preset = AlgorithmPreset.Capture(Path.GetFileNameWithoutExtension(dlg.FileName), ReadOptions(true));
            preset.Apply(ReadOptions(true));
            await PrimeJson.SaveAsync(dlg.FileName, preset, ct);
        }, true);
    }
    private async void LoadPreset_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
 return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Ajuste Prime|*.prime-preset.json|JSON|*.json" };
        if (Dialogs.Show(dlg) != true)
 return;
        await Work("Cargando parámetros del algoritmo…", async (ct, _) =>
        {
            var preset = await PrimeJson.ReadAsync<AlgorithmPreset>(dlg.FileName , ct);
            // `Apply` merges the preset into the options currently in the controls, and the status
            // message says which sample-specific settings are kept.
            var o = preset.Apply(ReadOptions(true));
            UpdateEditableOptions(o, UiText.F($"Ajuste {preset.Name} cargado. Se mantienen ppm, exclusiones, patrones, temperatura y modelo molecular de esta muestra."));
        }, true);
    }

    /// <summary>
    /// Stores the Spanish and English texts so that the status can be re-rendered when the language
    /// changes.
    /// </summary>
    private void SetScientificWorkflowStatus(string es, string en)
    {
        scientificWorkflowStatus = (es , en);
        scientificWorkflowStatusRendered = ReferenceText.Pick(es , en);
        Status.Text = scientificWorkflowStatusRendered;
    }

    private void RefreshScientificWorkflowStatusLanguage()
    {
        // Does nothing unless a workflow status was set through `SetScientificWorkflowStatus`.
        if (scientificWorkflowStatus is not { } status)
            return;
        // If another message has replaced the status since it was set, the stored pair is dropped,
        // so a language switch does not overwrite the newer message.
        if (Status.Text != scientificWorkflowStatusRendered && Status.Text != status.Item1 && Status.Text != status.Item2)
        {
            scientificWorkflowStatus = null;
            scientificWorkflowStatusRendered = "";
            return;
        }
        scientificWorkflowStatusRendered = ReferenceText.Pick(status.Item1 , status.Item2);
        Status.Text = scientificWorkflowStatusRendered;
    }

    private void Workspace_Loaded(object sender, RoutedEventArgs e)
    {
        // The panels are created only once, even if the Loaded event fires again.
        if (workspacePanels is not null)
            return;
        PelbeTor.DesktopUi.DesktopUiLocalization.SetSkip(WorkspaceStatus , true);
        workspacePanels = new PelbeTor.DesktopUi.WorkspacePanels(this);
        RestoreWorkspaceLayout();
        // The header is refreshed every two seconds, and the timer is stopped when the window
        // closes.
        workspaceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        workspaceTimer.Tick += (_, _) => UpdateWorkspaceHeader();
        workspaceTimer.Start();
        Closed += (_, _) => workspaceTimer.Stop();
        UpdateWorkspaceHeader();
    }

    private void UpdateWorkspaceHeader()
    {
        // Skipped until the window is ready.
        if (!ready)
            return;
        var mapStatus = session.Map is { } map
 ? map.Raw.Options.Algorithm + " · " + map.Calibration.ReferenceStatus + " · " + map.Calibration.TemperatureStatus
 : UiText.T("Sin resultado calculado");
        // Supplements are counted only when the map belongs to the open study, that is, when the
        // two fingerprints match, so a map from another acquisition never shows a supplement
        // count.
        if (session.Map is { } loaded && session.Study is { } currentStudy && loaded.StudyFingerprint == currentStudy.Fingerprint)
        {
            var supplements = ScientificWorkflowAdvice.ExactMapSupplementCount(session.ScientificReviews , session.ScientificReviewApplications , currentStudy.Fingerprint, PrimeOriginalContentHash(currentStudy), loaded.Raw);
            if (supplements > 0)
                mapStatus += " · " + (UiText.Language == "es" ? $"{supplements} suplemento(s) locales, mapa original intacto" : $"{supplements} local supplement(s), original map unchanged");
        }
        WorkspaceStatus.Text = UiText.TranslateDisplay(mapStatus) + "  |  " + RecoveryStatusText;
    }

    private void Workspace_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // Local helper that adds one translated menu item, using the `Flat` style, which runs the
        // given panel action when clicked.
        void add(string label, Action action)
        {
            var item = new MenuItem{Header= UiText.T(label ),Style=(Style)FindResource("Flat")};
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        add("Inspector en ventana independiente", workspacePanels!.OpenInspector);
        add("Mapa y resultados en ventana independiente", workspacePanels!.OpenMapAndResults);
        add("Navegador compacto", workspacePanels!.CompactExplorer);
        add("Espacio equilibrado", workspacePanels!.ResetProportions);
        add("Priorizar resultados", workspacePanels!.PrioritizeResults);
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }

    private void AcceptScientificReview(ScientificReviewRecord review, string capturedAcquisition, bool separateRaw = false)
    {
        review.Validate();
        // Rejects the review while busy, when it was not accepted, or when the open study's
        // fingerprint differs from the one captured when the review window opened. With
        // `separateRaw` set, the review's own acquisition fingerprint is not required to match.
        if (busy || !review.IsAccepted || session.Study is null || session.Study.Fingerprint != capturedAcquisition || (!separateRaw && review.AcquisitionFingerprint != capturedAcquisition))
            throw new InvalidOperationException("The acquisition changed. Reopen the scientific review for the current project.");
        // Review ids must be unique within the session, so attaching the same review twice throws.
        if (session.ScientificReviews.Any(r => r.Id == review.Id))
            throw new InvalidOperationException("This review is already attached.");
        // A snapshot is stored rather than the record passed in.
        session.ScientificReviews.Add(review.Snapshot());
        MarkRecoveryDirty();
        ClosePeakCard();
        RefreshAdvice();
        SetScientificWorkflowStatus("Revisión científica vinculada al proyecto y al informe; resultados originales intactos.", "Scientific review linked to the project and report; original results unchanged.");
    }

    private void ScientificReviews_Click(object sender, RoutedEventArgs e) => Safe(() => OpenScientificReviewHistory());

    private void OpenScientificReviewHistory(string? target = null)
    {
        // The applications are passed as a delegate that copies the list, so the window reads the
        // current applications each time it calls it. Apply and withdraw go through this window's
        // methods.
        var window = new ScientificReviewsWindow(this, session.ScientificReviews, session.Study?.Fingerprint ?? "", () => session.ScientificReviewApplications.ToArray(), ApplyScientificReviewAsync, WithdrawScientificReviewApplication, session.Study is null ? "" : PrimeOriginalContentHash(session.Study));
        if (target is not null)
            window.SelectedDestination = target;
        window.Show();
    }

    private async Task ApplyScientificReviewAsync(ScientificReviewRecord review, string target, string note, System.Threading.CancellationToken ct)
    {
        if (busy || session.Study is null)
            throw new InvalidOperationException("Open an idle current acquisition before applying a review.");
        // Captures the session, study, recovery revision and options hash before the await,
        // because the user can open another project or edit options while the originals are being
        // verified.
        var sourceStudy = Study;
        var sourceSession = session;
        var revision = recoveryRevision;
        var options = PrimeJson.Hash(session.Options);
        await sourceStudy.VerifyOriginalsAsync(ct);
        ct.ThrowIfCancellationRequested();
        // Any change during verification aborts the operation before anything is appended.
        if (busy || !ReferenceEquals(session , sourceSession) || !ReferenceEquals(session.Study , sourceStudy) || revision != recoveryRevision || PrimeJson.Hash(session.Options) != options)
            throw new InvalidOperationException("The working acquisition or scientific configuration changed; reopen the review.");
        var application = ScientificReviewApplications.Append(session.ScientificReviewApplications, session.ScientificReviews, review, sourceStudy.Fingerprint, target, note, PrimeOriginalContentHash(sourceStudy), ct);
        // The token is checked again before the application is added, so a cancellation leaves the
        // session list unchanged.
        ct.ThrowIfCancellationRequested();
        session.ScientificReviewApplications.Add(application);
        MarkRecoveryDirty();
        ClosePeakCard();
        RefreshAdvice();
        SetScientificWorkflowStatus("Suplemento científico aplicado explícitamente; mapa global y resultados anteriores intactos.", "Scientific supplement explicitly applied; global map and previous results unchanged.");
    }

    private void WithdrawScientificReviewApplication(string id, string note)
    {
        if (busy)
            throw new InvalidOperationException("Wait for the current calculation before withdrawing a supplement.");
        // `SingleOrDefault` throws if more than one application shares the id, and a missing id is
        // reported here.
        var current = session.ScientificReviewApplications.SingleOrDefault(a => a.Id == id) ?? throw new InvalidOperationException("Scientific application not found.");
        // Only applications made on the acquisition that is open now can be withdrawn.
        if (session.Study is null || current.AcquisitionFingerprint != session.Study.Fingerprint)
            throw new InvalidOperationException("A historical application's current context is not open; reopen its context before withdrawing it.");
        // Withdrawal appends a new record instead of removing the original application, which
        // keeps earlier decisions in the history.
        var withdrawal = ScientificReviewApplications.Withdraw(session.ScientificReviewApplications, session.ScientificReviews , id, note);
        session.ScientificReviewApplications.Add(withdrawal);
        MarkRecoveryDirty();
        ClosePeakCard();
        RefreshAdvice();
        SetScientificWorkflowStatus("Vínculo retirado; revisión y decisiones anteriores conservadas.", "Link withdrawn; review and earlier decisions retained.");
    }

    private void Evidence_Click(object sender, RoutedEventArgs e) => Safe( OpenAssignmentEvidence);

    /// <summary>
    /// Returns an empty array when no study is open.
    /// </summary>
    private AssignmentEvidenceCard[] EvidenceAt(double? ppm) => session.Study is null ? [ ] : ScientificEvidenceIntegration.Select(session.ScientificReviews , Study.Fingerprint, ppm);

    private AssistantContext AddExperimentalEvidence(AssistantContext context)
    {
        var evidence = EvidenceAt(selected);
        var extra = ScientificEvidenceIntegration.Describe(evidence , UiText.Language);
        var workflow = session.Study is { } study ? ScientificWorkflowAdvice.Select(session.ScientificReviews , session.ScientificReviewApplications, study.Fingerprint, UiText.Language, selected , PrimeOriginalContentHash(study)) : [ ];
        var workflowText = ScientificWorkflowAdvice.Describe(workflow , UiText.Language);
        // The context is returned unchanged when there is no evidence and no workflow advice.
        // Otherwise its fingerprint is re-hashed together with the evidence and advice, so
        // contexts that differ only in evidence get different fingerprints.
        return evidence.Length is 0 && workflow.Length is 0
 ? context
 : context with { Fingerprint=PrimeJson .Hash(new { context.Fingerprint, evidence, workflow }), ExperimentalEvidence=evidence, NumericalFacts=context.NumericalFacts + "\n\n" + extra + "\n\n" + workflowText };
    }

    private void SequenceWorkflow_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        // The fingerprint and revision are captured when the window opens, so a review accepted
        // after the session changed is rejected.
        var context = session.Study?.Fingerprint ?? "";
        var expectedRevision = recoveryRevision;
        new PelbeTor.DesktopUi.SequenceWorkflowWindow(this, null, review =>
        {
            if (expectedRevision != recoveryRevision)
                throw new InvalidOperationException("Working session changed; reopen this review.");
            AcceptScientificReview(review, context, true);
        }).Show();
    });

    private void AcquisitionPlanner_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        var captured = session.Study?.Fingerprint ?? "";
        var expectedRevision = recoveryRevision;
        // Without an open study the planner receives no retain callback.
        Action<ScientificReviewRecord>? retain = session.Study is null ? null : review =>
        {
            if (expectedRevision != recoveryRevision)
                throw new InvalidOperationException("Working project changed; reopen this proposal before retaining it.");
            RetainExperimentalScientificReview(review, captured);
            // Moves the expected revision forward after a successful retain, so that later
            // proposals from the same planner window are still accepted.
            expectedRevision = recoveryRevision;
        };
        new PelbeTor.DesktopUi.AcquisitionPlannerWindow(this, retain).Show();
    });

    private void RestoreWorkspaceLayout()
    {
        // Automated fixtures keep the default layout.
        if (PelbeTor.DesktopUi.WorkspaceLayoutStore.IsAutomatedFixture)
            return;
        try
        {
            // Assigning this store is what later allows `SaveWorkspaceLayout` to save anything.
            layoutPreferences = new PelbeTor.DesktopUi.WorkspaceLayoutStore("prime" );
            var state = layoutPreferences.Load();
            ExplorerColumn.Width = new GridLength(state.ExplorerWidth);
            InspectorColumn.Width = new GridLength(state.InspectorWidth);
            DetailRow.Height = new GridLength(state.DetailHeight);
        }
        catch (Exception ex) { Status.Text = PelbeTor .Core.UiText.TranslateDisplay(ex.Message); }
    }

    private void SaveWorkspaceLayout()
    {
        // Nothing is saved when the store was never created, for example under an automated
        // fixture, and any save error is shown in the status bar.
        try { layoutPreferences?.Save(new PelbeTor.DesktopUi.WorkspaceLayoutState(ExplorerColumn.Width.Value, InspectorColumn.Width.Value, DetailRow.Height.Value, false)); }
        catch (Exception ex) { Status.Text = PelbeTor .Core.UiText.TranslateDisplay(ex.Message); }
    }
}
