/*
 * Shows and checks the automatic diffusion-support (D range) choice, and runs the batch workspace
 * that lets one retained ramp result at a time be viewed. RefreshAutomaticSupportDisplay rebuilds
 * its texts from the current language, the open session and the last preview receipt, so
 * PreviewAutomaticSupportAsync stores a receipt and then calls it. In the batch path, the selector
 * and the Previous/Next buttons lead to SelectBatchResultAsync. It checks a clone of the stored
 * session off the UI thread, then PublishBatchDetail swaps it in as the live session. The busy
 * flag is shared by all these paths, and refreshingBatch stops the selector from reacting to its
 * own refresh.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds three areas from scratch each time: whether the automatic choice may be offered,
    /// the unapplied preview proposal, and the receipt of the map now displayed.
    /// </summary>
    private void RefreshAutomaticSupportDisplay()
    {
        automaticSupportChoice.RefreshLanguage();
        // Eligible only for the "train-per-bin" algorithm when the method tag is not "api". With
        // no method selected the tag is null, which is not "api", so only the algorithm decides.
        bool eligible = SelectedPrimeMapAlgorithm == "train-per-bin" &&
                        (Method.SelectedItem as ComboBoxItem)?.Tag as string != "api";
        automaticSupportChoice.SetEligibility(eligible);
        automaticSupportPreview.Content = PelbeTor.Core.UiText.Language == "es"
            ? "Vista previa multiseñal · sin invertir…"
            : "Multi-signal preview · no inversion…";
        SupportPreflight.ToolTip = PelbeTor.Core.UiText.Language == "es"
            ? "Comprobación previa de D medida. En Manual no amplía los límites; el modo Automático se elige por separado y conserva su propio recibo."
            : "Measured-D preflight check. Manual never extends bounds; Automatic is chosen separately and retains its own execution receipt.";
        bool spanish = PelbeTor.Core.UiText.Language == "es";
        // The proposal block stays collapsed until a preview has stored a receipt.
        automaticSupportProposal.Visibility = supportPreviewReceipt is null
            ? Visibility.Collapsed : Visibility.Visible;
        if (supportPreviewReceipt is { } receipt)
        {
            // Compares the fingerprint recorded at preview time with the open study. When they
            // match, an empty string fills the warning slot; string.Join keeps it, so a blank line
            // appears there.
            bool current = session.Study?.Fingerprint == receipt.StudyFingerprint;
            automaticSupportProposal.Text = string.Join(
                '\n',
                spanish ? "PROPUESTA PREVIA · sin aplicar" : "PRELIMINARY PROPOSAL · not applied",
                receipt.SourceIdentity,
                current ? ""
                    : spanish
                        ? "La adquisición abierta ha cambiado; revise esta propuesta de nuevo antes de usarla."
                        : "The open acquisition has changed; review this proposal again before using it.",
                receipt.Proposal?.Describe(PelbeTor.Core.UiText.Language)
                    ?? (spanish
                        ? "No hay propuesta multiseñal admisible; no se copian límites del TTMS."
                        : "No admissible multi-signal proposal; TTMS bounds are not copied."),
                spanish
                    ? "Cribado de regiones detectadas automáticamente en esta rampa; no son señales confirmadas ni evidencia para todo el mapa. No es la malla final y no modifica el mapa mostrado."
                    : "Screening of automatically detected regions from this ramp; these are not confirmed signals or evidence for the whole map. This is not the final grid and does not change the displayed map.");
        }

        // This part describes the saved map, whatever the preview receipt holds.
        var displayedMap = session.Map;
        if (displayedMap is null)
        {
            automaticSupportReview.Text = spanish
                ? "SIN MAPA GUARDADO · La propuesta previa no es el rango final: los límites realizados sólo existen después de calcular y comprobar el borde."
                : "NO SAVED MAP · A preview is not the final range: realised bounds exist only after calculation and edge checks.";
        }
        else
        {
            var displayedStudy = session.Study;
            // The study's name and experiments are shown only when the open study produced this
            // map (fingerprints equal); otherwise a notice points to the original archive.
            string studyIdentity = displayedStudy is not null
                && displayedStudy.Fingerprint == displayedMap.StudyFingerprint
                ? SupportStudyIdentity(displayedStudy)
                : spanish
                    ? "Identidad de adquisición no vinculada al editor; consulte el archivo original."
                    : "Acquisition identity is not linked to the editor; consult the original archive.";
            // Shows at most the first 12 characters of the fingerprint; a shorter fingerprint is
            // shown whole.
            string inputPrefix = displayedMap.StudyFingerprint.Length > 12
                ? displayedMap.StudyFingerprint[..12]
                : displayedMap.StudyFingerprint;
            // When the map has no automatic-support review, the saved solver bounds are used
            // instead. For MinimumD 0.025, MaximumD 10 and 64 bins this gives "Saved D range:
            // 0.025 … 10 ×10⁻⁹ m²/s · 64 bins."
            automaticSupportReview.Text = string.Join(
                '\n',
                spanish ? "MAPA MOSTRADO · resultado calculado" : "DISPLAYED MAP · calculated result",
                studyIdentity,
                (spanish ? "Creado (UTC): " : "Created (UTC): ") +
                    displayedMap.CreatedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") +
                    (spanish ? " · huella de entrada: " : " · input fingerprint: ") + inputPrefix,
                displayedMap.Raw.AutomaticSupportReview?.DescribeGridStages(PelbeTor.Core.UiText.Language)
                    ?? ((spanish ? "Intervalo D guardado: " : "Saved D range: ") +
                        $"{displayedMap.Options.Solver.MinimumD:G5} … {displayedMap.Options.Solver.MaximumD:G5} ×10⁻⁹ m²/s · {displayedMap.Options.Solver.Bins} bins."),
                spanish
                    ? "Este recibo pertenece al mapa mostrado, no a la receta del próximo cálculo."
                    : "This receipt belongs to the displayed map, not to the next-calculation recipe.");
        }
    }
    /// <summary>
    /// Snapshot taken when a preview finishes. Proposal is null when the analysis found no
    /// admissible range. The display reads the fingerprint, identity and proposal fields.
    /// </summary>
    private sealed record SupportPreviewReceipt(
        string StudyFingerprint,
        string PrimeOptionsHash,
        string SourceIdentity,
        SampleDiffusionSupportProposal? Proposal,
        DateTimeOffset CheckedUtc);

    /// <summary>
    /// Builds "name · exp. span · pdata/N" from the study's distinct experiment numbers in
    /// ascending order. Two or more numbers with no gaps collapse to first:last: 10, 11, 12 gives
    /// "10:12". Otherwise they are comma-joined: 10, 12 gives "10,12", and a single 7 gives "7".
    /// </summary>
    private static string SupportStudyIdentity(PrimeStudy study)
    {
        int[] experiments = study.Rows.Select(row => row.Experiment).Distinct().Order().ToArray();
        string span = experiments.Length > 1 &&
                      experiments[^1] - experiments[0] + 1 == experiments.Length
            ? $"{experiments[0]}:{experiments[^1]}"
            : string.Join(',', experiments);
        return study.Name + " · exp. " + span + " · pdata/" + study.SourceProcessNumber;
    }

    /// <summary>
    /// Returns without effect when busy or no study is open. The analysis gets Work's cancellation
    /// token and progress reporter.
    /// </summary>
    private async Task PreviewAutomaticSupportAsync()
    {
        if (busy || session.Study is null)
            return;

        await Work(
            PelbeTor.Core.UiText.Language == "es"
                ? "Comprobando varias señales, sin invertir…"
                : "Checking multiple signals, without inversion…",
            async (ct, progress) =>
            {
                progress.Report(PelbeTor.Core.UiText.Language == "es"
                    ? "Leyendo rampa temporal…"
                    : "Reading time ramp…");
                PrimeStudy study = session.Study!;
                PrimeMapOptions current = PrimeJson.Clone(session.Options);
                // The preview starts from the current manual MinimumD/MaximumD (on a clone). It
                // never writes into session.Options.
                var proposal = await Task.Run(
                    () => PrimeReferencePreflight.Analyze(study, current, "preview", study.Name, [], ct).DiffusionProposal,
                    ct);
                // A cancelled run stops here, so the previous receipt and display stay as they
                // were.
                ct.ThrowIfCancellationRequested();
                // The options hash is taken from session.Options, which the preview never changes.
                supportPreviewReceipt = new SupportPreviewReceipt(
                    session.Study.Fingerprint,
                    PrimeJson.Hash(session.Options),
                    SupportStudyIdentity(session.Study),
                    proposal,
                    DateTimeOffset.UtcNow);
                // Refreshes at once so the new proposal and its identity line appear.
                RefreshAutomaticSupportDisplay();
                Status.Text = PelbeTor.Core.UiText.Language == "es"
                    ? "Comprobación multiseñal preparada; no se ha invertido ni guardado resultado."
                    : "Multi-signal check prepared; no inversion or saved result was produced.";
            });
    }

    /// <summary>
    /// Self-check of the support editor that returns the passed check labels in order. A
    /// non-synthetic study aborts it. A null study does not match the pattern, so an empty window
    /// may run it. Options, editor fields and the loading flag are saved first and restored in
    /// finally. The displayed map is not swapped; it is only compared by reference at the end.
    /// </summary>
    public string[] CheckAutomaticSupportEditor()
    {
        if (session.Study is { Synthetic: false })
            throw new InvalidOperationException("Run this check only in an isolated empty/synthetic QA window.");
        PrimeMapOptions originalOptions = PrimeJson.Clone(session.Options);
        PrimeMap? originalMap = session.Map;
        Dictionary<string, string> originalFields = CaptureWorkingEditor();
        bool originalLoading = loading;
        var checks = new List<string>();

        // Throws on the first failed condition, so later steps never run after a failure; passing
        // labels are collected for the return value.
        void Require(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("Automatic-D Prime UI: " + label);
            checks.Add(label);
        }

        try
        {
            // Each sync runs with loading set. The check after the second sync relies on this
            // leaving the manual recipe's hash unchanged.
            session.Options = FreshSupportOptions();
            loading = true;
            SyncOptionControls();
            loading = false;
            Require(ReadOptions().Solver.AutomaticSupport is not null,
                "Fresh native TRAIn recipe offers automatic support");

            session.Options.Solver.AutomaticSupport = null;
            string manualHash = PrimeJson.Hash(session.Options);
            loading = true;
            SyncOptionControls();
            loading = false;
            Require(ReadOptions().Solver.AutomaticSupport is null &&
                    PrimeJson.Hash(session.Options) == manualHash,
                "Opening a legacy/manual recipe does not enable or rewrite automatic support");

            // Index 1 of the mode choice is the automatic option, as the checks that follow show.
            automaticSupportChoice.ModeChoice.SelectedIndex = 1;
            Require(ReadOptions().Solver.AutomaticSupport is not null,
                "Automatic selection is explicit in the next recipe");

            // Typing a bound must switch the mode back to manual and keep the typed 0.025.
            DMin.Text = "0.025";
            Require(ReadOptions().Solver.AutomaticSupport is null &&
                    ReadOptions().Solver.MinimumD == 0.025,
                "A bound edit selects manual and retains the entered value");

            // Round trip: capture the editor with automatic chosen for both map and 1D settings,
            // reset both, then reapply the capture; both must read automatic again.
            automaticSupportChoice.ModeChoice.SelectedIndex = 1;
            distributionSettings = FreshDistributionSupport();
            Dictionary<string, string> automaticFields = CaptureWorkingEditor();
            automaticSupportChoice.Restore(null);
            distributionSettings = DistributionAnalysis.Defaults();
            ApplyWorkingEditor(automaticFields);
            Require(ReadOptions().Solver.AutomaticSupport is not null &&
                    distributionSettings.AutomaticSupport is not null,
                "Saving and restoring the future editor retains both map and point choices");

            // A dialog opened on a manual 1D recipe must not turn it automatic; it is closed
            // straight after.
            var savedManual = DistributionAnalysis.Defaults();
            savedManual.AutomaticSupport = null;
            var distributionEditor = new DistributionSettingsWindow(this, savedManual);
            Require(distributionEditor.Draft.AutomaticSupport is null,
                "A saved manual 1D recipe remains manual in its settings dialog");
            distributionEditor.Close();
            Require(PrimeAlgorithmDefaults.Map(ReadOptions(), "grid:train")
                        .Solver.AutomaticSupport is not null,
                "Explicit algorithm reset preserves the chosen support mode");
            // None of these edits may replace the displayed inverse result.
            Require(ReferenceEquals(session.Map, originalMap),
                "Changing the future editor does not create or replace an inverse result");
            return checks.ToArray();
        }
        finally
        {
            // Restores options and editor fields while loading is still set, then puts back the
            // caller's loading value rather than assuming false.
            session.Options = originalOptions;
            loading = true;
            SyncOptionControls();
            ApplyWorkingEditor(originalFields);
            loading = originalLoading;
        }
    }
    public PrimeBatchDocument? CurrentBatchDocument => batchDocument;
    public string? SelectedBatchEntryId => batchDocument?.SelectedEntryId;
    /// <summary>
    /// Counts only completed entries that still hold a session; zero when no batch is open.
    /// </summary>
    public int BatchResultCount
        => batchDocument?.Entries.Count(entry => entry.Session is not null && entry.State == "completed") ?? 0;
    /// <summary>
    /// Sample roots count once whatever their letter case or trailing slash, so "C:\data\s1\" and
    /// "c:\DATA\s1" count as one sample.
    /// </summary>
    public int BatchSampleCount
        => batchDocument?.Entries.Select(entry => entry.Root.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() ?? 0;
    public string BatchGlobalSummaryText => batchScope.Text;

    /// <summary>
    /// Collects cloned sessions of the completed entries for a report. A selected entry that is not
    /// completed aborts the export. Unselected entries that failed or were cancelled are left out
    /// without error. Zero usable results throws.
    /// </summary>
    private static PrimeSession[] CompleteBatchReportInputs(
        PrimeBatchDocument document,
        string language,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        PrimeBatchDocuments.Validate(document);
        if (document.Entries.Any(entry => entry.Selected && entry.State != "completed"))
            throw new InvalidOperationException(language == "es"
                ? "El lote tiene rampas seleccionadas sin resultado. Revise sus estados antes de exportar; no se ocultan como si el lote estuviera completo."
                : "Selected batch ramps have no result. Review their statuses before exporting; they cannot be hidden as if the batch were complete.");
        PrimeSession[] results = document.Entries
            .Where(entry => entry.State == "completed" && entry.Session is not null)
            .Select(entry =>
            {
                // Cancellation is checked before each clone, so a large batch can stop part way.
                ct.ThrowIfCancellationRequested();
                return PrimeJson.Clone(entry.Session!);
            })
            .ToArray();
        if (results.Length == 0)
            throw new InvalidOperationException(language == "es"
                ? "El lote no contiene resultados guardados para el informe."
                : "The batch contains no saved results to report.");
        return results;
    }

    /// <summary>
    /// Refuses while busy or with no batch. The document and language are read on the UI thread
    /// before Task.Run, and busy is set and the workspace refreshed so batch controls are disabled
    /// until finally clears it.
    /// </summary>
    public async Task<FrozenPrimeReportContext> CreateBatchReportContextAsync(CancellationToken ct = default)
    {
        if (busy || batchDocument is null)
            throw new InvalidOperationException("Open a batch and finish the current operation first.");
        PrimeBatchDocument document = batchDocument;
        string language = PelbeTor.Core.UiText.Language;
        busy = true;
        RefreshBatchWorkspace();
        try
        {
            // The report context is captured with map mode "none" and no Gaussian fit.
            return await Task.Run(() => FrozenPrimeReportContext.Capture(
                CompleteBatchReportInputs(document, language, ct),
                null, new ReportMapOptions { Mode = "none", FitGaussian = false }), ct);
        }
        finally
        {
            busy = false;
            RefreshBatchWorkspace();
        }
    }

    /// <summary>
    /// Picks the text by the language current at call time, so callers must call again after a
    /// language change.
    /// </summary>
    private static string BatchL(string es, string en)
        => PelbeTor.Core.UiText.Language == "es" ? es : en;

    /// <summary>
    /// Dereferences Session, so callers pass only entries already filtered to have one.
    /// </summary>
    private static string BatchResultLabel(PrimeBatchEntry entry)
        => "pdata/" + entry.ProcessNumber + " · " + entry.Sample + " · " +
           PrimeRampMeanReport.RampDisplayLabel(entry.Session!.Study, PelbeTor.Core.UiText.Language);

    /// <summary>
    /// Builds the batch bar in code and inserts it into the window. The selector fills the first
    /// grid column, and the five buttons take one auto-width column each.
    /// </summary>
    private void InitializeBatchWorkspace()
    {
        batchWorkspace.Name = "PrimeBatchWorkspace";
        RegisterName(batchWorkspace.Name, batchWorkspace);
        batchWorkspace.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        batchWorkspace.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DesktopUiLocalization.SetSkip(batchWorkspace, true);
        var panel = new StackPanel();
        batchWorkspace.Child = panel;
        panel.Children.Add(batchHeading);
        panel.Children.Add(batchScope);
        var controls = new Grid { Margin = new Thickness(0, 6, 0, 4) };
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        // Five auto columns, one per button in the loop below.
        foreach (int unusedColumn in Enumerable.Range(0, 5))
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(controls);
        controls.Children.Add(batchResults);
        int column = 1;
        // Starts at column 1 because the selector keeps column 0.
        foreach (Button button in new[] { batchPrevious, batchNext, batchManager, batchSave, batchOpen })
        {
            Grid.SetColumn(button, column++);
            button.Margin = new Thickness(6, 0, 0, 0);
            controls.Children.Add(button);
        }
        panel.Children.Add(batchDetailNote);
        // Kept to one ellipsized line; RefreshBatchWorkspace copies the full text into the
        // tooltip.
        batchDetailNote.TextWrapping = TextWrapping.NoWrap;
        batchDetailNote.TextTrimming = TextTrimming.CharacterEllipsis;
        foreach (var item in new (FrameworkElement Element, string Name)[]
                 {
                     (batchResults, "PrimeBatchResultSelector"), (batchPrevious, "PrimeBatchPrevious"),
                     (batchNext, "PrimeBatchNext"), (batchSave, "PrimeBatchSave"), (batchOpen, "PrimeBatchOpen")
                 })
        {
            item.Element.Name = item.Name;
            RegisterName(item.Element.Name, item.Element);
        }
        // Ignores changes made by RefreshBatchWorkspace itself (refreshingBatch) and changes
        // during other work. A failed selection shows its message and refreshes, which puts the
        // selector back on the selected entry.
        batchResults.SelectionChanged += async (_, _) =>
        {
            if (refreshingBatch || busy) return;
            if (batchResults.SelectedItem is not BatchResultChoice choice)
                return;
            try { await SelectBatchResultAsync(choice.Id); }
            catch (Exception ex) { Status.Text = ex.Message; RefreshBatchWorkspace(); }
        };
        batchPrevious.Click += async (_, _) => await NavigateBatchAsync(-1);
        batchNext.Click += async (_, _) => await NavigateBatchAsync(1);
        batchManager.Click += (_, _) => OpenBatchManager();
        batchSave.Click += async (_, _) => await SaveBatchWithDialogAsync();
        batchOpen.Click += async (_, _) => await OpenBatchWithDialogAsync();
        ((DockPanel)Content).Children.Insert(2, batchWorkspace);
        DockPanel.SetDock(batchWorkspace, Dock.Top);
        // LanguageChanged is static, so the handler is removed on close.
        PelbeTor.Core.UiText.LanguageChanged += BatchWorkspace_Changed;
        Closed += (_, _) => PelbeTor.Core.UiText.LanguageChanged -= BatchWorkspace_Changed;
    }

    /// <summary>
    /// Does nothing before the window is ready. Labels are refreshed even without a batch, before
    /// the early return hides the bar.
    /// </summary>
    private void RefreshBatchWorkspace()
    {
        if (!ready) return;
        refreshingBatch = true;
        try
        {
            batchWorkspace.Visibility = batchDocument is null
                ? Visibility.Collapsed : Visibility.Visible;
            batchHeading.Text = BatchL("Lote global · todas las muestras y rampas", "Global batch · all samples and ramps");
            batchPrevious.Content = BatchL("Anterior", "Previous");
            batchNext.Content = BatchL("Siguiente", "Next");
            batchManager.Content = BatchL("Resumen del lote…", "Batch overview…");
            batchSave.Content = BatchL("Guardar lote…", "Save batch…");
            batchOpen.Content = BatchL("Abrir lote…", "Open batch…");
            if (batchDocument is null) return;
            int entries = batchDocument.Entries.Count;
            int errors = batchDocument.Entries.Count(entry => entry.State == "error");
            int cancelled = batchDocument.Entries.Count(entry => entry.State == "cancelled");
            batchScope.Text = BatchL(
                $"{BatchResultCount}/{entries} entradas de rampa/procesado calculadas · {BatchSampleCount} muestras · {errors} errores · {cancelled} canceladas.",
                $"{BatchResultCount}/{entries} calculated ramp/processing entries · {BatchSampleCount} samples · {errors} errors · {cancelled} cancelled.");
            // Only completed entries with a session are offered. If the selected entry is not
            // among them, nothing is selected and the index is -1: Previous is disabled, and Next
            // stays enabled whenever there is a choice. With three choices and the second
            // selected, the index is 1 and both buttons are enabled.
            BatchResultChoice[] choices = batchDocument.Entries
                .Where(entry => entry.State == "completed" && entry.Session is not null)
                .Select(entry => new BatchResultChoice(entry.Id, BatchResultLabel(entry)))
                .ToArray();
            batchResults.ItemsSource = choices;
            batchResults.SelectedItem = choices.FirstOrDefault(choice => choice.Id == batchDocument.SelectedEntryId);
            int index = Array.FindIndex(choices, choice => choice.Id == batchDocument.SelectedEntryId);
            batchPrevious.IsEnabled = !busy && index > 0;
            batchNext.IsEnabled = !busy && index < choices.Length - 1;
            batchResults.IsEnabled = !busy && choices.Length > 0;
            batchOpen.IsEnabled = batchManager.IsEnabled = batchSave.IsEnabled = !busy;
            batchDetailNote.Text = BatchL(
                "La gráfica muestra sólo el resultado elegido. El resumen y el archivo del lote conservan todas las entradas. Distintos pdata de los mismos experimentos son alternativas de procesado, no adquisiciones independientes. Los cambios locales del editor no sustituyen las revisiones guardadas en el lote.",
                "The plot shows only the chosen result. The overview and batch file retain every entry. Different pdata of the same experiments are processing alternatives, not independent acquisitions. Local editor changes do not replace the revisions retained in the batch.");
            var selectedEntry = batchDocument.Entries.FirstOrDefault(entry => entry.Id == batchDocument.SelectedEntryId);
            // An entry selected without a session gets a note naming it, in place of the general
            // note.
            if (selectedEntry is not null && selectedEntry.Session is null)
            {
                batchDetailNote.Text = MissingBatchDetail(selectedEntry);
            }
            // Narrow desktops ellipsize this robust status text. Preserve its complete/current
            // meaning without adding another permanent row to the primary file-action workflow.
            batchDetailNote.ToolTip = batchDetailNote.Text;
        }
        finally { refreshingBatch = false; }
    }

    private async Task NavigateBatchAsync(int step)
    {
        if (busy || batchDocument is null) return;
        // Navigation walks every entry that has a session, whatever its state. Only completed
        // entries can be selected, so a step onto any other entry throws in
        // SelectBatchResultAsync; its message is shown, as the result list does.
        var entries = batchDocument.Entries.Where(entry => entry.Session is not null).ToArray();
        // With no current selection the index is -1, so Next steps to the first entry and Previous
        // (-2) does nothing.
        int current = Array.FindIndex(entries, entry => entry.Id == batchDocument.SelectedEntryId);
        int candidate = current + step;
        if (candidate >= 0 && candidate < entries.Length)
        {
            try { await SelectBatchResultAsync(entries[candidate].Id); }
            catch (Exception ex) { Status.Text = ex.Message; RefreshBatchWorkspace(); }
        }
    }

    /// <summary>
    /// The id must match exactly one completed entry with a session. SingleOrDefault also throws if
    /// several entries share the id. Confirmation is asked only when switching to another entry.
    /// Reselecting the current one reloads it without asking.
    /// </summary>
    public async Task SelectBatchResultAsync(string id, CancellationToken ct = default)
    {
        if (busy) throw new InvalidOperationException("Finish the current operation first.");
        var document = batchDocument ?? throw new InvalidOperationException("Open a batch first.");
        var entry = document.Entries.SingleOrDefault(candidate =>
            candidate.Id == id && candidate.State == "completed" && candidate.Session is not null)
            ?? throw new InvalidDataException("Choose a completed batch result.");
        bool changedWorkspace = id != document.SelectedEntryId;
        if (changedWorkspace && !await ConfirmRecoveryReplacementAsync())
        {
            RefreshBatchWorkspace();
            return;
        }
        // Awaiting the confirmation lets other work start or another batch open, so both are
        // checked again before anything changes.
        if (busy || !ReferenceEquals(document, batchDocument))
            throw new InvalidOperationException("The workspace changed while confirming; choose the result again.");
        busy = true;
        // Disables the explorer, inspector and plot while the retained session is checked.
        ExplorerPanel.IsEnabled = InspectorPanel.IsEnabled = Plot.IsEnabled = false;
        RefreshBatchWorkspace();
        try
        {
            // Validates a clone and compares its hash with the SHA-256 stored in the entry; any
            // difference aborts before the live session is touched.
            PrimeSession publishedSession = await Task.Run(() =>
            {
                var retained = PrimeJson.Clone(entry.Session!);
                PrimeArchiveValidation.ValidateArchive(retained);
                if (PrimeBatchDocuments.SessionHash(retained) != entry.SessionSha256)
                    throw new InvalidDataException("Batch scientific result changed.");
                return retained;
            }, ct);
            ct.ThrowIfCancellationRequested();
            PublishBatchDetail(document, entry, publishedSession);
        }
        finally { busy = false; ExplorerPanel.IsEnabled = InspectorPanel.IsEnabled = Plot.IsEnabled = true; RefreshBatchWorkspace(); }
    }

    /// <summary>
    /// Replaces the live session with the checked clone. It clears the project path and alignment
    /// notice, takes the physical input and selected peak from the clone, and bumps the recovery
    /// revision. The session is refreshed before the batch bar.
    /// </summary>
    private void PublishBatchDetail(PrimeBatchDocument document, PrimeBatchEntry entry, PrimeSession retained)
    {
        ++recoveryRevision;
        session = retained;
        projectPath = "";
        physicalInput = retained.Flow?.Study.Request;
        selected = retained.Peak?.CenterPpm;
        alignmentNotice = "";
        batchDocument = document;
        document.SelectedEntryId = entry.Id;
        RefreshSession();
        RefreshBatchWorkspace();
        Status.Text = BatchL("Resultado de rampa abierto sin recalcular; lote global conservado.",
                             "Ramp result opened without recalculation; global batch retained.");
    }

    /// <summary>
    /// Builds a note for an entry without a stored result: sample, experiments and pdata number,
    /// then a line saying no other ramp's map is shown.
    /// </summary>
    private static string MissingBatchDetail(PrimeBatchEntry entry)
    {
        string script = entry.Sample + " · " + PrimeBatchWindow.Experiments(entry.Experiments) +
                        " · pdata/" + entry.ProcessNumber;
        return BatchL(
            script + " · Sin resultado guardado. No se muestra el mapa de otra rampa. Para verlo, seleccione una entrada calculada.",
            script + " · No saved result. No other ramp's map is displayed. To view a result, select a calculated entry.");
    }
}
