/*
 * Builds the two sample-study tabs (a comparison tab and a kinetics tab) plus a revisions tab. It
 * turns their JSON input, results and review records into PreparedSampleStudies values. Editing
 * any field, checkbox or JSON editor goes through SampleStudiesEdited, which clears every cached
 * result and review id and re-renders, unless the sampleStudiesUpdating guard is set during
 * programmatic loads. The cancellation field is the shared busy signal: while it is non-null,
 * recipe changes throw and the input, run, save and export buttons are disabled. Imported
 * documents are routed by their schema string, and a result from another engine is accepted only
 * together with its stored review record.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : System.Windows.Window
{
    /// <summary>
    /// Creates the pages in this order: comparison, kinetics, then revisions. It then hooks the
    /// editors and seeds both recipes from the Core templates. Because ConfigureSampleKinetics runs
    /// last, sampleStudiesActive ends up as "kinetics" after construction. Both Configure calls
    /// throw if cancellation is already non-null.
    /// </summary>
    private void BuildSampleStudies(System.Windows.Controls.TabControl studies)
    {
        var comparisonPage = CreateSampleStudyPage(studies, "SampleComparisonV2Tab",
            "Comparación · avanzada", "Comparison · advanced", "comparison");
        comparisonPage.Children.Add(SampleStudiesText(
            "Preparaciones independientes, condiciones y referencias",
            "Independent preparations, conditions and references", 21, true));
        comparisonPage.Children.Add(SampleStudiesText(
            "Estudio independiente: D medida, fReferencia y fTemperatura se conservan por bloque y se aplican una sola vez. Una diferencia no demuestra arquitectura, agregación o error. No modifica mapas, calibraciones ni resultados anteriores.",
            "Standalone study: measured D, reference and temperature factors are retained per block and applied once. A difference does not demonstrate architecture, aggregation or error. Maps, calibrations and previous results stay unchanged.", 13, false));
        var comparisonActions = new System.Windows.Controls.WrapPanel();
        comparisonPage.Children.Add(comparisonActions);
        comparisonActions.Children.Add(SampleStudiesButton("SampleComparisonOpen", "Abrir entrada o revisión JSON…", "Open input or review JSON…", LoadSampleStudyJson, true));
        comparisonActions.Children.Add(SampleStudiesButton("SampleComparisonEmpty", "Contrato vacío · datos documentados", "Empty contract · documented data", LoadSampleStudyTemplate, true));
        comparisonActions.Children.Add(SampleStudiesButton("SampleComparisonSynthetic", "Ejemplo SINTÉTICO · sólo QA", "SYNTHETIC example · QA only", LoadSampleStudyExample, true));
        comparisonPage.Children.Add(SampleStudiesText("Dominio declarado · actualizarlo no cambia las condiciones individuales", "Declared domain · updating it does not change individual conditions", 16, true));
        var comparisonMeta = new System.Windows.Controls.WrapPanel();
        comparisonPage.Children.Add(comparisonMeta);
        // Each tuple is (field key, Spanish label, English label) and is passed unchanged to
        // SampleStudiesField.
        foreach (var field in new[]
        {
            ("cmpFamily", "Familia", "Family"), ("cmpArchitecture", "Arquitectura", "Architecture"),
            ("cmpNucleus", "Núcleo", "Nucleus"), ("cmpSolvent", "Disolvente", "Solvent"),
            ("cmpSequence", "Secuencia", "Sequence"), ("cmpSignal", "Identidad de señal", "Signal identity"),
            ("cmpProtocol", "SHA-256 del protocolo", "Protocol SHA-256"),
            ("cmpProvenance", "Procedencia del estudio", "Study provenance")
        })
        {
            SampleStudiesField(comparisonMeta, field.Item1, field.Item2, field.Item3);
        }
        // CommitSampleComparisonBasic is synchronous, so it is wrapped to return
        // Task.CompletedTask and match the Task-returning delegate the other buttons pass.
        comparisonPage.Children.Add(SampleStudiesButton("SampleComparisonUpdateBasic", "Actualizar dominio · nueva receta", "Update domain · new recipe", () => { CommitSampleComparisonBasic(); return Task.CompletedTask; }, true));
        comparisonPage.Children.Add(sampleComparisonEntries);
        comparisonPage.Children.Add(SampleStudiesText(
            "Cada fila conserva su preparación, origen, adquisición, temperatura, concentración y viscosidad. Lo desconocido permanece vacío. Edite condiciones, aditivos, patrones, covarianzas y referencias ortogonales en el contrato completo; no se copian de una muestra a otra.",
            "Each row retains its preparation, origin, acquisition, temperature, concentration and viscosity. Unknown values stay empty. Edit conditions, additives, references, covariance and orthogonal evidence in the full contract; they are never copied between samples.", 13, false));
        comparisonPage.Children.Add(SampleStudiesAdvanced("SampleComparisonAdvanced",
            "Avanzado · entradas, factores, dominio y presupuesto JSON",
            "Advanced · entries, factors, domain and JSON budget", sampleComparisonEditor));
        // Kept in a field so UpdateSampleStudiesActions can enable it. That method null-checks the
        // field because it stays null until this line runs.
        sampleComparisonRun = SampleStudiesButton("SampleComparisonRun", "Comparar · crear revisión independiente", "Compare · create standalone review", RunSampleComparison, true);
        comparisonPage.Children.Add(sampleComparisonRun);
        comparisonPage.Children.Add(sampleComparisonSummary);

        var kineticsPage = CreateSampleStudyPage(studies, "SampleKineticsV2Tab",
            "Cinética · controles", "Kinetics · controls", "kinetics");
        kineticsPage.Children.Add(SampleStudiesText("Tiempo, señal firmada y controles a codificación repetida", "Time, signed response and repeated-encoding controls", 21, true));
        kineticsPage.Children.Add(SampleStudiesText(
            "No confunda atenuación por difusión con evolución temporal. Registre el orden real, la duración y b medido. Sin controles y ruido adecuados no se confirma estacionariedad. Un modelo aparente no determina mecanismo, agregación, arquitectura ni conversión química.",
            "Do not confuse diffusion attenuation with temporal evolution. Retain actual order, duration and measured b. Without adequate controls and noise, stationarity cannot be confirmed. An apparent model does not determine mechanism, aggregation, architecture or chemical conversion.", 13, false));
        var kineticsActions = new System.Windows.Controls.WrapPanel();
        kineticsPage.Children.Add(kineticsActions);
        kineticsActions.Children.Add(SampleStudiesButton("SampleKineticsOpen", "Abrir serie o revisión JSON…", "Open series or review JSON…", LoadSampleKineticsJson, true));
        kineticsActions.Children.Add(SampleStudiesButton("SampleKineticsEmpty", "Contrato vacío · tiempos y controles reales", "Empty contract · real timing and controls", LoadSampleKineticsTemplate, true));
        kineticsActions.Children.Add(SampleStudiesButton("SampleKineticsSynthetic", "Ejemplo SINTÉTICO · sólo QA", "SYNTHETIC example · QA only", LoadSampleKineticsExample, true));
        var kineticsMeta = new System.Windows.Controls.WrapPanel();
        kineticsPage.Children.Add(kineticsMeta);
        foreach (var field in new[]
        {
            ("kinSample", "Muestra", "Sample"), ("kinPreparation", "Preparación", "Preparation"),
            ("kinLot", "Lote", "Lot"), ("kinFamily", "Familia", "Family"),
            ("kinArchitecture", "Arquitectura", "Architecture"), ("kinNucleus", "Núcleo", "Nucleus"),
            ("kinSolvent", "Disolvente", "Solvent"), ("kinSequence", "Secuencia", "Sequence"),
            ("kinSignal", "Identidad de señal", "Signal identity"),
            ("kinTemperature", "T · K (vacío = desconocida)", "T · K (empty = unknown)"),
            ("kinConcentration", "C · mg/mg (vacío = desconocida)", "C · mg/mg (empty = unknown)"),
            ("kinViscosity", "η · Pa s (vacío = desconocida)", "η · Pa s (empty = unknown)"),
            ("kinConditionsEvidence", "Fuente para editar condiciones", "Source for editing conditions")
        })
        {
            SampleStudiesField(kineticsMeta, field.Item1, field.Item2, field.Item3);
        }
        // Label setters are collected here and all run once at the end of this method, after the
        // controls exist.
        sampleStudiesLabels.Add(() => sampleKineticsQuantitative.Content = L("Experimento cuantitativo resuelto", "Quantitatively resolved experiment"));
        // Checking or unchecking the box counts as an edit. Like a text change, it discards the
        // current results and review.
        sampleKineticsQuantitative.Checked += (_, _) => SampleStudiesEdited();
        sampleKineticsQuantitative.Unchecked += (_, _) => SampleStudiesEdited();
        kineticsPage.Children.Add(sampleKineticsQuantitative);
        kineticsPage.Children.Add(SampleStudiesButton("SampleKineticsUpdateBasic", "Actualizar metadatos · nueva receta", "Update metadata · new recipe", () => { CommitSampleKineticsBasic(); return Task.CompletedTask; }, true));
        kineticsPage.Children.Add(sampleKineticsObservations);
        kineticsPage.Children.Add(SampleStudiesAdvanced("SampleKineticsAdvanced",
            "Avanzado · tiempos, codificación, ruido, controles y modelo JSON",
            "Advanced · timing, encoding, noise, controls and JSON model", sampleKineticsEditor));
        sampleKineticsRun = SampleStudiesButton("SampleKineticsRun", "Revisar controles · nueva revisión", "Review controls · new revision", RunSampleKinetics, true);
        kineticsPage.Children.Add(sampleKineticsRun);
        kineticsPage.Children.Add(sampleKineticsResponsePlot);
        kineticsPage.Children.Add(sampleKineticsEncodingPlot);
        kineticsPage.Children.Add(sampleKineticsSummary);

        // Both pages get their own save and reopen row. The Comparison or Kinetics suffix keeps
        // the button names distinct. Each export lambda captures this iteration's page, because a
        // foreach variable is fresh per iteration.
        foreach (var page in new[] { comparisonPage, kineticsPage })
        {
            var io = new System.Windows.Controls.WrapPanel();
            page.Children.Add(io);
            io.Children.Add(SampleStudiesButton("SampleStudiesExportDraft_" + (page == comparisonPage ? "Comparison" : "Kinetics"), "Guardar contrato / borrador JSON…", "Save JSON contract / draft…", () => ExportSampleStudyPage(page, comparisonPage), true));
            io.Children.Add(SampleStudiesButton("SampleStudiesImport_" + (page == comparisonPage ? "Comparison" : "Kinetics"), "Reabrir revisión conservada…", "Reopen preserved review…", ReviewKineticsRetention, true));
            page.Children.Add(SampleStudiesText(
                "Cancelar, editar o importar no sustituye una revisión anterior por un resultado incompleto. Las revisiones nuevas conservan entrada, parámetros, motor y procedencia; permanecen independientes y requieren revisión, sin aceptación automática.",
                "Cancelling, editing or importing never replaces a previous review with an incomplete result. New revisions retain inputs, parameters, engine and provenance; they remain standalone and require review, without automatic acceptance.", 13, false));
        }

        var revisions = CreateSampleStudyPage(studies, "SampleStudiesRevisionsTab",
            "Revisiones del estudio", "Study revisions", "review");
        revisions.Children.Add(SampleStudiesText("Conservar la última revisión calculada o importada", "Keep the last calculated or imported review", 16, true));
        // The retain checkbox feeds UpdateSampleStudiesActions, so the retain button's enabled
        // state is re-evaluated whenever the box is toggled.
        sampleStudiesLabels.Add(() => sampleStudiesRetainReviewed.Content = L("Conservar esta revisión revisada en el proyecto", "Keep this reviewed revision in the project"));
        revisions.Children.Add(sampleStudiesRetainReviewed);
        sampleStudiesRetainReviewed.Checked += (_, _) => UpdateSampleStudiesActions();
        sampleStudiesRetainReviewed.Unchecked += (_, _) => UpdateSampleStudiesActions();
        var revisionsActions = new System.Windows.Controls.WrapPanel();
        revisions.Children.Add(revisionsActions);
        // Save and export are stored in fields, so UpdateSampleStudiesActions can gate them on
        // idle plus SampleStudiesCurrent.
        sampleStudiesSave = SampleStudiesButton("SampleStudiesSave", "Guardar revisión append-only", "Save append-only review", SaveSampleStudies, false);
        revisionsActions.Children.Add(sampleStudiesSave);
        sampleStudiesExport = SampleStudiesButton("SampleStudiesExport", "Exportar revisión + SHA-256…", "Export review + SHA-256…", ExportSampleStudies, false);
        revisionsActions.Children.Add(sampleStudiesExport);
        sampleStudiesRetain = SampleStudiesButton("SampleStudiesRetain", "Conservar estudio en el proyecto", "Keep study in the project", RetainSampleStudies, false);
        revisionsActions.Children.Add(sampleStudiesRetain);
        revisions.Children.Add(SampleStudiesAdvanced("SampleStudiesDiagnostic",
            "Diagnóstico técnico original", "Original technical diagnostic", sampleStudiesDiagnostic));

        // Text changes invalidate results. Loads from ConfigureSampleComparison or
        // ConfigureSampleKinetics do not, because they set sampleStudiesUpdating first.
        sampleComparisonEditor.TextChanged += (_, _) => SampleStudiesEdited();
        sampleKineticsEditor.TextChanged += (_, _) => SampleStudiesEdited();
        // Seeding with templates resets both editors and calls SampleStudiesEdited twice, so the
        // window starts with no result and no review.
        ConfigureSampleComparison(Core.SampleStudies.Template());
        ConfigureSampleKinetics(Core.SampleKinetics.Template());
        // The handler is removed when the window closes, so the language event no longer refers to
        // this window after that.
        Core.UiText.LanguageChanged += UpdateSampleStudiesLanguage;
        Closed += delegate { Core.UiText.LanguageChanged -= UpdateSampleStudiesLanguage; };
        foreach (var action in sampleStudiesLabels) action();
        RenderSampleStudies();
        UpdateSampleStudiesActions();
    }

    /// <summary>
    /// Central invalidation for any edit. It returns immediately while sampleStudiesUpdating is
    /// set. Otherwise it bumps sampleStudiesEpoch and clears both results, the review id and the
    /// historical kind, so no earlier output survives an edit.
    /// </summary>
    private void SampleStudiesEdited()
    {
        if (sampleStudiesUpdating) return;
        sampleStudiesEpoch++;
        sampleComparisonResult = null;
        sampleKineticResult = null;
        sampleStudiesReviewId = null;
        sampleStudiesHistoricalKind = null;
        // Only a pending review of one of the two sample-study kinds is dropped, along with
        // lastResult. A pending review of any other kind stays intact.
        if (pendingReview?.Kind is "sample-comparison-v2" or "sample-kinetics-v2")
        {
            lastResult = null;
            InvalidatePendingReview();
        }
        // Unchecking forces the user to confirm retention again for whatever result comes next.
        sampleStudiesRetainReviewed.IsChecked = false;
        RenderSampleStudies();
        UpdateSampleStudiesActions();
    }

    /// <summary>
    /// The idle check comes first, so a load during an active run throws before the editor is
    /// touched. The guard stops the Text assignment and field fills from each firing
    /// SampleStudiesEdited. The finally block clears the guard even if serialization or filling
    /// throws.
    /// </summary>
    private void ConfigureSampleComparison(Core.SampleStudyInput input)
    {
        RequireSampleStudiesIdle();
        sampleStudiesUpdating = true;
        try
        {
            sampleComparisonEditor.Text = System.Text.Json.JsonSerializer.Serialize(input, Core.JsonDefaults.Options);
            FillSampleComparisonBasic(input);
        }
        finally { sampleStudiesUpdating = false; }
        // The dirty flag is reset before SampleStudiesEdited. That call ends in
        // UpdateSampleStudiesActions, which keeps the run button disabled while the flag is true.
        sampleComparisonBasicDirty = false;
        SampleStudiesEdited();
        sampleStudiesActive = "comparison";
    }

    /// <summary>
    /// Same sequence as the comparison configure. It serializes the kinetics input into its editor
    /// and marks kinetics as the active study.
    /// </summary>
    private void ConfigureSampleKinetics(Core.SampleKineticsInput input)
    {
        RequireSampleStudiesIdle();
        sampleStudiesUpdating = true;
        try
        {
            sampleKineticsEditor.Text = System.Text.Json.JsonSerializer.Serialize(input, Core.JsonDefaults.Options);
            FillSampleKineticsBasic(input);
        }
        finally { sampleStudiesUpdating = false; }
        sampleKineticsBasicDirty = false;
        SampleStudiesEdited();
        sampleStudiesActive = "kinetics";
    }

    /// <summary>
    /// 33554432 is 32 × 1024 × 1024, the 32 MiB stated in the message. The length is counted in
    /// UTF-16 characters, not bytes. Empty text throws, and so does a document that deserializes to
    /// null, such as the literal null.
    /// </summary>
    private static T ReadSampleStudies<T>(string json)
    {
        if (json.Length is 0 or > 33554432)
            throw new System.IO.InvalidDataException("Sample studies require a nonempty JSON document of at most 32 MiB.");
        return System.Text.Json.JsonSerializer.Deserialize<T>(json, Core.JsonDefaults.Options) ?? throw new System.IO.InvalidDataException("Missing sample-study contract.");
    }

    /// <summary>
    /// A non-null cancellation means an operation is running. UpdateSampleStudiesActions uses the
    /// same test to define idle.
    /// </summary>
    private void RequireSampleStudiesIdle()
    {
        if (cancellation is not null) throw new InvalidOperationException(L("Cancele antes de cambiar la receta.", "Cancel before changing the recipe."));
    }

    /// <summary>
    /// Clears the previous error and diagnostic, then runs the action through Run with its token. A
    /// non-cancellation exception is stored locally and rethrown, so Run also sees the failure. The
    /// stored error is shown only after Run returns. A cancellation is not captured, so this method
    /// shows no diagnostic for it.
    /// </summary>
    private async System.Threading.Tasks.Task RunSampleStudies(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> action)
    {
        Exception? error = null;
        sampleStudiesError = null;
        sampleStudiesDiagnostic.Text = "";
        await Run(async token =>
        {
            try { await action(token); }
            catch (Exception exception) when (exception is not OperationCanceledException) { error = exception; throw; }
        });
        if (error is not null) ShowSampleStudiesError(error);
        UpdateSampleStudiesActions();
    }

    /// <summary>
    /// For actions without a token, every exception, cancellation included, is caught here and
    /// reported instead of escaping to the caller.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteSampleStudies(Func<System.Threading.Tasks.Task> action)
    {
        try { await action(); }
        catch (Exception error) { ShowSampleStudiesError(error); }
    }

    /// <summary>
    /// ToString keeps the exception type, message and stack trace for the diagnostic panel. The
    /// status line only tells a cancellation apart from any other failure.
    /// </summary>
    private void ShowSampleStudiesError(Exception error)
    {
        sampleStudiesError = error.ToString();
        sampleStudiesDiagnostic.Text = sampleStudiesError;
        status.Text = error is OperationCanceledException
            ? L("Cancelado. No se publica una revisión incompleta.", "Cancelled. No incomplete review is published.")
            : L("No se completó el estudio. Revise metadatos, unidades, procedencia, ruido y controles en el diagnóstico técnico. No se ha omitido ninguna condición científica.",
                "The study did not complete. Review metadata, units, provenance, noise and controls in the technical diagnostic. No scientific gate was bypassed.");
    }

    /// <summary>
    /// Each run button needs three things: no active operation, no uncommitted basic-field edits,
    /// and a non-empty entries or observations array in its editor. Retain depends only on
    /// SampleStudiesCanRetain, not on idle.
    /// </summary>
    private void UpdateSampleStudiesActions()
    {
        var idle = cancellation is null;
        foreach (var button in sampleStudiesInputButtons) button.IsEnabled = idle;
        if (sampleComparisonRun is not null)
            sampleComparisonRun.IsEnabled = idle && !sampleComparisonBasicDirty && HasSampleStudiesRows(sampleComparisonEditor.Text, "entries");
        if (sampleKineticsRun is not null)
            sampleKineticsRun.IsEnabled = idle && !sampleKineticsBasicDirty && HasSampleStudiesRows(sampleKineticsEditor.Text, "observations");
        if (sampleStudiesSave is not null) sampleStudiesSave.IsEnabled = idle && SampleStudiesCurrent;
        if (sampleStudiesExport is not null) sampleStudiesExport.IsEnabled = idle && SampleStudiesCurrent;
        if (sampleStudiesRetain is not null) sampleStudiesRetain.IsEnabled = SampleStudiesCanRetain;
    }

    /// <summary>
    /// Example: {"Entries":[{}]} returns true because matching ignores case. {"entries":[]}, a
    /// non-object root and malformed JSON all return false. Only JsonException is caught here.
    /// </summary>
    private static bool HasSampleStudiesRows(string json, string property)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var value = SampleStudyNamed(document.RootElement, property);
            return value.ValueKind == System.Text.Json.JsonValueKind.Array && value.GetArrayLength() > 0;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// Takes the first property whose name matches ignoring case, so among duplicates the earliest
    /// wins. A missing name or a non-object element yields a default JsonElement, whose ValueKind
    /// is Undefined.
    /// </summary>
    private static System.Text.Json.JsonElement SampleStudyNamed(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
            ? element.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
            : default;

    /// <summary>
    /// A result from another engine is not recomputed or wrapped in a new envelope. It must
    /// validate its own envelope and arrive with a stored review. That review's snapshot is
    /// returned with both result slots null and the final flag true, which happens only on this
    /// path.
    /// </summary>
    private PreparedSampleStudies PrepareSampleComparison(Core.SampleComparisonResult result, Core.ScientificReviewRecord? stored = null, System.Threading.CancellationToken token = default)
    {
        if (result.EngineHash != Core.SampleStudies.EngineHash)
        {
            result.ValidateEnvelope(token);
            if (stored is null) throw new System.IO.InvalidDataException("An old-engine study requires its original preserved review envelope; no automatic upgrade or new current-engine envelope.");
            stored.Validate(null, token);
            return new PreparedSampleStudies("comparison", System.Text.Json.JsonSerializer.Serialize(result.Input, Core.JsonDefaults.Options), null, null, stored.Snapshot(), true);
        }

        // Works on a snapshot of the result, and the cancellation check after it stops before a
        // review is created.
        var safe = result.Snapshot(token);
        token.ThrowIfCancellationRequested();
        // A new review is created only when none was imported. An imported review is reused as-is
        // and must still pass the checks below.
        var review = stored ?? Core.ScientificReviewRecord.CreateForAcquisition("sample-comparison-v2", safe.InputHash, safe, safe.SyntheticQaOnly);
        review.Validate(null, token);
        // All four checks must hold, otherwise it throws. The review must be of comparison kind
        // and not accepted. Its source fingerprint must equal the snapshot's input hash. Its
        // embedded result must deserialize to the same fingerprint, which ties review, input and
        // result together.
        if (review.Kind != "sample-comparison-v2" || review.IsAccepted || review.SourceFingerprint != safe.InputHash ||
            System.Text.Json.JsonSerializer.Deserialize<Core.SampleComparisonResult>(review.Result, Core.JsonDefaults.Options)?.Fingerprint != safe.Fingerprint)
            throw new System.IO.InvalidDataException("Comparison revision differs from its preserved standalone input/result.");
        // The input is re-serialized from the snapshot, so the editor receives the canonical form
        // of what was checked.
        var input = System.Text.Json.JsonSerializer.Serialize(safe.Input, Core.JsonDefaults.Options);
        return new PreparedSampleStudies("comparison", input, safe, null, review.Snapshot(), false);
    }

    /// <summary>
    /// Mirrors PrepareSampleComparison. It compares against ScientificCheckpoint.EngineFingerprint
    /// rather than SampleStudies.EngineHash and puts the snapshot in the kinetic result slot.
    /// </summary>
    private PreparedSampleStudies PrepareSampleKinetics(Core.SampleKineticResult result, Core.ScientificReviewRecord? stored = null, System.Threading.CancellationToken token = default)
    {
        if (result.EngineHash != Core.ScientificCheckpoint.EngineFingerprint)
        {
            result.ValidateEnvelope(token);
            if (stored is null) throw new System.IO.InvalidDataException("An old-engine study requires its original preserved review envelope; no automatic upgrade or new current-engine envelope.");
            stored.Validate(null, token);
            return new PreparedSampleStudies("kinetics", System.Text.Json.JsonSerializer.Serialize(result.Input, Core.JsonDefaults.Options), null, null, stored.Snapshot(), true);
        }

        var safe = result.Snapshot(token);
        token.ThrowIfCancellationRequested();
        var review = stored ?? Core.ScientificReviewRecord.CreateForAcquisition("sample-kinetics-v2", safe.InputHash, safe, safe.SyntheticQaOnly);
        review.Validate(null, token);
        // The same four-way consistency check as for comparisons, using the kinetics kind string
        // and SampleKineticResult fingerprints.
        if (review.Kind != "sample-kinetics-v2" || review.IsAccepted || review.SourceFingerprint != safe.InputHash ||
            System.Text.Json.JsonSerializer.Deserialize<Core.SampleKineticResult>(review.Result, Core.JsonDefaults.Options)?.Fingerprint != safe.Fingerprint)
            throw new System.IO.InvalidDataException("Kinetic revision differs from its preserved standalone input/result.");
        var input = System.Text.Json.JsonSerializer.Serialize(safe.Input, Core.JsonDefaults.Options);
        return new PreparedSampleStudies("kinetics", input, null, safe, review.Snapshot(), false);
    }

    /// <summary>
    /// Accepts four forms: a bare input, a bare result, a review record, or a review record nested
    /// under "record". Each is normalized to a root element carrying a schema string.
    /// </summary>
    private PreparedSampleStudies PrepareSampleStudiesDocument(string json, System.Threading.CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Uses the same 32 MiB character limit as ReadSampleStudies, checked before any parsing.
        if (json.Length is 0 or > 33554432)
            throw new System.IO.InvalidDataException("Sample-study JSON must be nonempty and at most 32 MiB.");
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        var record = SampleStudyNamed(root, "record");
        // The "record" wrapper is unwrapped only when it is an object. Otherwise the outer root is
        // used unchanged.
        if (record.ValueKind == System.Text.Json.JsonValueKind.Object) root = record;
        Core.ScientificReviewRecord? review = null;
        // A string "kind" marks a review record. It must validate, be one of the two sample kinds
        // and not be accepted. Its Result then becomes the document that is routed by schema.
        if (SampleStudyNamed(root, "kind").ValueKind == System.Text.Json.JsonValueKind.String)
        {
            review = System.Text.Json.JsonSerializer.Deserialize<Core.ScientificReviewRecord>(root, Core.JsonDefaults.Options)
                ?? throw new System.IO.InvalidDataException("Missing study revision.");
            review.Validate(null, token);
            if (review.Kind is not ("sample-comparison-v2" or "sample-kinetics-v2") || review.IsAccepted)
                throw new System.IO.InvalidDataException("Not an independently preserved sample-study revision.");
            root = review.Result;
        }

        // GetString returns null for a JSON null, which falls to the default case. A missing
        // "schema" is Undefined, so GetString throws InvalidOperationException.
        var schema = SampleStudyNamed(root, "schema").GetString();
        switch (schema)
        {
            // Input schemas are round-tripped through the typed model for canonical text. A review
            // record read above is not carried into the returned value on these paths.
            case "pelbetor.sample-study.v1":
            {
                var input = System.Text.Json.JsonSerializer.Deserialize<Core.SampleStudyInput>(root, Core.JsonDefaults.Options)
                    ?? throw new System.IO.InvalidDataException("Missing comparison input.");
                return new PreparedSampleStudies("comparison", System.Text.Json.JsonSerializer.Serialize(input, Core.JsonDefaults.Options), null, null, null, false);
            }
            case "pelbetor.sample-kinetics.input.v2":
            {
                var input = System.Text.Json.JsonSerializer.Deserialize<Core.SampleKineticsInput>(root, Core.JsonDefaults.Options)
                    ?? throw new System.IO.InvalidDataException("Missing kinetic input.");
                return new PreparedSampleStudies("kinetics", System.Text.Json.JsonSerializer.Serialize(input, Core.JsonDefaults.Options), null, null, null, false);
            }
            // Result schemas pass the review, possibly null, to the Prepare methods. There, null
            // makes the current engine create a new review, while any other engine throws.
            case "pelbetor.sample-comparison.v1":
            {
                var result = System.Text.Json.JsonSerializer.Deserialize<Core.SampleComparisonResult>(root, Core.JsonDefaults.Options)
                    ?? throw new System.IO.InvalidDataException("Missing comparison result.");
                return PrepareSampleComparison(result, review, token);
            }
            case "pelbetor.sample-kinetics.result.v2":
            {
                var result = System.Text.Json.JsonSerializer.Deserialize<Core.SampleKineticResult>(root, Core.JsonDefaults.Options)
                    ?? throw new System.IO.InvalidDataException("Missing kinetic result.");
                return PrepareSampleKinetics(result, review, token);
            }
            // Any other schema, including null, is rejected rather than mapped onto a newer
            // contract.
            default:
                throw new System.IO.InvalidDataException("Unknown or incompatible sample-study schema; historical studies are not reinterpreted.");
        }
    }
}
