/*
 * Keeps a local recovery journal of this window's working state and lets the user restore an
 * interrupted session or step back and forward through saved revisions. InitializeRecovery links
 * control edits to a dirty flag, starts a timer that writes snapshots when the window is dirty and
 * idle, offers interrupted sessions when the window loads, and maps Ctrl+Z and Ctrl+Y to history
 * moves. A snapshot is built on the UI thread by WorkingSnapshot and CaptureWorkingEditor, then
 * written off-thread under recoveryGate. A restore goes through PrepareRecoveryAsync first, which
 * validates the snapshot and checks the batch file without changing window fields, and then
 * through PublishPreparedRecovery, which assigns those fields. The flags recoveryApplying,
 * loading, busy, recoveryClosing and recoveryClosed keep captures and moves from running during a
 * restore or after the window closes.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelbeTor.Core;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    void InitializeRecovery()
    {
        // In smoke, workflow-check and test-assembly runs, the initialization task completes at
        // once and no journal is opened. Because recoveryRequested is not set on this path,
        // CaptureRecoveryAsync then reports success without writing anything.
        if (Environment.GetCommandLineArgs().Any(a => a == "--smoke" || a == "--workflow-ui-checks")
            || Assembly.GetEntryAssembly()?.GetName().Name?.EndsWith("Tests", StringComparison.Ordinal) == true)
        {
            recoveryInitialized.SetResult();
            return;
        }
        // This flag separates "recovery switched off" from "journal not open yet or failed to
        // open". In the second case captures return false, so a history move refuses to go ahead.
        recoveryRequested = true;
        // A tick writes only when there are unsaved changes and no other operation, load, restore
        // or close is running, so a tick that lands during those states is skipped rather than
        // queued.
        recoveryTimer.Tick += async (_, _) =>
        {
            if (recoveryDirty && !busy && !loading && !recoveryApplying && !recoveryClosing) await CaptureRecoveryAsync();
        };
        // The handler sits on the window, so it sees events that bubble up from every child.
        // Read-only text boxes are skipped because the user cannot have edited them.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, e) =>
        {
            if (e.OriginalSource is TextBox { IsReadOnly: false }) MarkRecoveryDirty();
        }));
        // Only ComboBox changes count. SelectionChanged also bubbles up from lists such as the
        // peaks list, and those selections are not working state.
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ComboBox) MarkRecoveryDirty();
        }));
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => MarkRecoveryDirty()));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => MarkRecoveryDirty()));
        Loaded += async (_, _) =>
        {
            try
            {
                // Interrupted sessions are searched for before this launch's own journal is opened
                // on the same root and name.
                IReadOnlyList<RecoveryCandidate<PrimeWorkingSnapshot>> interrupted = RecoveryJournal<PrimeWorkingSnapshot>.FindInterrupted(
                    RecoveryRoot, "prime", PrimeJson.Options);
                recovery = new RecoveryJournal<PrimeWorkingSnapshot>(RecoveryRoot, "prime", PrimeJson.Options, 10);
                // Only the first interrupted candidate is offered, even when the search returns
                // more than one.
                RecoveryCandidate<PrimeWorkingSnapshot>? candidate = interrupted.FirstOrDefault();
                if (candidate is not null)
                {
                    MessageBoxResult answer = Dialogs.Message(this,
                        RL("Hay una sesión interrumpida del ", "An interrupted session exists from ") +
                        candidate.Entry.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + RL(
                        ".\n\nSí: restaurar la copia de trabajo. No: descartarla. Cancelar: decidir en otra apertura.\n" +
                        "No se sustituirán datos ni resultados originales.",
                        ".\n\nYes: restore the working copy. No: discard it. Cancel: decide on another launch.\n" +
                        "Original data and results will not be replaced."),
                        RL("Recuperar sesión", "Recover session"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // The restore runs before the candidate is acknowledged. If the restore
                    // throws, control jumps to the catch and the candidate stays unacknowledged,
                    // so it is offered again on a later launch.
                    if (answer == MessageBoxResult.Yes)
                    {
                        await ApplyRecoveryAsync(candidate.State);
                        await RecoveryJournal<PrimeWorkingSnapshot>.AcknowledgeAsync(candidate, "prime", PrimeJson.Options);
                        Status.Text = RL("Sesión recuperada como borrador; guarde una nueva copia.", "Session recovered as a draft; save a new copy.") +
                            (recoveryBatchNotice.Length == 0 ? "" : " " + recoveryBatchNotice);
                        if (candidate.UsedFallback) Status.Text += RL(" Se utilizó la última copia íntegra anterior.", " The preceding intact copy was used.");
                    }
                    else if (answer == MessageBoxResult.No)
                    {
                        // No discards the candidate by acknowledging it. Cancel skips both
                        // branches and leaves it pending.
                        await RecoveryJournal<PrimeWorkingSnapshot>.AcknowledgeAsync(candidate, "prime", PrimeJson.Options);
                    }
                }
                // The first capture records the current state, restored or not, as the starting
                // history entry. The timer starts only after that, so if anything above throws, no
                // periodic autosave runs.
                await CaptureRecoveryAsync();
                recoveryTimer.Start();
            }
            catch (Exception ex)
            {
                Status.Text = RL("Recuperación no disponible; guarde el proyecto manualmente: ",
                    "Recovery unavailable; save the project manually: ") + UiText.TranslateDisplay(ex.Message);
            }
            finally
            {
                // This runs on success and on failure alike, so anything awaiting
                // recoveryInitialized is never left waiting.
                recoveryInitialized.TrySetResult();
            }
        };
        Closing += RecoveryClosing;
        Closed += (_, _) =>
        {
            // recoveryClosed is set before the journal is disposed, so any capture that starts
            // afterwards returns false instead of using a disposed journal.
            recoveryClosed = true;
            recoveryTimer.Stop();
            recovery?.Dispose();
        };
        PreviewKeyDown += async (_, e) =>
        {
            // Presses that come from a TextBox keep the text box's own undo. Only Ctrl on its own
            // matches, so Ctrl+Shift+Z is not caught here.
            if (e.OriginalSource is TextBox || Keyboard.Modifiers != ModifierKeys.Control || busy) return;
            if (e.Key == Key.Z) { e.Handled = true; await MoveRecoveryAsync(false); }
            else if (e.Key == Key.Y) { e.Handled = true; await MoveRecoveryAsync(true); }
        };
    }

    /// <summary>
    /// The session goes through PrimeJson.Clone, so later edits do not change the captured object.
    /// For a batch, only a reference is stored, and only when the batch was saved; otherwise the
    /// reason "batch-not-saved" is stored, which RecoveryBatchWarning turns into a warning on
    /// restore.
    /// </summary>
    PrimeWorkingSnapshot WorkingSnapshot()
    {
        PrimeWorkingSnapshot working = new() { Session = PrimeJson.Clone(session), ProjectPath = projectPath, SelectedPpm = selected, Editor = CaptureWorkingEditor() };
        if (batchDocument is not null)
        {
            // The batch contents are not copied. The file path, file hash, document id, binding
            // and selected entry are recorded, and PrepareRecoveryAsync checks every one of them
            // against the file on disk.
            if (HasSavedBatchRecoveryReference)
                working.BatchRecovery = new PrimeBatchRecoveryReference
                {
                    Path = batchDocumentPath, Sha256 = batchDocumentFileSha256,
                    DocumentId = batchDocument.Id, DocumentBinding = batchDocumentRecoveryBinding,
                    SelectedEntryId = batchDocument.SelectedEntryId
                };
            else working.BatchUnavailableReason = "batch-not-saved";
        }
        return working;
    }

    /// <summary>Reconstructs the exact editor slots of the studied revision.</summary>
    Dictionary<string, string> CaptureWorkingEditor() => new()
    {
        ["DMin"] = DMin.Text, ["DMax"] = DMax.Text, ["PpmMin"] = PpmMin.Text, ["PpmMax"] = PpmMax.Text,
        ["Iterations"] = Iterations.Text, ["Rank"] = Rank.Text, ["Lambda"] = Lambda.Text, ["HalfWidth"] = HalfWidth.Text,
        ["Method"] = (Method.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "train-per-bin",
        ["Scale"] = (Scale.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "d",
        ["MapDisplayThreshold"] = Plot.Threshold.ToString("R", CultureInfo.InvariantCulture),
        ["ShowContinuousMassField"] = Plot.ShowContinuousField.ToString(),
        ["Gaussian"] = (Gaussian.IsChecked == true).ToString(),
        ["SupportPreflight"] = (SupportPreflight.IsChecked == true).ToString(),
        ["MfProtocol"] = (MfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "",
        ["MfV22Draft"] = JsonSerializer.Serialize(mfV22Editor.Snapshot()),
        ["AutomaticSupport"] = JsonSerializer.Serialize(automaticSupportChoice.Read(session.Options.Solver.AutomaticSupport), PrimeJson.Options),
        ["DistributionSettings"] = JsonSerializer.Serialize(distributionSettings, PrimeJson.Options)
    };

    Task<bool> CaptureRecoveryAsync(string reason = "working-copy") => CaptureRecoveryWithCancellationAsync(reason, CancellationToken.None);

    /// <summary>
    /// Returns true when the current state counts as recorded and false when it is still
    /// unrecorded.
    /// </summary>
    async Task<bool> CaptureRecoveryWithCancellationAsync(string reason, CancellationToken ct)
    {
        // With no study and no batch there is nothing to record, which counts as success.
        if (session.Study is null && batchDocument is null) return true;
        if (recovery is null) return !recoveryRequested;
        if (recoveryApplying || recoveryClosed) return false;
        // The gate makes timer captures, explicit captures and history moves write one at a time.
        await recoveryGate.WaitAsync(ct);
        try
        {
            PrimeWorkingSnapshot snapshot = WorkingSnapshot();
            // A batch-only workspace whose batch was never saved has nothing that can be restored.
            // The state stays dirty so later ticks try again, and the status line asks the user to
            // save the batch.
            if (snapshot.Session.Study is null && snapshot.BatchRecovery is null)
            {
                recoveryDirty = true;
                Status.Text = RL(
                    "Guarde el lote para conservar todas sus muestras y rampas. No hay todavía un archivo verificado que permita recuperarlo.",
                    "Save the batch to retain all samples and ramps. No verified batch file is available for recovery yet.");
                return false;
            }
            // The epoch is read before the write. If recoveryDirtyEpoch changes while the write
            // runs, for example from 5 to 6, then 5 != 6 keeps the state dirty and the call
            // returns false, so the newer edit is captured on a later tick.
            long epoch = recoveryDirtyEpoch;
            // The snapshot was built on the UI thread because it reads controls. Only the journal
            // write is moved to the thread pool.
            await Task.Run(() => recovery.CaptureAsync(snapshot, reason, ct), ct);
            recoveryDirty = epoch != recoveryDirtyEpoch;
            return !recoveryDirty;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A failed write leaves the state dirty, so the next tick tries again.
            recoveryDirty = true;
            Status.Text = RL("Autoguardado local falló; guarde el proyecto: ", "Local autosave failed; save the project: ") + UiText.TranslateDisplay(ex.Message);
            return false;
        }
        finally { recoveryGate.Release(); }
    }

    /// <summary>Records the hash of the state that an explicit save persisted.</summary>
    void MarkRecoverySaved()
    {
        if (recovery is not null)
        {
            // The hash is taken from a freshly built snapshot of the current state. Without a
            // journal, nothing is recorded and the dirty flag is left as it was.
            recoverySavedHash = recovery.Hash(WorkingSnapshot());
            recoveryDirty = false;
        }
    }

    void ApplyWorkingEditor(Dictionary<string, string> draft)
    {
        // The previous loading value is saved and put back afterwards, because
        // PublishPreparedRecovery calls this method with loading already set and expects it to
        // still be true after the call.
        bool prior = loading;
        loading = true;
        try
        {
            foreach ((string key, TextBox box) in new Dictionary<string, TextBox>
                     { ["DMin"] = DMin, ["DMax"] = DMax, ["PpmMin"] = PpmMin, ["PpmMax"] = PpmMax,
                       ["Iterations"] = Iterations, ["Rank"] = Rank, ["Lambda"] = Lambda, ["HalfWidth"] = HalfWidth })
            {
                // A key missing from the draft leaves its control unchanged, so older snapshots
                // with fewer keys still apply.
                if (draft.TryGetValue(key, out string? value)) box.Text = value;
            }
            if (draft.TryGetValue("Method", out string? method))
                Method.SelectedItem = Method.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == method) ?? Method.SelectedItem;
            if (draft.TryGetValue("Scale", out string? scale))
                Scale.SelectedItem = Scale.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == scale) ?? Scale.SelectedItem;
            if (draft.TryGetValue("Gaussian", out string? gaussian) && bool.TryParse(gaussian, out bool gaussianValue))
                Gaussian.IsChecked = gaussianValue;
            // The threshold is applied only when it parses as an invariant-culture number, is
            // finite and lies within 0.0001 to 0.2. For example, "0.05" is applied, while "0.5" or
            // "NaN" is ignored.
            if (draft.TryGetValue("MapDisplayThreshold", out string? thresholdText)
                && double.TryParse(thresholdText, NumberStyles.Float, CultureInfo.InvariantCulture, out double threshold)
                && double.IsFinite(threshold) && threshold is >= 0.0001 and <= .2 && visualThreshold is not null)
                visualThreshold.Value = threshold;
            // The continuous-field toggle is restored only when the current map actually has a
            // continuous mass field to show.
            if (session.Map?.ContinuousMassField is not null
                && draft.TryGetValue("ShowContinuousMassField", out string? continuousField)
                && bool.TryParse(continuousField, out bool continuousFieldValue))
            {
                Plot.ShowContinuousField = continuousFieldValue;
                ContinuousView.IsChecked = continuousFieldValue;
            }
            if (draft.TryGetValue("SupportPreflight", out string? preflight) && bool.TryParse(preflight, out bool preflightValue))
                SupportPreflight.IsChecked = preflightValue;
            if (draft.TryGetValue("AutomaticSupport", out string? automaticSupport))
                automaticSupportChoice.Restore(JsonSerializer.Deserialize<AdaptiveDiffusionSupportOptions>(automaticSupport, PrimeJson.Options));
            // A stored JSON null falls back to the default analysis settings.
            if (draft.TryGetValue("DistributionSettings", out string? distribution))
                distributionSettings = JsonSerializer.Deserialize<AnalysisSettings>(distribution, PrimeJson.Options) ?? DistributionAnalysis.Defaults();
            // Snapshots without an explicit protocol resolve their legacy Replay value onto the two replay protocols.
            if (draft.TryGetValue("MfProtocol", out string? protocol))
            {
                // An empty protocol string clears the selection instead of looking up a protocol
                // with an empty name.
                if (protocol.Length == 0) MfProtocol.SelectedIndex = -1; else SelectMfProtocol(protocol);
            }
            else if (draft.TryGetValue("Replay", out string? replay) && bool.TryParse(replay, out bool legacyReplay))
                SelectMfProtocol(legacyReplay ? "legacy-v1" : "signed-v2");
            if (draft.TryGetValue("MfV22Draft", out string? v22Draft))
                mfV22Editor.RestoreDraft(JsonSerializer.Deserialize<Dictionary<string, string>>(v22Draft) ?? new());
            // Protocol-dependent controls are refreshed once, after both the protocol and its
            // draft are in place.
            RefreshMfProtocolControls();
        }
        finally { loading = prior; }
        // This runs after loading has been restored to its previous value.
        RefreshScientificConfigurationNotice();
    }

    static void ValidateRecoveryEditor(PrimeWorkingSnapshot saved)
    {
        // Missing parts, null editor values or a non-finite selected coordinate such as NaN are
        // rejected before any window state changes.
        if (saved is null || saved.Session is null || saved.Editor is null || saved.Editor.Any(p => p.Value is null)
            || saved.SelectedPpm is { } ppm && !double.IsFinite(ppm))
            throw RecoveryError("El editor o la coordenada seleccionada de la recuperación no son válidos.",
                "The recovered working editor or selected coordinate is invalid.");
        // The draft is parsed here only so that malformed JSON throws during validation, before
        // PublishPreparedRecovery has assigned any fields and ApplyWorkingEditor parses it again.
        if (saved.Editor.TryGetValue("MfV22Draft", out string? v22Draft))
            JsonSerializer.Deserialize<Dictionary<string, string>>(v22Draft);
    }

    /// <summary>
    /// The message language is picked when the exception is created.
    /// </summary>
    static InvalidDataException RecoveryError(string es, string en)
        => new(UiText.Language == "es" ? es : en);

    /// <summary>
    /// No reason gives an empty string, which callers check with Length == 0 to decide whether to
    /// add a warning.
    /// </summary>
    static string RecoveryBatchWarning(string? reason)
        => reason is null ? ""
            : UiText.Language == "es"
                ? "Sólo se recuperó el detalle de la rampa: el lote no estaba guardado con este alcance. Guarde y vuelva a abrir el archivo del lote para conservar todas las muestras y rampas."
                : "Only the ramp detail was recovered: the batch was not saved with this scope. Save and reopen the batch file to retain every sample and ramp.";

    /// <summary>Parses, loads, and verifies the saved-batch revision without publishing application state.</summary>
    Task<PreparedRecovery> PrepareRecoveryAsync(PrimeWorkingSnapshot saved, CancellationToken ct) => Task.Run(async () =>
    {
        // Runs on the thread pool and only builds a PreparedRecovery. Nothing here assigns window
        // state, so a failure leaves the current workspace as it is.
        ct.ThrowIfCancellationRequested();
        ValidateRecoveryEditor(saved);
        // The restore works on a clone of the saved session, so the journal's object is never
        // changed.
        PrimeSession restored = PrimeJson.Clone(saved.Session);
        if (restored.Study is not null) PrimeArchiveValidation.ValidateArchive(restored);
        Dictionary<string, string> editor = new(saved.Editor);
        // Without a batch reference, the snapshot must contain a study, or there would be nothing
        // to restore.
        if (saved.BatchRecovery is not { } batchReference)
        {
            if (restored.Study is null)
                throw RecoveryError("La recuperación no contiene un estudio de trabajo ni la referencia de un lote guardado.",
                    "The recovery snapshot contains neither a working study nor a saved batch reference.");
            return new PreparedRecovery(restored, editor, saved.SelectedPpm, null, "", "", saved.BatchUnavailableReason);
        }
        // Both hashes must be 64 characters long, the length of hex-encoded SHA-256, and the id
        // must parse in Guid "N" format (32 hex digits, no hyphens).
        if (string.IsNullOrWhiteSpace(batchReference.Path) || batchReference.Sha256?.Length != 64
            || batchReference.DocumentBinding?.Length != 64 || !Guid.TryParseExact(batchReference.DocumentId, "N", out _))
            throw RecoveryError("La referencia del lote recuperado está incompleta. Se conserva el estado actual.", "The recovered batch reference is incomplete. The current workspace is retained.");
        string fullPath = Path.GetFullPath(batchReference.Path);
        ct.ThrowIfCancellationRequested();
        // The file hash is checked before the file is opened, so a changed or replaced file is
        // rejected early.
        if (!File.Exists(fullPath) || !string.Equals(TraceabilityService.ComputeFileSha256(fullPath), batchReference.Sha256, StringComparison.OrdinalIgnoreCase))
            throw RecoveryError("Falta el archivo del lote guardado o ha cambiado su SHA256. Se conserva el estado actual.", "The saved batch file is missing or its SHA256 has changed. The current workspace is retained.");
        PrimeBatchDocument reopened = await PrimeBatchDocuments.OpenAsync(fullPath, ct).ConfigureAwait(false);
        // Matching the hash is not enough: the reopened document's id and its recomputed binding
        // must also match the values recorded at capture.
        if (reopened.Id != batchReference.DocumentId || BatchRecoveryBinding(reopened) != batchReference.DocumentBinding)
            throw RecoveryError("El lote guardado no corresponde al alcance o a las identidades de resultados recuperados. Se conserva el estado actual.", "The saved batch no longer matches the recovered scope or result identities. The current workspace is retained.");
        // SingleOrDefault throws when two entries share the selected id.
        PrimeBatchEntry? selected = reopened.Entries.SingleOrDefault(e => e.Id == batchReference.SelectedEntryId);
        // Rejects a selected id with no matching entry, a restored study whose entry has no study
        // or a different source fingerprint, and a batch-only snapshot whose entry carries a
        // session.
        if (batchReference.SelectedEntryId is not null && selected is null ||
            (restored.Study is not null && (selected?.Session?.Study is null || selected.SourceStudyFingerprint != restored.Study.Fingerprint)) ||
            (restored.Study is null && selected?.Session is not null))
            throw RecoveryError("El detalle de rampa recuperado no pertenece a la entrada seleccionada del lote guardado. Se conserva el estado actual.", "The recovered ramp detail does not belong to the selected saved batch entry. The current workspace is retained.");
        // The selection is taken from the snapshot, not from whatever selection the file held when
        // it was saved.
        reopened.SelectedEntryId = batchReference.SelectedEntryId;
        ct.ThrowIfCancellationRequested();
        // The hash is computed a second time so that a file changed during the open and the checks
        // above is caught.
        if (!string.Equals(TraceabilityService.ComputeFileSha256(fullPath), batchReference.Sha256, StringComparison.OrdinalIgnoreCase))
            throw RecoveryError("El lote guardado cambió durante la comprobación de recuperación. Se conserva el estado actual.",
                "The saved batch changed while recovery was being checked. The current workspace is retained.");
        return new PreparedRecovery(restored, editor, saved.SelectedPpm, reopened, fullPath, batchReference.Sha256, null);
    }, ct);

    async Task ApplyRecoveryAsync(PrimeWorkingSnapshot saved, CancellationToken ct = default)
    {
        // Cancellation is checked between preparing and publishing, so a cancel that arrives after
        // preparation never publishes.
        PreparedRecovery prepared = await PrepareRecoveryAsync(saved, ct);
        ct.ThrowIfCancellationRequested();
        PublishPreparedRecovery(prepared);
    }

    /// <summary>Synchronous restore of a snapshot without a saved batch reference.</summary>
    void ApplyRecovery(PrimeWorkingSnapshot saved)
    {
        // Restoring a saved batch needs asynchronous file checks, so this synchronous path accepts
        // only snapshots without a batch reference.
        if (saved.BatchRecovery is not null)
            throw new InvalidOperationException("Restore saved batches with ApplyRecoveryAsync.");
        ValidateRecoveryEditor(saved);
        PrimeArchiveValidation.ValidateArchive(saved.Session);
        PublishPreparedRecovery(new PreparedRecovery(PrimeJson.Clone(saved.Session), new(saved.Editor), saved.SelectedPpm, null, "", "", saved.BatchUnavailableReason));
    }

    void PublishPreparedRecovery(PreparedRecovery prepared)
    {
        // A restore is refused while a batch window is busy. This check comes before any field is
        // assigned.
        if (OwnedWindows.OfType<PrimeBatchWindow>().Any(w => w.IsBusy))
            throw new InvalidOperationException(RL("Espere a que termine la operación del lote antes de restaurar el historial.",
                "Finish the batch operation before restoring history."));
        recoveryApplying = true;
        loading = true;
        try
        {
            recoveryRevision++;
            // Any running operation is cancelled before the session it works on is replaced.
            cancellation?.Cancel();
            session = prepared.Session;
            batchDocument = prepared.Batch;
            batchDocumentPath = prepared.BatchPath;
            batchDocumentFileSha256 = prepared.BatchSha256;
            RememberBatchRecoveryBinding(prepared.Batch);
            recoveryBatchNotice = RecoveryBatchWarning(prepared.BatchUnavailableReason);
            // A working recovery can contain a different study than projectPath. Clear the link
            // rather than letting Save overwrite an unrelated project with a recovered archive.
            projectPath = "";
            physicalInput = prepared.Session.Flow?.Study.Request;
            selected = prepared.SelectedPpm;
            alignmentNotice = "";
            if (session.Study is not null) RefreshSession();
            else { Plot.Set(null, null, true); PeaksList.ItemsSource = null; AcquisitionInfo.Text = ""; StudyTitle.Text = prepared.Batch?.Name ?? "PelbeTor Prime"; UpdateMapUi(); }
            // loading is set again so the editor restore below runs with it true, whatever the
            // refresh calls above left it as.
            loading = true;
            ApplyWorkingEditor(prepared.Editor);
            // The coordinate is selected after the editor values are applied.
            if (selected is { } section) SelectPpm(section);
            // Owned editor windows would show state from before the restore, so they are closed.
            // Help windows are left open.
            CloseOwnedRecoveryEditors();
            RefreshAdvice();
            UpdateAlgorithmRecipeInfo();
            RefreshBatchWorkspace();
            if (recoveryBatchNotice.Length > 0) Status.Text = recoveryBatchNotice;
        }
        finally { loading = false; recoveryApplying = false; }
    }

    void CloseOwnedRecoveryEditors()
    {
        // The owned windows are copied to an array first, because closing a window changes
        // OwnedWindows while the loop is running.
        foreach (Window window in OwnedWindows.Cast<Window>().ToArray())
        {
            if (window is HelpWindow) continue;
            window.Close();
        }
    }

    async Task MoveRecoveryAsync(bool redo, string? id = null)
    {
        if (busy || recovery is null || recoveryApplying || recoveryClosing) return;
        // Unsaved edits are written as a journal entry before moving. If that write fails, the
        // move stops, so a history step cannot throw away edits that were never recorded.
        if (!await CaptureRecoveryAsync()) return;
        // Without an id the move follows the journal's undo or redo target; with an id it jumps to
        // that entry.
        RecoveryEntry? target = id is null
            ? (redo ? recovery.RedoTarget : recovery.UndoTarget)
            : recovery.Entries.FirstOrDefault(e => e.Id == id);
        // busy is checked again because another operation may have started during the capture
        // await.
        if (busy) return;
        if (target is null) { Status.Text = RL("No hay otro estado en el historial.", "No other history revision is available."); return; }
        try
        {
            busy = true;
            // The window is disabled so no input arrives while the revision is read, prepared and
            // published.
            IsEnabled = false;
            var desired = recovery.Read(target.Id);
            PreparedRecovery prepared = await PrepareRecoveryAsync(desired, CancellationToken.None);
            // The batch-window check is repeated before the journal selection changes, so the
            // journal is not moved to a revision that publishing would then refuse.
            if (OwnedWindows.OfType<PrimeBatchWindow>().Any(w => w.IsBusy))
                throw new InvalidOperationException(RL("Espere a que termine la operación del lote.", "Finish the batch operation first."));
            await recovery.SelectAsync(target.Id);
            PublishPreparedRecovery(prepared);
            // Right after publishing, the window matches the selected entry, so there is nothing
            // new to capture.
            recoveryDirty = false;
            Status.Text = RL("Historial restaurado sin recalcular ni modificar archivos originales. Guarde una copia nueva.",
                "History restored without recalculation or original-file changes. Save a new copy.") +
                (recoveryBatchNotice.Length == 0 ? "" : " " + recoveryBatchNotice);
        }
        catch (Exception ex) { Status.Text = UiText.TranslateDisplay(ex.Message); }
        finally { busy = false; IsEnabled = true; }
    }

    /// <summary>
    /// These button handlers use the same move path as Ctrl+Z and Ctrl+Y.
    /// </summary>
    public async void UndoRecovery_Click(object sender, RoutedEventArgs e) => await MoveRecoveryAsync(false);
    public async void RedoRecovery_Click(object sender, RoutedEventArgs e) => await MoveRecoveryAsync(true);
}
