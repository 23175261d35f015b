/*
 * Builds and drives the workbench's reliability comparison tab. It lays out method checkboxes and
 * a shared advanced recipe of text fields, turns those fields into one settings object per checked
 * method, and starts the comparison run. Field registers each text box by key in the shared fields
 * map, and Value, Optional and Integer later read the boxes back by the same keys. A status label
 * reports whether the recipe still equals the train defaults, and it is refreshed on every field
 * or grid-spacing change. Buttons made by Action and AsyncAction catch any exception and show its
 * message in the status text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>Scientific workbench exposing the model families and reliability reviews.</summary>
public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Maps an internal result column name to a Spanish or English header through L. Any name not
    /// listed is returned unchanged, so a new column shows its raw name until a case is added here.
    /// </summary>
    private string ScientificColumnTitle(string name) => name switch
    {
        "Method" => L("Método", "Method"),
        "Converged" => L("Convergencia numérica", "Numerical convergence"),
        "MeasuredMeanD" => L("D media medida · ×10⁻⁹ m²/s", "Mean measured D · ×10⁻⁹ m²/s"),
        "MeanD" => L("D media corregida · ×10⁻⁹ m²/s", "Mean corrected D · ×10⁻⁹ m²/s"),
        "PeakD" => L("D central corregida · no es momento", "Corrected central D · not a moment"),
        "MeanRhAngstrom" => L("Rh medio · Å", "Mean Rh · Å"),
        "RelativeResidual" => L("Residuo relativo", "Relative residual"),
        "HeldOutError" => L("Error reservado · no validación", "Held-out error · not validation"),
        "EdgeFraction" => L("Fracción de borde censurada", "Censored edge fraction"),
        "Components" => L("Componentes descriptivos · NO especies", "Descriptive components · NOT species"),
        "Unresolved" => L("No resueltos", "Unresolved"),
        "Status" => L("Estado de revisión", "Review status"),
        "Label" => L("Variación de receta", "Recipe variation"),
        _ => name,
    };

    /// <summary>
    /// Creates a button whose click runs the action synchronously. An exception from the action is
    /// caught and its message is written to status, so a validation failure such as one from Number
    /// appears as text instead of escaping the click handler. The button is added to actions before
    /// it is returned.
    /// </summary>
    private Button Action(string label, Action action)
    {
        var button = new Button { Content = UiText.T(label), Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7) };
        button.Click += (_, _) => { try { action(); } catch (Exception e) { status.Text = e.Message; } };
        actions.Add(button);
        return button;
    }

    /// <summary>
    /// Async counterpart of Action. Because the handler awaits the task, exceptions thrown after
    /// the first await are caught too and shown in status.
    /// </summary>
    private Button AsyncAction(string label, Func<Task> action)
    {
        var button = new Button { Content = UiText.T(label), Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7) };
        button.Click += async (_, _) => { try { await action(); } catch (Exception e) { status.Text = e.Message; } };
        actions.Add(button);
        return button;
    }

    /// <summary>
    /// Adds a new tab whose content is a vertically scrolling stack panel and returns that panel
    /// for the caller to fill.
    /// </summary>
    private StackPanel Page(string label)
    { var panel = new StackPanel { Margin = new Thickness(12) }; tabs.Items.Add(new TabItem { Header = label, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }); return panel; }
    /// <summary>
    /// Lays out a 320-pixel label column and a stretching input column. The text box is registered
    /// in fields under key so Value, Optional and Integer can find it. Every edit calls
    /// InvalidatePendingReview, so changing any value drops the pending review.
    /// </summary>
    private TextBox Field(Panel p, string key, string label, string value = "")
    { var grid = new Grid { Margin = new Thickness(4) }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.Children.Add(Text(label)); var text = new TextBox { Text = value, MinHeight = 30, Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Center, MaxWidth = 500, HorizontalAlignment = HorizontalAlignment.Stretch }; Grid.SetColumn(text, 1); grid.Children.Add(text); p.Children.Add(grid); fields.Add(key, text); text.TextChanged += (_, _) => InvalidatePendingReview(); return text; }
    /// <summary>
    /// Tries the UI culture first and then the invariant culture, so "2.5" always parses and "2,5"
    /// also gives 2.5 when the UI culture uses a comma decimal separator. NumberStyles.Float does
    /// not include AllowThousands. Text that parses as NaN or infinity is rejected by IsFinite, and
    /// every failure throws ArgumentException quoting the input.
    /// </summary>
    private static double Number(string value) { if ((!double.TryParse(value, NumberStyles.Float, UiText.Culture, out double real) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) || !double.IsFinite(real)) throw new ArgumentException("Introduzca un número finito, sin separadores de miles: " + value); return real; }
    private double Value(string key) => Number(fields[key].Text);
    /// <summary>
    /// Blank or whitespace-only text means "not set" and yields null. Any other text must parse as
    /// a finite number, or Value throws.
    /// </summary>
    private double? Optional(string key) => string.IsNullOrWhiteSpace(fields[key].Text) ? null : Value(key);
    /// <summary>
    /// Builds the reliability tab. Every Field call has to run before the ComparisonFieldKeys loop
    /// and the first RefreshComparisonSettingsStatus call, because both read fields by key and need
    /// those keys already registered.
    /// </summary>
    private void BuildComparison()
    {
        var p = Page("Fiabilidad");
        p.Children.Add(Text("Misma señal, métodos comparables", size: 20, bold: true));
        p.Children.Add(Text("Puntos originales firmados; calibración una sola vez. Los extremos b permanecen en entrenamiento. Las réplicas con el mismo b se reservan juntas. Ningún método fallido se sustituye por otro."));
        p.Children.Add(Text(L("Seleccione hasta 8 métodos. Los métodos sin sus requisitos explícitos se rechazan, nunca se sustituyen. PALMA exige radio de ruido documentado en Avanzado.", "Select up to eight methods. Methods lacking explicit prerequisites are rejected, never substituted. PALMA requires a documented noise radius in Advanced.")));
        // Creates one checkbox per method in InversionSettings.GridMethods, stored in methods
        // under the method name. Only train and tikhonov start checked.
        var wrap = new WrapPanel(); foreach (var method in InversionSettings.GridMethods) { var box = Check(method, method is "train" or "tikhonov"); methods[method] = box; wrap.Children.Add(box); } p.Children.Add(wrap);
        var advanced = new StackPanel(); comparisonAdvanced.Header = UiText.T("Avanzado · rejilla común y parámetros de todos los métodos"); comparisonAdvanced.Content = advanced; p.Children.Add(comparisonSettingsStatus); p.Children.Add(comparisonAdvanced);
        // Seeds each field from initial. Doubles are written with the round-trip "R" format and
        // the invariant culture, so the text parses back to the identical value and the exact
        // equality tests in RefreshComparisonSettingsStatus can still match. The noise-evidence
        // field starts empty, so PALMA cannot run until it is filled in.
        Field(advanced, "dmin", "D medida mínima · ×10⁻⁹ m²/s", initial.MinimumDiffusion.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "dmax", "D medida máxima · ×10⁻⁹ m²/s", initial.MaximumDiffusion.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "bins", "Bins comunes (64–512)", initial.GridSize.ToString(CultureInfo.InvariantCulture)); Field(advanced, "iterations", "Máximo de iteraciones", initial.MaxIterations.ToString(CultureInfo.InvariantCulture)); Field(advanced, "lambda", "λ para Tikhonov / MaxEnt", initial.RegularizationAlpha.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "term_fac", "term_fac · TRAIn", initial.TrainTerminationFactor.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "components", UiText.Language == "es" ? "Máximo de gaussianas (estándar: 10; 1–64)" : "Maximum Gaussians (standard: 10; 1–64)", initial.MaximumGaussianComponents.ToString(CultureInfo.InvariantCulture)); Field(advanced, "penaltyOrder", L("Orden de penalización (0–2)", "Penalty order (0–2)"), initial.RegularizationOrder.ToString(CultureInfo.InvariantCulture)); Field(advanced, "noiseRadius", L("Radio de ruido documentado · PALMA/OMP", "Documented noise radius · PALMA/OMP"), initial.NoiseRadius.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "noiseEvidence", L("Fuente y unidades del radio de ruido · obligatoria para PALMA", "Noise-radius source and units · required for PALMA"), ""); documentedNoise.Content = L("He revisado el radio de ruido y sus unidades para esta atenuación (PALMA)", "I reviewed the noise radius and its units for this attenuation (PALMA)"); advanced.Children.Add(documentedNoise); Field(advanced, "sparsePenalty", L("Penalización sparse", "Sparse penalty"), initial.SparsePenalty.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "lowRankPenalty", L("Penalización low-rank", "Low-rank penalty"), initial.LowRankPenalty.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "entropyWeight", L("Peso de entropía · PALMA (0–1)", "Entropy weight · PALMA (0–1)"), initial.EntropyWeight.ToString("R", CultureInfo.InvariantCulture)); Field(advanced, "outerIterations", L("Iteraciones externas · reponderación", "Outer reweighting iterations"), initial.OuterIterations.ToString(CultureInfo.InvariantCulture)); Field(advanced, "supportLimit", L("Límite de soporte · OMP", "Support limit · OMP"), initial.ApiSparsity.ToString(CultureInfo.InvariantCulture)); BuildForwardNoiseControls(advanced); Field(advanced, "inversionTolerance", L("Tolerancia numérica", "Numerical tolerance"), initial.InversionTolerance.ToString("R", CultureInfo.InvariantCulture));
        advanced.Children.Add(Text(L("Estas opciones forman una receta de comparación común. Cada método usa sólo sus parámetros aplicables; no se copia una opción inaplicable de un algoritmo a otro. El radio de ruido pertenece al contrato del método y a sus unidades; no se estima automáticamente a partir de S/R.", "These options form a common comparison recipe. Each method uses only applicable parameters; inapplicable options are not reinterpreted between algorithms. The noise radius follows the method's contract and units; it is not automatically inferred from SNR.")));
        // SelectionChanged is hooked only below, so this assignment of initial.GridSpacing does
        // not refresh the status label. The explicit refresh call further down covers it.
        advanced.Children.Add(Text(UiText.Language == "es" ? "Espaciado de rejilla" : "Grid spacing")); gridSpacing.SelectedItem = initial.GridSpacing; advanced.Children.Add(gridSpacing); advanced.Children.Add(Text($"Convención heredada: rejilla {initial.GridSpacing}; límite de componentes {initial.MaximumGaussianComponents}. El laboratorio compara como máximo 512 bins; compruebe este límite al importar una rejilla mayor."));
        advanced.Children.Add(Action(UiText.Language == "es" ? "Restablecer valores estándar del laboratorio" : "Restore standard workbench values", RestoreStandardComparisonValues));
        // This handler runs alongside the InvalidatePendingReview handler that Field already
        // attached. One edit therefore both invalidates the pending review and re-evaluates the
        // standard/custom label.
        foreach (var key in ComparisonFieldKeys) fields[key].TextChanged += (_, _) => RefreshComparisonSettingsStatus();
        gridSpacing.SelectionChanged += (_, _) => RefreshComparisonSettingsStatus();
        // Sets the label once for the seeded values, because no change event has fired yet.
        RefreshComparisonSettingsStatus();
        p.Children.Add(resampling); p.Children.Add(cache);
        // Runs through AsyncAction, so a missing signal or an invalid field is reported in the
        // status text.
        p.Children.Add(AsyncAction("Comparar y revisar estabilidad", CompareFromControls));
        p.Children.Add(comparison); p.Children.Add(summary); p.Children.Add(sensitivity);
        p.Children.Add(Text("El error reservado no identifica especies. El recuento procede de la distribución original, no de las gaussianas de visualización. Momentos con umbral 0 %: no comparar sin revisar con resúmenes históricos de umbral 1 %. Sensibilidad ≠ intervalo de confianza."));
    }

    /// <summary>Constructs comparison from the visible scientific controls.</summary>
    public AnalysisSettings[] SelectedConfigurations()
    {
        // Only checked boxes count. A count outside 1–8 throws before any field is parsed.
        var selected = methods.Where(p => p.Value.IsChecked == true).ToArray();
        if (selected.Length is < 1 or > 8) throw new ArgumentException(L("Seleccione de 1 a 8 métodos para esta revisión.", "Select one to eight methods for this review."));
        // PALMA needs both the review checkbox and evidence text of at least 12 characters after
        // trimming. For example, "estimated" has 9 characters and is rejected, and surrounding
        // spaces do not count toward the minimum.
        if (selected.Any(p => p.Key == "palma") && (documentedNoise.IsChecked != true || fields["noiseEvidence"].Text.Trim().Length < 12)) throw new ArgumentException(L("PALMA: documente el radio de ruido y sus unidades (mínimo 12 caracteres) y confirme su revisión en Avanzado. No se infiere de S/R ni se acepta una constante estándar sin revisar.", "PALMA: document the noise radius and units (at least 12 characters) and confirm review in Advanced. It is not inferred from SNR; an unreviewed standard constant is not accepted."));
        // Each selected method starts from its own ScientificReliability.Defaults, and then the
        // whole shared recipe is written over it. Method-specific defaults therefore survive only
        // in properties not set here. Both Select stages run per element when ToArray materialises
        // them. The first parse error, a missing grid spacing, or a component count that
        // GaussianComponentPolicy.Validate rejects aborts the whole selection.
        return selected.Select(p => { var s = ScientificReliability.Defaults(p.Key); s.MinimumDiffusion = Value("dmin"); s.MaximumDiffusion = Value("dmax"); s.GridSize = Integer("bins"); s.MaxIterations = Integer("iterations"); s.RegularizationAlpha = Value("lambda"); s.TrainTerminationFactor = Value("term_fac"); s.GridSpacing = gridSpacing.SelectedItem as string ?? throw new ArgumentException("Select grid spacing."); s.MaximumGaussianComponents = Integer("components"); GaussianComponentPolicy.Validate(s.MaximumGaussianComponents); return s; }).Select(s => { s.RegularizationOrder = Integer("penaltyOrder"); s.NoiseRadius = Value("noiseRadius"); s.SparsePenalty = Value("sparsePenalty"); s.LowRankPenalty = Value("lowRankPenalty"); s.EntropyWeight = Value("entropyWeight"); s.OuterIterations = Integer("outerIterations"); s.ApiSparsity = Integer("supportLimit"); s.InversionTolerance = Value("inversionTolerance"); return s; }).ToArray();
    }

    /// <summary>Whether the review's advanced settings are visible before comparison.</summary>
    public bool AdvancedComparisonExpanded => comparisonAdvanced.IsExpanded;


    /// <summary>
    /// Compares the current recipe with Defaults("train") by value, not by text. If the default λ
    /// were 0.01, typing "0.010" would still count as standard. An ArgumentException from any field
    /// marks the recipe as custom instead of escaping the change handler. The noise-evidence text
    /// and the PALMA checkbox are not compared.
    /// </summary>
    private void RefreshComparisonSettingsStatus()
    {
        var standard = ScientificReliability.Defaults("train");
        bool isStandard;
        try
        {
            isStandard = Value("dmin") == standard.MinimumDiffusion && Value("dmax") == standard.MaximumDiffusion
                && Integer("bins") == standard.GridSize && Integer("iterations") == standard.MaxIterations
                && Value("lambda") == standard.RegularizationAlpha && Value("term_fac") == standard.TrainTerminationFactor
                && Equals(gridSpacing.SelectedItem, standard.GridSpacing)
                && Integer("components") == standard.MaximumGaussianComponents && Integer("penaltyOrder") == standard.RegularizationOrder
                && Value("noiseRadius") == standard.NoiseRadius && Value("sparsePenalty") == standard.SparsePenalty
                && Value("lowRankPenalty") == standard.LowRankPenalty && Value("entropyWeight") == standard.EntropyWeight
                && Integer("outerIterations") == standard.OuterIterations && Integer("supportLimit") == standard.ApiSparsity
                && Value("inversionTolerance") == standard.InversionTolerance;
        }
        catch (ArgumentException) { isStandard = false; }
        comparisonSettingsStatus.Text = UiText.Language == "es"
            ? (isStandard ? "Valores estándar · personalizar en Avanzado" : "Valores personalizados/importados · revisar en Avanzado")
            : (isStandard ? "Standard values · customize in Advanced" : "Custom/imported values · review in Advanced");
    }

    /// <summary>Restores every editable comparison control to the common standard recipe.</summary>
    public void RestoreStandardComparisonValues()
    {
        // Uses the same Defaults("train") recipe as the status check, so the label reads standard
        // after a restore.
        var standard = ScientificReliability.Defaults("train");
        // Each assignment raises TextChanged, so the pending review is invalidated and the label
        // is recomputed after every field. The intermediate refreshes may see a mix of old and new
        // values, and the final refresh below settles the label.
        fields["dmin"].Text = standard.MinimumDiffusion.ToString("R", CultureInfo.InvariantCulture);
        fields["dmax"].Text = standard.MaximumDiffusion.ToString("R", CultureInfo.InvariantCulture);
        fields["bins"].Text = standard.GridSize.ToString(CultureInfo.InvariantCulture);
        fields["iterations"].Text = standard.MaxIterations.ToString(CultureInfo.InvariantCulture);
        fields["lambda"].Text = standard.RegularizationAlpha.ToString("R", CultureInfo.InvariantCulture);
        fields["term_fac"].Text = standard.TrainTerminationFactor.ToString("R", CultureInfo.InvariantCulture);
        fields["components"].Text = standard.MaximumGaussianComponents.ToString(CultureInfo.InvariantCulture);
        gridSpacing.SelectedItem = standard.GridSpacing;
        // These settings pass through a double-valued dictionary, including whole-number ones such
        // as OuterIterations, and are written with "R". A whole number such as 5 formats as "5",
        // so the integer fields still receive integer text.
        foreach (var value in new Dictionary<string, double>
        {
            ["penaltyOrder"] = standard.RegularizationOrder,
            ["noiseRadius"] = standard.NoiseRadius,
            ["sparsePenalty"] = standard.SparsePenalty,
            ["lowRankPenalty"] = standard.LowRankPenalty,
            ["entropyWeight"] = standard.EntropyWeight,
            ["outerIterations"] = standard.OuterIterations,
            ["supportLimit"] = standard.ApiSparsity,
            ["inversionTolerance"] = standard.InversionTolerance,
        })
            fields[value.Key].Text = value.Value.ToString("R", CultureInfo.InvariantCulture);
        // Restoring also withdraws the PALMA documentation, so PALMA must be reviewed and
        // documented again before SelectedConfigurations accepts it.
        documentedNoise.IsChecked = false;
        fields["noiseEvidence"].Clear();
        RefreshComparisonSettingsStatus();
    }

    /// <summary>
    /// Requires a linked signal. Configurations are built and validated before any earlier output
    /// is cleared, so a rejected recipe leaves the last comparison on screen and reports only the
    /// error. The run itself is handed to Run, which supplies the cancellation token passed to
    /// RunReliabilityAsync.
    /// </summary>
    private async Task CompareFromControls()
    {
        if (signal is null) throw new InvalidOperationException(L("Abra el laboratorio desde Señal local / TRAIn / comparar, o desde la ventana de un pico en Prime. Datos / I+D admite los otros contratos, no vincula una señal a esta pestaña.", "Open the workbench from Local signal / TRAIn / compare, or from a peak window in Prime. Data / R&D supports the other contracts but does not link a signal to this tab."));
        var configurations = SelectedConfigurations();
        if (configurations.Length is < 1 or > 8) throw new ArgumentException(L("Seleccione de 1 a 8 métodos para esta revisión.", "Select one to eight methods for this review."));
        // The resampling and cache choices are read before the await, so later clicks on them do
        // not affect this run.
        bool check = resampling.IsChecked == true, useCache = cache.IsChecked == true;
        // The evidence text is forwarded as attenuation provenance only when a PALMA configuration
        // is present; otherwise an empty string is passed.
        var attenuationProvenance = configurations.Any(s => s.InversionMethod == "palma") ? fields["noiseEvidence"].Text.Trim() : "";
        // Clears the previous result, the reliability state, both grids and the summary before
        // starting, so output from an earlier recipe is not shown next to the new run.
        InvalidatePendingReview(); lastResult = null; reliability = null; RefreshFamilyMethods(); comparison.ItemsSource = null; sensitivity.ItemsSource = null; summary.Text = "";
        await Run(cancellation => RunReliabilityAsync(configurations, useCache, check, attenuationProvenance, cancellation));
    }
}
