/*
 * Builds the workbench's exchange page and handles its actions: preserving the current signal,
 * importing and exporting archives, binding original files, revising the recipe and metadata,
 * replaying, retaining an archive reference and saving a review. The handlers share
 * exchangePackage, exchangeDraftDirty, exchangeReplay, exchangeArchivePath and an exchangeEpoch
 * counter that only ever increases. CommitValidatedExchange installs each new package: it bumps
 * the epoch, clears state derived from the old package and rewrites the editor. Asynchronous
 * handlers first snapshot the package and epoch, do their work inside Run, and publish only if the
 * epoch has not changed. UpdateExchangeActions then recomputes which buttons are enabled.
 */
using PelbeTor.Core;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow
{
    /// <summary>
    /// Lays out the page in a fixed order: the capture and import buttons, the collapsed originals
    /// section, the processed section, the collapsed editable contract, the cache and engine
    /// options, the replay and export buttons, the notice and details text, and the governance
    /// buttons. It also wires the editor's change handler.
    /// </summary>
    private void BuildExchange()
    {
        var page = Page(L("Intercambio y reproducción", "Exchange and replay"));
        page.Children.Add(Text(L("Conservar entradas, compartir la receta y crear revisiones reproducibles",
            "Preserve inputs, share the recipe and create reproducible revisions"), 21, true));
        page.Children.Add(Text(L("v1 repite la atenuación conservada. v2 reextrae una región fija firmada desde originales procesados Bruker/Spinsolve con receta y orden revisados, verifica su coincidencia y crea una revisión nueva. Ninguna ruta reconstruye FID, deduce b nominal ni certifica una muestra. Las revisiones importadas no se aplican retrospectivamente al proyecto abierto.",
            "v1 repeats preserved attenuation. v2 re-extracts a fixed signed region from Bruker/Spinsolve processed originals using a reviewed recipe/order, verifies agreement and creates a new revision. Neither route reconstructs FID, infers nominal b or certifies a sample. Imported reviews are not retrospectively applied to the open project."),
            13, false));
        var row = new WrapPanel();
        exchangeCaptureButton = Action(L("1 · Conservar señal vinculada", "1 · Preserve linked signal"), CaptureExchange);
        exchangeCaptureButton.Name = "ExchangeCapture"; row.Children.Add(exchangeCaptureButton);
        var importButton = AsyncAction(L("Abrir paquete versionado…", "Open versioned package…"), ImportExchange);
        importButton.Name = "ExchangeImport"; row.Children.Add(importButton);
        page.Children.Add(row);
        var original = new StackPanel();
        original.Children.Add(Text(L("Originales opcionales: conservará los bytes sin editarlos. Revise confidencialidad antes de compartir. Añadir archivos NO demuestra que la atenuación se extrajo de ellos.",
            "Optional originals: bytes are preserved without editing. Review confidentiality before sharing. Adding files does NOT prove attenuation was extracted from them."), 13, false));
        // Until this box is ticked, CaptureExchangeOriginals refuses to run, so the user must
        // confirm the binding before any originals are added.
        exchangeOriginalBinding.Content = L("He comprobado que estos archivos pertenecen a la misma preparación y procesado; vinculación revisada por el usuario, no reextracción automática", "I checked these files belong to the same preparation and processing; user-reviewed binding, not automatic re-extraction");
        original.Children.Add(exchangeOriginalBinding);
        var sourceRow = new WrapPanel();
        sourceRow.Children.Add(Text(L("Experimentos Bruker (ej. 10:32)", "Bruker experiments (e.g. 10:32)"), 13, false));
        sourceRow.Children.Add(exchangeExperiments);
        sourceRow.Children.Add(Text(L("Procesado", "Processing number"), 13, false));
        sourceRow.Children.Add(exchangeProcess);
        original.Children.Add(sourceRow);
        var sourceButtons = new WrapPanel();
        sourceButtons.Children.Add(AsyncAction(L("Añadir originales Bruker…", "Add Bruker originals…"),
            () => CaptureExchangeOriginals("bruker")));
        sourceButtons.Children.Add(AsyncAction(L("Añadir originales Spinsolve…", "Add Spinsolve originals…"),
            () => CaptureExchangeOriginals("spinsolve")));
        original.Children.Add(sourceButtons);
        page.Children.Add(new Expander { Header = L("Originales y lectores de formato", "Originals and format readers"), Content = original, IsExpanded = false, Margin = new Thickness(4) });
        // The processed-exchange controls are inserted here, between the originals section and the
        // editable contract.
        BuildProcessedExchange(page);
        var advanced = new StackPanel();
        advanced.Children.Add(Text(L("Receta y metadatos documentados. Desconocido no es cero. Aplicar cambios crea una revisión derivada; no modifica el paquete anterior.",
            "Recipe and documented metadata. Unknown is not zero. Applying edits creates a derived revision; it does not modify the previous package."), 13, false));
        advanced.Children.Add(exchangeEditor);
        exchangeReviseButton = Action(L("Aplicar receta / metadatos como nueva revisión", "Apply recipe / metadata as a new revision"), ReviseExchange);
        exchangeReviseButton.Name = "ExchangeRevise"; advanced.Children.Add(exchangeReviseButton);
        page.Children.Add(new Expander { Header = L("Avanzado · contrato editable", "Advanced · editable contract"), Content = advanced, IsExpanded = false, Margin = new Thickness(4) });
        // These two boxes are read only when replay starts: the first picks a cache folder or
        // none, and the second becomes the engine-change permission in the replay options.
        exchangeCache.Content = L("Caché local optativa: reutilizar únicamente resultados con entradas, receta, calibración y motor idénticos", "Optional local cache: reuse only results with identical inputs, recipe, calibration and engine");
        exchangeEngineChange.Content = L("Autorizo una revisión nueva si el motor o entorno numérico difiere o es desconocido en el archivo", "I authorize a new revision if engine or numerical environment differs or is unknown in the archive");
        page.Children.Add(exchangeCache);
        page.Children.Add(exchangeEngineChange);
        var actions = new WrapPanel();
        exchangeReplayButton = AsyncAction(L("2 · Ejecutar replay conservado", "2 · Replay preserved inputs"), ReplayExchange);
        exchangeReplayButton.Name = "ExchangeReplay"; actions.Children.Add(exchangeReplayButton);
        exchangeExportButton = AsyncAction(L("3 · Exportar paquete nuevo…", "3 · Export new package…"), ExportExchange);
        exchangeExportButton.Name = "ExchangeExport"; actions.Children.Add(exchangeExportButton);
        page.Children.Add(actions);
        page.Children.Add(exchangeNotice);
        page.Children.Add(exchangeDetails);
        var governance = new WrapPanel();
        exchangeRetainButton = Action(L("Vincular archivo al historial del proyecto", "Retain archive reference in project history"), RetainExchange);
        exchangeRetainButton.Name = "ExchangeRetain"; governance.Children.Add(exchangeRetainButton);
        exchangeSaveReviewButton = AsyncAction(L("Guardar revisión independiente append-only", "Save standalone append-only review"), SaveExchangeReview);
        exchangeSaveReviewButton.Name = "ExchangeSaveReview"; governance.Children.Add(exchangeSaveReviewButton);
        page.Children.Add(governance);
        page.Children.Add(Text(L("Un archivo ausente, corrupto, de versión incompatible o con motor distinto produce un diagnóstico. No se eliminan puntos ni se sustituyen parámetros silenciosamente. Cancelar no publica resultados parciales. NNLS/Tikhonov comprueban cancelación antes/después de su llamada síncrona.",
            "Missing, corrupt, incompatible-version or different-engine files produce a diagnostic. No silent removal of points or parameter substitution. Cancellation does not publish partial results. NNLS/Tikhonov check cancellation before/after their synchronous call."), 13, false));
        // Any edit the user makes to the recipe/metadata JSON invalidates whatever was derived
        // from the package being shown.
        exchangeEditor.TextChanged += (_, _) =>
        {
            // CommitValidatedExchange sets this flag while it writes the editor text itself, so
            // loading a package does not count as a user edit.
            if (exchangeUpdating)
                return;
            // Bumping the epoch makes any import, capture, replay or export already in flight
            // refuse to publish its result, because each compares against the epoch it captured.
            exchangeEpoch++;
            exchangeDraftDirty = true;
            // A replay of the old recipe no longer matches the draft, so it is dropped together
            // with its pending review.
            exchangeReplay = null;
            InvalidatePendingReview();
            UpdateExchangeActions();
        };
        // Sets the initial button states; with no package loaded, only capture (when a signal
        // exists) and import can be used.
        UpdateExchangeActions();
    }

    private void UpdateExchangeActions()
    {
        // Every button except replay also requires this, so nothing can be started while
        // cancellation is set.
        bool idle = cancellation is null;
        UpdateProcessedExchangeActions(idle);
        if (exchangeCaptureButton is not null) exchangeCaptureButton.IsEnabled = idle && signal is not null;
        if (exchangeReplayButton is not null) exchangeReplayButton.IsEnabled = ExchangeCanReplay;
        // Revise and export are mutually exclusive on the dirty flag: an edited draft must be
        // applied as a new revision before anything can be exported.
        if (exchangeReviseButton is not null) exchangeReviseButton.IsEnabled = idle && exchangePackage is not null && exchangeDraftDirty;
        if (exchangeExportButton is not null) exchangeExportButton.IsEnabled = idle && exchangePackage is not null && !exchangeDraftDirty;
        if (exchangeRetainButton is not null) exchangeRetainButton.IsEnabled = idle && retainExchange is not null && exchangeArchivePath is not null && !exchangeDraftDirty;
        // Saving is offered only while the pending review is still the one this replay produced;
        // an edit or a later commit clears one side and disables the button.
        if (exchangeSaveReviewButton is not null) exchangeSaveReviewButton.IsEnabled = idle && exchangeReplay is not null && pendingReview?.Id == exchangeReplay.Review.Id;
    }
    /// <summary>
    /// Validates the package before committing it. Import skips this method and calls
    /// CommitValidatedExchange directly on what ImportAsync returns.
    /// </summary>
    private void SetExchange(ScientificExchangePackage package, string? path = null)
    {
        package.Validate();
        CommitValidatedExchange(package, path);
    }
    private void CommitValidatedExchange(ScientificExchangePackage package, string? path = null)
    {
        // The epoch is bumped on every commit as well as on edits, so a slow operation started
        // before this package arrived cannot overwrite it.
        exchangeEpoch++;
        // Stores a snapshot rather than the caller's object, and resets the replay, pending
        // review, last result and archive path. The path is null unless the package came from an
        // imported file.
        exchangePackage = package.Snapshot(); exchangeReplay = null; exchangeArchivePath = path; exchangeDraftDirty = false; InvalidatePendingReview(); lastResult = null;
        // The editor shows an object with just Recipe and Metadata, the same shape ReviseExchange
        // reads back as an ExchangeDraft. The try/finally guarantees the guard flag is cleared
        // even if serialisation throws.
        exchangeUpdating = true; try { exchangeEditor.Text = JsonSerializer.Serialize(new { package.Manifest.Recipe, package.Manifest.Metadata }, JsonDefaults.Options); }
        finally { exchangeUpdating = false; }
        SetProcessedExchange(package);
        var manifest=package.Manifest;
        exchangeNotice.Text=L("Revisión ","Revision ")+manifest.Id+" · "+manifest.ReplayLevel+" · SHA-256 "+manifest.Fingerprint;
        // The retained byte count is the sum of each original's Length; for example, originals of
        // 4096 and 1024 bytes show "2 / 5120". Calibration factors use eight significant digits,
        // and each diagnostic gets its own line as code, severity and message.
        exchangeDetails.Text=L("Originales / bytes conservados: ","Retained originals / bytes: ")+manifest.Originals.Length+" / "+manifest.Originals.Sum(file=>file.Length)+"\n"+L("Motor: ","Engine: ")+manifest.Engine.Fingerprint+"\n"+L("Factores fRef × fT = total: ","Factors fRef × fT = total: ")+manifest.Calibration.ReferenceFactor.ToString("G8")+" × "+manifest.Calibration.TemperatureFactor.ToString("G8")+" = "+manifest.Calibration.TotalFactor.ToString("G8")+"\n"+(manifest.Parent is null?L("Sin revisión padre","No parent revision"):L("Derivada de: ","Derived from: ")+manifest.Parent.Id+" · "+manifest.Parent.ManifestHash)+"\n"+string.Join("\n",manifest.Diagnostics.Select(d=>d.Code+" · "+d.Severity+": "+d.Message));
        // A null numerical environment is shown as unknown rather than left out, so an archive
        // that lacks one stays visible.
        exchangeDetails.Text += "\n" + L("Entorno numérico archivado: ", "Archived numerical environment: ")
            + (manifest.Engine.NumericalEnvironment is null
                ? L("desconocido", "unknown")
                : manifest.Engine.NumericalEnvironment.NumericalProvider + " · "
                    + manifest.Engine.NumericalEnvironment.FrameworkDescription + " · "
                    + L("hilos ", "threads ") + manifest.Engine.NumericalEnvironment.MaxDegreeOfParallelism
                    + " · SHA-256 " + manifest.Engine.NumericalEnvironment.Fingerprint);
        UpdateExchangeActions();
    }
    private void CaptureExchange()
    {
        // The button is already disabled in these states, but the check also guards the public
        // test hook, which calls this method directly.
        if (signal is null || cancellation is not null)
            throw new InvalidOperationException(L("Abra el laboratorio desde una señal local para conservarla.",
                "Open the workbench from a local signal to preserve it."));
        // The recipe is built from the configurations currently selected in the workbench and
        // whether the resampling box is ticked.
        var recipe = new ScientificExchangeRecipe(SelectedConfigurations(), resampling.IsChecked == true);
        SetExchange(ScientificExchange.Capture(signal, recipe, sourceSynthetic: sourceSynthetic));
    }
    private void ReviseExchange()
    {
        if (exchangePackage is null || cancellation is not null) throw new InvalidOperationException("Preserve or import a package first.");
        // Malformed JSON makes the deserializer throw. A literal null deserialises to null and is
        // reported as a missing draft. The previous package is never changed; Revise builds a new
        // one from it.
        var draft = JsonSerializer.Deserialize<ExchangeDraft>(exchangeEditor.Text, JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing exchange recipe / metadata draft.");
        SetExchange(ScientificExchange.Revise(exchangePackage, draft.Recipe, draft.Metadata));
    }
    private async Task ImportExchange()
    {
        var dialog = new OpenFileDialog { Filter = "PelbeTor scientific exchange (*.diffexchange)|*.diffexchange|ZIP (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        await ImportExchangeFile(dialog.FileName);
    }
    private async Task ImportExchangeFile(string path)
    {
        // Captured before the background work so that an edit or commit made during the import can
        // be detected afterwards.
        long epoch=exchangeEpoch;
        await Run(async token =>
        {
            // The archive is read on a thread-pool thread. The continuation that commits it
            // resumes on the awaiting context, so the UI is updated from there.
            var imported = await Task.Run(() => ScientificExchangeArchive.ImportAsync(path, token), token);
            token.ThrowIfCancellationRequested();
            // If the epoch moved, the user has edited or loaded something newer, and the import is
            // rejected instead of replacing it.
            if(epoch!=exchangeEpoch) throw new InvalidOperationException("Exchange input changed; import not published.");
            // The absolute path is stored so that RetainExchange can later record an unambiguous
            // reference to this archive.
            CommitValidatedExchange(imported, Path.GetFullPath(path));
        });
    }
    private async Task CaptureExchangeOriginals(string format)
    {
        // Originals attach only to a committed, unedited package whose binding the user has
        // confirmed.
        if (exchangePackage is null || exchangeDraftDirty
            || exchangeOriginalBinding.IsChecked != true)
            throw new InvalidOperationException(L("Conserve o importe una entrada y confirme la vinculación revisada con los originales.",
                "Preserve or import an input and confirm the reviewed binding to originals."));
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        // The snapshot and epoch are taken after the folder dialog returns, so the capture binds
        // to the package shown when the folder was chosen.
        var input = exchangePackage.Snapshot();
        long epoch=exchangeEpoch;
        // Spinsolve takes no experiment list. Bruker parses an expression such as "10:32" into
        // experiment numbers.
        var numbers = format == "bruker"
            ? ExperimentExpression.Parse(exchangeExperiments.Text).ToArray() : [];
        // The processing number falls back to 1, but for Bruker the next check still rejects a
        // missing, non-numeric or non-positive value, so 1 is effectively used only for Spinsolve.
        int process = format == "bruker" && int.TryParse(exchangeProcess.Text,
            out int parsedProcess) && parsedProcess > 0
            ? parsedProcess : 1;
        if (format == "bruker" && (numbers.Length == 0
            || !int.TryParse(exchangeProcess.Text,
                    out parsedProcess) || parsedProcess <= 0))
            throw new ArgumentException("Document Bruker experiments and a positive processing number.");
        await Run(async token =>
        {
            var capture = await Task.Run(() => format == "bruker"
                ? ScientificExchange.CaptureBrukerOriginals(dialog.FolderName, numbers, process, token)
                : ScientificExchange.CaptureSpinsolveOriginals(dialog.FolderName, token), token);
            token.ThrowIfCancellationRequested();
            if(epoch!=exchangeEpoch)
                throw new InvalidOperationException("Exchange input changed; source capture not published.");
            // The binding is applied to the snapshot taken before the work started, not to the
            // current exchangePackage field.
            var bound = ScientificExchange.WithOriginals(input, capture.OriginalFiles,
                capture.Metadata, format);
            // Diagnostics from the capture are appended after those already in the bound manifest,
            // so earlier findings are kept.
            bound = bound with { Manifest = bound.Manifest with { Diagnostics =
                [.. bound.Manifest.Diagnostics, .. capture.Diagnostics] } };
            // This goes through SetExchange, so the bound package is validated before it is
            // committed.
            SetExchange(bound);
        });
    }
    private async Task ReplayExchange()
    {
        if (!ExchangeCanReplay)
            throw new InvalidOperationException(L("Conserve una entrada válida y aplique los cambios del borrador antes del replay.",
                "Preserve a valid input and apply draft edits before replay."));
        // The null-forgiving operator relies on ExchangeCanReplay having just passed.
        var input = exchangePackage!.Snapshot();
        long epoch=exchangeEpoch;
        // Ticking the cache box uses a fixed per-user folder under
        // LocalApplicationData\PelbeTor\ScientificExchangeCache; unticked, a null path is passed.
        var options = new ScientificExchangeReplayOptions(exchangeCache.IsChecked == true
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ScientificExchangeCache") : null,
            exchangeEngineChange.IsChecked == true);
        await Run(async token =>
        {
            var result = await Task.Run(() => ScientificExchangeReplay.RunAsync(input, options, token), token);
            token.ThrowIfCancellationRequested();
            if(epoch!=exchangeEpoch) throw new InvalidOperationException("Exchange input changed; replay not published.");
            // The derived package is committed first because the commit clears exchangeReplay and
            // the pending review; setting them any earlier would lose them.
            CommitValidatedExchange(result.DerivedPackage);
            exchangeReplay = result;
            // The pending review and the replay hold review objects with the same Id, which is
            // what enables the save-review button.
            pendingReview = result.Review.Snapshot();
            lastResult = result.Evidence;
            exchangeDetails.Text += "\n\n" + ScientificReviewReporting.ExchangeSummary(result.Evidence, UiText.Language);
            UpdateReviewAcceptance();
        });
        // Needed because the commit refreshed the buttons before exchangeReplay was set; without
        // this call, save-review would stay disabled.
        UpdateExchangeActions();
    }
    private async Task ExportExchange()
    {
        if (exchangePackage is null || exchangeDraftDirty) throw new InvalidOperationException("Apply the valid draft before exporting.");
        // The suggested file name embeds the manifest Id, for example
        // scientific-<Id>.diffexchange.
        var dialog = new SaveFileDialog { Filter = "PelbeTor scientific exchange (*.diffexchange)|*.diffexchange", FileName = "scientific-" + exchangePackage.Manifest.Id + ".diffexchange" };
        if (dialog.ShowDialog(this) != true) return;
        await ExportExchangeFile(dialog.FileName);
    }
    private async Task ExportExchangeFile(string path)
    {
        // Repeated here because the public test hook reaches this method without going through
        // ExportExchange.
        if (exchangePackage is null || exchangeDraftDirty) throw new InvalidOperationException("Apply the valid draft before exporting.");
        var package = exchangePackage.Snapshot();
        long epoch=exchangeEpoch;
        await Run(async token =>
        {
            // The archive is written from a snapshot, and the fingerprint returned by the exporter
            // is what the notice reports.
            var fingerprint = await ScientificExchangeArchive.ExportAsync(package, path, token);
            token.ThrowIfCancellationRequested();
            if(epoch!=exchangeEpoch) throw new InvalidOperationException("Exchange input changed; archive reference not published.");
            // Only the archive path changes here; the package is not recommitted and the epoch
            // stays the same, so a replay result already shown is kept.
            exchangeArchivePath = Path.GetFullPath(path);
            exchangeNotice.Text += "\n" + L("Archivo nuevo conservado: ", "New archive retained: ") + exchangeArchivePath + " · SHA-256 " + fingerprint;
        });
        UpdateExchangeActions();
    }
    private void RetainExchange()
    {
        if (retainExchange is null || exchangePackage is null || exchangeArchivePath is null || exchangeDraftDirty)
            throw new InvalidOperationException("Export a valid archive before retaining its project reference.");
        // The reference combines the current package and the absolute archive path; the callback
        // decides what the project history does with it.
        retainExchange(ScientificExchangeReference.Create(exchangePackage, exchangeArchivePath));
        exchangeNotice.Text += "\n" + L("Referencia añadida al historial de trabajo; guarde el proyecto. No modifica resultados aceptados.", "Reference added to working history; save the project. Accepted results are unchanged.");
    }
    private async Task SaveExchangeReview()
    {
        // The Id comparison rejects a review that an edit or a later commit has already
        // invalidated.
        if (exchangeReplay is null || pendingReview?.Id != exchangeReplay.Review.Id)
            throw new InvalidOperationException("Run replay before saving its standalone review.");
        var review = exchangeReplay.Review.Snapshot();
        await Run(async token =>
        {
            // Reviews are written to a fixed per-user folder under
            // LocalApplicationData\PelbeTor\ScientificExchangeReviews. Unlike the other handlers,
            // this step checks no epoch, so it saves the snapshot taken before Run.
            await new ScientificReviewRepository(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ScientificExchangeReviews")).SaveAsync(review, token);
        });
    }
    /// <summary>
    /// These public wrappers call the private handlers directly, skipping file dialogs and button
    /// enablement; the handlers' own guards still apply.
    /// </summary>
    public void TestCaptureExchange() => CaptureExchange();
    public void TestSetExchange(ScientificExchangePackage value) => SetExchange(value);
    public Task TestImportExchange(string path) => ImportExchangeFile(path);
    public Task TestExportExchange(string path) => ExportExchangeFile(path);
    public Task TestReplayExchange() => ReplayExchange();
    /// <summary>
    /// Cancels whatever cancellation source is current; does nothing when it is null.
    /// </summary>
    public void TestCancelExchange() => cancellation?.Cancel();
    public void TestRetainExchange() => RetainExchange();
    public void TestReviseExchange(string draft)
    {
        // Setting the text fires the change handler, which bumps the epoch and marks the draft
        // dirty, just as a user edit would before revising.
        exchangeEditor.Text = draft;
        ReviseExchange();
    }
}
