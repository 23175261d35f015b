/*
 * Builds and drives a tab that compares independent and joint reconstructions for a request edited
 * as JSON, taking it from the linked signal region, a synthetic example or an opened file. Every
 * input change bumps jointEpoch and calls ClearJointResult, which drops the result and any joint
 * pending review. Runs and retention capture the epoch first and refuse to publish or retain if it
 * has moved. The usual order is SetJointRequest, then RunJoint, then PublishJoint, which creates
 * pendingReview. Save, export and retain each work on a snapshot of that record. jointUpdating
 * stops the change handlers from reacting while the code itself rewrites the editor or checkbox.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Builds the tab into the given TabControl and wires the handlers that keep result state in
    /// step with the editor and checkboxes. The closing lines apply the current language and the
    /// initial enablement once.
    /// </summary>
    private void BuildJoint(TabControl studies)
    {
        // The panel and tab are marked to be skipped by DesktopUiLocalization; their texts are set
        // through jointLanguageRefresh callbacks instead.
        var panel = new StackPanel { Margin = new Thickness(10) }; DesktopUiLocalization.SetSkip(panel, true);
        var joint = new TabItem { Name = "JointReconstructionTab", Header = L("Reconstrucción conjunta", "Joint reconstruction") }; DesktopUiLocalization.SetSkip(joint, true);
        joint.Content = new ScrollViewer { Name = "JointScroll", Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        studies.Items.Add(joint);
        // Each refresh callback reapplies one bilingual text, so LanguageChanged can rerun the
        // list after startup.
        jointLanguageRefresh.Add(() => joint.Header = L("Reconstrucción conjunta", "Joint reconstruction"));
        panel.Children.Add(JointText("Piloto EXPERIMENTAL · ppm–atenuación", "EXPERIMENTAL pilot · ppm–attenuation", 21, true));
        panel.Children.Add(JointText("Misma matriz firmada, partición previa y presupuesto. Ajustes independientes frente a regularización conjunta explícita; MF opcional es un control distinto. No modifica el mapa ni los resultados aceptados.", "Same signed matrix, prior partition and budget. Independent fits versus explicit joint regularization; optional MF is a separate control. Does not modify maps or accepted results.", 13, false));
        // The capture button is kept in a field so UpdateJointActions can enable it only when a
        // signal with a spectral region is open.
        var source = new WrapPanel(); jointCaptureButton = JointButton("JointCapture", "1 · Cargar región original vinculada", "1 · Load linked original region", CaptureJoint); source.Children.Add(jointCaptureButton);
        source.Children.Add(JointButton("JointDemo", "Ejemplo sintético de solapamiento", "Synthetic overlap example", () => SetJointRequest(ScientificJointReconstruction.CreateSyntheticRequest("overlap"), false)));
        source.Children.Add(JointButton("JointOpen", "Abrir contrato / revisión JSON…", "Open JSON contract / review…", OpenJoint));
        panel.Children.Add(source); panel.Children.Add(jointSource); jointLanguageRefresh.Add(() => jointSource.Text = jointSource.Text);
        panel.Children.Add(jointStationary);
        // The expander hosting the raw JSON editor starts collapsed; its header text is filled by
        // the refresh callback added on the next line.
        var advanced = new Expander { Name = "JointAdvanced", IsExpanded = false, Margin = new Thickness(4), Content = jointEditor };
        jointLanguageRefresh.Add(() => advanced.Header = L("Avanzado: JSON editable e inspeccionable", "Advanced: editable inspectable JSON")); panel.Children.Add(advanced);
        jointRunButton = JointAsyncButton("JointRun", "2 · Comparar reconstrucciones", "2 · Compare reconstructions", RunJoint); panel.Children.Add(jointRunButton);
        panel.Children.Add(jointTable); panel.Children.Add(jointSummary);
        var output = new WrapPanel();
        jointSaveButton = JointAsyncButton("JointSave", "Guardar revisión EXPERIMENTAL append-only", "Save append-only EXPERIMENTAL review", SaveJoint); output.Children.Add(jointSaveButton);
        jointExportButton = JointAsyncButton("JointExport", "Exportar revisión completa + SHA-256…", "Export full review + SHA-256…", ExportJoint); output.Children.Add(jointExportButton); panel.Children.Add(output);
        jointLanguageRefresh.Add(() => jointRetainReviewed.Content = L("Entiendo QUE el borrador sigue sin aceptar, aplicar ni reasignación de resultados.", "I understand the draft remains unaccepted, unapplied and results are not reassigned."));
        panel.Children.Add(jointRetainReviewed);
        jointRetainButton = JointAsyncButton("JointRetain", "Conservar borrador en el proyecto actual", "Retain draft in the current project", RetainJoint); panel.Children.Add(jointRetainButton);
        panel.Children.Add(JointText("Rango predictivo ≠ componentes descriptivos ≠ especies. Ruido e identificabilidad pueden seguir desconocidos. Minoritarios y falsos componentes sólo se puntúan si existe verdad sintética declarada; no son concentraciones. TEST no construye máscaras, escalas ni selección. Los comparadores externos no ejecutados no aportan resultados.", "Predictive rank ≠ descriptive components ≠ species. Noise and identifiability may remain unknown. Minorities and false components are scored only with declared synthetic truth; they are not concentrations. TEST does not build masks, scales or selection. Unexecuted external comparators provide no results.", 13, false));
        // Any manual edit to the JSON makes an earlier result stale, so the handler clears it
        // before re-rendering.
        jointEditor.TextChanged += (_, _) =>
        {
            // Programmatic rewrites in SetJointRequest set jointUpdating, so they skip this path
            // and do their own epoch bump.
            if (jointUpdating) return;
            // Incrementing the epoch here makes an in-flight RunJoint or RetainJoint detect the
            // edit and discard its outcome.
            jointEpoch++; ClearJointResult(); RenderJoint(); UpdateJointActions();
        };
        // Both toggle directions are handled because ReadJointRequest copies the checkbox into the
        // request, so either change alters the input.
        jointStationary.Checked += (_, _) => JointStationarityChanged(); jointStationary.Unchecked += (_, _) => JointStationarityChanged();
        // The confirmation checkbox only gates the retain button, so toggling it does not clear
        // the result.
        jointRetainReviewed.Checked += (_, _) => UpdateJointActions(); jointRetainReviewed.Unchecked += (_, _) => UpdateJointActions();
        // The handlers hooked here are subscribed once per BuildJoint call; ClosedCleanup is
        // attached for the window's Closed event.
        UiText.LanguageChanged += LanguageChanged; Closed += ClosedCleanup; foreach (var refresh in jointLanguageRefresh) refresh(); RenderJoint(); UpdateJointActions();
    }
    /// <summary>
    /// Treats a stationarity toggle as an input change: bumps the epoch and drops the result. It
    /// does not re-render, because the source text depends only on the editor and result.
    /// </summary>
    private void JointStationarityChanged()
    {
        if (jointUpdating) return;
        jointEpoch++; ClearJointResult(); UpdateJointActions();
    }
    /// <summary>
    /// Resets every piece of result state together, so no button or shared field can point at a
    /// result from an older input.
    /// </summary>
    private void ClearJointResult()
    {
        jointResult = null; jointReviewId = null; jointTable.ItemsSource = null; jointSummary.Text = "";
        // lastResult is shared with other studies, so it is cleared only when it holds a joint
        // result.
        if (lastResult is ScientificJointReconstructionResult) lastResult = null;
        // A pending review of another kind is left alone; only the joint pilot draft is
        // invalidated.
        if (pendingReview?.Kind == "joint-reconstruction-pilot") InvalidatePendingReview();
        // Unticking forces the user to confirm retention again for whatever result comes next.
        jointRetainReviewed.IsChecked = false;
    }
    /// <summary>
    /// Replaces the editor content with a snapshot of the request. linked records whether it came
    /// from the open signal, which later decides the review scope and whether retention is
    /// possible.
    /// </summary>
    private void SetJointRequest(ScientificJointReconstructionRequest request, bool linked)
    {
        // Changing the input during a running task would race the epoch checks, so it is refused
        // outright.
        if (cancellation != null) throw new InvalidOperationException(L("Cancele antes de cambiar la entrada.", "Cancel before changing the input."));
        jointEpoch++; ClearJointResult(); jointLinkedDraft = linked;
        // The flag is raised around both assignments so the TextChanged and Checked handlers do
        // not bump the epoch a second time. The finally lowers it even if serialization throws.
        jointUpdating = true;
        try
        {
            jointEditor.Text = JsonSerializer.Serialize(request.Snapshot(), JsonDefaults.Options);
            jointStationary.IsChecked = request.StationarySampleReviewed;
        }
        finally { jointUpdating = false; }
        RenderJoint(); UpdateJointActions();
    }
    /// <summary>
    /// Parses the editor text into a request and returns a validated snapshot. It throws on
    /// oversized, missing or invalid input.
    /// </summary>
    private ScientificJointReconstructionRequest ReadJointRequest()
    {
        // The limit is on the character count of the text, not its encoded byte size.
        if (jointEditor.Text.Length > 33554432) throw new InvalidDataException("Joint input exceeds 32 MiB.");
        // The stationarity flag is always taken from the checkbox; any StationarySampleReviewed
        // value in the JSON is overridden by the with-expression.
        var request = (JsonSerializer.Deserialize<ScientificJointReconstructionRequest>(jointEditor.Text, JsonDefaults.Options) ?? throw new InvalidDataException("Missing joint reconstruction request."))
            with { StationarySampleReviewed = jointStationary.IsChecked == true };
        request.Validate(); return request.Snapshot();
    }
    /// <summary>
    /// Builds a request from the current signal and marks it linked, which makes it eligible for
    /// project retention.
    /// </summary>
    private void CaptureJoint()
    {
        if (signal == null) throw new InvalidOperationException(L("Abra el laboratorio desde una señal local con región espectral vinculada.", "Open the workbench from a local signal with a linked spectral region."));
        // Synthetic is copied from sourceSynthetic, so a synthetic source stays labelled synthetic
        // in the request and the review record.
        var request = ScientificJointReconstruction.FromSignal(signal, 64) with { Synthetic = sourceSynthetic };
        SetJointRequest(request, true);
    }
    /// <summary>
    /// Decides whether the published result still corresponds exactly to the currently open signal.
    /// Retention uses it right before committing.
    /// </summary>
    private bool JointSourceMatches()
    {
        // The cheap identity checks run first: a linked draft, a result, a signal-scoped review
        // and matching signal, acquisition and original-content fingerprints. Any mismatch returns
        // false without rebuilding anything.
        if (!jointLinkedDraft || signal?.SpectralRegion == null || jointResult == null || pendingReview == null || pendingReview.SourceScope != "signal" || pendingReview.SourceFingerprint != signal.Fingerprint || pendingReview.AcquisitionFingerprint != acquisitionFingerprint || pendingReview.OriginalContentHash != originalContentHash) return false;
        try
        {
            // Rebuilds a request from the live signal with the same arguments CaptureJoint used,
            // so the two requests can be compared directly.
            var fresh = ScientificJointReconstruction.FromSignal(signal, 64); var current = jointResult.Request;
            // Every source-derived field must match element by element. A request carrying
            // synthetic truth never matches, so edited or imported drafts cannot pass as the
            // captured region.
            return current.SourceHash == fresh.SourceHash && current.Synthetic == sourceSynthetic && current.Truth == null && current.Operator == fresh.Operator && current.BSi.SequenceEqual(fresh.BSi) && current.Ppm.SequenceEqual(fresh.Ppm) && current.ReferenceFactor == fresh.ReferenceFactor && current.TemperatureFactor == fresh.TemperatureFactor && current.SignedSpectra.Length == fresh.SignedSpectra.Length && current.SignedSpectra.Zip(fresh.SignedSpectra).All(r => r.First.SequenceEqual(r.Second));
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Recomputes which buttons are enabled; it is called after every state change. The null checks
    /// cover calls made while the buttons do not exist yet.
    /// </summary>
    private void UpdateJointActions()
    {
        // cancellation being non-null is treated as a running task, and all run, save and export
        // buttons stay disabled during it.
        bool idle = cancellation == null;
        if (jointCaptureButton != null) jointCaptureButton.IsEnabled = idle && signal?.SpectralRegion != null;
        if (jointRunButton != null) jointRunButton.IsEnabled = idle && jointEditor.Text.Length > 0;
        if (jointExportButton != null) jointExportButton.IsEnabled = idle && JointCurrent;
        if (jointSaveButton != null) jointSaveButton.IsEnabled = idle && JointCurrent;
        // Retain ignores idle here; its enablement rests entirely on JointCanRetain.
        if (jointRetainButton != null) jointRetainButton.IsEnabled = JointCanRetain;
    }
    /// <summary>
    /// Runs the comparison off the UI thread and publishes it only if the input is unchanged when
    /// the work finishes.
    /// </summary>
    private async Task RunJoint()
    {
        if (cancellation != null) throw new InvalidOperationException("Another review is running.");
        // The epoch and request fingerprint are captured before the run so they can be compared
        // afterwards.
        var request = ReadJointRequest(); long epoch = jointEpoch; var hash = request.Fingerprint;
        // The old result is cleared first, so a failed or cancelled run leaves nothing stale on
        // screen.
        ClearJointResult();
        try
        {
            await Run(async token =>
            {
                // The computation runs on the thread pool with the cancellation token; its second
                // argument is passed as null.
                var result = await Task.Run(() => ScientificJointReconstruction.Run(request, null, token), token);
                token.ThrowIfCancellationRequested();
                // A stale run is detected in two ways: the epoch counts edits and toggles, and the
                // reparsed fingerprint also catches text that parses differently. Either one
                // throws instead of publishing.
                if (jointEpoch != epoch || ReadJointRequest().Fingerprint != hash) throw new InvalidOperationException(L("La entrada cambió: no se publica un resultado obsoleto.", "Input changed: stale result is not published."));
                PublishJoint(result);
            });
        }
        finally { UpdateJointActions(); }
    }
    /// <summary>
    /// Stores a validated clone of the result and builds the pending review record. When reopening,
    /// stored carries the record from the file, so its id and identity are kept.
    /// </summary>
    private void PublishJoint(ScientificJointReconstructionResult result, ScientificReviewRecord? stored = null)
    {
        // The clone is stored in both jointResult and lastResult, so later changes to the caller's
        // result object do not reach the displayed state.
        result.Validate(); jointResult = CloneJoint(result); lastResult = jointResult;
        bool linked = jointLinkedDraft && signal != null;
        // There are three cases. With a stored record, its snapshot is used. For an unlinked
        // draft, the record is scoped to the input hash. For a linked draft, the record is tied to
        // the signal and acquisition fingerprints and carries originalContentHash, which
        // JointSourceMatches checks later.
        pendingReview = stored?.Snapshot() ?? (!linked ? ScientificReviewRecord.CreateForAcquisition("joint-reconstruction-pilot", jointResult.InputHash, jointResult, jointResult.Request.Synthetic) : ScientificReviewRecord.Create("joint-reconstruction-pilot", signal!, jointResult, jointResult.Request.Synthetic, acquisitionFingerprint) with { OriginalContentHash = originalContentHash });
        // Retention confirmation is reset with each publish, so a tick given for an earlier result
        // never carries over.
        pendingReview.Validate(); jointReviewId = pendingReview.Id; jointRetainReviewed.IsChecked = false; RenderJoint(); UpdateReviewAcceptance(); UpdateJointActions();
    }
    /// <summary>
    /// Shows either a draft or empty-state message, or the result's provenance, table and summary.
    /// </summary>
    private void RenderJoint()
    {
        // Without a result it only updates the source text and returns early; the table and
        // summary were already emptied by ClearJointResult.
        if (jointResult == null) { jointSource.Text = jointEditor.Text.Length == 0 ? L("Sin matriz cargada. No se inventan espectros; use una región vinculada, contrato documentado o ejemplo sintético.", "No loaded matrix. No spectra are invented; use a linked region, documented contract or synthetic example.") : L("Borrador editable · cálculo pendiente. Revise partición, procedencia y preparación en Avanzado.", "Editable draft · calculation pending. Review split, provenance and preparation in Advanced."); return; }
        var result = jointResult;
        // The header line shows both factors and their product. For example, fRef 2 and fT 0.5 are
        // shown with "= 1". The last line explains whether project retention is available, based
        // on the linked flag, the validator, originalContentHash and the retain callback.
        jointSource.Text = (result.Request.Synthetic ? L("SINTÉTICO · no es medición", "SYNTHETIC · not a measurement") : L("ENTRADA DECLARADA EXPERIMENTAL · no validada", "DECLARED EXPERIMENTAL INPUT · not validated")) + " · " + L("Revisión ", "Revision ") + result.Revision + "\nSHA-256 " + result.InputHash + "\nfRef " + result.Request.ReferenceFactor.ToString("G8", UiText.Culture) + " × fT " + result.Request.TemperatureFactor.ToString("G8", UiText.Culture) + " = " + (result.Request.ReferenceFactor * result.Request.TemperatureFactor).ToString("G8", UiText.Culture)
            + "\n" + result.Request.Evidence + "\n" + (jointLinkedDraft ? (validateSource != null && originalContentHash?.Length == 64 && retainExperimentalReview != null ? L("Conservación en proyecto requiere confirmación explícita y verificación de originales; permanece EXPERIMENTAL.", "Project retention requires explicit confirmation and original verification; remains EXPERIMENTAL.") : L("Conservación en proyecto no disponible: falta verificación de originales o conexión del proyecto; puede guardar/exportar el borrador independiente.", "Project retention unavailable: original verification or project connection is missing; you may save/export the standalone draft.")) : L("Documento independiente: sólo guardar/exportar; no se reasigna a la muestra abierta.", "Standalone document: save/export only; not reassigned to the open sample."));
        jointTable.AutoGenerateColumns = false; jointTable.Columns.Clear();
        // Each tuple pairs a binding path with its header. The paths must match the property names
        // of the anonymous projection assigned to ItemsSource below. Method and Status get wider
        // columns; the three floating-point columns use G6 formatting.
        foreach (var column in new[] { ("Method", L("Método", "Method")), ("Executed", L("Ejecutado", "Executed")), ("NumericalConverged", L("Convergencia numérica", "Numerical convergence")), ("PredictiveRank", L("Rango predictivo · NO especies", "Predictive rank · NOT species")), ("Status", L("Estado", "Status")), ("TestRelativeError", L("Predicción TEST reservada", "Held-out TEST prediction")), ("MinorityAbsoluteFractionError", L("Error minoritario · sólo verdad sintética", "Minority error · synthetic truth only")), ("FalseDescriptiveModes", L("Modos falsos · sólo verdad sintética", "False modes · synthetic truth only")), ("NoiseCompatible", L("Compatibilidad ruido · vacío=desconocida", "Noise compatibility · blank=unknown")), ("ElapsedSeconds", L("Coste · segundos", "Cost · seconds")) })
            jointTable.Columns.Add(new DataGridTextColumn { Header = new TextBlock { Text = column.Item2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), MaxWidth = column.Item1 is "Method" or "Status" ? 195 : 145 }, Binding = new Binding(column.Item1) { ConverterCulture = UiText.Culture, StringFormat = column.Item1 is "TestRelativeError" or "MinorityAbsoluteFractionError" or "ElapsedSeconds" ? "G6" : null }, Width = column.Item1 is "Method" or "Status" ? 210 : 160 });
        // Keep metric nulls as metric nulls. Formatting them as zero would make unavailable
        // scoring indistinguishable from a numerically perfect held-out fit or absent component.
        jointTable.ItemsSource = result.Trials.Select(t => new { t.Method, t.Executed, t.NumericalConverged, t.PredictiveRank, t.Status, t.Metrics.TestRelativeError, t.Metrics.MinorityAbsoluteFractionError, t.Metrics.FalseDescriptiveModes, t.Metrics.NoiseCompatible, t.Cost.ElapsedSeconds }).ToArray();
        // The summary text comes from ScientificJointReconstruction.Describe in the current UI
        // language.
        jointSummary.Text = ScientificJointReconstruction.Describe(result, UiText.Language);
    }
    /// <summary>
    /// Hands the pending review to the project's retention callback after validation. The draft is
    /// not accepted or applied.
    /// </summary>
    private async Task RetainJoint()
    {
        if (!JointCanRetain) throw new InvalidOperationException(L("Sólo conserve una revisión enlazada exactamente a la región actual; importaciones o ejemplos no se reasignan al proyecto.", "Retain only a review exactly linked to the current region; imports or examples are not reassigned to the project."));
        // The candidate, epoch and result hash are fixed before any await, so changes made during
        // validation can be detected. retained becomes true only after the callback has been
        // invoked.
        var candidate = pendingReview!.Snapshot(); long epoch = jointEpoch; var resultHash = candidate.ResultHash; bool retained = false;
        await Run(async token =>
        {
            // Source validation may take time and can be cancelled through the token; when no
            // validator is set this step is skipped.
            if (validateSource != null) await validateSource(candidate, token);
            token.ThrowIfCancellationRequested();
            // After the await, every precondition is rechecked: epoch, coherence, the same review
            // id and result hash, an exact source match and a still-ticked confirmation. Any
            // change aborts the retention.
            if (jointEpoch != epoch || !JointCurrent || pendingReview!.Id != candidate.Id || pendingReview.ResultHash != resultHash || !JointSourceMatches() || jointRetainReviewed.IsChecked != true) throw new InvalidOperationException(L("La fuente o revisión cambió. Reabra y verifique la región.", "Source or review changed. Reopen and verify the region."));
            retainExperimentalReview!(candidate); retained = true;
        });
        // The success message and checkbox reset happen only when the retain callback actually
        // ran.
        if (retained) { jointRetainReviewed.IsChecked = false; status.Text = L("Borrador EXPERIMENTAL conservado; no aceptado ni aplicado. Mapas y resultados previos intactos.", "EXPERIMENTAL draft retained; not accepted or applied. Previous maps and results unchanged."); }
        UpdateJointActions();
    }
    /// <summary>
    /// Lets the user pick a JSON file and imports it, rejecting files over 32 MiB by their byte
    /// length before reading.
    /// </summary>
    private void OpenJoint()
    {
        var dialog = new OpenFileDialog { Filter = "JSON|*.json", Title = L("Abrir piloto conjunto", "Open joint pilot") };
        if (ShowFileDialog(dialog) != true) return;
        if (new FileInfo(dialog.FileName).Length > 33554432) throw new InvalidDataException("Joint JSON exceeds 32 MiB.");
        ImportJoint(File.ReadAllText(dialog.FileName));
    }
    /// <summary>
    /// Accepts four document shapes: a wrapper with a "record" property, a review record identified
    /// by "kind", a result identified by "trials", or a bare request.
    /// </summary>
    private void ImportJoint(string json)
    {
        // Looks up a property case-insensitively. It returns a default element, whose kind is
        // Undefined, when the value is not an object or the name is absent.
        JsonElement Named(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object ? value.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value : default;
        if (cancellation != null) throw new InvalidOperationException("Cancel before importing another joint document.");
        if (json.Length > 33554432) throw new InvalidDataException("Joint JSON exceeds 32 MiB.");
        using var document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement; ScientificReviewRecord? record = null;
        // A wrapper's "record" object replaces the root, so the same checks then apply to the
        // inner record.
        JsonElement recordElement = Named(root, "record"); if (recordElement.ValueKind == JsonValueKind.Object) root = recordElement;
        // A record must validate, be a joint pilot and not be accepted. Its Result then becomes
        // the root, which is parsed as a result below.
        if (Named(root, "kind").ValueKind == JsonValueKind.String) { record = JsonSerializer.Deserialize<ScientificReviewRecord>(root, JsonDefaults.Options) ?? throw new InvalidDataException("Missing joint record."); record.Validate(); if (record.Kind != "joint-reconstruction-pilot" || record.IsAccepted) throw new InvalidDataException("Not an experimental joint draft."); root = record.Result; }
        // SetJointRequest runs before PublishJoint because it clears result state and bumps the
        // epoch; publishing afterwards with the record keeps the original review identity.
        // Imported documents are always unlinked.
        if (Named(root, "trials").ValueKind == JsonValueKind.Array) { var result = JsonSerializer.Deserialize<ScientificJointReconstructionResult>(root, JsonDefaults.Options) ?? throw new InvalidDataException("Missing joint result."); result.Validate(); SetJointRequest(result.Request, false); PublishJoint(result, record); status.Text = L("Borrador EXPERIMENTAL reabierto con su identidad original; no se reasigna al proyecto actual.", "EXPERIMENTAL draft reopened with its original identity; not reassigned to the current project."); }
        else { var request = JsonSerializer.Deserialize<ScientificJointReconstructionRequest>(root, JsonDefaults.Options) ?? throw new InvalidDataException("Missing joint request."); request.Validate(); SetJointRequest(request, false); }
    }
    /// <summary>
    /// Saves the pending review through ScientificReviewRepository, under local application data,
    /// in a folder per product.
    /// </summary>
    private async Task SaveJoint()
    {
        if (!JointCurrent) throw new InvalidOperationException("Calculate or reopen a coherent joint draft first.");
        var record = pendingReview!.Snapshot(); string? saved = null;
        // The folder is "resin" when the product name contains "Resin" in any letter case; every
        // other product uses "prime".
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ScientificJointPilots", product.Contains("Resin", StringComparison.OrdinalIgnoreCase) ? "resin" : "prime");
        // The record snapshot was taken before Run, so edits made during the save cannot change
        // what is written.
        await Run(async token => saved = await new ScientificReviewRepository(directory).SaveAsync(record, token));
        // The status line is updated only when the repository returned a path.
        if (saved != null) status.Text = L("Borrador EXPERIMENTAL guardado sin sobrescribir: ", "EXPERIMENTAL draft saved without overwrite: ") + saved;
        UpdateJointActions();
    }
    /// <summary>
    /// Exports the pending review to a file the user chooses, plus a ".sha256" sidecar file.
    /// Nothing is written if the dialog is cancelled.
    /// </summary>
    private async Task ExportJoint()
    {
        if (!JointCurrent) throw new InvalidOperationException("No coherent joint draft to export.");
        var record = pendingReview!.Snapshot();
        // The suggested file name embeds the record id, so exports of different drafts do not
        // share a default name.
        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "joint-pilot-" + record.Id + ".json" };
        if (ShowFileDialog(dialog) == true) await Run(token => WriteJoint(dialog.FileName, record, token));
        UpdateJointActions();
    }
    /// <summary>
    /// Validates the record, writes it as JSON and then writes the returned hash to the sidecar.
    /// Writing the JSON first means the sidecar always follows the content it describes.
    /// </summary>
    private static async Task WriteJoint(string path, ScientificReviewRecord record, CancellationToken token)
    {
        record.Validate(); string hash = await TraceabilityService.WriteJsonAndHashAsync(path, record, token); await AtomicProjectFile.WriteAsync(path + ".sha256", hash + "\n", token);
    }
    /// <summary>
    /// A public entry point that runs the private capture path directly, outside the button
    /// handler.
    /// </summary>
    public void TestCaptureJoint() { CaptureJoint(); }
}
