/*
 * Manages recovery snapshots for the main window: it lists local history and other sessions'
 * snapshots for restore, asks the user to save or discard before the open work is replaced or the
 * window closes, and links a newly archived TTMS reference to the open ramp and batch. Closing
 * runs as a chain: RecoveryClosing cancels the first close, captures a snapshot, calls the
 * replacement confirmation, closes the journal and then calls Close again. The busy,
 * recoveryClosing and recoveryClosed flags, the recovery journal, the session and batchDocument
 * are shared by every method here. Archive linking can also fork a pending revision of the ramp.
 * That revision is written through SaveNewProspectiveBatchAsync, which checks the destination,
 * verifies every pinned input, writes and re-reads a temporary file, and only then moves it into
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.Threading;
using System.Windows.Threading;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    // Opening history shows local snapshots; it never promotes a recovery entry or writes a study.
    public async void RecoveryHistory_Click(object sender, RoutedEventArgs e)
    {
        // The history is built only after the current state is captured as "working-copy", so the
        // newest local entry matches the screen. If that capture fails, no dialog is shown.
        if (busy || recovery == null) return;
        if (!await CaptureRecoveryAsync("working-copy")) return;
        // Local entries are listed in reverse of the journal's order. Each choice fills exactly
        // one of Entry or Candidate, and the null slot decides which restore branch runs after the
        // dialog.
        var choices = recovery.Entries.Reverse().Select(m =>
            new RecoveryChoice(m.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + " · " + m.Reason, m, null)).ToList();
        // Snapshots from other sessions are looked up under RecoveryRoot with the "prime" key. A
        // null study gives a label that ends after the session marker.
        choices.AddRange(RecoveryJournal<PrimeWorkingSnapshot>.FindRecent(RecoveryRoot, "prime", PrimeJson.Options).Select(c =>
            new RecoveryChoice(c.Entry.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture)
                + RL(" · otra sesión · ", " · previous session · ") + c.State.Session.Study?.Name, null, c)));
        var list = new ListBox { Margin = new Thickness(12), ItemsSource = choices, DisplayMemberPath = "Label" };
        var restore = new Button { Content = RL("Restaurar revisión seleccionada", "Restore selected revision"), Margin = new Thickness(12), Padding = new Thickness(12) };
        DockPanel.SetDock(restore, Dock.Bottom); // reserve the command area before the list can fill the window
        var panel = new DockPanel();
        panel.Children.Add(restore);
        panel.Children.Add(list);
        var window = new Window { Owner = this, Title = RL("Historial local · no sustituye resultados originales", "Local history · original results remain unchanged"), Width = 580, Height = 420, Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        RecoveryChoice chosen = null;
        // A click with nothing selected leaves the dialog open. The title-bar close leaves
        // DialogResult not true, so nothing is restored.
        restore.Click += (_, _) => { if (list.SelectedItem is RecoveryChoice c) { chosen = c; window.DialogResult = true; } };
        if (window.ShowDialog() != true || chosen == null) return;
        // A local entry is restored through MoveRecoveryAsync with its id. A previous session's
        // state is applied directly and then captured, so this session's journal also holds the
        // restored state.
        if (chosen.Entry is { } local) await MoveRecoveryAsync(false, local.Id);
        else if (chosen.Candidate is { } previous)
        {
            try
            {
                // Setting busy and disabling the window block re-entry and input while the state
                // is applied. The finally block re-enables both even if apply or capture throws.
                busy = true;
                IsEnabled = false;
                await ApplyRecoveryAsync(previous.State);
                await CaptureRecoveryAsync("restored-previous-session");
            }
            catch (Exception ex) { Status.Text = UiText.TranslateDisplay(ex.Message); }
            finally { busy = false; IsEnabled = true; }
        }
    }

    // An explicit owner lets an asynchronous close workflow keep the dialog attached to the
    // topmost visible window when closing or transferring focus changed the active window.
    private Window RecoveryConfirmationOwner(Window requestingWindow) => requestingWindow ?? this;
    // Used by explicit replacement actions and by close.
    private Task<bool> ConfirmRecoveryReplacementAsync() =>
        ConfirmRecoveryReplacementFromAsync(this, CancellationToken.None);

    // A cancellation is buffered until the modal has returned; the replacement workflow
    // never continues after cancellation or after a save/move has failed.
    private async Task<bool> ConfirmRecoveryReplacementFromAsync(Window requestingWindow, CancellationToken ct)
    {
        // A true result lets the caller replace the context or close. A false result keeps the
        // user in the current session. Cancellation is checked before the capture, after the
        // capture and after the modal.
        ct.ThrowIfCancellationRequested();
        // While another operation runs, the answer is false and the work is kept, without
        // prompting.
        if (busy) return false;
        // With no study and no batch, or with no journal and none requested, there is nothing to
        // protect, so the caller may go on.
        if ((session.Study == null && batchDocument == null) || (recovery == null && !recoveryRequested)) return true;
        // A successful capture with no changes needs no question. A failed capture still prompts,
        // but with the warning that the working copy was not retained.
        var captured = await CaptureRecoveryWithCancellationAsync("before-replace", ct);
        ct.ThrowIfCancellationRequested();
        if (captured && !HasRecoveryChanges) return true;
        string choiceMessage = captured ? RL("Hay cambios sin guardar. ¿Guardar antes de continuar?\nSí: guardar una copia. No: continuar; el historial local conserva el estado anterior. Cancelar: seguir en esta sesión.",
            "There are unsaved changes. Save before continuing?\nYes: save a copy. No: continue; local history retains the preceding state. Cancel: remain in this session.")
            : RL("No se pudo conservar la última copia de trabajo.\nSí: guardar el proyecto antes de continuar. No: descartar explícitamente los cambios no guardados; podrían perderse. Cancelar: seguir trabajando.",
            "The latest working copy could not be retained.\nYes: save the project before continuing. No: explicitly discard unsaved changes; they may be lost. Cancel: keep working.");
        // A batch context adds a note on scope. A batch with no study is saved as a whole; with a
        // study, the editor's detail is saved as a separate project.
        if (batchDocument != null)
            choiceMessage += session.Study == null
                ? RL("\n\nEste contexto sólo contiene un lote: Sí guarda el archivo con todas sus muestras y rampas.", "\n\nThis context only contains a batch: Yes saves the file with all samples and ramps.")
                : RL("\n\nEl detalle editable se guarda como proyecto independiente. El lote conserva sus resultados aceptados, sin sustituirlos por los cambios del editor; si su alcance no está guardado, se pedirá guardar también el archivo del lote.",
                    "\n\nThe editable detail is saved as a separate project. The batch retains its accepted results without replacing them with editor changes; if its scope is not saved, you will also be asked to save the batch file.");
        var owner = RecoveryConfirmationOwner(requestingWindow);
        var choice = Dialogs.Message(owner, choiceMessage, RL("Conservar el trabajo", "Keep your work"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // A cancellation that arrived while the modal was open takes effect only here, after the
        // dialog has returned.
        ct.ThrowIfCancellationRequested();
        if (choice == MessageBoxResult.Cancel) return false;
        // Any answer other than Yes or Cancel goes on without saving.
        if (choice != MessageBoxResult.Yes) return true; // Discard is only an explicit user choice.
        // In a batch-only context, success depends only on the batch being saved. A cancelled or
        // failed batch save returns false.
        if (session.Study == null)
        {
            // Current single-study edits remain a dirty batch entry; never materialize a
            // hidden standalone recovery whose Save Project command would divide two scopes.
            var batchSaved = batchDocument != null && await SaveBatchWithDialogFromAsync(owner);
            return batchSaved;
        }
        // The project is saved first. The batch then needs no further save when there is no batch
        // or a saved batch recovery reference already exists.
        if (!await SaveWorkingProjectFromAsync(owner)) return false;
        return batchDocument == null || HasSavedBatchRecoveryReference || await SaveBatchWithDialogFromAsync(owner);
    }

    // Closing cancels until the deterministic snapshot and any explicit user choice have finished.
    private async void RecoveryClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only the awaited save/discard/cancel decision below may close this window.
        if (recoveryClosed || (recovery == null && !recoveryRequested)) return;
        // A second close request while the workflow is still running is cancelled, so only the
        // awaited decision can close the window.
        if (recoveryClosing)
        {
            e.Cancel = true;
            return;
        }
        // While busy, or while the batch manager is busy, this handler neither cancels the close
        // nor captures a snapshot.
        if (busy || batchManagerWindow?.IsBusy == true)
            return;
        // e.Cancel must be set before the first await, because WPF reads it when the handler
        // returns at that await. The real close is issued later.
        e.Cancel = true;
        recoveryClosing = true;
        // The periodic capture is paused so it cannot run between these steps. Every path that
        // keeps the window open restarts it.
        recoveryTimer.Stop();
        try
        {
            // The result is not checked here. The confirmation captures again as "before-replace"
            // and words its prompt by that result.
            await CaptureRecoveryAsync("before-close");
            if (!await ConfirmRecoveryReplacementAsync())
            {
                recoveryTimer.Start();
                return;
            }
            recoveryClosing = true;
            // After the journal closes, recoveryClosed makes the re-entered handler return at its
            // first check. BeginInvoke defers Close until this handler has finished.
            if (recovery != null) await recovery.CloseAsync();
            recoveryClosed = true;
            Dispatcher.BeginInvoke(new Action(Close));
        }
        catch (Exception ex)
        {
            Status.Text = UiText.TranslateDisplay(ex.Message);
            recoveryTimer.Start();
        }
        finally { recoveryClosing = false; }
    }

    // An archive is written first. Its hash is then explicitly attached to the OPEN ramp and to the
    // current batch; neither the previous batch result nor other ramps are calculated or rewritten.
    internal async Task RegisterReferenceSourceArchiveAsync(PrimeStudy source, ReferenceInputHash archive, CancellationToken ct)
    {
        // The ramp must still be the study that was archived. Otherwise nothing is linked, and the
        // archive on disk stays selectable on its own.
        if (session.Study?.Fingerprint != source.Fingerprint)
            throw new InvalidOperationException("The current ramp changed while archiving its reference; the saved archive remains independent and can be selected explicitly.");
        var currentBatch = batchDocument;
        // The batch clone, file path and stored hash are taken before any change. The clone is the
        // parent content for a fork, so the fork does not carry the new session-level link.
        var before = currentBatch == null ? null : PrimeJson.Clone(currentBatch);
        var parentPath = batchDocumentPath; var parentSha = batchDocumentFileSha256;
        // The archive is validated before any change, so a rejected archive throws and leaves the
        // session and batch as they were.
        PrimeTtmsReferenceArchives.ValidateLinks(new[] { archive });

        // Duplicates are matched on the path and hash pair. The same path with a different hash is
        // added as another entry.
        session.ReferenceSourceArchives ??= new List<ReferenceInputHash>();
        if (!session.ReferenceSourceArchives.Any(p => p.Path == archive.Path && p.Sha256 == archive.Sha256))
            session.ReferenceSourceArchives.Add(archive);
        if (batchDocument is { } document)
        {
            // Mutate the open document directly: editor/save-state objects are retained and the
            // normal save/register paths can verify and serialize exactly the same dirty object.
            document.ReferenceSourceArchives ??= new List<ReferenceInputHash>();
            if (!batchDocument.ReferenceSourceArchives.Any(p => p.Path == archive.Path && p.Sha256 == archive.Sha256))
                batchDocument.ReferenceSourceArchives.Add(archive);
        }
        // The new links exist only in memory until the session or batch is saved, which the status
        // message asks for.
        MarkRecoveryDirty();
        Status.Text = UiText.Language == "es"
            ? "TTMS local archivado y conectado explícitamente. Guarde la sesión/lote para conservar el enlace. No se ha calculado ILT/mapa ni transferido el factor; resultados anteriores intactos."
            : "Local TTMS archived and explicitly linked. Save the session/batch to retain its link. No ILT/map or factor transfer has run; prior results are unchanged.";

        // The fork is offered only when a batch existed and has a saved file on disk.
        if (before == null || string.IsNullOrWhiteSpace(parentPath) || !File.Exists(parentPath)) return;
        // The ramp is matched by process number, by root path (full, trailing separators trimmed,
        // case-insensitive) and by the same experiments in the same order.
        var target = before.Entries.SingleOrDefault(e =>
            e.ProcessNumber == source.SourceProcessNumber
            && Path.GetFullPath(e.Root).TrimEnd('\\', '/').Equals(Path.GetFullPath(source.Root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
            && PrimeBatchDocuments.ParseExperiments(e.Experiments).SequenceEqual(source.Rows.Select(r => r.Experiment)));
        if (target == null) return;
        // This content hash, the batch reference and the study fingerprint are checked again after
        // each await to detect edits made in between.
        var currentBatchHash = PrimeJson.Hash(batchDocument);
        bool es = UiText.Language == "es";
        // The default button is No, so pressing Enter does not start a fork.
        if (MessageBox.Show(this,
                es ? "¿Preparar una NUEVA revisión pendiente de esta rampa con el TTMS que acaba de archivar? El resultado anterior permanece en el lote guardado. No se calcula nada ni se cambian otras rampas. Tendrá que guardar el nuevo lote con otro nombre."
                    : "Prepare a NEW pending revision of this ramp using the TTMS just archived? The previous result remains in the saved batch. Nothing is calculated and other ramps are not changed. Save the new batch under another name.",
                es ? "Nueva configuración local TTMS" : "New local TTMS recipe",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            var reason = es
                ? "Confirmación explícita en el flujo de archivo TTMS: preparar sólo esta misma rampa como nueva configuración pendiente con el archivo local recién guardado; conservar resultados anteriores y demás rampas."
                : "Explicit confirmation in the TTMS archive workflow: prepare only this same ramp as a new pending recipe using the local archive just saved; retain all previous results and other ramps.";
            // A stored hash of 64 characters (hex SHA-256) is reused. Otherwise the parent file is
            // hashed now.
            var parentPin = new ReferenceInputHash(parentPath, parentSha.Length == 64 ? parentSha : TraceabilityService.ComputeFileSha256(parentPath));
            // The parent file must still match its pin before the fork is built from it.
            SharedReferenceAttenuation.VerifyInputs(new[] { parentPin }, ct);
            // The fork is built off the UI thread from the pre-change clone, and it is aimed at
            // the matched entry's id.
            var fork = await Task.Run(() => PrimeLocalReferenceArchiveBinding.ForkPending(before, parentPath, target.Id, archive, Environment.UserName, reason, true, ct), ct);
            if (batchDocument != currentBatch || PrimeJson.Hash(batchDocument) != currentBatchHash || session.Study?.Fingerprint != source.Fingerprint)
                throw new InvalidOperationException("The batch or current ramp changed while preparing the future recipe; the saved TTMS archive remains available.");
            var sfd = new SaveFileDialog { Filter = "Prime batch|*.prime-batch.json", FileName = "TTMS_local_nueva_revision_pendiente.prime-batch.json", OverwritePrompt = true,
                Title = es ? "Guardar lote futuro NUEVO · no sustituir anteriores" : "Save NEW future batch · do not replace earlier files" };
            var chosenDestination = Dialogs.Show(sfd, this);
            // Cancelling the save dialog ends the workflow. The archive link added above stays in
            // place.
            if (chosenDestination != true) return;
            // The checks are repeated because the user could edit during the modal save dialog.
            if (batchDocument != currentBatch || PrimeJson.Hash(batchDocument) != currentBatchHash || session.Study?.Fingerprint != source.Fingerprint)
                throw new InvalidOperationException("The batch or ramp changed before saving; the current editor is retained.");
            var saved = await SaveNewProspectiveBatchAsync(sfd.FileName, fork, parentPin, source.Root, ct);
            Status.Text = es
                ? "Lote futuro nuevo guardado en " + saved + ". Cierre el editor y abra ese archivo para calcular. El contexto actual y los resultados anteriores permanecen intactos; no se ha ejecutado ILT/mapa."
                : "New future batch saved to " + saved + ". Close the editor and open that file to calculate. The current context and previous results remain unchanged; no ILT/map has run.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
        {
            Status.Text = (es ? "TTMS archivado, pero no se preparó la revisión pendiente. Guarde/revise el lote y vuelva a intentarlo: "
                : "TTMS archived, but the pending revision was not prepared. Save/review the batch and retry: ") + ex.Message;
        }
    }

    // Destination binding happens before a stream opens. The temporary file is same-directory
    // and owned only here; an existing destination is refused and the source batch remains untouched.
    internal static void ValidateProspectiveBatchDestination(string destination, string parentFile, string originalRoot)
    {
        // The paths are normalised before comparison. For example, a root "D:\Runs\A\" becomes
        // "D:\Runs\A", so "D:\Runs\A\x.json" is refused while "D:\Runs\AB\x.json" passes, thanks
        // to the appended separator.
        destination = Path.GetFullPath(destination);
        parentFile = Path.GetFullPath(parentFile);
        originalRoot = Path.GetFullPath(originalRoot).TrimEnd('\\', '/');
        if (destination.Equals(parentFile, StringComparison.OrdinalIgnoreCase)
            || destination.Equals(originalRoot, StringComparison.OrdinalIgnoreCase)
            || destination.StartsWith(originalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A future batch must use a new path outside its parent and immutable acquisition root.");
        // GetAttributes succeeds for an existing file or directory, which raises the IOException.
        // The two not-found exceptions mean the path is free, and the IOException is not caught by
        // them.
        try { File.GetAttributes(destination); throw new IOException("The destination already exists; no previous file is overwritten."); }
        catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        var parentDirectory = new DirectoryInfo(Path.GetDirectoryName(destination));
        if (!parentDirectory.Exists) throw new DirectoryNotFoundException("Choose an existing, explicit destination folder.");
        // Every ancestor up to the volume root is inspected, and any reparse point aborts.
        for (var directory = parentDirectory; directory != null; directory = directory.Parent)
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Future batch destinations must not traverse junctions or symbolic links.");
    }

    /// <summary>
    /// Returns the full destination path only after the temporary file has been written, re-read,
    /// checked against the snapshot's hash and moved into place.
    /// </summary>
    internal static async Task<string> SaveNewProspectiveBatchAsync(string destination, PrimeBatchDocument document,
        ReferenceInputHash parentPin, string originalRoot, CancellationToken ct)
    {
        destination = Path.GetFullPath(destination);
        // The destination and the parent pin are checked before any stream opens.
        ValidateProspectiveBatchDestination(destination, parentPin.Path, originalRoot);
        SharedReferenceAttenuation.VerifyInputs(new[] { parentPin }, ct);
        // The editor/session batch remains open and dirty. Persist an independent literal clone;
        // never call the normal registered Save path on it or mark the source document as saved.
        var snapshot = PrimeJson.Clone(document);
        PrimeBatchDocuments.Validate(snapshot);
        // Each input the batch names is verified against its pin: the batch archives, per-entry
        // archives and revision parent files.
        foreach (var archive in snapshot.ReferenceSourceArchives ?? new List<ReferenceInputHash>())
            SharedReferenceAttenuation.VerifyInputs(new[] { archive }, ct);
        foreach (var entry in snapshot.Entries)
            if (entry.LocalReferenceSourceArchive is { } entryArchive)
                SharedReferenceAttenuation.VerifyInputs(new[] { entryArchive }, ct);
        if (snapshot.ReferenceTransferRevision is { } transferParent)
            SharedReferenceAttenuation.VerifyInputs(new[] { transferParent.ParentFile }, ct);
        if (snapshot.ReferenceFreeRevision is { } freeParent)
            SharedReferenceAttenuation.VerifyInputs(new[] { freeParent.ParentFile }, ct);
        // The temporary file sits in the destination's own folder, so the final Move is a rename
        // there. Its name is a dot, the destination name, ".pending-" and a 32-hex GUID.
        string temporary = Path.Combine(Path.GetDirectoryName(destination), "." + Path.GetFileName(destination) + ".pending-" + Guid.NewGuid().ToString("N"));
        // owned becomes true only after CreateNew succeeds. CreateNew fails on an existing name,
        // so the finally block never deletes a file it did not create.
        bool owned = false;
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                owned = true;
                await JsonSerializer.SerializeAsync(stream, snapshot, PrimeJson.Options, ct);
                // Flush(true) asks the OS to write its buffers to disk after the managed flush.
                await stream.FlushAsync(ct); stream.Flush(true);
            }
            // Re-reading and comparing hashes confirms that the bytes on disk deserialize to the
            // same content as the snapshot.
            var written = await PrimeJson.ReadAsync<PrimeBatchDocument>(temporary, ct);
            PrimeBatchDocuments.Validate(written);
            if (PrimeJson.Hash(written) != PrimeJson.Hash(snapshot)) throw new InvalidDataException("The pending future batch failed literal serialization verification.");
            ct.ThrowIfCancellationRequested();
            // The parent and archive pins are re-verified after the write, in case a file changed
            // while it was written.
            SharedReferenceAttenuation.VerifyInputs(new[] { parentPin }, ct);
            foreach (var archive in snapshot.ReferenceSourceArchives ?? new List<ReferenceInputHash>())
                SharedReferenceAttenuation.VerifyInputs(new[] { archive }, ct);
            foreach (var entry in snapshot.Entries)
                if (entry.LocalReferenceSourceArchive is { } entryArchive)
                    SharedReferenceAttenuation.VerifyInputs(new[] { entryArchive }, ct);
            // The destination is checked again just before the move, since time passed during the
            // write and the checks.
            ValidateProspectiveBatchDestination(destination, parentPin.Path, originalRoot);
            // No-overwrite move: if another same-user reparse/file appears, Move fails instead of replacing it.
            File.Move(temporary, destination);
            // Clearing owned keeps the moved file from the cleanup in finally.
            owned = false;
            return destination;
        }
        finally { if (owned && File.Exists(temporary)) File.Delete(temporary); }
    }

    // A UI-local explicit confirmation only. Validation, hashing and signing remain independent tools.
    private void InitializeReferencePreflight()
    {
        // The button is registered by name in the window's name scope. It is skipped by the shared
        // localization because LocalizeReferencePreflight sets its text.
        RegisterName(referencePreflightButton.Name, referencePreflightButton);
        DesktopUiLocalization.SetSkip(referencePreflightButton, true);
        // Keep the primary calculation button first in the action row; place the new explicit review
        // immediately after it. No selected future revision may be silently replaced by defaults.
        var rail = (Panel)MapHeading.Parent;
        ((Panel)rail.Children[1]).Children.Insert(2, referencePreflightButton);
        LocalizeReferencePreflight();
        UiText.LanguageChanged += OnReferencePreflightChanged;
        // The static LanguageChanged event would keep this window alive and call the handler after
        // close without this unsubscribe.
        Closed += (_, _) => UiText.LanguageChanged -= OnReferencePreflightChanged;
        referencePreflightButton.Click += async (_, _) =>
        {
            // Clicks are ignored while busy or when no study is open.
            if (busy || session.Study == null) return;
            try
            {
                // Options are updated only when the review returns a result whose hash differs
                // from the current options, so an unchanged review leaves the editable options as
                // they were.
                var reviewed = await ReviewReferencesBeforeCalculationAsync(ReadOptions(true, null));
                if (reviewed != null && PrimeJson.Hash(reviewed) != PrimeJson.Hash(session.Options))
                    UpdateEditableOptions(reviewed, BatchL("Configuración futura revisada explícitamente; mapas y resultados anteriores intactos.",
                        "Future settings explicitly reviewed; existing maps and results unchanged."));
            }
            catch (Exception ex) { Status.Text = ex.Message; }
        };
    }
}
