/*
 * Runs a reference-standards review before a calculation, builds the report-figure dialog, and
 * prepares, exports and records frozen report contexts. ReviewReferencesBeforeCalculationAsync
 * runs a preflight analysis on a background task against a cloned study, then shows its result in
 * a window. Each choice other than Continue changes a private copy of the options, and the loop
 * then runs the preflight again. Around each preflight the shared busy flag, cancellation source
 * and panel enabling are set, and they are restored in a finally block. PrepareFrozenReportContext
 * keeps the captured context in a field and reuses it while inputs, paths and map options match;
 * the export pairs that context with its result, and publishing stores it as the last exported
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Core = PelbeTor.Core;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.Prime.LocalAI;

using Ascii = PelbeTor.DesktopUi.DesktopUiLocalization;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the options to calculate with, or null when another operation is busy, the preflight
    /// is cancelled, yields null, or a window is dismissed. It throws when the review goes stale or
    /// runs eight rounds without Continue.
    /// </summary>
    private async Task<PrimeMapOptions?> ReviewReferencesBeforeCalculationAsync(PrimeMapOptions request)
    {
        // Every action edits this clone, so the caller's request stays unchanged until the
        // returned options are used.
        var reviewedOptions = PrimeJson.Clone(request);
        // These three values are the baseline that EnsureReferenceReviewCurrent compares against
        // before and after every await and dialog.
        var owner = session;
        var studyHash = Study.Fingerprint;
        var editorHash = PrimeJson.Hash(ReadOptions());
        // The review stops when the session, the study or the editor's options changed while a
        // preflight or one of its windows was open; nothing is calculated then.
        void EnsureReferenceReviewCurrent()
        {
            if (!ReferenceEquals(session, owner) || session.Study?.Fingerprint != studyHash || PrimeJson.Hash(ReadOptions()) != editorHash)
                throw new InvalidOperationException(BatchL("La sesión, el estudio o los parámetros cambiaron durante la revisión de patrones; vuelva a abrirla. No se ha calculado.",
                    "The session, study or settings changed during the standards review; open it again. Nothing has been calculated."));
        }
        // One round is one preflight plus one window. Review, without-reference and transfer
        // choices fall through to the next round; a declined transfer question also uses up a
        // round.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            EnsureReferenceReviewCurrent();
            PrimeReferencePreflightReport? preflight = null;
            // The staleness check runs before the busy check, so a changed session throws even
            // while another task holds the busy flag.
            if (busy) return null;
            // The cancel button is enabled so the user can cancel this token while the preflight
            // runs.
            busy = true; cancellation = new(); BusyBar.Visibility = Visibility.Visible; CancelButton.IsEnabled = true;
            InspectorPanel.IsEnabled = ExplorerPanel.IsEnabled = Plot.IsEnabled = false;
            RefreshBatchWorkspace();
            try
            {
            var ct = cancellation.Token;
            // The background task reads a clone, so later edits to the live study cannot change
            // what is analysed.
            var snapshot = PrimeJson.Clone(Study);
            var archivedPath = batchDocumentPath;
            // Collects (centre ppm, half-width) pairs from the distributions and peaks whose
            // fingerprint matches this study; entries from other studies are ignored.
            var ownRegions = session.Distributions.Where(d => d.StudyFingerprint == snapshot.Fingerprint).Select(d => (d.Ppm, d.HalfWidth))
                .Concat(session.Peaks.Where(p => p.StudyFingerprint == snapshot.Fingerprint).Select(p => (p.CenterPpm, p.HalfWidthPpm))).ToArray();
            // True when the current peak, any distribution or any peak of this study carries an
            // original-point extraction. The && binds before the || operators.
            var hasOriginalPoint = session.Peak is { StudyFingerprint: var fp, OriginalPointExtraction: not null } && fp == snapshot.Fingerprint
                || session.Distributions.Any(d => d.StudyFingerprint == snapshot.Fingerprint && d.OriginalPointExtraction != null)
                || session.Peaks.Any(p => p.StudyFingerprint == snapshot.Fingerprint && p.OriginalPointExtraction != null);
            // Cancelling the token ends in the OperationCanceledException handler, which returns
            // null. Other exceptions propagate after the finally block has restored the UI.
            preflight = await Task.Run(() => AnalyzeReferencePreflight(
                snapshot, reviewedOptions, ownRegions, hasOriginalPoint, archivedPath, ct), ct);
            }
            catch (OperationCanceledException) { return null; }
            finally
            {
                // The field is cleared before Dispose, so nothing else can reach a disposed source
                // through it.
                var source = cancellation; cancellation = null; source?.Dispose();
                busy = false; BusyBar.Visibility = System.Windows.Visibility.Collapsed; CancelButton.IsEnabled = false;
                InspectorPanel.IsEnabled = ExplorerPanel.IsEnabled = Plot.IsEnabled = true;
                RefreshBatchWorkspace();
            }
            if (preflight is null) return null;
            // Checked again because the session, study or editor may have changed during the
            // background await.
            EnsureReferenceReviewCurrent();
            var window = new ReferencePreflightWindow(this, preflight);
            if (window.ShowDialog() != true) return null;
            // Checked once more after the modal window, since the user could have changed state
            // while it was open.
            EnsureReferenceReviewCurrent();
            if (window.ActionChoice == PrimeReferencePreflightAction.Continue) return reviewedOptions;
            if (window.ActionChoice == PrimeReferencePreflightAction.ReviewPoints)
            {
                // The options are replaced only when the preparation is accepted with a result.
                // Otherwise they stay as before and the next round repeats the preflight.
                var preparation = new PreparationWindow(this, Study, reviewedOptions, session.Instrument, 1);
                if (preparation.ShowDialog() == true && preparation.Result is { } edited)
                    reviewedOptions = PrimeJson.Clone(edited);
            }
            else if (window.ActionChoice == PrimeReferencePreflightAction.WithoutReference)
            {
                // Records the reason, the current Windows user name and the acknowledgement from
                // the window in the options.
                reviewedOptions = PrimeReferenceResolutionBatch.WithoutReference(
                    reviewedOptions, Study, window.Reason, Environment.UserName, window.Acknowledged);
            }
            else if (window.ActionChoice is PrimeReferencePreflightAction.TransferArchive
                or PrimeReferencePreflightAction.TransferSuggested)
            {
                // The calibration is edited as a clone, so declining the question below leaves
                // reviewedOptions untouched.
                var calibration = PrimeJson.Clone(reviewedOptions.Calibration);
                if (calibration.UseInternalReferences)
                {
                    // Answering No skips the transfer and starts the next round with unchanged
                    // options.
                    if (Dialogs.Message(this, BatchL(
                        "¿Preparar transferencia EN VEZ de referencias locales sólo para esta configuración futura? Las definiciones y resultados anteriores se conservan.",
                        "Prepare transfer INSTEAD OF local references only for this future recipe? Definitions and previous results are retained."),
                        "Prime · fTTMS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        continue;
                    calibration.UseInternalReferences = false;
                }
                // TransferSuggested seeds the transfer with the suggested sources, keeping one per
                // SHA-256. TransferArchive passes null.
                var firstTransferSources = window.ActionChoice == PrimeReferencePreflightAction.TransferSuggested
                    ? preflight.Suggestions.Select(s => s.Source).DistinctBy(s => s.SourceSha256).ToArray() : null;
                // Runs with CancellationToken.None, so the busy bar's cancel button does not apply
                // here. A null result keeps the previous calibration.
                var prepared = await PrimeReferenceTransferWorkflow.PrepareCurrentAsync(
                    this, Study, calibration, System.Threading.CancellationToken.None, firstTransferSources);
                if (prepared is not null) reviewedOptions.Calibration = prepared;
            }
        }
        // Reached only after eight rounds in which no window returned Continue.
        throw new InvalidOperationException(BatchL("Demasiados cambios durante la revisión. Cierre y revise otra vez; no se ha calculado.", "Too many changes during review. Close and review again; nothing has been calculated."));
    }
    /// <summary>
    /// Replaces the current session with one built from the item's study and options. It does
    /// nothing while busy or when replacing recovery data is not confirmed, and it ends by starting
    /// preparation step 1.
    /// </summary>
    private async Task OpenPreventiveReferencePreparationAsync(PrimeReferencePreflightItem item)
    {
        if (busy || !await ConfirmRecoveryReplacementAsync()) return;
        var study = PrimeJson.Clone(item.Study);
        // The original data of the cloned study is verified before it becomes the session, so a
        // failure throws before anything is replaced.
        study.VerifyOriginals();
        session = new() { Study = study, Options = PrimeJson.Clone(item.Options) };
        // Clears the project path, physical input and selection, and detaches the batch, so the
        // new session is tied to neither the previous project file nor the batch.
        projectPath = ""; physicalInput = null; selected = null; DetachBatchWorkspace();
        RefreshSession(); MarkRecoveryDirty();
        Status.Text = BatchL("Paso individual abierto para esta rampa exacta. Revise/guarde su sesión y después añádala al lote; no se transfiere la máscara a otra importación.",
            "Individual preparation opened for this exact ramp. Review/save its session, then add it to the batch; its mask is not transferred to another import.");
        await PrepareAsync(1);
    }
    /// <summary>
    /// Starts disabled with the untagged first item selected. In the accept handler the untagged
    /// item maps to None, "mass" to AssumeMass and "number" to AssumeNumber.
    /// </summary>
    private static ComboBox ProjectionResponseChoices(bool es)
    {
        var combo = new ComboBox { IsEnabled = false, Margin = new(18, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Left };
        combo.Items.Add(new ComboBoxItem { Content = es ? "Sin escenario ilustrativo" : "No illustrative scenario" });
        combo.Items.Add(new ComboBoxItem { Content = es ? "Escenario ilustrativo: suponer respuesta de masa" : "Illustrative scenario: assume mass response", Tag = "mass" });
        combo.Items.Add(new ComboBoxItem { Content = es ? "Escenario ilustrativo: suponer respuesta de número" : "Illustrative scenario: assume number response", Tag = "number" });
        combo.SelectedIndex = 0;
        return combo;
    }
    /// <summary>
    /// Experiments holds ramp ids; AveragedReport and CapturedAverageReport are worked out from the
    /// mode, the number of checked ramps and the review box.
    /// </summary>
    private sealed record ReportFigureSelection(string? Mode, string[] Experiments, bool Gaussian, bool Components, PrimeProjectionResponseMode Response, bool AveragedReport = false, bool CapturedAverageReport = false);
    /// <summary>
    /// Builds the dialog in code and returns null when it is cancelled or when the accepted choice
    /// is not usable.
    /// </summary>
    private ReportFigureSelection? ChooseReportFigure()
    {
        var es = PelbeTor.Core.UiText.Language == "es";
        var study = Study;
        var current = PrimeRampMeanReport.RampId(study);
        // A synthetic study, or one whose root folder is missing, offers only its current ramp.
        var batch = study.Synthetic || !Directory.Exists(study.Root)
            ? Array.Empty<PrimeBatchItem>()
            : PrimeBatch.Discover(study.Root, study.SourceProcessNumber);
        // The current ramp stays first and duplicates are removed by ordinal comparison, so index
        // 0 below is always the current ramp.
        string[] ids = [.. new[] { current }.Concat(batch.Select(i => i.Experiments)).Distinct(StringComparer.Ordinal)];
        var window = new Window { Owner = this, Title = es ? "Informe · figura DOSY / ZenteTix" : "Report · DOSY / ZenteTix figure",
            Width = 760, Height = 640, MinWidth = 600, MinHeight = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        var panel = new DockPanel { Margin = new(22) };
        window.Content = panel;
        var footer = new WrapPanel { Margin = new(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        var content = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        content.Children.Add(new TextBlock { Text = es ? "Figura inmediatamente debajo de la primera tabla" : "Figure immediately below the first table", FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        var modes = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 12) };
        modes.Items.Add(new ComboBoxItem { Content = es ? "Sin figura" : "No figure", Tag = "none" });
        modes.Items.Add(new ComboBoxItem { Content = "DOSY", Tag = "DOSY" });
        modes.Items.Add(new ComboBoxItem { Content = es ? "ZenteTix · masa aparente" : "ZenteTix · apparent mass", Tag = "ZenteTix" });
        modes.Items.Add(new ComboBoxItem { Content = es ? "Promedio añadido · vista exacta, sin recalcular" : "Added average · exact view, no recalculation", Tag = "frozen-average" });
        // Defaults to DOSY when the mass model is DOSY, otherwise to ZenteTix. A captured average for
        // this sample overrides both choices below.
        modes.SelectedIndex = (session.Map?.Options.Mass.Model ?? session.Options.Mass.Model) == "DOSY" ? 1 : 2;
        content.Children.Add(modes);
        // A captured average stored for this sample's key selects the frozen-average entry.
        if (session.CapturedAverageReports.ContainsKey(PrimeRampMeanReport.SampleKey(study)))
            modes.SelectedIndex = 3;
        var gaussian = new CheckBox { Content = es ? "Modelar el campo gaussiano después del promedio (descriptivo)" : "Fit the Gaussian field after averaging (descriptive)", IsChecked = true, Margin = new(0, 0, 0, 12) };
        content.Children.Add(gaussian);
        var components = new CheckBox { Content = es ? "Añadir al resumen global las bandas de la proyección 1D guardada de cada rampa" : "Add each ramp’s saved 1D projection bands to the global summary", IsChecked = false, Margin = new(0, 0, 0, 12) };
        content.Children.Add(components);
        var response = ProjectionResponseChoices(es);
        content.Children.Add(response);
        components.Checked += (_, _) => response.IsEnabled = true;
        components.Unchecked += (_, _) => response.IsEnabled = false;
        content.Children.Add(new TextBlock { Text = es
            ? "Seleccione las rampas de esta preparación. Cada rampa conserva su inversión y corrección individual; no se promedian factores. Una sola rampa se identifica como tal. No se usan otras muestras ni un promedio parcial."
            : "Select ramps from this preparation. Each retains its own inversion and correction; factors are not averaged. A single ramp is labeled as such. Other samples or partial averages are never used.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        // Only the current ramp starts checked.
        var checks = ids.Select((id, index) => new CheckBox { Content = id, IsChecked = (bool?)(index == 0), Margin = new(0, 2, 0, 2) }).ToArray();
        foreach (var check in checks) content.Children.Add(check);
        var reviewed = new CheckBox { Content = new TextBlock { Text = es ? "He revisado las regiones de referencia, el medio y la calibración para las otras rampas seleccionadas de esta misma preparación." : "I reviewed reference regions, medium and calibration for the other selected ramps of this same preparation.", TextWrapping = TextWrapping.Wrap }, Margin = new(0, 16, 0, 10) };
        content.Children.Add(reviewed); content.Children.Add(new TextBlock { Text = es ? "Los resultados aceptados se conservan. Si falta una calibración compatible o falla una rampa, el informe explica el motivo y no inventa una figura." : "Accepted results are preserved. If compatible calibration is missing or a ramp fails, the report explains why and does not invent a figure.", TextWrapping = TextWrapping.Wrap });
        ReportFigureSelection? result = null;
        var accept = new Button { Content = es ? "Continuar exportación" : "Continue export", Margin = new(0, 0, 10, 0) };
        footer.Children.Add(accept);
        footer.Children.Add(new Button { Content = es ? "Cancelar" : "Cancel", IsCancel = true });
        // The Gaussian option is enabled only in DOSY mode. The frozen-average mode disables ramp
        // and review boxes because it uses the captured images instead of ramps.
        void SyncModeControls()
        {
            var tag = (modes.SelectedItem as ComboBoxItem)?.Tag as string;
            gaussian.IsEnabled = Equals(tag, "DOSY");
            foreach (var check in checks) check.IsEnabled = tag != "frozen-average";
            reviewed.IsEnabled = tag != "frozen-average";
        }
        // SyncModeControls runs once right away so the initial selection, possibly frozen-average,
        // is reflected before the dialog opens.
        modes.SelectionChanged += (_, _) => SyncModeControls();
        SyncModeControls();
        content.Children.Add(new TextBlock { Text = es
            ? "Promedio añadido: inserta las imágenes ES/EN conservadas al pulsar «Añadir promedio al informe». Mantiene rampas, algoritmo, modelo, umbral y encuadre; no calcula ni sustituye nada. Si falta o ha cambiado la captura, el informe muestra el diagnóstico."
            : "Added average inserts the ES/EN images retained by «Add average to report». It keeps ramps, algorithm, model, threshold and viewport, without calculating or replacing anything. A missing or changed capture produces a report diagnostic.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });
        // Turns an indeterminate Gaussian box into false before the record is read.
        accept.Click += (_, _) => { gaussian.IsChecked = (bool?)(gaussian.IsChecked == true);
            // In frozen-average mode the checked ramps are ignored and the list is empty.
            var chosen = ((modes.SelectedItem as ComboBoxItem)?.Tag as string) == "frozen-average" ? Array.Empty<string>() : checks.Where(c => c.IsChecked == true).Select(c => c.Content?.ToString()!).ToArray();
            // AveragedReport needs a non-frozen mode, more than one checked ramp and the review
            // box. For example, two ramps with the box unchecked still give a result, with
            // AveragedReport false.
            result = new(
                Mode: (modes.SelectedItem as ComboBoxItem)?.Tag as string,
                Experiments: chosen, Gaussian: gaussian.IsChecked == true, Components: components.IsChecked == true,
                Response: (response.SelectedItem as ComboBoxItem)?.Tag as string switch { "mass" => PrimeProjectionResponseMode.AssumeMass, "number" => PrimeProjectionResponseMode.AssumeNumber, _ => PrimeProjectionResponseMode.None },
                AveragedReport: (modes.SelectedItem as ComboBoxItem)?.Tag as string != "frozen-average" && chosen.Length > 1 && reviewed.IsChecked == true,
                CapturedAverageReport: (modes.SelectedItem as ComboBoxItem)?.Tag as string == "frozen-average");
            // The result is dropped for "none", for an empty ramp list outside frozen-average, or
            // for an averaged report without a mode. For example, DOSY with no ramp checked closes
            // with DialogResult false.
            if (result.Mode == "none" || result.Experiments.Length == 0 && !result.CapturedAverageReport || result.AveragedReport && result.Mode is null or "none") result = null; window.DialogResult = result is not null; window.Close(); };
        Ascii.SetSkip(window, true);
        return window.ShowDialog() == true ? result : null;
    }
    /// <summary>
    /// A process number of 3 gives "pdata/3"; null or a value of 0 or less gives the "not recorded"
    /// text in the chosen language.
    /// </summary>
    private static string FrozenReportSourceLabel(FrozenPrimeReportSource source, bool es) =>
        $"{source.Sample} · {source.Ramp} · {
            (source.ProcessNumber is > 0 ? "pdata/" + source.ProcessNumber : es ? "procesado no documentado" : "processing not recorded")}";

    /// <summary>
    /// Returns the context to export and stores it in frozenReportContext so later calls can reuse
    /// it.
    /// </summary>
    private FrozenPrimeReportContext PrepareFrozenReportContext(
        PrimeSession[] inputs, string[] paths, ReportMapOptions options, bool fromBatch = false)
    {
        // ZenteTix exports from a batch reuse the saved batch document only when its path and file
        // hash are both known. Otherwise the context is captured from the inputs.
        if (fromBatch && options.Mode == "ZenteTix"
            && !string.IsNullOrWhiteSpace(batchDocumentPath)
            && !string.IsNullOrWhiteSpace(batchDocumentFileSha256))
            return frozenReportContext = FrozenPrimeReportContext.CaptureFromSavedBatch(
                inputs, options, batchDocumentPath, batchDocumentFileSha256);
        // When paths is null, an array of nulls with one entry per input stands in for it. Blank
        // paths become null and the rest become full paths for the comparison below.
        var snapshotKey = FrozenPrimeReportContext.SnapshotKey(inputs);
        var requestedPaths = (paths ?? Enumerable.Repeat<string?>(null, inputs.Length).ToArray())
            .Select(p => string.IsNullOrWhiteSpace(p) ? null : Path.GetFullPath(p)).ToArray();
        var reusable = frozenReportContext;
        // Reuse needs the same snapshot hash, equal map options and the same session paths,
        // compared case-insensitively. Any difference captures a new context from the inputs.
        var context = reusable is not null
            && reusable.SnapshotSha256 == snapshotKey
            && reusable.MapOptions == options
            && reusable.Sources.Select(s => s.SessionPath).SequenceEqual(requestedPaths, StringComparer.OrdinalIgnoreCase)
            ? reusable : FrozenPrimeReportContext.Capture(inputs, paths, options);
        return frozenReportContext = context;
    }

    private static async Task<FrozenReportPublication> ExportPreparedReportContextAsync(
        FrozenPrimeReportContext context, string language, string destination,
        CancellationToken ct, IProgress<string> progress)
    {
        // The returned publication pairs the context with its export, so the caller can record
        // exactly what was written.
        var snapshot = context;
        var export = await context.ExportPairAsync(language, destination, ct, progress);
        return new(snapshot, export);
    }

    /// <summary>
    /// Stores the context as the last exported one before notify runs, so the notification already
    /// sees the updated field.
    /// </summary>
    private void PublishSuccessfulReportContext(FrozenReportPublication publication, Action<FrozenPrimeReportExport> notify)
    {
        lastExportedReportContext = publication.Context;
        notify(publication.Export);
    }
}
