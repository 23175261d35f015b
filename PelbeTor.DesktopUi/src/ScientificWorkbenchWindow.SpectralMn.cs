/*
 * Builds and runs the experimental spectral Mn tab of the workbench window. Three JSON editors for
 * training, query and diffusion feed a chain: training request to model, model to prediction,
 * prediction to a disagreement with a diffusion comparator. Editing an input clears every result
 * that depends on it. A shared epoch counter and fingerprints re-read from the editors let each
 * async run refuse to publish when its input changed while it ran. Published results become the
 * pending review through PublishSpectralMn, and UpdateSpectralMnActions recomputes button state
 * from whether a run is active and which stage results exist.
 */
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using Path = System.IO.Path;
using UiPoint = System.Windows.Point;
using UiPath = System.Windows.Shapes.Path;
using UiColors = System.Windows.Media.Colors;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow
{
    /// <summary>
    /// Lays out the three numbered sections, then attaches the editor TextChanged handlers and the
    /// language subscription, and runs one render and enablement pass. The null checks in
    /// UpdateSpectralMnActions matter only for calls made before this method has assigned the
    /// button fields.
    /// </summary>
    private void BuildSpectralMn(TabControl studies)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        DesktopUiLocalization.SetSkip(panel, true);
        spectralMnModelSummary.Name = "SpectralMnModelSummary";
        spectralMnPredictionSummary.Name = "SpectralMnPredictionSummary";
        spectralMnScores.Name = "SpectralMnScores";
        var tab = new TabItem { Name = "SpectralMnTab", Content = new ScrollViewer { Name = "SpectralMnScroll", Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        DesktopUiLocalization.SetSkip(tab, true);
        studies.Items.Add(tab);
        // The tab header is set inside a refresh callback rather than once, so each language
        // change re-evaluates it. Every callback also runs once at the end of this method to set
        // the initial text.
        spectralMnLanguageRefresh.Add(() => tab.Header = L("RMN sólida espectral", "Solid spectral NMR"));
        panel.Children.Add(SpectralMnText("Predicción de Mn por familia · EXPERIMENTAL", "Family-specific Mn prediction · EXPERIMENTAL", 21, true));
        panel.Children.Add(SpectralMnText("Canal espectral independiente de difusión. No usa D ni convierte una masa central o Mw en Mn. No cambia el mapa, las calibraciones TBO/TTMS/temperatura ni los resultados aceptados.", "Spectral channel independent of diffusion. It does not use D or convert a central mass or Mw into Mn. It does not change maps, TBO/TTMS/temperature calibrations or accepted results.", 13, false));
        panel.Children.Add(SpectralMnText("1 · Datos reales y evaluación anidada por preparación", "1 · Real data and preparation-grouped nested evaluation", 18, true));
        panel.Children.Add(SpectralMnText("Entrene sólo con espectros reales documentados y Mn de referencia independiente. Las preparaciones, síntesis y lotes compartidos permanecen juntos. Alineación, normalización, regiones e hiperparámetros se ajustan exclusivamente en entrenamiento. Los casos sintéticos sólo sirven para QA de software, nunca para publicar un modelo experimental.", "Train only on documented real spectra and independent reference Mn. Shared preparations, syntheses and batches stay together. Alignment, normalization, regions and hyperparameters are fitted exclusively within training. Synthetic cases serve software QA only, never publication of an experimental model.", 13, false));
        var trainingRow = new WrapPanel(); panel.Children.Add(trainingRow);
        // Every "open" button goes into spectralMnOpenButtons so UpdateSpectralMnActions can
        // disable them all together while a calculation is running.
        var openTraining = SpectralMnButton("SpectralMnOpenTraining", "Abrir datos / receta JSON…", "Open data / recipe JSON…", OpenSpectralMnTraining); trainingRow.Children.Add(openTraining); spectralMnOpenButtons.Add(openTraining);
        trainingRow.Children.Add(SpectralMnButton("SpectralMnEmptyTraining", "Contrato vacío · requiere datos reales", "Empty contract · real data required", LoadSpectralMnQuery));
        trainingRow.Children.Add(SpectralMnButton("SpectralMnInspect", "Comprobar elegibilidad y procedencia", "Check eligibility and provenance", InspectSpectralMnTraining));
        // The async buttons are kept in fields because UpdateSpectralMnActions toggles their
        // IsEnabled on every state change.
        spectralMnTrainButton = SpectralMnAsyncButton("SpectralMnTrain", "Entrenar PLS y comparadores · nueva revisión", "Train PLS and comparators · new revision", TrainSpectralMn);
        trainingRow.Children.Add(spectralMnTrainButton);
        panel.Children.Add(spectralMnAudit);
        panel.Children.Add(SpectralMnAdvanced("SpectralMnTrainingAdvanced", "Avanzado · datos, partición y receta congelada JSON", "Advanced · data, split and frozen JSON recipe", spectralMnTrainingEditor));

        panel.Children.Add(SpectralMnText("2 · Modelo versionado, dominio y evaluación", "2 · Versioned model, domain and evaluation", 18, true));
        var modelRow = new WrapPanel(); panel.Children.Add(modelRow);
        var openModel = SpectralMnButton("SpectralMnOpenModel", "Abrir modelo / revisión conservada…", "Open model / preserved review…", OpenSpectralMnModel); modelRow.Children.Add(openModel); spectralMnOpenButtons.Add(openModel);
        panel.Children.Add(spectralMnModelSummary);
        panel.Children.Add(SpectralMnText("Comparadores y validación anidada", "Comparators and nested validation", 16, true));
        panel.Children.Add(spectralMnScores);
        panel.Children.Add(SpectralMnText("Preparaciones reservadas y evaluación externa", "Held-out preparations and external evaluation", 16, true));
        panel.Children.Add(spectralMnEvaluation);
        panel.Children.Add(SpectralMnText("Regiones predictivas descriptivas · NO asignación", "Descriptive predictive regions · NOT assignment", 16, true));
        panel.Children.Add(spectralMnRegions);
        panel.Children.Add(SpectralMnText("Regiones predictivas no son asignaciones moleculares. Evaluación externa sólo si hay preparaciones reservadas independientes. Un intervalo condicionado o empírico no representa automáticamente toda la incertidumbre ni elimina sesgos de referencia.", "Predictive regions are not molecular assignments. External evaluation exists only for independent held-out preparations. Conditional or empirical intervals do not automatically represent total uncertainty or remove reference bias.", 13, false));

        panel.Children.Add(SpectralMnText("3 · Predicción de una nueva preparación y desacuerdo", "3 · Predict a new preparation and review disagreement", 18, true));
        var queryRow = new WrapPanel(); panel.Children.Add(queryRow);
        var openQuery = SpectralMnButton("SpectralMnOpenQuery", "Abrir espectro y condiciones JSON…", "Open spectrum and conditions JSON…", OpenSpectralMnQuery); queryRow.Children.Add(openQuery); spectralMnOpenButtons.Add(openQuery);
        queryRow.Children.Add(SpectralMnButton("SpectralMnEmptyQuery", "Contrato vacío de nueva preparación", "Empty new-preparation contract", LoadSpectralMnStaleExample));
        spectralMnPredictButton = SpectralMnAsyncButton("SpectralMnPredict", "Predecir Mn espectral", "Predict spectral Mn", PredictSpectralMn);
        queryRow.Children.Add(spectralMnPredictButton);
        panel.Children.Add(SpectralMnAdvanced("SpectralMnQueryAdvanced", "Avanzado · espectro, familia, arquitectura, condiciones y fuente", "Advanced · spectrum, family, architecture, conditions and source", spectralMnQueryEditor));
        panel.Children.Add(spectralMnPredictionSummary);
        panel.Children.Add(SpectralMnText("Compare únicamente el mismo objetivo: Mn numérico, misma preparación, población y significado molecular. Mw, masa modal/central, ponderación desconocida o masa aparente no validada no son comparadores equivalentes. Un desacuerdo no permite corregir arbitrariamente ninguno de los canales.", "Compare only the same target: number-average Mn, same preparation, population and molecular meaning. Mw, modal/central mass, unknown weighting or unvalidated apparent mass are not equivalent comparators. Disagreement cannot arbitrarily correct either channel.", 13, false));
        var diffRow = new WrapPanel(); panel.Children.Add(diffRow);
        var openDiff = SpectralMnButton("SpectralMnOpenDiffusion", "Abrir comparación Mn de difusión documentada…", "Open documented diffusion Mn comparison…", OpenSpectralMnDiffusion); diffRow.Children.Add(openDiff); spectralMnOpenButtons.Add(openDiff);
        spectralMnCompareButton = SpectralMnAsyncButton("SpectralMnCompare", "Crear revisión de desacuerdo calibrado", "Create calibrated-disagreement review", CompareSpectralMn);
        diffRow.Children.Add(spectralMnCompareButton);
        panel.Children.Add(SpectralMnAdvanced("SpectralMnDiffusionAdvanced", "Avanzado · objetivo, procedencia e incertidumbre del comparador", "Advanced · comparator target, provenance and uncertainty", spectralMnDiffusionEditor));
        panel.Children.Add(spectralMnDisagreementSummary);
        var result = new WrapPanel(); panel.Children.Add(result);
        spectralMnSaveButton = SpectralMnAsyncButton("SpectralMnSave", "Guardar revisión EXPERIMENTAL append-only", "Save append-only EXPERIMENTAL review", SaveSpectralMn);
        result.Children.Add(spectralMnSaveButton);
        spectralMnExportButton = SpectralMnAsyncButton("SpectralMnExport", "Exportar revisión completa + SHA-256…", "Export full review + SHA-256…", ExportSpectralMn);
        result.Children.Add(spectralMnExportButton);
        // The confirmation checkbox label comes from a refresh callback. Checking or unchecking it
        // (handlers below) re-evaluates the actions, which is what lets the retain button's
        // SpectralMnCanRetain state follow the checkbox.
        spectralMnLanguageRefresh.Add(() => spectralMnRetentionReviewed.Content = L("Revisé el significado molecular, la familia, el dominio, la procedencia, los supuestos y el resultado del comparador.", "I reviewed the molecular meaning, family, domain, provenance, assumptions and comparator result."));
        panel.Children.Add(spectralMnRetentionReviewed);
        spectralMnRetainButton = SpectralMnAsyncButton("SpectralMnRetain", "Conservar estudio independiente en el proyecto", "Keep independent study in the project", RetainSpectralMn);
        panel.Children.Add(spectralMnRetainButton);
        spectralMnRetentionReviewed.Checked += (_, _) => UpdateSpectralMnActions();
        spectralMnRetentionReviewed.Unchecked += (_, _) => UpdateSpectralMnActions();
        panel.Children.Add(SpectralMnText("Las revisiones se conservan por separado; no se aceptan ni aplican como resultados de producción. Al abrir un modelo o revisión se conserva su identidad, sin reasignarlo a la muestra abierta. Cancelar o editar durante un cálculo impide publicar resultados obsoletos.", "Reviews are preserved separately; they cannot be accepted or applied as production results. Opening a model or review retains its identity without reassigning it to the open sample. Cancelling or editing during calculation prevents publication of stale results.", 13, false));

        BuildSpectralMnErrorDetails(panel);
        // Each editor passes its own input name, so SpectralMnInputChanged clears only the results
        // that depend on that input.
        spectralMnTrainingEditor.TextChanged += (_, _) => SpectralMnInputChanged("training");
        spectralMnQueryEditor.TextChanged += (_, _) => SpectralMnInputChanged("query");
        spectralMnDiffusionEditor.TextChanged += (_, _) => SpectralMnInputChanged("diffusion");
        // The handler is removed when the window closes, so language changes no longer reach a
        // closed window.
        UiText.LanguageChanged += UpdateSpectralMnLanguage;
        Closed += (_, _) => UiText.LanguageChanged -= UpdateSpectralMnLanguage;
        foreach (var refresh in spectralMnLanguageRefresh) refresh();
        RenderSpectralMn(); UpdateSpectralMnActions();
    }

    /// <summary>
    /// Matches only the three review kinds this tab publishes. Callers use it so that invalidating
    /// pendingReview never discards a review that belongs to another study.
    /// </summary>
    private static bool SpectralMnKind(string? kind) => kind is "spectral-mn-model" or "spectral-mn-prediction" or "spectral-mn-disagreement";
    /// <summary>
    /// Skipped while spectralMnUpdating is set, so programmatic writes can do their own clearing.
    /// Otherwise it bumps the epoch, which makes any in-flight run fail its staleness check, and
    /// clears the results downstream of the edited input. For example, a training edit clears
    /// model, audit, prediction and disagreement, while a diffusion edit clears only the
    /// disagreement.
    /// </summary>
    private void SpectralMnInputChanged(string input)
    {
        if (spectralMnUpdating) return; spectralMnEpoch++;
        if (input == "training") { spectralMnModel = null; spectralMnAudit.Text = string.Empty; }
        if (input is "training" or "query") spectralMnPrediction = null;
        spectralMnDisagreement = null;
        // A pending review from this tab describes input that no longer matches the editors, so it
        // is dropped together with lastResult.
        if (SpectralMnKind(pendingReview?.Kind)) { lastResult = null; InvalidatePendingReview(); }
        // Any edit also drops the review id and unchecks the retention confirmation, so the user
        // must review again before retaining.
        spectralMnReviewId = null; spectralMnRetentionReviewed.IsChecked = false;
        RenderSpectralMn(); UpdateSpectralMnActions();
    }
    /// <summary>
    /// Writes the request into the training editor with the handler suppressed, then does the same
    /// full clearing as a training edit. The epoch is bumped explicitly because the suppressed
    /// handler does not do it. The finally block resets the flag even if serialization throws.
    /// </summary>
    private void ConfigureSpectralMnTraining(SpectralMnRequest request)
    {
        RequireSpectralMnIdle(); spectralMnEpoch++;
        spectralMnUpdating = true;
        try { spectralMnTrainingEditor.Text = JsonSerializer.Serialize(request, JsonDefaults.Options); } finally { spectralMnUpdating = false; }
        spectralMnModel = null; spectralMnPrediction = null; spectralMnDisagreement = null; spectralMnReviewId = null; spectralMnAudit.Text = string.Empty;
        if (SpectralMnKind(pendingReview?.Kind)) { lastResult = null; InvalidatePendingReview(); }
        RenderSpectralMn(); UpdateSpectralMnActions();
    }
    /// <summary>
    /// Leaves spectralMnUpdating unset, so the TextChanged handler treats this write as a normal
    /// "query" edit: it bumps the epoch and clears prediction and disagreement.
    /// </summary>
    private void ConfigureSpectralMnQuery(SpectralMnQuery query)
    {
        RequireSpectralMnIdle();
        spectralMnQueryEditor.Text = JsonSerializer.Serialize(query, JsonDefaults.Options);
    }
    /// <summary>
    /// A non-null cancellation means a run is in progress. Every action that changes documents or
    /// starts a run calls this first.
    /// </summary>
    private void RequireSpectralMnIdle() { if (cancellation is not null) throw new InvalidOperationException(L("Cancele antes de cambiar documentos.", "Cancel before changing documents.")); }
    /// <summary>
    /// The limit applies to string length in UTF-16 characters (32 × 1024 × 1024 = 33,554,432) and
    /// is checked before parsing. A JSON null literal deserializes to null and is reported as a
    /// missing document.
    /// </summary>
    private static T ReadSpectralMnJson<T>(string json)
    {
        if (json.Length > 32 * 1024 * 1024) throw new InvalidDataException("Spectral Mn document exceeds 32 MiB.");
        return JsonSerializer.Deserialize<T>(json, JsonDefaults.Options) ?? throw new InvalidDataException("Missing spectral Mn document.");
    }
    private SpectralMnRequest ReadSpectralMnTraining()
    {
        // Validation runs before Snapshot. The Fingerprint of the returned value is what the
        // training staleness check compares after the run.
        var request = ReadSpectralMnJson<SpectralMnRequest>(spectralMnTrainingEditor.Text); request.Validate(); return request.Snapshot();
    }
    private SpectralMnQuery ReadSpectralMnQuery()
    {
        var query = ReadSpectralMnJson<SpectralMnQuery>(spectralMnQueryEditor.Text); query.Validate(); return query.Snapshot();
    }
    private void InspectSpectralMnTraining()
    {
        // Inspects only and does not train: it freezes the partition and counts distinct connected
        // groups. For example, five spectra whose entries carry groups A, A, B, C, C report 3
        // groups.
        var request = ReadSpectralMnTraining();
        int groups = SpectralMn.FreezePartition(request).Select(entry => entry.ConnectedGroup).Distinct().Count();
        spectralMnAudit.Text = string.Concat(request.SyntheticQaOnly ? L("SINTÉTICO · entrenamiento experimental BLOQUEADO", "SYNTHETIC · experimental training BLOCKED") : L("Datos declarados reales: elegibilidad estructural comprobada; no es validación experimental", "Declared real data: structural eligibility checked; not experimental validation"), $"\n{request.Metadata.Family} · {request.Metadata.Architecture} · {request.Metadata.MassReferenceScale}\n", L("Objetivo", "Target"), " Mn · ", request.Metadata.MassUnit, " · ", request.Samples.Length.ToString(UiText.Culture), " ", L("espectros", "spectra"), " · ", groups.ToString(UiText.Culture), " ", L("grupos conectados por preparación/síntesis/lote", "preparation/synthesis/lot-connected groups"), "\nSHA-256 ", request.Fingerprint, "\n", request.PartitionEvidence);
    }

    /// <summary>
    /// The button path always passes false, so it goes through the experimental-origin check and
    /// SpectralMn.Train.
    /// </summary>
    private async Task TrainSpectralMn() => await RunSpectralMnTraining(false);
    private async Task RunSpectralMnTraining(bool syntheticQa)
    {
        RequireSpectralMnIdle();
        var request = ReadSpectralMnTraining();
        // The epoch and fingerprint are captured before any await. The post-run check compares
        // against these values, not against state that may already have changed.
        long epoch = spectralMnEpoch; string hash = request.Fingerprint;
        // Outside synthetic QA, the request must not be synthetic and its origin must be exactly
        // "experimental"; any other origin string is rejected.
        if (!syntheticQa && (request.SyntheticQaOnly || request.Metadata.Origin != "experimental"))
            throw new InvalidOperationException(L("No se entrena un modelo experimental con ejemplos sintéticos o referencias derivadas de difusión.", "Experimental models cannot be trained from synthetic examples or diffusion-derived references."));
        // Downstream results are cleared before starting, so a failed or cancelled run leaves no
        // model from earlier input on screen.
        spectralMnModel = null; spectralMnPrediction = null; spectralMnDisagreement = null; spectralMnReviewId = null; if (SpectralMnKind(pendingReview?.Kind)) { lastResult = null; InvalidatePendingReview(); }
        // The finally block re-renders and recomputes buttons on success, cancellation or error
        // alike, so the cleared state is always shown.
        try
        {
            await RunSpectralMn(async token =>
            {
                // The token is passed to Task.Run as well as to the work, so a cancellation made
                // before the task starts skips the work entirely.
                var model = await Task.Run(() => syntheticQa ? SpectralMn.RunSyntheticQa(request, token) : SpectralMn.Train(request, token), token);
                token.ThrowIfCancellationRequested();
                // The editor is re-read and re-fingerprinted, not just compared by epoch. A
                // mismatch in either throws instead of publishing the finished model.
                if (spectralMnEpoch != epoch || ReadSpectralMnTraining().Fingerprint != hash) throw new InvalidOperationException(L("La entrada cambió; no se publica un modelo obsoleto.", "Input changed; no stale model is published."));
                // The model is validated before it is stored. The review is keyed by the model's
                // InputHash and carries its synthetic flag.
                model.Validate(); spectralMnModel = model.Snapshot(); PublishSpectralMn("spectral-mn-model", model.InputHash, model, model.SyntheticQaOnly); RenderSpectralMn();
            });
        } finally { RenderSpectralMn(); UpdateSpectralMnActions(); }
    }
    private async Task PredictSpectralMn()
    {
        RequireSpectralMnIdle();
        // Works on a snapshot of the current model and records its fingerprint, so swapping the
        // model during the run can be detected afterwards.
        var model = spectralMnModel?.Snapshot() ?? throw new InvalidOperationException("Open or train a spectral Mn model first.");
        var query = ReadSpectralMnQuery();
        long epoch = spectralMnEpoch; string hash = query.Fingerprint; string modelHash = model.Fingerprint;
        // Only prediction-level and later results are cleared; the model stays.
        spectralMnPrediction = null; spectralMnDisagreement = null; spectralMnReviewId = null; if (SpectralMnKind(pendingReview?.Kind)) { lastResult = null; InvalidatePendingReview(); }
        try
        {
            await RunSpectralMn(async token =>
            {
                var prediction = await Task.Run(() => SpectralMn.Predict(model, query, token), token);
                token.ThrowIfCancellationRequested();
                // Three conditions block publication: an epoch change (any editor edit), a
                // different current model fingerprint, or a changed query fingerprint.
                if (spectralMnEpoch != epoch || spectralMnModel?.Fingerprint != modelHash || ReadSpectralMnQuery().Fingerprint != hash) throw new InvalidOperationException(L("La fuente o el modelo cambió; no se publica una predicción obsoleta.", "Source or model changed; no stale prediction is published."));
                prediction.Validate(); spectralMnPrediction = prediction.Snapshot(); PublishSpectralMn("spectral-mn-prediction", prediction.QueryHash, prediction, prediction.SyntheticQaOnly); RenderSpectralMn();
            });
        } finally { RenderSpectralMn(); UpdateSpectralMnActions(); }
    }
    private async Task CompareSpectralMn()
    {
        RequireSpectralMnIdle();
        var prediction = spectralMnPrediction?.Snapshot() ?? throw new InvalidOperationException("Predict spectral Mn first.");
        // The diffusion document is parsed here but not validated before Compare; only the
        // resulting disagreement is validated.
        var diffusion = ReadSpectralMnJson<SpectralMnDiffusionComparison>(spectralMnDiffusionEditor.Text);
        // The hash covers the parsed comparison, not the raw text. A whitespace-only edit
        // therefore keeps the same hash but still bumps the epoch, so it also blocks publication.
        long epoch = spectralMnEpoch; string hash = ScientificReliability.Hash(diffusion);
        try
        {
            await RunSpectralMn(async token =>
            {
                var disagreement = await Task.Run(() => SpectralMn.Compare(prediction, diffusion), token);
                token.ThrowIfCancellationRequested();
                // The editor is parsed again after the run. If it no longer parses, the exception
                // ends the run and nothing is published.
                if (spectralMnEpoch != epoch || ScientificReliability.Hash(ReadSpectralMnJson<SpectralMnDiffusionComparison>(spectralMnDiffusionEditor.Text)) != hash) throw new InvalidOperationException(L("El comparador de difusión cambió; no se publica un desacuerdo obsoleto.", "Diffusion comparator changed; no stale disagreement is published."));
                // The disagreement review is keyed by the prediction's QueryHash and inherits the
                // prediction's synthetic flag.
                disagreement.Validate(); spectralMnDisagreement = disagreement.Snapshot(); PublishSpectralMn("spectral-mn-disagreement", disagreement.Prediction.QueryHash, disagreement, disagreement.Prediction.SyntheticQaOnly);
            });
        } finally { UpdateSpectralMnActions(); }
    }
    /// <summary>
    /// Either wraps a result in a new review record or reuses a snapshot of a stored one. It
    /// rejects any record that is already accepted or whose kind differs from the requested kind,
    /// so only standalone spectral Mn reviews of the expected stage can become pending.
    /// </summary>
    private void PublishSpectralMn(string kind, string sourceHash, object result, bool synthetic, ScientificReviewRecord? stored = null)
    {
        var record = stored?.Snapshot() ?? ScientificReviewRecord.CreateForAcquisition(kind, sourceHash, result, synthetic);
        record.Validate();
        if (record.IsAccepted || record.Kind != kind) throw new InvalidDataException("Not a standalone experimental spectral Mn review.");
        // Both confirmation checkboxes are reset, so a newly published result always needs fresh
        // acceptance and retention confirmation.
        lastResult = result; pendingReview = record; spectralMnReviewId = record.Id; acceptanceConfirmed.IsChecked = false; spectralMnRetentionReviewed.IsChecked = false;
        UpdateReviewAcceptance(); UpdateSpectralMnActions();
    }
    /// <summary>
    /// Shows a placeholder for each missing stage instead of a description. The column definitions
    /// are rebuilt on each call, in the current language.
    /// </summary>
    private void RenderSpectralMn()
    {
        spectralMnModelSummary.Text = spectralMnModel is null ? L("Sin modelo. No se infiere Mn ni se inventan datos de referencia.", "No model. Mn is not inferred and reference data are not invented.") : SpectralMn.Describe(spectralMnModel, UiText.Language);
        spectralMnPredictionSummary.Text = spectralMnPrediction is null ? L("Predicción pendiente: cargue una preparación documentada compatible con el dominio.", "Prediction pending: load a documented preparation compatible with the domain.") : SpectralMn.Describe(spectralMnPrediction, UiText.Language);
        spectralMnDisagreementSummary.Text = spectralMnDisagreement is null ? L("Sin comparación. La incertidumbre desconocida permanece desconocida.", "No comparison. Unknown uncertainty remains unknown.") : SpectralMn.Describe(spectralMnDisagreement, UiText.Language);
        Columns(spectralMnScores, [("CandidateId", "Método / receta", "Method / recipe"), ("Scope", "Partición", "Split"), ("Groups", "Grupos", "Groups"), ("Samples", "Espectros", "Spectra"), ("RmseGPerMol", "RMSE / g·mol⁻¹", "RMSE / g·mol⁻¹"), ("BiasGPerMol", "Sesgo / g·mol⁻¹", "Bias / g·mol⁻¹"), ("Status", "Estado", "Status")]);
        Columns(spectralMnEvaluation, [("Id", "Preparación", "Preparation"), ("Role", "Rol reservado", "Held-out role"), ("ReferenceMnGPerMol", "Mn referencia / g·mol⁻¹", "Reference Mn / g·mol⁻¹"), ("PredictedMnGPerMol", "Mn predicha / g·mol⁻¹", "Predicted Mn / g·mol⁻¹"), ("ErrorGPerMol", "Error / g·mol⁻¹", "Error / g·mol⁻¹"), ("State", "Estado", "State")]);
        Columns(spectralMnRegions, [("MinimumPpm", "δ mínima / ppm", "Minimum δ / ppm"), ("MaximumPpm", "δ máxima / ppm", "Maximum δ / ppm"), ("SignedCoefficientSum", "Suma firmada coeficientes", "Signed coefficient sum"), ("AbsoluteCoefficientSum", "Suma absoluta coeficientes", "Absolute coefficient sum")]);
        // With no model, all three tables get a null ItemsSource, which empties them.
        spectralMnScores.ItemsSource = spectralMnModel?.Scores; spectralMnEvaluation.ItemsSource = spectralMnModel?.Evaluation; spectralMnRegions.ItemsSource = spectralMnModel?.PredictiveRegions;
    }
    /// <summary>
    /// A run is treated as active while cancellation is non-null; the open buttons are disabled
    /// then. Training eligibility is re-derived by parsing the editor on every call.
    /// </summary>
    private void UpdateSpectralMnActions()
    {
        bool idle = cancellation is null; foreach (var button in spectralMnOpenButtons) button.IsEnabled = idle;
        bool canTrain = false;
        try
        {
            // Empty text fails the pattern, so an empty editor never reaches the parser. Text over
            // the 32 MiB character limit is also not parsed.
            bool textWithinBudget = spectralMnTrainingEditor.Text is { Length: > 0 } spectralMnTrainingText && spectralMnTrainingText.Length <= 32 * 1024 * 1024;
            var candidate = textWithinBudget ? ReadSpectralMnJson<SpectralMnRequest>(spectralMnTrainingEditor.Text) : null;
            // Follows the training rule: not synthetic, origin "experimental", at least one
            // sample. Validate is not called, so an enabled button can still fail when training
            // reads the request.
            canTrain = candidate is { SyntheticQaOnly: false, Metadata.Origin: "experimental", Samples.Length: > 0 };
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or NullReferenceException) { canTrain = false; }
        if (spectralMnTrainButton is not null)
        {
            spectralMnTrainButton.IsEnabled = idle && canTrain;
            spectralMnTrainButton.ToolTip = L("Requiere espectros declarados reales y Mn documentado independiente. Los casos sintéticos y contratos vacíos no entrenan modelos experimentales.", "Requires declared real spectra and documented independent Mn. Synthetic cases and empty contracts cannot train experimental models.");
        }
        // Prediction and comparison only require non-empty editor text here; malformed JSON is
        // reported when the button is clicked.
        if (spectralMnPredictButton is not null) spectralMnPredictButton.IsEnabled = idle && spectralMnModel is not null && spectralMnQueryEditor.Text.Length > 0;
        if (spectralMnCompareButton is not null) spectralMnCompareButton.IsEnabled = idle && spectralMnPrediction is not null && spectralMnDiffusionEditor.Text.Length > 0;
        // Save and export need an idle state and SpectralMnCurrent. The retain button depends only
        // on SpectralMnCanRetain.
        if (spectralMnSaveButton is not null) spectralMnSaveButton.IsEnabled = idle && SpectralMnCurrent;
        if (spectralMnExportButton is not null) spectralMnExportButton.IsEnabled = idle && SpectralMnCurrent;
        if (spectralMnRetainButton is not null) spectralMnRetainButton.IsEnabled = SpectralMnCanRetain;
    }
}
