/*
 * Fills the diffusion method selector from the catalogue and turns the chosen method id into
 * solver options, including grid settings the user edits through a dialog and keeps as a draft. It
 * checks the acquisition's spectral alignment and can save an aligned copy after archiving the
 * previous session. It runs read-only assistant queries, tying each answer to a stamp of context,
 * question, language and assistant settings so that stale answers are discarded. It also places
 * the automatic-support controls in the window and restores requested support geometry from a
 * map's support review. These methods share the busy, ready and loading flags, the session, and
 * one cancellation source that is also cancelled when the context changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.Prime.LocalAI;
using CoreOptions = PelbeTor.Core.DosyOptions;
using CoreResult = PelbeTor.Core.DosyMapResult;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the method list, selects "grid:train" and inserts the two extra buttons right after
    /// the combo box. The buttons go in at Method's index +1 and +2, so the settings button sits
    /// before the neural review button.
    /// </summary>
    private void InitializeDiffusionAlgorithms()
    {
        // Clearing first keeps the list from holding items twice when the catalogue choices are
        // added.
        Method.Items.Clear();
        foreach (var descriptor in DiffusionAlgorithmCatalogue.MapChoices)
        {
            Method.Items.Add(new ComboBoxItem
            {
                Tag = descriptor.Id,
                Content = descriptor.Name(UiText.Language),
                ToolTip = descriptor.Description(UiText.Language),
            });
        }
        // Preserve recipes stored by older builds.
        foreach (var legacy in new[] { "api", "train-per-bin", "train-mf-historical" })
        {
            // Legacy ids stay as collapsed items, so a stored recipe can still match them by Tag
            // without offering them as choices.
            Method.Items.Add(new ComboBoxItem
            {
                Tag = legacy,
                Content = legacy == "api" ? "Tikhonov · archived Prime library" : legacy,
                Visibility = Visibility.Collapsed,
            });
        }
        // Single throws unless exactly one item has the tag "grid:train". None of the legacy ids
        // uses that tag, so the catalogue must supply it exactly once.
        Method.SelectedItem = Method.Items.Cast<ComboBoxItem>()
            .Single(x => x.Tag as string == "grid:train");
        // Registering the name makes the button findable by name in the window's name scope.
        // Skipping localization leaves its text to RefreshDiffusionAlgorithmLanguage, which sets
        // it in both languages.
        RegisterName(gridParametersButton.Name, gridParametersButton);
        DesktopUiLocalization.SetSkip(gridParametersButton, true);
        gridParametersButton.Click += (_, _) => Safe(EditMapGridSettings);
        var methodPanel = (Panel)Method.Parent;
        methodPanel.Children.Insert(methodPanel.Children.IndexOf(Method) + 1, gridParametersButton);
        RegisterName(neuralReviewButton.Name, neuralReviewButton);
        DesktopUiLocalization.SetSkip(neuralReviewButton, true);
        neuralReviewButton.Click += (_, _) => Safe(() =>
        {
            // Without a raw map in the session, this throws a message in the current language
            // instead of opening the review window.
            var map = session.Map?.Raw ?? throw new InvalidOperationException(
                UiText.Language == "es"
                    ? "Abra o calcule primero un mapa fuente."
                    : "Open or calculate a source map first.");
            // Opens a non-modal window with one request built from the raw map and the study name.
            new NeuralDosyWindow(this, "PelbeTor Prime",
                [NeuralDosyRequest.FromMap(map, Study.Name)]).Show();
        });
        methodPanel.Children.Insert(methodPanel.Children.IndexOf(Method) + 2, neuralReviewButton);
        RefreshDiffusionAlgorithmLanguage();
    }

    /// <summary>
    /// Items whose Tag is not in the catalogue, such as the legacy ones, keep their fixed Content;
    /// only catalogue items are relabelled.
    /// </summary>
    private void RefreshDiffusionAlgorithmLanguage()
    {
        foreach (ComboBoxItem item in Method.Items)
        {
            DesktopUiLocalization.SetSkip(item, true);
            var descriptor = DiffusionAlgorithmCatalogue.MapChoices
                .FirstOrDefault(x => x.Id == item.Tag as string);
            if (descriptor is not null)
            {
                item.Content = descriptor.Name(UiText.Language);
                item.ToolTip = descriptor.Description(UiText.Language);
            }
        }
        gridParametersButton.Content = UiText.Language == "es"
            ? "Parámetros del método…"
            : "Method settings…";
        neuralReviewButton.Content = UiText.Language == "es"
            ? "DRECT / DREAM · IA experimental…"
            : "DRECT / DREAM · experimental AI…";
        string? selectedMethod = (Method.SelectedItem as ComboBoxItem)?.Tag as string;
        // The settings button shows only for grid ids other than "grid:train". For example,
        // "grid:train" and "api" both hide it, the latter because it lacks the "grid:" prefix.
        gridParametersButton.Visibility = selectedMethod is not null &&
            selectedMethod.StartsWith("grid:") && selectedMethod != "grid:train"
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Skipped until the window is ready, so calls made during initialization do not refresh
        // the support display early.
        if (ready) RefreshAutomaticSupportDisplay();
    }

    /// <summary>
    /// Works on a clone, so the source options are never changed.
    /// </summary>
    private CoreOptions ApplyGridSelection(CoreOptions source, string id)
    {
        var options = AnalysisRunner.Clone(source);
        // Prime computes in process only: the options validated here are the ones that run.
        options.Engine = "native";
        if (!id.StartsWith("grid:", StringComparison.Ordinal))
        {
            // For non-grid ids, the catalogue's MapAlgorithm wins; otherwise "api" becomes
            // "train-per-bin" and any other id passes through. For example, "train-mf-historical"
            // becomes the algorithm name unchanged.
            options.Algorithm = DiffusionAlgorithmCatalogue.MapChoices
                .FirstOrDefault(x => x.Id == id)?.MapAlgorithm
                ?? (id == "api" ? "train-per-bin" : id);
            options.ApiGridSettings = null;
            return options;
        }
        var descriptor = DiffusionAlgorithmCatalogue.Get(id);
        options.Algorithm = descriptor.MapAlgorithm;
        if (descriptor.IsApiGrid)
        {
            // Grid settings come from the edited draft, else from the source, else from new
            // settings with a grid size of 256 on the diffusion axis. They are cloned so later
            // draft edits cannot change these options.
            options.ApiGridSettings = AnalysisRunner.Clone(apiGridDraft ??
                source.ApiGridSettings ??
                new AnalysisSettings { GridSize = 256, InversionAxisMode = "diffusion" });
            options.ApiGridSettings.InversionEngine = "api";
            // The null-forgiving operator assumes every API-grid descriptor carries a GridMethod.
            options.ApiGridSettings.InversionMethod = descriptor.GridMethod!;
        }
        else
        {
            // Non-API grid methods drop any grid settings and use the fixed train protocol
            // instead.
            options.ApiGridSettings = null;
            options.TrainProtocol = "shared-signed-maxabs-v1";
        }
        return options;
    }

    /// <summary>
    /// Does nothing while busy or when the current options carry no grid settings, and a cancelled
    /// dialog leaves everything as it was.
    /// </summary>
    private void EditMapGridSettings()
    {
        if (busy) return;
        var current = ReadOptions(false).Solver.ApiGridSettings;
        if (current is null) return;
        var dialog = new DiffusionGridSettingsWindow(this, current);
        if (dialog.ShowDialog() != true || dialog.Result is not { } edited) return;
        // The draft and the options get separate clones, so editing one never changes the other.
        // ApplyGridSelection reads this draft first.
        apiGridDraft = AnalysisRunner.Clone(edited);
        var options = ReadOptions(false);
        options.Solver.ApiGridSettings = AnalysisRunner.Clone(edited);
        // Automatic support is cleared both in the options and in the choice control, so the
        // hand-edited geometry is not replaced by an automatic extension.
        options.Solver.AutomaticSupport = null;
        automaticSupportChoice.Restore(null);
        options.Solver.MinimumD = edited.MinimumDiffusion;
        options.Solver.MaximumD = edited.MaximumDiffusion;
        options.Solver.Bins = edited.GridSize;
        options.Solver.MaxIterations = edited.MaxIterations;
        options.Solver.TrainGridSpacing = edited.GridSpacing;
        // Applies the catalogue's grid geometry after the dialog values have been copied into the
        // solver fields.
        options.Solver = DiffusionAlgorithmCatalogue.WithGridGeometry(options.Solver);
        // Validation runs before the editor is updated, so an invalid combination throws before
        // any displayed option changes.
        options.Validate();
        UpdateEditableOptions(options,
            UiText.Language == "es"
                ? "Parámetros preparados para una revisión nueva. El mapa visible no cambia."
                : "Settings prepared for a new revision. The visible map is unchanged.");
    }

    /// <summary>
    /// Checks run in this order: no study does nothing; an alignment stored on the study is shown;
    /// a non-classic acquisition gets a pending note; a cached audit with the same fingerprint and
    /// version is reused unless force is set; otherwise a new audit runs.
    /// </summary>
    private async Task EnsureAlignmentAuditAsync(CancellationToken ct,
        IProgress<string> progress, bool force = false)
    {
        var study = session.Study;
        if (study is null) return;
        if (study.Alignment is not null)
        {
            DriftInfo.Text = study.Alignment.Summary;
            return;
        }
        if (study.Kind != AcquisitionKind.Classic)
        {
            DriftInfo.Text = "Alineamiento pendiente de reconstrucción específica SPEN/ultrafast.";
            return;
        }
        if (!force && session.AlignmentAudit?.SourceFingerprint ==
            study.Fingerprint && session.AlignmentAudit.Version ==
            "icoshift-prime-modified-v2")
        {
            DriftInfo.Text = session.AlignmentAudit.Summary;
            return;
        }
        try
        {
            var defaults = SpectralAlignment.Defaults(study);
            // The analysis runs on the thread pool, and the cancellation check after it keeps a
            // cancelled run from storing its audit.
            var audit = await Task.Run(() => SpectralAlignment.Analyze(study,
                defaults, progress, ct), ct);
            ct.ThrowIfCancellationRequested();
            session.AlignmentAudit = audit;
            alignmentNotice = "";
            DriftInfo.Text = audit.Summary;
        }
        catch (ArgumentException exception)
        {
            // Only ArgumentException becomes a shown notice; other exceptions reach the caller.
            alignmentNotice = UiText.T("Desalineamiento no evaluable: ") +
                UiText.TranslateDisplay(exception.Message);
            DriftInfo.Text = alignmentNotice;
        }
    }

    /// <summary>
    /// Opens the alignment dialog only when the current audit matches the current study's
    /// fingerprint, and otherwise shows the notice or a hint instead.
    /// </summary>
    private async void Alignment_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (session.Study is null) { Status.Text = "Abra una rampa de difusión primero."; return; }
        await Work("Comprobando desalineamiento de la rampa…",
            async (ct, p) => await EnsureAlignmentAuditAsync(ct, p), suppressError: true);
        if (session.AlignmentAudit is null ||
            session.AlignmentAudit.SourceFingerprint != Study.Fingerprint)
        {
            Status.Text = alignmentNotice.Length == 0
                ? "Para revisar otro alineamiento, abra el proyecto original archivado."
                : alignmentNotice;
            return;
        }
        var window = new AlignmentWindow(this, Study, session.AlignmentAudit);
        var apply = window.ShowDialog() == true;
        // The dialog's audit is kept even when the user does not apply it, so the review survives
        // a plain close.
        session.AlignmentAudit = window.Audit;
        DriftInfo.Text = window.Audit.Summary;
        RefreshAdvice();
        if (!apply) return;
        await Work("Creando copia alineada y archivando el proyecto anterior…", async (ct, p) =>
        {
            var original = Study;
            // Options and a cloned instrument are read from the current session before it is
            // replaced.
            var options = ReadOptions(true);
            var instrument = PrimeJson.Clone(session.Instrument);
            var aligned = await Task.Run(() => SpectralAlignment.Apply(original,
                window.Audit, window.SelectedIntervals, true, window.ReviewNote, ct), ct);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The directory name joins "alignment_", the local time as yyyyMMdd_HHmmss and the
            // first six hex digits of a new Guid, e.g. alignment_yyyyMMdd_HHmmss_ab12cd.
            var directory = Path.Combine(resultsRoot, "alignment_" + stamp + "_" +
                Guid.NewGuid().ToString("N")[..6]);
            // The previous session is written first. The cancellation checks between saves mean
            // the session is switched only after both files exist.
            await PrimeJson.SaveAsync(Path.Combine(directory, "before.prime.json"), session, ct);
            ct.ThrowIfCancellationRequested();
            var next = new PrimeSession { Study = aligned, Options = options, Instrument = instrument };
            var path = Path.Combine(directory, "aligned.prime.json");
            await PrimeJson.SaveAsync(path, next, ct);
            ct.ThrowIfCancellationRequested();
            session = next;
            projectPath = path;
            // Cleared so the aligned session starts without the previous input or selection.
            physicalInput = null;
            selected = null;
            alignmentNotice = "";
            RefreshSession();
            ResultText.Text = UiText.T("Copia alineada guardada. Recalcule D, referencias y mapa; los ajustes anteriores no se transfieren.\nOriginal y resultados anteriores: ") + Path.Combine(directory, "before.prime.json");
            return;
        }, suppressError: true);
    }

    /// <summary>
    /// Returns the Spanish text when the language is "es" and the English text for any other
    /// language.
    /// </summary>
    private static string AL(string es, string en) =>
        UiText.Language == "es" ? es : en;

    /// <summary>
    /// Hashes the context fingerprint, the trimmed question, the language and the assistant
    /// settings, so a change to any of them gives a new stamp. Leading or trailing spaces in the
    /// question do not.
    /// </summary>
    private string AssistantStamp(AssistantContext context) => PrimeJson.Hash(
        new { context.Fingerprint, Question = Question.Text.Trim(), Language = UiText.Language, assistant });

    private void InitializeAssistant()
    {
        Question.TextChanged += (_, _) => { if (ready) RefreshAdvice(); };
        RefreshAssistantMode();
    }

    private void RefreshAssistantMode()
    {
        if (AssistantMode is null) return;
        // Any unrecognised provider falls through to a generic label followed by its raw name.
        AssistantMode.Text = assistant.Provider switch
        {
            "ralvino-local" => AL("IA local seleccionada · clasifica documentación. Se verifican modelo y compatibilidad al consultar; los hechos no los genera la IA.", "Local AI selected · ranks documentation. Model and compatibility are verified when queried; facts are not AI generated."),
            "rules" => AL("Reglas y fuentes locales · sin inferencia. Puede activar explícitamente la IA documental incluida.", "Local rules and sources · no inference. You can explicitly enable the included documentary AI."),
            "gguf-cpu" => AL("GGUF externo configurado · generación libre, distinta del selector documental incluido. Revise la respuesta.", "External GGUF configured · free-form generation, distinct from the included documentary ranker. Review its answer."),
            _ => AL("Proveedor configurado: ", "Configured provider: ") + assistant.Provider,
        };
        UseLocalRalvino.Content = AL("Usar IA local incluida · documentos", "Use included local AI · documents");
        UseRuleRalvino.Content = AL("Usar sólo reglas", "Use rules only");
        OpenRalvinoStationButton.Content = AL("Ralvino · estación local y visión", "Ralvino · local station and vision");
    }

    private void UseLocalRalvino_Click(object sender, RoutedEventArgs e) => Safe(() => SetAssistantProvider("ralvino-local"));
    private void UseRuleRalvino_Click(object sender, RoutedEventArgs e) => Safe(() => SetAssistantProvider("rules"));

    /// <summary>
    /// The provider is saved before the mode label and advice refresh, so they read the new value.
    /// </summary>
    private void SetAssistantProvider(string provider)
    {
        assistant.Provider = provider;
        SavePreferences();
        RefreshAssistantMode();
        RefreshAdvice();
    }

    /// <summary>
    /// A running query for a different stamp is cancelled through the shared source. A shown answer
    /// whose stamp no longer matches is replaced with a notice to ask again.
    /// </summary>
    private void RefreshAssistantContext(AssistantContext context)
    {
        var stamp = AssistantStamp(context);
        if (assistantRunning && assistantRequestStamp != stamp) cancellation?.Cancel();
        if (assistantAnswerStamp is not null && assistantAnswerStamp != stamp)
        {
            assistantAnswerStamp = null;
            Answer.Text = AL("El contexto, idioma o pregunta cambió. La respuesta anterior ya no se aplica; consulte de nuevo.", "Context, language or question changed. The previous answer no longer applies; ask again.");
        }
    }

    private async void Ask_Click(object sender, RoutedEventArgs e) => await AskAssistantAsync();

    /// <summary>
    /// Returns at once while busy. Question or context errors are shown in the answer box, and
    /// nothing else changes.
    /// </summary>
    private async Task AskAssistantAsync()
    {
        if (busy) return;
        AssistantContext context;
        string question;
        try
        {
            question = Ralvino.ValidateQuestion(Question.Text);
            context = CurrentContext();
        }
        catch (Exception exception) { Answer.Text = UiText.TranslateDisplay(exception.Message); return; }
        var language = UiText.Language;
        var stamp = AssistantStamp(context);
        // The settings are cloned, so provider and profile stay fixed for this run even if they
        // change during the await.
        var settings = PrimeJson.Clone(assistant);
        assistantRequestStamp = stamp;
        assistantAnswerStamp = null;
        assistantRunning = true;
        busy = true;
        cancellation = new CancellationTokenSource();
        BusyBar.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        // The panels are disabled for the whole query and re-enabled in the finally block.
        ExplorerPanel.IsEnabled = Plot.IsEnabled = InspectorPanel.IsEnabled = false;
        Answer.Text = AL("Consultando · sólo lectura…", "Consulting · read only…");
        Status.Text = Answer.Text;
        try
        {
            PelbeTor.Prime.LocalAI.EvidenceAssistantResult? local = null;
            AssistantAnswer answer;
            // Dispatch goes by provider: "ralvino-local" searches deeply unless the profile is
            // "small", "gguf-cpu" runs the CPU assistant, and any other provider goes to Ralvino
            // over HTTP.
            if (settings.Provider == "ralvino-local")
            {
                local = await PelbeTor.Prime.LocalAI.EvidenceAssistant.AskAsync(context,
                    question, language, deepSearch: settings.Profile != "small",
                    cancellation.Token);
                answer = local.Answer;
            }
            else if (settings.Provider == "gguf-cpu")
                answer = await CpuAssistant.AskAsync(context, question, settings, Progress,
                    cancellation.Token);
            else
                answer = await Ralvino.AskAsync(context, question, settings, http, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // The stamp is rebuilt from a fresh context, so an answer computed for an older
            // context is thrown away as cancelled rather than shown.
            if (AssistantStamp(CurrentContext()) != stamp)
                throw new OperationCanceledException(cancellation.Token);
            assistantAnswerStamp = stamp;
            // The status line prefers local inference, whose "document-index" mode has its own
            // message, then generated text, then plain facts.
            var status = local?.Inference is not null
                ? local.Inference.EvidenceMode == "document-index"
                    ? AL("Inferencia ejecutada: selección por índice de títulos e IDs; fuentes completas mostradas. El modelo no leyó su texto completo.", "Inference executed: selection by title/ID index; full sources displayed. The model did not read their full text.")
                    : AL("Inferencia ejecutada: sólo selección de IDs; texto desde fuentes.", "Inference executed: ID selection only; text from sources.")
                : answer.Generated
                    ? AL("Texto generado; contraste con los hechos.", "Generated text; check against the facts.")
                    : AL("Hechos y documentación · no generados.", "Facts and documentation · not generated.");
            Answer.Text = $"{answer.Provider} · {answer.Model}\n{status}\n\n{answer.Text}";
            if (local?.FallbackReason is { } fallback)
                Answer.Text += "\n\n" + AL("Sin inferencia: ", "No inference: ") + fallback;
            Status.Text = AL("Consulta completada · cálculos y proyecto sin modificar.", "Query completed · calculations and project unchanged.");
            if (local is not null)
            {
                // Traces go under LocalApplicationData in PelbeTorPrime\AssistantLogs, or into
                // AssistantLogs beside the override preferences file.
                var directory = assistantPreferencesOverride is null
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTorPrime", "AssistantLogs")
                    : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(assistantPreferencesOverride))!, "AssistantLogs");
                // The UTC time to the millisecond plus a full Guid gives each trace its own file
                // name.
                var trace = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
                try
                {
                    // Only a hash of the question is saved, not its text.
                    await PrimeJson.SaveAsync(trace, new { format = "prime.ralvino-documentary.v1", context.Fingerprint, language, questionHash = PrimeJson.Hash(question), local.Input, local.Availability, local.Inference, local.FallbackReason, appliedDocumentById = false, appliedSupportById = false }, cancellation.Token);
                    // The path is appended only if the answer shown still belongs to this request.
                    if (assistantAnswerStamp == stamp) Answer.Text += "\n\n" + AL("Traza local: ", "Local trace: ") + trace;
                }
                catch (IOException exception) { Status.Text += "\n" + AL("No se guardó la traza: ", "Trace was not saved: ") + exception.Message; }
            }
        }
        catch (OperationCanceledException)
        {
            assistantAnswerStamp = null;
            Answer.Text = AL("Consulta cancelada o contexto cambiado. No se aplica una respuesta parcial; resultados intactos.", "Query canceled or context changed. No partial answer is applied; results unchanged.");
            Status.Text = Answer.Text;
        }
        catch (Exception exception)
        {
            assistantAnswerStamp = null;
            Answer.Text = AL("No se completó la consulta. Los cálculos no se han modificado.\n", "Query did not complete. Calculations are unchanged.\n") + UiText.TranslateDisplay(exception.Message);
            Status.Text = Answer.Text;
        }
        finally
        {
            // Disposes the shared source and sets it to null, so RefreshAssistantContext's
            // null-conditional Cancel does nothing after the query.
            cancellation.Dispose();
            cancellation = null;
            busy = false;
            assistantRunning = false;
            assistantRequestStamp = null;
            BusyBar.Visibility = Visibility.Collapsed;
            CancelButton.IsEnabled = false;
            ExplorerPanel.IsEnabled = Plot.IsEnabled = InspectorPanel.IsEnabled = true;
            RefreshAssistantMode();
            RefreshAdvice();
        }
    }

    // A fresh study starts on TRAIn's standard recipe (the window's first method), the one automatic support serves.
    private static PrimeMapOptions FreshSupportOptions() => PrimeAlgorithmDefaults.Map(new()
    {
        Solver = { AutomaticSupport = new AdaptiveDiffusionSupportOptions() }
    }, "grid:train");

    /// <summary>
    /// Returns the distribution defaults with automatic support enabled at its default options.
    /// </summary>
    private static PelbeTor.Core.AnalysisSettings FreshDistributionSupport()
    {
        var settings = DistributionAnalysis.Defaults();
        settings.AutomaticSupport = new AdaptiveDiffusionSupportOptions();
        return settings;
    }

    /// <summary>
    /// When the map carries a support review and automatic support is on, the clone gets the
    /// requested bounds and bin count in place of the refined ones, so a rerun starts from the
    /// geometry first asked for.
    /// </summary>
    private static PrimeMapOptions RequestedSupportRecipe(PrimeMap map)
    {
        var requested = PrimeJson.Clone(map.Options);
        // The review stores the geometry requested before refinement.
        if (map.Raw.AutomaticSupportReview is { } review &&
            requested.Solver.AutomaticSupport is not null)
        {
            requested.Solver.MinimumD = review.RequestedMinimumD;
            requested.Solver.MaximumD = review.RequestedMaximumD;
            requested.Solver.Bins = review.RequestedBins;
        }
        return requested;
    }

    /// <summary>
    /// Returns unless the session map has a support review and the session options have automatic
    /// support enabled.
    /// </summary>
    private void RestoreRequestedSupportEditor()
    {
        // When the editor still contains the effective geometry of the
        // automatic review, restore the requested geometry.
        if (session.Map is not { Raw.AutomaticSupportReview: { } review } map ||
            session.Options.Solver.AutomaticSupport is null) return;
        // From here session.Options is a clone, even if the geometry check below returns early.
        session.Options = PrimeJson.Clone(session.Options);
        var solver = session.Options.Solver;
        // Any difference from the effective values counts as a user edit and is left alone. For
        // example, an editor showing 1e-10 to 1e-8 with 128 bins matching the effective review
        // gets back a requested 1e-10 to 1e-9 with 64 bins.
        if (solver.MinimumD != review.EffectiveMinimumD ||
            solver.MaximumD != review.EffectiveMaximumD ||
            solver.Bins != review.EffectiveBins) return;
        solver.MinimumD = review.RequestedMinimumD;
        solver.MaximumD = review.RequestedMaximumD;
        solver.Bins = review.RequestedBins;
    }

    private void InitializeAutomaticSupport()
    {
        var panel = (Panel)AlgorithmAdvanced.Parent;
        var index = panel.Children.IndexOf(AlgorithmAdvanced);
        // Incrementing the index keeps the four controls in order (choice, preview, proposal,
        // review) ahead of AlgorithmAdvanced.
        panel.Children.Insert(index++, automaticSupportChoice);
        panel.Children.Insert(index++, automaticSupportPreview);
        panel.Children.Insert(index++, automaticSupportProposal);
        panel.Children.Insert(index, automaticSupportReview);
        automaticSupportReview.Name = "SavedMapSupportReceipt";
        automaticSupportProposal.Name = "PendingSupportProposal";
        automaticSupportReview.TextWrapping =
            automaticSupportProposal.TextWrapping = TextWrapping.Wrap;
        DesktopUiLocalization.SetSkip(automaticSupportPreview, true);
        DesktopUiLocalization.SetSkip(automaticSupportReview, true);
        DesktopUiLocalization.SetSkip(automaticSupportProposal, true);
        // Changes made while loading, or before the window is ready, do not refresh the recipe or
        // mark recovery dirty.
        automaticSupportChoice.Changed += () =>
        {
            if (loading || !ready) return;
            UpdateAlgorithmRecipeInfo();
            MarkRecoveryDirty();
        };
        automaticSupportPreview.Click += async (_, _) => await PreviewAutomaticSupportAsync();
        // Hide any previous proposal as soon as either bound changes.
        foreach (var bound in new[] { DMin, DMax })
            bound.TextChanged += (_, _) =>
            {
                if (loading || !ready) return;
                // Editing either bound drops the preview receipt and hides the proposal. When
                // ManualGeometryEdited reports true, the status explains that Manual is now
                // selected.
                supportPreviewReceipt = null;
                automaticSupportProposal.Text = "";
                automaticSupportProposal.Visibility = Visibility.Collapsed;
                if (automaticSupportChoice.ManualGeometryEdited())
                    Status.Text = UiText.Language == "es"
                        ? "Límite editado: se ha seleccionado Manual. La ampliación automática no sustituirá su edición."
                        : "Bound edited: Manual is now selected. Automatic extension will not replace your edit.";
            };
        // Runs once after setup so the new controls show the current support state.
        RefreshAutomaticSupportDisplay();
    }
}
