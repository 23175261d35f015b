/*
 * Builds the selected-peak window in one constructor: the calibration, mass and inversion settings
 * are taken through PrimeJson.Clone, every control is created, then placed in a fixed left column
 * of inputs and a right tab control of result views, and only then are events wired. Each input
 * that feeds the calculation calls InvalidateResults. The two calculate buttons start
 * CalculateAsync into PendingCalculation, and the cancel button or a close attempt while busy
 * cancels it through the shared cancellation source. EditNumericalSettings swaps the inversion
 * settings for a JSON-edited version, refused while busy.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

// Layout and wiring of the selected-peak window: region and method on the left, the attenuation,
// ln(I/I₀) and distribution views on the right, and the calculate / add / cancel actions. The
// study, the map and saved results are never changed here; only commit hands a result back.
internal sealed partial class PeakAnalysisWindow
{
    public PeakAnalysisWindow(Window owner, PrimeStudy study, SelectedMaximum peak, double halfWidth, PrimeMapOptions options,
        AnalysisSettings inversion, Action<PeakResult?, RegionDistribution?> commit,
        Action<RegionDistribution>? commitComponentRevision = null,
        IReadOnlyDictionary<string, string>? reviewedLocalConfiguration = null,
        Func<string, bool>? confirmScientificConfigurationChange = null)
    {
        // initializing stays raised for the whole construction and is lowered only after the
        // initial UpdateSolverInfo, RefreshObserved and RefreshDistribution calls at the end.
        initializing = true;
        Owner = owner; this.study = study; this.peak = peak; this.commit = commit;
        calibration = PrimeJson.Clone(options.Calibration);
        mass = PrimeJson.Clone(options.Mass);
        this.inversion = PrimeJson.Clone(inversion);
        this.reviewedLocalConfiguration = reviewedLocalConfiguration;
        ConfirmScientificConfigurationChange = confirmScientificConfigurationChange;
        // A method outside InversionSettings.GridMethods falls back to "train", so the method
        // combo always starts on an item of its own list; the test reads the inversion parameter,
        // not the cloned field.
        currentMethodId = InversionSettings.GridMethods.Contains(inversion.InversionMethod) ? inversion.InversionMethod : "train";
        Title = UiText.F($"Prime · pico δ {peak.Ppm:F4} ppm");
        Width = 1260; Height = 900; MinWidth = 980; MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        width = new TextBox { Text = N(halfWidth) };
        method = new ComboBox { ItemsSource = InversionSettings.GridMethods, SelectedItem = currentMethodId, MinWidth = 160 };
        massChoice = new ComboBox { ItemsSource = new[] { "DOSY · D", "ZenteTix · PS", "ZenteTix · PPG", "ZenteTix · empírica (C)", "ZenteTix · personalizada" } };
        // Array.IndexOf gives -1 for a model missing from Models, and Math.Max turns that into
        // index 0, the first entry.
        massChoice.SelectedIndex = Math.Max(0, Array.IndexOf(Models, mass.Model));
        responseBasis = new ComboBox { ItemsSource = new[] { "Desconocida", "Número", "Masa", "Masa supuesta" } };
        // The same fallback applies to the response basis: an unknown key opens on index 0, the
        // first entry.
        responseBasis.SelectedIndex = Math.Max(0, Array.IndexOf(ResponseKeys, mass.ResponseBasis));
        massReviewed = new CheckBox { Content = UiText.T("He revisado que la curva se aplica a esta muestra"), IsChecked = mass.ApplicabilityReviewed };
        massEvidence = new TextBox { Text = mass.Evidence };
        weighings = new WeighingsEditor(study, mass);
        distributionAxis = new ComboBox { ItemsSource = new[] { "D", UiText.T("M aparente") }, SelectedIndex = 0, MinWidth = 120 };
        // A peak inside a confirmed internal-standard window is that standard: its D is never
        // converted to a polymer mass.
        if (calibration.References.Any(r => r.Enabled && Math.Abs(r.Ppm - peak.Ppm) <= r.HalfWidthPpm))
        { massChoice.SelectedIndex = 0; massChoice.IsEnabled = false; }

        // Local factory so every info block wraps and shares margins; status and summary use size
        // 13, the others the default 12.
        TextBlock text(double size = 12) => new() { TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(0, 4, 0, 4) };
        recipeInfo = text(); solverInfo = text(); status = text(13); summary = text(13); regionInfo = text(); referenceInfo = text();
        supportNotice = text();
        automaticSupportChoice = new PrimeAutomaticSupportChoice();
        attenuation = new CurvePlot { Height = 300, Title = UiText.T("Atenuación de la región · señal firmada"), XLabel = "b / 10⁹ s m⁻²" };
        distributionPlot = new CurvePlot { Height = 300, LogX = true };
        linearPanel = new LogFitPanel(study, peak.Ppm);
        progress = new ProgressBar { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed };
        // Both export buttons receive the busy state as a delegate, so it is read each time it is
        // needed rather than fixed at construction.
        exportAttenuation = PrimePngExport.Button(this, attenuation, () => PrimePngExport.Name("peak_attenuation", peak.Ppm), () => busy);
        exportDistribution = PrimePngExport.Button(this, distributionPlot, () => PrimePngExport.Name("peak_distribution", peak.Ppm), () => busy);

        quick = new Button { Content = UiText.T("Calcular D / Mw y distribución") };
        // SetResourceReference resolves the "Primary" style by key from resources, so the main
        // calculate button takes that style.
        quick.SetResourceReference(StyleProperty, "Primary");
        distributionButton = new Button { Content = UiText.T("Sólo ajuste monoexponencial") };
        // Cancel and save start disabled; the constructor never enables them.
        cancel = new Button { Content = UiText.T("Cancelar cálculo"), IsEnabled = false };
        save = new Button { Content = UiText.T("Añadir a resultados"), IsEnabled = false };
        // componentLimit gets no content in this constructor.
        componentLimit = new Button();
        reviewComponents = new Button { Content = UiText.T("Componentes de la distribución…"), IsEnabled = false };
        var close = new Button { Content = UiText.T("Cerrar") };

        algorithmBar = new WrapPanel { Children = { new TextBlock { Text = UiText.T("Método"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, method } };
        advancedSettings = new StackPanel { Children = { solverInfo, componentLimit } };
        advancedSettings.Children.Add(StudioUi.Action("Editar parámetros numéricos…", EditNumericalSettings));
        algorithmAdvanced = new Expander { Header = UiText.T("Avanzado"), Content = advancedSettings, IsExpanded = false };
        controls = new StackPanel();
        controls.Children.Add(StudioUi.Text("1 · Región", 14, true));
        controls.Children.Add(regionInfo);
        controls.Children.Add(StudioUi.Text("Semianchura (ppm)", 12));
        controls.Children.Add(width);
        controls.Children.Add(algorithmBar);
        controls.Children.Add(recipeInfo);
        controls.Children.Add(algorithmAdvanced);
        controls.Children.Add(StudioUi.Text("2 · Resultado molecular", 14, true));
        controls.Children.Add(massChoice);
        controls.Children.Add(StudioUi.Text("Base de la respuesta", 12));
        controls.Children.Add(responseBasis);
        controls.Children.Add(weighings);
        controls.Children.Add(massReviewed);
        controls.Children.Add(StudioUi.Text("Fuente de la curva", 12));
        controls.Children.Add(massEvidence);
        InitializeSupportControls();

        resultTabs = new TabControl();
        var attenuationPage = new StackPanel { Children = { attenuation, exportAttenuation } };
        resultTabs.Items.Add(new TabItem { Header = UiText.T("Atenuación"), Content = attenuationPage });
        resultTabs.Items.Add(new TabItem { Header = UiText.T("ln(I/I₀) · ajuste lineal y puntos"), Content = linearPanel });
        var distributionPage = new StackPanel
        {
            Children =
            {
                new WrapPanel { Children = { new TextBlock { Text = UiText.T("Vista del resultado"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, distributionAxis } },
                distributionPlot, exportDistribution, referenceInfo, reviewComponents,
            }
        };
        resultTabs.Items.Add(new TabItem { Header = UiText.T("Distribución"), Content = new ScrollViewer { Content = distributionPage, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { quick, distributionButton, cancel, save, close } };
        var bottom = new StackPanel { Children = { progress, status, actions, new ScrollViewer { Content = summary, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } };
        // bottom is added to the DockPanel before columns, so with the last child filling, columns
        // takes all the space the docked footer leaves.
        DockPanel.SetDock(bottom, Dock.Bottom);
        var columns = new Grid();
        // The left input column is fixed at 380 units and the right column takes the rest through
        // the star width.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new ScrollViewer { Content = controls, Margin = new Thickness(0, 0, 14, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(resultTabs, 1);
        columns.Children.Add(left); columns.Children.Add(resultTabs);
        Content = new DockPanel { Margin = new Thickness(16), Children = { bottom, columns } };

        // Every input that shapes the result invalidates it; the distribution axis further down
        // only redraws the view.
        width.TextChanged += (_, _) => InvalidateResults();
        // If the selection becomes null, currentMethodId keeps its previous value instead of being
        // cleared.
        method.SelectionChanged += (_, _) => { currentMethodId = method.SelectedItem?.ToString() ?? currentMethodId; InvalidateResults(); UpdateSolverInfo(); };
        massChoice.SelectionChanged += (_, _) => InvalidateResults();
        responseBasis.SelectionChanged += (_, _) => InvalidateResults();
        massReviewed.Click += (_, _) => InvalidateResults();
        massEvidence.TextChanged += (_, _) => InvalidateResults();
        weighings.Changed += InvalidateResults;
        distributionAxis.SelectionChanged += (_, _) => RefreshDistribution();
        // true runs the full D / Mw and distribution calculation and false only the
        // monoexponential fit, matching the two button labels; the task is kept in
        // PendingCalculation.
        quick.Click += (_, _) => PendingCalculation = CalculateAsync(true);
        distributionButton.Click += (_, _) => PendingCalculation = CalculateAsync(false);
        // The null-conditional call makes the button do nothing when no cancellation source
        // exists.
        cancel.Click += (_, _) => cancellation?.Cancel();
        save.Click += (_, _) => Commit();
        close.Click += (_, _) => Close();
        componentLimit.Click += (_, _) =>
        {
            // The current maximum is shown in invariant culture; a dismissed dialog returns null
            // and leaves the setting unchanged.
            var fields = Dialogs.Fields(this, UiText.T("Máximo de gaussianas"), "", ("maximum", UiText.T("Componentes gaussianas (máximo)"), inversion.MaximumGaussianComponents.ToString(CultureInfo.InvariantCulture)));
            if (fields is null) return;
            // Invalid input from Natural or SetGaussianMaximum is reported in the status line
            // instead of escaping the click handler.
            try { SetGaussianMaximum(Dialogs.Natural(fields["maximum"])); }
            catch (Exception error) { status.Text = UiText.TranslateDisplay(error.Message); }
        };
        reviewComponents.Click += (_, _) =>
        {
            // Opens only when a distribution exists; commitComponentRevision may be null when the
            // caller passed none.
            if (distribution is { } current) WorkflowWindows.Components(this, current, study, commitComponentRevision).ShowDialog();
        };
        // Closing during a calculation is refused and the calculation cancelled, so the window
        // stays open until a later close.
        Closing += (_, e) => { if (busy) { e.Cancel = true; cancellation?.Cancel(); } };

        UpdateSolverInfo();
        RefreshObserved();
        RefreshDistribution();
        initializing = false;
    }

    /// <summary>Edits the numerical settings of the local inversion as JSON; physical settings and paths stay as they are.</summary>
    void EditNumericalSettings()
    {
        // Ignored while busy, so the inversion settings cannot be replaced under a running
        // calculation.
        if (busy) return;
        var edited = Dialogs.Json(this, UiText.T("Avanzado · inversión local"), inversion,
            UiText.T("Ajuste rejilla, iteraciones y regularización del método elegido. No amplíe tolerancias para forzar una aprobación."));
        // A null result means the dialog was dismissed and the current settings stay.
        if (edited is null) return;
        inversion = edited;
        // Results computed with the previous settings are invalidated before the solver summary is
        // refreshed.
        InvalidateResults();
        UpdateSolverInfo();
    }
}
