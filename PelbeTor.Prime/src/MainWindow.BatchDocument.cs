/*
 * Manages the batch workspace and several study-side panels of the main window. A batch file is
 * opened or saved, its SHA-256 hash is kept beside its full path, and one entry is chosen to show.
 * If that entry has a stored session it is published; if not, the study view is cleared. The batch
 * manager window works on a clone of the batch and reports back through events. A
 * scientific-configuration guard compares the options on screen with a reviewed baseline and asks
 * for confirmation before a changed recipe is used. Batch work raises the shared busy flag and
 * refreshes the batch workspace before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resets every per-study view field when the chosen batch entry has no stored session.
        /// With no entry the session starts empty. With an entry it keeps a clone of that entry's
        /// options, so the controls show the entry's recipe and not the previous study's.
        /// </summary>
        void ClearUnavailableBatchDetail(PrimeBatchDocument document, PrimeBatchEntry? entry)
        {
            // unchecked lets the counter wrap at its maximum instead of throwing, even if the
            // build enables overflow checking.
            unchecked { recoveryRevision++; }
            session = entry is null ? new PrimeSession() : new PrimeSession
            {
                Options = PrimeJson.Clone(entry.Options)
            };
            projectPath = "";
            physicalInput = null;
            selected = null;
            alignmentNotice = "";
            peaks = [];
            catalogueScan = null;
            catalogueStudy = "";
            Plot.ToolTip = null;
            if (advicePopup is not null) advicePopup.IsOpen = false;
            Plot.Set(null, null);
            PeaksList.ItemsSource = null;
            CursorInfo.Text = AcquisitionInfo.Text = EncodingInfo.Text = DriftInfo.Text = "";
            // With an entry, the title becomes the document name, sample and experiment list
            // joined by " · ".
            StudyTitle.Text = entry is null
                ? document.Name
                : document.Name + " · " + entry.Sample + " · " + PrimeBatchWindow.Experiments(entry.Experiments);
            // loading is raised only while the option controls are synced. It is lowered in
            // finally, so a throw inside SyncOptionControls cannot leave it set.
            loading = true;
            try { SyncOptionControls(); }
            finally { loading = false; }
            UpdateMapUi();
            RefreshAdvice();
            // The baseline is taken after the options are synced, so the recipe just shown counts
            // as reviewed and is not reported as a pending change.
            RetainScientificConfigurationBaseline();
            // The missing-detail text is shown only when an entry exists. With an empty document,
            // Status keeps its previous text.
            if (entry is not null)
                Status.Text = ResultText.Text = MissingBatchDetail(entry);
        }
        /// <summary>
        /// Cloning, validation, entry selection and file hashing run on a worker thread. Only the
        /// field assignments and UI updates happen after the await. An entry is picked in this
        /// order: the one whose Id equals SelectedEntryId, then the first entry with a session,
        /// then the first entry, then null for an empty document.
        /// </summary>
        async Task ApplyBatchDocumentAsync(PrimeBatchDocument document, string path, CancellationToken ct)
        {
            var opened = await Task.Run(() =>
            {
                var copy = PrimeJson.Clone(document);
                PrimeBatchDocuments.Validate(copy);
                // Single throws when SelectedEntryId matches no entry or more than one, so a
                // dangling or duplicated id fails the whole open.
                PrimeBatchEntry? selected = copy.SelectedEntryId is { } id
                    ? copy.Entries.Single(e => e.Id == id)
                    : copy.Entries.FirstOrDefault(e => e.Session is not null) ?? copy.Entries.FirstOrDefault();
                var detail = selected?.Session is null ? null : PrimeJson.Clone(selected.Session);
                // The binding is the uppercase hex SHA-256 of the file's bytes. It is an empty
                // string when the path does not exist.
                var binding = File.Exists(path)
                    ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
                    : "";
                return (copy, selected, detail, binding);
            }, ct);
            // Cancellation is checked again after the worker finishes. A cancelled open then
            // leaves the current batch, path and hash untouched.
            ct.ThrowIfCancellationRequested();
            batchDocument = opened.copy;
            batchDocumentPath = path;
            batchDocumentFileSha256 = opened.binding;
            RememberBatchRecoveryBinding(opened.copy);
            if (opened.selected is not null && opened.detail is not null)
                PublishBatchDetail(opened.copy, opened.selected, opened.detail);
            else
            {
                // The fallback choice is written back, so the document records which entry is
                // shown. This is null when the batch has no entries.
                opened.copy.SelectedEntryId = opened.selected?.Id;
                ClearUnavailableBatchDetail(opened.copy, opened.selected);
            }
            RefreshBatchWorkspace();
        }
        /// <summary>
        /// Callers get an exception rather than a silent no-op while busy. busy is cleared in
        /// finally, so a failed open does not lock the window. The full path is stored, so later
        /// saves and the title do not depend on the working directory.
        /// </summary>
        public async Task OpenBatchDocumentAsync(string path, CancellationToken ct = default)
        {
            if (busy) throw new InvalidOperationException("Finish the current operation first.");
            busy = true;
            RefreshBatchWorkspace();
            try
            {
                var document = await PrimeBatchDocuments.OpenAsync(path, ct);
                await ApplyBatchDocumentAsync(document, Path.GetFullPath(path), ct);
            }
            finally
            {
                busy = false;
                RefreshBatchWorkspace();
            }
        }
        /// <summary>
        /// The document is saved first and the file is then re-read and hashed. The stored hash
        /// therefore describes the bytes on disk. If the save throws, the path and hash stay as
        /// they were.
        /// </summary>
        public async Task SaveBatchDocumentAsync(string path, CancellationToken ct = default)
        {
            if (busy || batchDocument is null) throw new InvalidOperationException("Open a batch and finish the current operation first.");
            busy = true;
            RefreshBatchWorkspace();
            try
            {
                await PrimeBatchDocuments.SaveAsync(path, batchDocument, ct);
                batchDocumentPath = Path.GetFullPath(path);
                batchDocumentFileSha256 = await Task.Run(() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), ct);
                RememberBatchRecoveryBinding(batchDocument);
                Status.Text = BatchL("Lote completo guardado; resultados anteriores conservados.",
                    "Entire batch saved; previous results retained.");
            }
            finally
            {
                busy = false;
                RefreshBatchWorkspace();
            }
        }
        /// <summary>
        /// Uses the main window as the dialog owner.
        /// </summary>
        Task<bool> SaveBatchWithDialogAsync() => SaveBatchWithDialogFromAsync(this);

        /// <summary>
        /// Returns true only when a file was chosen and the save succeeded. It returns false when
        /// busy, when no batch is open, when the dialog is cancelled, or when the save fails; a
        /// failure is shown as a message owned by dialogOwner and not rethrown. The default name is
        /// "lote.prime-batch.json" until the batch has a path.
        /// </summary>
        async Task<bool> SaveBatchWithDialogFromAsync(Window dialogOwner)
        {
            if (busy || batchDocument is null) return false;
            var dialog = new SaveFileDialog { Filter = "Prime batch|*.prime-batch.json", FileName = batchDocumentPath.Length == 0 ? "lote.prime-batch.json" : Path.GetFileName(batchDocumentPath) };
            if (Dialogs.Show(dialog, dialogOwner) != true) return false;
            try { await SaveBatchDocumentAsync(dialog.FileName); return true; }
            catch (Exception ex) { Dialogs.Message(dialogOwner, ex.Message); return false; }
        }
        async Task OpenBatchWithDialogAsync()
        {
            if (busy) return;
            var dialog = new OpenFileDialog { Filter = "Prime batch|*.prime-batch.json;batch.prime.json|JSON|*.json" };
            // The recovery-replacement prompt runs only after a file was picked, because of
            // short-circuit evaluation.
            if (Dialogs.Show(dialog, this) != true || !await ConfirmRecoveryReplacementAsync()) return;
            try { await OpenBatchDocumentAsync(dialog.FileName); }
            catch (Exception ex) { Dialogs.Message(this, ex.Message); }
        }
        /// <summary>
        /// A window that is already visible is brought forward instead of opening a second one.
        /// busy is held only while the current batch is cloned, or while a new named batch is
        /// created when none is open. finally also clears it on the early return from catch. The
        /// manager gets its own copies of the batch and of the session options.
        /// </summary>
        async void OpenBatchManager()
        {
            if (busy) return;
            if (batchManagerWindow is { IsVisible: true })
            {
                batchManagerWindow.Activate();
                return;
            }
            busy = true;
            RefreshBatchWorkspace();
            PrimeBatchDocument document;
            try
            {
                var source = batchDocument;
                document = source is null
                    ? new PrimeBatchDocument { Name = BatchL("Lote Prime", "Prime batch") }
                    : await Task.Run(() => PrimeJson.Clone(source));
            }
            catch (Exception error)
            {
                Dialogs.Message(this, error.Message);
                return;
            }
            finally
            {
                busy = false;
                RefreshBatchWorkspace();
            }
            batchManagerWindow = new PrimeBatchWindow(this, document, PrimeJson.Clone(session.Options));
            // Clearing the field on close lets the next call build a fresh window.
            batchManagerWindow.Closed += (_, _) => batchManagerWindow = null;
            // Cancel acts only while a run has a token source. The active entry is not
            // interrupted; the same notice goes to the heartbeat log and the status bar.
            batchManagerWindow.CancelRequested += () => { if (batchCts is not null) { batchCts.Cancel(); AddProcessingHeartbeat(BatchL("Cancelación solicitada: la entrada activa se completará antes de cerrar el lote.", "Cancellation requested: the active entry will finish before the batch closes.")); Status.Text = BatchL("Cancelación solicitada: la entrada activa se completará antes de cerrar el lote.", "Cancellation requested: the active entry will finish before the batch closes."); } };
            batchManagerWindow.OpenEntryRequestedAsync += async entry =>
            {
                // Throws PrimeBatchException once the batch is detached; the window's loaded
                // session stays as it is.
                var source = batchDocument ?? throw new PrimeBatchException(BatchL("Lote cerrado. La sesión cargada se conserva.", "Batch closed. The loaded session is retained."));
                // The entry is matched by reference, not by Id, against the batch currently held
                // by the window. If it is absent, a PrimeBatchException asks for a panel refresh.
                var selected = source.Entries.FirstOrDefault(candidate => ReferenceEquals(candidate, entry)) ?? throw new PrimeBatchException(BatchL("Entrada removida del lote. Actualice el panel.", "Entry was removed. Refresh the panel."));
                // The stored session is cloned and checked against the current study root on a
                // worker thread. A failed check propagates to the manager as an exception.
                var detail = await Task.Run(() =>
                {
                    if (selected.Session is null) return null;
                    var candidate = PrimeJson.Clone(selected.Session);
                    PrimeResultProducts.Validate(session.StudyRoot, candidate);
                    return candidate;
                });
                // With no stored session the entry is published without detail. With a session but
                // no Encoding, the detail is published directly. Only entries that carry an
                // Encoding go through OpenBatchResultAsync.
                if (detail is null) PublishBatchDetail(source, selected, null);
                else if (selected.Encoding is null) PublishBatchDetail(source, selected, detail);
                else await OpenBatchResultAsync(selected, detail);
            };
            batchManagerWindow.OpenReferenceReviewRequested += OpenPreventiveReferencePreparationAsync;
            // Saves and opens done in the manager pass through ApplyBatchDocumentAsync with no
            // cancellation token.
            batchManagerWindow.DocumentSavedOrOpenedAsync += (document, path) => ApplyBatchDocumentAsync(document, path, default);
            batchManagerWindow.RunRequested += RunBatchAsync;
            batchManagerWindow.Show();
        }
        /// <summary>
        /// Forgets the batch, its path, its hash and the recovery binding, then refreshes the
        /// workspace. The loaded session is left as it is.
        /// </summary>
        void DetachBatchWorkspace()
        {
            batchDocument = null;
            batchDocumentPath = "";
            batchDocumentFileSha256 = "";
            RememberBatchRecoveryBinding(null);
            RefreshBatchWorkspace();
        }
        void OpenRalvinoStation_Click(object sender, RoutedEventArgs e)
        {
            if (!busy) Safe(OpenRalvinoStation);
        }
        /// <summary>
        /// The buttons are registered by name so FindName can resolve them, even though they are
        /// created in code and not in markup.
        /// </summary>
        void InitializeBruker2rr()
        {
            var button = new Button { Name = "OpenPrimeBruker2rrButton" };
            var started = new Button { Name = "OpenPrimeGetStartedButton" };
            // Sets the captions and keeps them in the current language until the window closes.
            BindStartButtonCaptions(button, started);
            button.Click += OpenBruker2rr_Click;
            started.Click += OpenGetStarted_Click;
            MapActionsPanel.Children.Add(button);
            MapActionsPanel.Children.Add(started);
            RegisterName(button.Name, button);
            RegisterName(started.Name, started);
        }
        void OpenBruker2rr_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while busy; the import window is opened modeless with this window as owner.
            if (!busy) new BrukerDosyImportWindow(this, "PelbeTor Prime").Show();
        }
        void OpenGetStarted_Click(object sender, RoutedEventArgs e)
        {
            // Any language other than "en" falls back to the Spanish guide.
            var language = UiText.Language == "en" ? "en" : "es";
            var path = Path.Combine(AppContext.BaseDirectory, "GetStarted", "PelbeTorPrime",
                language == "en" ? "GET_STARTED_EN.html" : "GET_STARTED_ES.html");
            try
            {
                // A missing guide raises a localized FileNotFoundException. That, and any failure
                // from Process.Start, is shown as an information box rather than thrown.
                if (!File.Exists(path)) throw new FileNotFoundException(language == "en"
                    ? "The offline getting-started guide is missing from this package."
                    : "Falta la guía de primeros pasos en este paquete.", path);
                // UseShellExecute opens the HTML file with the system's default handler.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, language == "en" ? "Get started" : "Primeros pasos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Both controls are excluded from automatic localization because
        /// RefreshProjectionComponentControls sets their text for each language. The language
        /// handler is unsubscribed when the window closes.
        /// </summary>
        void InitializeProjectionComponents()
        {
            RegisterName(inspectProjectionComponents.Name, inspectProjectionComponents);
            RegisterName(openComponentAnalysis.Name, openComponentAnalysis);
            DesktopUiLocalization.SetSkip(inspectProjectionComponents, true);
            DesktopUiLocalization.SetSkip(openComponentAnalysis, true);
            MapActionsPanel.Children.Add(inspectProjectionComponents);
            MapActionsPanel.Children.Add(openComponentAnalysis);
            inspectProjectionComponents.Click += (_, _) => Safe(OpenProjectionComponents);
            // Errors from the async handler go to the status bar instead of a dialog.
            openComponentAnalysis.Click += async (_, _) => { try { await OpenSavedComponentAnalysisAsync(); } catch (Exception ex) { Status.Text = ex.Message; } };
            // The tooltip stays visible on the disabled button.
            ToolTipService.SetShowOnDisabled(inspectProjectionComponents, true);
            void languageChanged(object? _, EventArgs _event) => RefreshProjectionComponentControls();
            UiText.LanguageChanged += languageChanged;
            Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
            RefreshProjectionComponentControls();
        }
        /// <summary>
        /// True only when the app is not busy and the plot is showing this session's map. The map
        /// must also have a projection that is not a dictionary marginal, and that projection must
        /// come from the representation currently on the map.
        /// </summary>
        bool HasDisplayedComponentFit()
        {
            var map = session.Map;
            return !busy
                && map is not null
                && ReferenceEquals(Plot.ActiveMap, map)
                && map.Projection is { IsDictionaryMarginal: false } projection
                && projection.SourceRepresentation == map.Representation;
        }
        void RefreshProjectionComponentControls()
        {
            inspectProjectionComponents.Content = UiText.Language == "es"
                ? "Analizar componentes de la proyección…"
                : "Analyse projection components…";
            inspectProjectionComponents.ToolTip = UiText.Language == "es"
                ? "Analiza el ajuste lateral mostrado, sin refitting ni cambios en mapa, referencias o resultados. Una marginal de átomos 2D no es una gaussiana macroscópica."
                : "Analyse the displayed lateral fit without refitting or changing the map, references or results. A 2D-atom marginal is not a macroscopic Gaussian.";
            openComponentAnalysis.Content = UiText.Language == "es" ? "Abrir análisis de componentes…" : "Open component analysis…";
            // The enabled state is recomputed only when this method runs, for example on a
            // language change.
            inspectProjectionComponents.IsEnabled = HasDisplayedComponentFit();
            openComponentAnalysis.IsEnabled = !busy;
        }
        void OpenProjectionComponents()
        {
            // Nothing is refitted here; without a saved, matching fit the call throws instead.
            if (!HasDisplayedComponentFit())
                throw new InvalidOperationException(UiText.Language == "es"
                    ? "No hay un ajuste lateral guardado en la representación visible. No se ajusta automáticamente."
                    : "No saved lateral fit belongs to the visible representation. No automatic refitting.");
            var map = session.Map!;
            // The revision id is captured when the window opens and compared later to detect a
            // changed map.
            string displayedRevision = DosyProjectionComponents.AnalysisRevisionId(map.Projection!, map.Raw, map.Field);
            var analysis = DosyProjectionComponents.Create(map.Projection!, map.Raw, displayedRevision, map.Field);
            // Band index 0 means no component. For example, SelectedIndex 3 selects component 2;
            // an index past the last component selects none.
            int selectedComponent = Band.SelectedIndex - 1;
            string? selectedId = selectedComponent >= 0 && selectedComponent < analysis.Components.Length
                ? analysis.Components[selectedComponent].EntityId : null;
            // The support study identity is used only when the loaded study's fingerprint matches
            // the map's. Otherwise the map's own fingerprint stands in.
            string identity = session.Study is { } study && study.Fingerprint == map.StudyFingerprint
                ? SupportStudyIdentity(study) : map.StudyFingerprint;
            // The predicate reports whether the analysis is still current: a displayed fit exists,
            // session.Map is the same instance, and the revision id is unchanged.
            // OpenProjectionComponents is passed to reopen on the current map.
            var window = new ProjectionComponentsWindow(this, "PelbeTor Prime", analysis, identity, selectedId, null,
                () => HasDisplayedComponentFit() && ReferenceEquals(session.Map, map)
                    && DosyProjectionComponents.AnalysisRevisionId(session.Map!.Projection!, session.Map.Raw, session.Map.Field) == displayedRevision,
                OpenProjectionComponents);
            window.Show();
        }
        async Task OpenSavedComponentAnalysisAsync()
        {
            if (busy) return;
            var dialog = new OpenFileDialog
            {
                Title = UiText.Language == "es" ? "Abrir análisis de componentes guardado" : "Open a saved component analysis",
                Filter = "Projection component analysis|*.json", CheckFileExists = true
            };
            // busy is not raised while the saved file loads; the window appears only if the dialog
            // is accepted.
            if (dialog.ShowDialog(this) == true) (await ProjectionComponentsWindow.OpenSavedAsync(this, "PelbeTor Prime", dialog.FileName)).Show();
        }
        /// <summary>Invoked before a changed recipe can affect saved data.</summary>
        public Func<string, bool>? ConfirmScientificConfigurationChange { get; set; }
        /// <summary>Whether the visible recipe differs from the reviewed one.</summary>
        public bool HasPendingScientificConfigurationChanges =>
            CurrentScientificConfigurationChanges().Length > 0;
        /// <summary>Plain-language status shown before a new calculation.</summary>
        public string ScientificConfigurationChangeNotice
        {
            // With pending changes, the notice ends with one changed setting per line after the
            // header sentence.
            get
            {
                var changes = CurrentScientificConfigurationChanges();
                bool spanish = UiText.Language == "es";
                if (changes.Length > 0)
                {
                    return (spanish
                        ? "Cambios pendientes: se confirmarán antes del próximo cálculo. " +
                          "Los resultados e informes archivados no se actualizan con estas ediciones."
                        : "Pending changes: confirmation is required before the next calculation. " +
                          "Archived results and reports are not updated by these edits.") +
                        "\n" + string.Join("\n", changes);
                }
                return spanish
                    ? "Receta conservada. Abrir resultados o exportar no cambia estos " +
                      "parámetros ni los resultados guardados."
                    : "Recipe retained. Opening results or exporting does not change " +
                      "these settings or saved results.";
            }
        }
        /// <summary>
        /// The recipe text and a change list capped at 170 pixels are placed right after
        /// AlgorithmRecipeInfo in its parent. The cast throws if that parent is not a Panel. Every
        /// edit of the listed fields and every preflight toggle refreshes the notice.
        /// </summary>
        void InitializeScientificConfigurationGuard()
        {
            var body = new StackPanel();
            body.Children.Add(scientificRecipe);
            body.Children.Add(new ScrollViewer { Content = scientificChanges,
                MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            scientificConfigurationPanel.Content = body;
            DesktopUiLocalization.SetSkip(scientificConfigurationPanel, true);
            var panel = (Panel)(AlgorithmRecipeInfo.Parent!);
            panel.Children.Insert(panel.Children.IndexOf(AlgorithmRecipeInfo) + 1, scientificConfigurationPanel);
            void languageChanged(object? _, EventArgs _event) => RefreshScientificConfigurationNotice();
            UiText.LanguageChanged += languageChanged;
            Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
            foreach (var control in new TextBox[] { DMin, DMax, PpmMin, PpmMax, Iterations, Rank, Lambda })
            {
                control.TextChanged += (_, _) => RefreshScientificConfigurationNotice();
            }
            SupportPreflight.Checked += (_, _) => RefreshScientificConfigurationNotice();
            SupportPreflight.Unchecked += (_, _) => RefreshScientificConfigurationNotice();
            RefreshScientificConfigurationNotice();
        }
        void RetainScientificConfigurationBaseline()
        {
            // The baseline is the active map's requested support recipe when a map exists, and the
            // session options otherwise.
            reviewedScientificConfiguration = PrimeScientificConfigurationGuard.Capture(session.Map is { } activeMap ? RequestedSupportRecipe(activeMap) : session.Options);
            RefreshScientificConfigurationNotice();
        }
        string[] CurrentScientificConfigurationChanges()
        {
            // With no baseline or no loaded study, nothing counts as changed.
            if (reviewedScientificConfiguration is null || session.Study is null) return [];
            try
            {
                // ReadOptions can throw on incomplete input. The catch turns that into a single
                // message, so HasPendingScientificConfigurationChanges becomes true.
                return PrimeScientificConfigurationGuard.Changes(reviewedScientificConfiguration,
                    PrimeScientificConfigurationGuard.Capture(ReadOptions(false)), UiText.Language);
            }
            catch
            {
                return [UiText.Language == "es"
                    ? "Configuración incompleta; revise los campos antes de calcular."
                    : "Incomplete settings; review the fields before calculating."];
            }
        }
        /// <summary>Updates the persistent recipe and change notice.</summary>
        public void RefreshScientificConfigurationNotice()
        {
            // Skipped until the window is ready and the guard panel has been filled.
            if (!ready || scientificConfigurationPanel.Content is null) return;
            try { scientificRecipe.Text = PrimeScientificConfigurationGuard.Recipe(ReadOptions(false), UiText.Language); }
            catch { scientificRecipe.Text = UiText.Language == "es" ? "Configuración pendiente de completar" : "Settings awaiting completion"; }
            scientificChanges.Text = ScientificConfigurationChangeNotice;
            scientificConfigurationPanel.Header = UiText.Language == "es"
                ? (HasPendingScientificConfigurationChanges
                    ? "⚠ Configuración modificada · revisar"
                    : "Configuración científica · conservada")
                : (HasPendingScientificConfigurationChanges
                    ? "⚠ Changed settings · review"
                    : "Scientific configuration · retained");
        }
        /// <summary>Confirms only the explicitly changed next calculation.</summary>
        public bool ReviewScientificConfigurationBeforeCalculation(PrimeMapOptions candidate)
        {
            // With no baseline or no differences, this returns true without asking. A confirmed
            // recipe does not replace the baseline here.
            var snapshot = PrimeScientificConfigurationGuard.Capture(candidate);
            var changes = reviewedScientificConfiguration is null
                ? Array.Empty<string>()
                : PrimeScientificConfigurationGuard.Changes(reviewedScientificConfiguration, snapshot,
                    UiText.Language);
            if (changes.Length == 0) return true;
            string message = PrimeScientificConfigurationGuard.Recipe(candidate, UiText.Language)
                + "\n\n" + string.Join("\n", changes)
                + "\n\n" + (UiText.Language == "es"
                    ? "¿Usar esta receta sólo para el nuevo cálculo?\nNo: conservar la edición sin calcular. Las revisiones y los resultados anteriores no se modifican."
                    : "Use this recipe only for the new calculation?\nNo: retain the edits without calculating. Previous revisions and results are not modified.");
            // The confirmation hook, when set, replaces the dialog.
            bool confirmed = ConfirmScientificConfigurationChange?.Invoke(message)
                ?? ScientificConfigurationDialog.Confirm(this,
                    UiText.Language == "es" ? "Confirmar configuración científica" : "Confirm scientific configuration",
                    PrimeScientificConfigurationGuard.Recipe(candidate, UiText.Language), changes,
                    UiText.Language, message);
            // On refusal, the edits stay in the controls, the status explains that nothing ran,
            // and false is returned.
            if (!confirmed)
            {
                Status.Text = UiText.Language == "es"
                    ? "Cálculo no iniciado; cambios pendientes de confirmar."
                    : "Calculation not started; changes awaiting confirmation.";
                RefreshScientificConfigurationNotice();
                return false;
            }
            RefreshScientificConfigurationNotice();
            return true;
        }
        /// <summary>
        /// Returns early if the button is not yet built or there are no screening options. A null
        /// minimum is shown as .65 with a "historical" suffix; an explicit value is shown without
        /// it.
        /// </summary>
        void RefreshContinuousDecay()
        {
            if (ContinuousDecayButton is null || session?.Options.Screening is not { } screening) return;
            bool spanish = UiText.Language == "es";
            string value = PrimeContinuousDecayRecipe.Percent(
                screening.ContinuousMinimumDecay ?? .65, UiText.Language);
            ContinuousDecayButton.Content = (spanish ? "Caída mínima para la inversión continua: " : "Minimum decay for continuous inversion: ")
                + value + " %" + (screening.ContinuousMinimumDecay is null
                    ? (spanish ? " (histórica)…" : " (historical)…")
                    : "…");
            ContinuousDecayButton.ToolTip = spanish
                ? "Editar sólo el cribado del próximo cálculo. No cambia el mapa guardado."
                : "Edit screening for the next calculation only. The saved map does not change.";
        }
        void ContinuousDecay_Click(object sender, RoutedEventArgs e) => Safe(EditContinuousDecay);
    }
}
