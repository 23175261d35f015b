/*
 * Builds the advanced uncertainty panels of the workbench window and moves the joint source budget
 * between the editable grid, a validated core budget object and a JSON file bound to a signal.
 * BuildAdvancedUncertainty creates the controls and hooks every edit to
 * InvalidateAdvancedUncertainty, which drops any advanced result so outputs never outlive the
 * inputs that produced them. ReadUncertaintyBudget commits pending grid edits, turns the enabled
 * rows and text fields into a ScientificUncertaintyBudget and validates it. Export wraps that
 * budget with the current signal and acquisition fingerprints. Import checks the schema and both
 * fingerprints before overwriting the grid and fields, then leaves the budget as an unreviewed
 * draft.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Builds two expanders inside parent: the joint source budget, then the inversion-procedure
    /// resampling controls. Event handlers are attached only at the end, after the defaults are
    /// filled in, so loading those defaults does not trigger invalidation.
    /// </summary>
    private void BuildAdvancedUncertainty(Panel parent)
    {
        // Local helper for the plain text columns. PropertyChanged updates push each keystroke
        // into the row object, so a value typed in a cell reaches the row before the cell edit
        // ends.
        void Column(string property, string es, string en, int width) => uncertaintySourceGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L(es, en), Binding = new Binding(property) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width
        });
        var root = new StackPanel();
        parent.Children.Add(new Expander { Header = L("Avanzado · presupuesto conjunto documentado", "Advanced · documented joint budget"), Content = root, Margin = new Thickness(4) });
        root.Children.Add(Text(L("Cada fila es una fuente, no un error independiente por bin. Las fuentes compartidas se muestrean una sola vez en cada ensayo. Grupo compartido es una etiqueta: no crea una correlación. Desconocido no significa cero.", "Each row is a source, not independent error per bin. Shared sources are drawn once per trial. Shared group is a scope label: it does not create correlation. Unknown does not mean zero."), 13, false));
        // The Use checkbox decides whether a row takes part. ReadUncertaintyBudget keeps only
        // enabled rows, so unticking a row also removes it from the correlation matrix order.
        uncertaintySourceGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L("Usar", "Use"), Binding = new Binding("Enabled"), Width = 48 });
        Column("Id", "ID de fuente", "Source ID", 135);
        // Kind and Effect use fixed combo lists, so typed-in values cannot be entered here. An
        // imported budget can still carry other strings, which reach the rows directly.
        uncertaintySourceGrid.Columns.Add(new DataGridComboBoxColumn { Header = L("Tipo", "Kind"), SelectedItemBinding = new Binding("Kind"), Width = 155, ItemsSource = new[] { "fit", "gradient", "reference", "temperature", "viscosity", "molecular-calibration", "model-bias" } });
        uncertaintySourceGrid.Columns.Add(new DataGridComboBoxColumn { Header = L("Efecto", "Effect"), SelectedItemBinding = new Binding("Effect"), Width = 110, ItemsSource = new[] { "scale", "shape", "model-bias" } });
        Column("Unit", "Unidad", "Unit", 105);
        Column("Value", "Valor nominal", "Nominal value", 100);
        // A blank cell here becomes a null standard uncertainty in ReadUncertaintyBudget, meaning
        // unknown, not zero.
        Column("StandardUncertainty", "u(k=1), vacío=desconocido", "u(k=1), blank=unknown", 160);
        uncertaintySourceGrid.Columns.Add(new DataGridComboBoxColumn { Header = L("Distribución", "Distribution"), SelectedItemBinding = new Binding("Distribution"), Width = 110, ItemsSource = new[] { "gaussian", "unknown" } });
        Column("Evidence", "Evidencia de u", "Evidence for u", 250);
        Column("ValueEvidence", "Origen del nominal", "Nominal provenance", 250);
        Column("SharedGroup", "Grupo compartido", "Shared group", 150);
        // The grid edits the shared uncertaintySources collection in place, so import and read
        // both go through this same list.
        uncertaintySourceGrid.ItemsSource = uncertaintySources;
        // Cell and row edit endings both invalidate, so a finished edit of any single cell clears
        // stale outputs.
        uncertaintySourceGrid.CellEditEnding += (_, _) => InvalidateAdvancedUncertainty();
        uncertaintySourceGrid.RowEditEnding += (_, _) => InvalidateAdvancedUncertainty();
        // Default source rows. Nominal values come from the loaded signal when there is one.
        // Without a signal the three factor rows fall back to 1, and temperature and viscosity get
        // null.
        AddUncertaintySource("measured-D", "fit", "1e-9 m2/s", null, true);
        AddUncertaintySource("b-scale", "gradient", "1", 1, true);
        AddUncertaintySource("reference-factor", "reference", "1", signal?.ReferenceFactor ?? 1, true);
        AddUncertaintySource("thermal-factor", "temperature", "1", signal?.TemperatureFactor ?? 1, true);
        AddUncertaintySource("temperature", "temperature", "K", signal?.TemperatureK, false);
        AddUncertaintySource("viscosity", "viscosity", "Pa.s", signal?.ViscosityPas, false);
        AddUncertaintySource("mass-slope", "molecular-calibration", "1", null, false);
        AddUncertaintySource("mass-intercept", "molecular-calibration", "1", null, false);
        root.Children.Add(uncertaintySourceGrid);
        root.Children.Add(Text(L("IDs del contrato: fit=ajuste; gradient=gradiente; reference=patrón; temperature=temperatura; viscosity=viscosidad; molecular-calibration=calibración molecular; model-bias=sesgo. scale=escala; shape=forma; unknown=desconocido. No se convierten errores de forma o sesgo en factores de escala.", "Contract IDs identify fit, gradient, reference, temperature, viscosity, molecular calibration and model bias; effects distinguish scale and shape. Unknown remains unknown. Shape/bias errors are not converted into scale factors."), 13, false));
        root.Children.Add(Text(L("Matriz de correlación JSON, en el orden de las filas activas. Vacía = dependencia desconocida. Declare una matriz identidad sólo si ha revisado la independencia. No se estima covarianza de una etiqueta de grupo.", "Correlation matrix JSON, in active-row order. Blank = unknown dependence. Declare identity only after reviewing independence. Group labels do not estimate covariance."), 13, false));
        root.Children.Add(uncertaintyCorrelations);
        uncertaintyCorrelationsReviewed.Content = L("He revisado esta matriz y su evidencia", "I reviewed this matrix and its evidence");
        root.Children.Add(uncertaintyCorrelationsReviewed);
        Field(root, "uncCorrelationEvidence", L("Evidencia de la dependencia / independencia", "Dependence / independence evidence"), "");
        Field(root, "uncLimitations", L("Límites adicionales del presupuesto", "Additional budget limitations"), "");
        Field(root, "uncMeanRh", L("Rh medio ORIGINAL · Å (opcional; no Rh de D media)", "ORIGINAL mean Rh · Å (optional; not Rh of mean D)"), "");
        Field(root, "uncMomentEvidence", L("Origen y soporte del momento Rh", "Origin and support of the Rh moment"), "");
        uncertaintyMomentReviewed.Content = L("Rh, D, T y η pertenecen a la misma distribución y condiciones", "Rh, D, T and η belong to the same distribution and conditions");
        root.Children.Add(uncertaintyMomentReviewed);
        uncertaintyMassReviewed.Content = L("He revisado la calibración log10(Dfinal)=a log10(M)+b: D en ×10⁻⁹ m²/s, M aparente en Da", "I reviewed log10(Dfinal)=a log10(M)+b calibration: D in ×10⁻⁹ m²/s, apparent M in Da");
        root.Children.Add(uncertaintyMassReviewed);
        // Default trial count and seed for the joint Monte Carlo. The label states the accepted
        // range of 1000 to 200000 trials, but this method does not check it.
        Field(root, "uncJointSamples", L("Ensayos de fuentes conjuntas (1000–200000)", "Joint-source trials (1000–200000)"), "10000");
        Field(root, "uncJointSeed", L("Semilla reproducible", "Reproducible seed"), "73019");
        var jointButtons = new WrapPanel();
        jointButtons.Children.Add(Action(L("Guardar presupuesto JSON…", "Save budget JSON…"), SaveUncertaintyBudget));
        jointButtons.Children.Add(Action(L("Importar presupuesto JSON…", "Import budget JSON…"), LoadUncertaintyBudget));
        // First-order propagation is a plain action, while Monte Carlo runs through AsyncAction;
        // during such a run ImportUncertaintyBudgetJson refuses to import.
        jointButtons.Children.Add(Action(L("Propagar fuentes conjuntas · primer orden", "Propagate joint sources · first order"), CalculateJointUncertainty));
        jointButtons.Children.Add(AsyncAction(L("Fuentes conjuntas · Monte Carlo", "Joint sources · Monte Carlo"), CalculateJointMonteCarlo));
        root.Children.Add(jointButtons);
        root.Children.Add(advancedUncertaintyOutput);
        root.Children.Add(Text(L("Dfinal=Dmedida/fb × fRef × fT. Los factores se aplican una vez; las covarianzas entre fuentes y entre resultados se conservan. Rh mantiene el momento original mediante escala común. M(D) es masa del D central, NO Mn/Mw. Sesgo molecular, identidad y forma no modelados siguen desconocidos; una cobertura condicional no los valida.", "Dfinal=Dmeasured/fb × fRef × fT. Factors are applied once; source and output covariances are preserved. Rh retains the original moment through a common scale. M(D) is mass from central D, NOT Mn/Mw. Unmodelled molecular bias, identity and shape remain unknown; conditional coverage does not validate them."), 13, false));

        var protocol = new StackPanel();
        parent.Children.Add(new Expander { Header = L("Avanzado · remuestreo del procedimiento de inversión", "Advanced · inversion-procedure resampling"), Content = protocol, Margin = new Thickness(4) });
        protocol.Children.Add(Text(L("Se vuelve a ajustar la distribución, no sólo sus factores. Seleccione las recetas en Fiabilidad: una receta fija o selección repetida entre las recetas declaradas. El operador, la selección espectral y el preprocesado previo están congelados: no se afirma cobertura del flujo experimental completo.", "The distribution is refitted, not merely its factors. Select recipes in Reliability: one fixed recipe or repeated selection among declared recipes. The operator, spectral selection and prior preprocessing are frozen: no full experimental-workflow coverage is claimed."), 13, false));
        // Each mode item carries a Tag identifier alongside its localized Content, so the mode can
        // be identified without the localized display text.
        uncertaintyProcedureMode.Items.Add(new ComboBoxItem { Content = L("Receta fija", "Fixed recipe"), Tag = "fixed-recipe" });
        uncertaintyProcedureMode.Items.Add(new ComboBoxItem { Content = L("Repetir selección de solver / receta", "Repeat solver / recipe selection"), Tag = "repeat-solver-selection" });
        // Fixed recipe is selected by default.
        uncertaintyProcedureMode.SelectedIndex = 0;
        protocol.Children.Add(uncertaintyProcedureMode);
        Field(protocol, "uncProcedureSamples", L("Remuestreos (32–2000)", "Resampling trials (32–2000)"), "128");
        Field(protocol, "uncProcedureSeed", L("Semilla del procedimiento", "Procedure seed"), "73019");
        Field(protocol, "uncProcedureEvidence", L("Evidencia y alcance del procedimiento", "Procedure evidence and scope"), "");
        uncertaintyFrozenReviewed.Content = L("He revisado el operador, la extracción y las decisiones congeladas", "I reviewed the operator, extraction and frozen decisions");
        protocol.Children.Add(uncertaintyFrozenReviewed);
        protocol.Children.Add(Text(L("Use el ruido revisado de esta señal o declare sigma individual homogénea expresamente. Para réplicas agrupadas, heterocedasticidad o normalización compartida, importe el JSON de covarianza correcto; NO se sustituye por ruido iid.", "Use this signal's reviewed noise, or explicitly declare homogeneous individual sigma. For grouped replicates, heteroscedasticity or shared normalization, import the correct covariance JSON; it is NOT replaced by iid noise."), 13, false));
        Field(protocol, "uncProcedureSigma", L("Sigma homogénea por adquisición, en unidades de la señal · opcional", "Homogeneous per-acquisition sigma, in signal units · optional"), "");
        Field(protocol, "uncNoiseEvidence", L("Evidencia del modelo de ruido y unidades", "Noise-model evidence and units"), "");
        uncertaintyNoiseReviewed.Content = L("Confirmo este modelo de ruido, no un ruido deducido de S/R", "I confirm this noise model, not noise inferred from SNR");
        protocol.Children.Add(uncertaintyNoiseReviewed);
        protocol.Children.Add(Text(L("ForwardNoiseModel JSON (opcional; prioridad sobre sigma)", "ForwardNoiseModel JSON (optional; takes precedence over sigma)"), 13, false));
        protocol.Children.Add(uncertaintyNoiseJson);
        protocol.Children.Add(Action(L("Importar covarianza / sigmas JSON…", "Import covariance / sigmas JSON…"), LoadProcedureNoiseJson));
        protocol.Children.Add(AsyncAction(L("Calcular incertidumbre del procedimiento", "Calculate procedure uncertainty"), CalculateProcedureUncertainty));
        protocol.Children.Add(procedureUncertaintyOutput);

        // From here on, every input in both panels invalidates results: correlation and noise JSON
        // text, all named fields, the five review checkboxes and the procedure mode.
        uncertaintyCorrelations.TextChanged += (_, _) => InvalidateAdvancedUncertainty();
        uncertaintyNoiseJson.TextChanged += (_, _) => InvalidateAdvancedUncertainty();
        // fields must already contain each of these keys, created by the Field calls above; a
        // missing key would throw when the dictionary is indexed.
        foreach (string key in new[] { "uncCorrelationEvidence", "uncLimitations", "uncMeanRh", "uncMomentEvidence", "uncJointSamples", "uncJointSeed", "uncProcedureSamples", "uncProcedureSeed", "uncProcedureEvidence", "uncProcedureSigma", "uncNoiseEvidence" })
            fields[key].TextChanged += (_, _) => InvalidateAdvancedUncertainty();
        foreach (var box in new[] { uncertaintyCorrelationsReviewed, uncertaintyMomentReviewed, uncertaintyMassReviewed, uncertaintyFrozenReviewed, uncertaintyNoiseReviewed })
        {
            box.Checked += (_, _) => InvalidateAdvancedUncertainty();
            box.Unchecked += (_, _) => InvalidateAdvancedUncertainty();
        }
        uncertaintyProcedureMode.SelectionChanged += (_, _) => InvalidateAdvancedUncertainty();
    }

    /// <summary>
    /// Called after any input change. It resets the pending review and blanks both output panes.
    /// </summary>
    private void InvalidateAdvancedUncertainty()
    {
        InvalidatePendingReview();
        // Only joint, Monte Carlo and procedure results are discarded. A lastResult of another
        // kind survives, because these inputs did not produce it.
        if (lastResult is ScientificJointUncertainty or ScientificJointMonteCarlo or ProcedureUncertaintyResult)
            lastResult = null;
        advancedUncertaintyOutput.Text = "";
        procedureUncertaintyOutput.Text = "";
    }

    /// <summary>
    /// Parses a number for source id, trying the invariant culture first and then UiText.Culture.
    /// For example, "2.5e-3" succeeds on the first attempt, while "1,5" fails it and can still
    /// parse on the second if that culture uses a comma as its decimal separator. "NaN" and
    /// "Infinity" parse but are rejected as non-finite.
    /// </summary>
    private static double ParseUncertaintyNumber(string value, string id)
    {
        // Both parse attempts write to the same result, so the finiteness check applies to
        // whichever attempt succeeded.
        if ((!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
                && !double.TryParse(value.Trim(), NumberStyles.Float, UiText.Culture, out result)) || !double.IsFinite(result))
            throw new ArgumentException(L("Valor finito requerido para ", "Finite value required for ") + id);
        return result;
    }

    /// <summary>
    /// Commits the cell edit and then the row edit, so a half-typed cell reaches its row before the
    /// row is ended. If the cell commit fails, the row commit is skipped and an exception stops the
    /// caller.
    /// </summary>
    private void CommitUncertaintyRows()
    {
        if (!uncertaintySourceGrid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !uncertaintySourceGrid.CommitEdit(DataGridEditingUnit.Row, true))
            throw new ArgumentException(L("Termine la edición de la fuente antes de calcular.", "Finish editing the source before calculating."));
    }

    /// <summary>
    /// Produces the validated budget used for calculation and export. Any parse, JSON or Validate
    /// failure throws, and nothing is returned.
    /// </summary>
    private ScientificUncertaintyBudget ReadUncertaintyBudget()
    {
        CommitUncertaintyRows();
        // Length counts UTF-16 characters, and the limit is checked before JSON parsing.
        if (uncertaintyCorrelations.Text.Length > 1_000_000)
            throw new InvalidDataException("Source correlation JSON exceeds 1 MB.");
        // Only enabled rows are mapped, in grid order. That order is the row and column order the
        // correlation matrix is read against.
        var sources = uncertaintySources.Where(r => r.Enabled).Select(r => new ScientificUncertaintySource {
            Id = r.Id, Kind = r.Kind, Value = ParseUncertaintyNumber(r.Value, r.Id), Unit = r.Unit,
            StandardUncertainty = string.IsNullOrWhiteSpace(r.StandardUncertainty) ? null : ParseUncertaintyNumber(r.StandardUncertainty, r.Id),
            Distribution = r.Distribution, Evidence = r.Evidence, ValueEvidence = r.ValueEvidence, SharedGroup = r.SharedGroup, Effect = r.Effect, SourceHash = r.SourceHash }).ToArray();
        var budget = new ScientificUncertaintyBudget
        {
            Revision = uncertaintyBudgetRevision,
            Sources = sources,
            ModelBiasStatus = uncertaintyModelBiasStatus,
            ModelBiasEvidence = uncertaintyModelBiasEvidence,
            Correlations = string.IsNullOrWhiteSpace(uncertaintyCorrelations.Text) ? null : JsonSerializer.Deserialize<double[][]>(uncertaintyCorrelations.Text, JsonDefaults.Options),
            CorrelationsReviewed = uncertaintyCorrelationsReviewed.IsChecked == true,
            CorrelationEvidence = fields["uncCorrelationEvidence"].Text.Trim(),
            Limitations = new[] { "Unmodelled bias and chemical identity remain unknown. This is a declared-source conditional budget, not experimental validation." }
                .Concat(fields["uncLimitations"].Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.Ordinal).ToArray()
        };
        budget.Validate();
        return budget;
    }

    /// <summary>
    /// Prefers the signal fingerprint, falling back to the acquisition fingerprint when there is no
    /// signal or its fingerprint is null.
    /// </summary>
    private string CurrentUncertaintySourceHash => signal?.Fingerprint ?? acquisitionFingerprint;

    /// <summary>
    /// Serializes the budget together with the fingerprints it was built against. The
    /// moment-reviewed checkbox is not part of the document; the mass-reviewed flag is.
    /// </summary>
    public string ExportUncertaintyBudgetJson()
    {
        // A budget with no fingerprint cannot be tied to data, so export is refused before the
        // budget is read.
        if (string.IsNullOrWhiteSpace(CurrentUncertaintySourceHash))
            throw new InvalidOperationException(L("Vincule el presupuesto a una señal o adquisición real antes de exportar.", "Link the budget to a signal or acquisition before export."));
        // ReadUncertaintyBudget runs inside this constructor call, so grid edits are committed and
        // validated as part of export.
        var document = new UncertaintyBudgetDocument(
            UncertaintyBudgetDocumentSchema, CurrentUncertaintySourceHash, acquisitionFingerprint, ReadUncertaintyBudget(),
            Optional("uncMeanRh"), fields["uncMomentEvidence"].Text, uncertaintyMassReviewed.IsChecked == true);
        return JsonSerializer.Serialize(document, JsonDefaults.Options);
    }

    /// <summary>
    /// Replaces the whole budget state from json. Every check runs before any field is changed, so
    /// a rejected document leaves the current budget untouched.
    /// </summary>
    public void ImportUncertaintyBudgetJson(string json)
    {
        // A non-null cancellation source means an async calculation is in progress.
        if (cancellation is not null)
            throw new InvalidOperationException(L("Espere o cancele antes de importar.", "Wait or cancel before importing."));
        if (json.Length > 1_000_000)
            throw new InvalidDataException("Uncertainty budget JSON exceeds 1 MB.");
        // Copies the shared options and rejects unknown JSON properties, so a misspelled or
        // foreign field fails instead of being silently dropped.
        var options = new JsonSerializerOptions(JsonDefaults.Options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
        var document = JsonSerializer.Deserialize<UncertaintyBudgetDocument>(json, options) ?? throw new InvalidDataException("Empty uncertainty budget.");
        // Schema, source hash and acquisition fingerprint must all match the current window. The
        // hash must also be non-blank, so with nothing loaded every import fails.
        if (document.Schema != UncertaintyBudgetDocumentSchema || string.IsNullOrWhiteSpace(CurrentUncertaintySourceHash)
            || document.SourceFingerprint != CurrentUncertaintySourceHash || document.AcquisitionFingerprint != acquisitionFingerprint)
            throw new InvalidDataException(L("El presupuesto pertenece a otra señal, calibración o adquisición. No se aplica automáticamente.", "Budget belongs to another signal, calibration or acquisition. It is not applied automatically."));
        document.Budget.Validate();
        // Mean Rh is optional, but if present it must be finite and positive. Moment evidence must
        // be non-null and at most 20000 characters.
        if ((document.MeanRhAngstrom is { } rh && (!double.IsFinite(rh) || rh <= 0)) || document.MomentEvidence is not { Length: <= 20000 })
            throw new InvalidDataException("Invalid original Rh moment/evidence.");
        // Revision and model-bias fields are kept in window state, not the grid, so
        // ReadUncertaintyBudget can carry them into the next export.
        uncertaintyBudgetRevision = document.Budget.Revision;
        uncertaintyModelBiasStatus = document.Budget.ModelBiasStatus;
        uncertaintyModelBiasEvidence = document.Budget.ModelBiasEvidence;
        uncertaintySources.Clear();
        // Every imported source comes back enabled. Export only writes enabled rows, so a
        // save-and-load round trip drops disabled rows rather than restoring them unticked.
        foreach (var source in document.Budget.Sources)
            uncertaintySources.Add(new UncertaintySourceRow
            {
                Enabled = true,
                Id = source.Id,
                Kind = source.Kind,
                Effect = source.Effect,
                Unit = source.Unit,
                Value = source.Value.ToString("R", CultureInfo.InvariantCulture),
                StandardUncertainty = source.StandardUncertainty?.ToString("R", CultureInfo.InvariantCulture) ?? "",
                Distribution = source.Distribution,
                Evidence = source.Evidence,
                ValueEvidence = source.ValueEvidence,
                SharedGroup = source.SharedGroup,
                SourceHash = source.SourceHash
            });
        // Setting this text and the fields below fires their TextChanged handlers, which
        // invalidate and blank the outputs. The draft message is therefore written last, so it
        // stays visible.
        uncertaintyCorrelations.Text = document.Budget.Correlations is null ? "" : JsonSerializer.Serialize(document.Budget.Correlations, JsonDefaults.Options);
        uncertaintyCorrelationsReviewed.IsChecked = document.Budget.CorrelationsReviewed;
        fields["uncCorrelationEvidence"].Text = document.Budget.CorrelationEvidence;
        // The stored limitations already contain the fixed statement. On the next read, Distinct
        // stops it from being added twice.
        fields["uncLimitations"].Text = string.Join("\n", document.Budget.Limitations);
        fields["uncMeanRh"].Text = document.MeanRhAngstrom is { } meanRh ? meanRh.ToString("R", CultureInfo.InvariantCulture) : "";
        fields["uncMomentEvidence"].Text = document.MomentEvidence;
        // Both review boxes are cleared whatever the document recorded, so an imported budget must
        // be reviewed again here.
        uncertaintyMomentReviewed.IsChecked = false;
        uncertaintyMassReviewed.IsChecked = false;
        InvalidatePendingReview();
        // Cleared unconditionally, unlike InvalidateAdvancedUncertainty, which only drops advanced
        // result types.
        lastResult = null;
        advancedUncertaintyOutput.Text = L("Presupuesto importado como borrador. Revise de nuevo los momentos y la calibración; ningún resultado ha cambiado.",
            "Budget imported as draft. Re-review moments and calibration; no result has changed.");
    }

    /// <summary>
    /// Exports before showing the dialog, so a missing fingerprint or invalid budget throws without
    /// any file prompt.
    /// </summary>
    private void SaveUncertaintyBudget()
    {
        var json = ExportUncertaintyBudgetJson();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Source-bound uncertainty budget JSON|*.json",
            FileName = "uncertainty-budget-to-review.json"
        };
        // Writes only when the user confirms. A cancelled dialog discards the serialized JSON.
        if (ShowFileDialog(dialog) == true)
            System.IO.File.WriteAllText(dialog.FileName, json);
    }

    /// <summary>
    /// Returns quietly when the dialog is cancelled. Otherwise the read and import errors propagate
    /// to the caller.
    /// </summary>
    private void LoadUncertaintyBudget()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Source-bound uncertainty budget JSON|*.json" };
        if (ShowFileDialog(dialog) != true)
            return;
        // Checks the file size in bytes before reading it. ImportUncertaintyBudgetJson then checks
        // the character count of the decoded text.
        if (new FileInfo(dialog.FileName).Length > 1_000_000) throw new InvalidDataException("Uncertainty budget exceeds 1 MB.");
        ImportUncertaintyBudgetJson(File.ReadAllText(dialog.FileName));
    }
}
