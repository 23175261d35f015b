/*
 * Hosts a detached Bruker 2rr DOSY workflow as a WPF window built in code. The user picks an
 * experiment/pdata/N/2rr file and fills a bilingual review form. An inspection then yields a
 * preflight report, after which the processed matrix can be read, a new analysis revision
 * calculated, and the result saved or exported. Every action button runs through WorkAsync, which
 * owns the busy flag and one CancellationTokenSource per run, while RefreshState sets button
 * availability from report, revision and busy. Inspection stores a JSON snapshot of the form in
 * inspectedKey; Load and Calculate compare it with the live form and refuse to run, or to keep
 * their result, when edits happened before or during the work.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

/// <summary>
/// State moves one way: report comes only from InspectAsync, matrix only from LoadAsync after a
/// current report, and revision only from CalculateAsync. A new inspection clears the matrix and
/// row views but leaves revision in place, so the last calculated result stays savable.
/// </summary>
public sealed class BrukerDosyImportWindow : Window
{
    /// <summary>
    /// Setter actions registered through Translate; each runs once when registered and again on
    /// every RefreshLanguage, so any text created with Translate, Note, Field or Label follows
    /// language switches.
    /// </summary>
    private readonly List<Action> translations = new();
    private readonly string product;
    private readonly TextBox path = new() { Name = "Bruker2rrPath", MinHeight = 34 };
    private readonly TextBox evidence = new();
    private readonly TextBox bValues = new()
    {
        AcceptsReturn = true,
        MinHeight = 140,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBox gradientEvidence = new();
    private readonly TextBox gamma = new();
    private readonly TextBox gammaEvidence = new();
    private readonly TextBox duration = new();
    private readonly TextBox effectiveTime = new();
    private readonly TextBox timingEvidence = new();
    private readonly TextBox nucleus = new();
    private readonly TextBox temperature = new();
    private readonly TextBox conditionsEvidence = new();
    /// <summary>
    /// Default ppm window for a new calculation; LoadAsync replaces both ppm texts with the full
    /// range of the loaded axis.
    /// </summary>
    private readonly TextBox ppmMin = new() { Text = "0" };
    private readonly TextBox ppmMax = new() { Text = "10" };
    /// <summary>
    /// Original spectral points per ppm bin, parsed with int.Parse in CalculateAsync, so a
    /// non-integer entry fails there with a FormatException that WorkAsync reports.
    /// </summary>
    private readonly TextBox bin = new() { Text = "64" };
    private readonly CheckBox confirm = new() { Name = "Bruker2rrConfirmAttenuation" };
    private readonly CheckBox declareGradient = new() { Name = "Bruker2rrDeclareGradientAxis" };
    private readonly TextBox variableEvidence = new() { Name = "Bruker2rrExperimentalVariableEvidence" };
    private readonly TextBox encodingEvidence = new() { Name = "Bruker2rrEncodingEvidence" };
    /// <summary>
    /// Both combos list every enum value and start on the first one; ReadReview falls back to the
    /// enum default when nothing is selected.
    /// </summary>
    private readonly ComboBox unit = new() { ItemsSource = Enum.GetValues<BrukerGradientUnit>(), SelectedIndex = 0 };
    private readonly ComboBox convention = new() { ItemsSource = Enum.GetValues<BrukerGradientConvention>(), SelectedIndex = 0 };
    /// <summary>
    /// Changing the algorithm rewrites settings in the SelectionChanged handler registered in the
    /// constructor.
    /// </summary>
    private readonly ComboBox method = new() { ItemsSource = InversionSettings.GridMethods, SelectedItem = "train", MinWidth = 180 };
    /// <summary>
    /// Items are added in the constructor; the entry tagged legacy maps to a null SelectedBackend,
    /// and the other tag is passed on as NumericalBackend.
    /// </summary>
    private readonly ComboBox backend = new() { Name = "Bruker2rrNumericalBackend", SelectedIndex = 0, MinWidth = 240 };
    private readonly CheckBox processingConfirmed = new() { Name = "Bruker2rrProcessingDeclaration" };
    private readonly TextBox processingEvidence = new() { Name = "Bruker2rrProcessingEvidence" };
    private readonly Button choose = new();
    private readonly Button inspect = new();
    private readonly Button load = new();
    private readonly Button calculate = new();
    private readonly Button save = new();
    private readonly Button cancel = new();
    private readonly Button settingsButton = new();
    private readonly Button exportAudit = new();
    private readonly Button loadResolution = new();
    private readonly Button clearResolution = new();
    private readonly TextBlock resolutionInfo = Text();
    /// <summary>
    /// Receipt set by LoadEncodingResolution; it is part of EditorKey and of the review, so loading
    /// or clearing it makes the last inspection stale.
    /// </summary>
    private Bruker2DEncodingResolution? encodingResolution;
    private readonly TextBlock heading = Text(23, true);
    private readonly TextBlock intro = Text();
    private readonly TextBlock state = Text(14, true);
    private readonly TextBlock status = Text();
    private readonly TextBlock resultScope = Text();
    private readonly TextBlock recipeInfo = Text();
    private readonly TextBlock metadata = Text();
    private readonly StackPanel issues = new();
    private readonly TabItem auditTab = new();
    private readonly TabItem dataTab = new();
    private readonly TabItem reviewTab = new();
    private readonly TabItem resultTab = new();
    private readonly TabControl tabs = new();
    private readonly DataGrid rows = new()
    {
        Name = "Bruker2rrRows",
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MinWidth = 250
    };
    private readonly ProjectionComponentCurve spectrum = new() { MinHeight = 220 };
    private readonly Bruker2DMapCanvas matrixPlot = new() { MinHeight = 260 };
    private readonly Bruker2DMapCanvas resultPlot = new() { MinHeight = 360 };
    /// <summary>
    /// Preflight result of the last completed inspection; null until InspectAsync succeeds.
    /// </summary>
    private Bruker2DPreflightReport? report;
    /// <summary>
    /// Processed matrix read from the current report; every new inspection resets it to null.
    /// </summary>
    private BrukerProcessed2D? matrix;
    /// <summary>
    /// Last calculated revision; only CalculateAsync sets it, and nothing in this window clears it.
    /// </summary>
    private Bruker2DAnalysisRevision? revision;
    /// <summary>
    /// Starting recipe: native engine with the train method, diffusion axis mode, 256 log-spaced
    /// bins between 0.01 and 10 (shown as ×10⁻⁹ m²/s) and at most 1000 iterations.
    /// </summary>
    private AnalysisSettings settings = new()
    {
        InversionEngine = "native",
        InversionMethod = "train",
        InversionAxisMode = "diffusion",
        GridSpacing = "log",
        GridSize = 256,
        MinimumDiffusion = .01,
        MaximumDiffusion = 10,
        MaxIterations = 1000
    };
    /// <summary>
    /// EditorKey snapshot taken when the current report was produced; RequireCurrent and
    /// RefreshState compare it with the live EditorKey to detect later edits.
    /// </summary>
    private string inspectedKey = "";
    /// <summary>
    /// Status is kept in both languages plus an untranslated detail, so RenderStatus can redraw it
    /// after a language switch.
    /// </summary>
    private string statusEs = "";
    private string statusEn = "";
    private string statusDetail = "";
    /// <summary>
    /// True while WorkAsync runs an action; Configure then ignores clicks on the other buttons, and
    /// RefreshState disables controls.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Exists only during a WorkAsync run; the cancel button and window closing call Cancel on it,
    /// and the async steps use its token, or CancellationToken.None when it is null.
    /// </summary>
    private CancellationTokenSource? cancellation;

    /// <summary>
    /// Read-only views of the last report and revision for callers outside the window.
    /// </summary>
    public Bruker2DPreflightReport? CurrentReport => report;
    public Bruker2DAnalysisRevision? CurrentRevision => revision;
    /// <summary>
    /// Builds the whole layout in code: a header with selectors, file picker, action buttons and
    /// state line, then a status line docked at the bottom and four tabs filling the rest. Event
    /// wiring follows, and the final RefreshLanguage fills every text and derived view.
    /// </summary>
    public BrukerDosyImportWindow(Window owner, string product, string? initial2rrPath = null)
    {
        DesktopUiLocalization.SetSkip(this, true);
        Owner = owner;
        this.product = product;
        // Size follows the work area with fixed caps. On a 1280×720 work area, Width = min(1420,
        // 1241.6) = 1241.6 and Height = min(930, 684) = 684, while the minimums become min(840,
        // 1203.2) = 840 and min(560, 648) = 560.
        var work = SystemParameters.WorkArea;
        Width = Math.Min(1420, work.Width * .97);
        Height = Math.Min(930, work.Height * .95);
        MinWidth = Math.Min(840, work.Width * .94);
        MinHeight = Math.Min(560, work.Height * .9);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        // RegisterName in Configure needs a name scope, and a window built without XAML has none
        // until one is attached here.
        NameScope.SetNameScope(this, new NameScope());
        DockPanel root = new()
        {
            Margin = new Thickness(18)
        };
        Content = root;

        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        DockPanel titleRow = new();
        WrapPanel selectors = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(selectors, Dock.Right);
        titleRow.Children.Add(selectors);
        selectors.Children.Add(ScientificWorkflowTheme.Selector(this));
        // The language selector calls RefreshLanguage directly; changes raised elsewhere arrive
        // through UiText.LanguageChanged.
        selectors.Children.Add(new DesktopLanguageSelector(this, RefreshLanguage));
        titleRow.Children.Add(heading);
        header.Children.Add(titleRow);
        header.Children.Add(intro);

        DockPanel source = new();
        Configure(choose, "ChooseBruker2rr", ChooseFile);
        DockPanel.SetDock(choose, Dock.Left);
        source.Children.Add(choose);
        source.Children.Add(path);
        header.Children.Add(source);

        WrapPanel actions = new();
        header.Children.Add(actions);
        // Action buttons go through AddButton, so they run inside WorkAsync with busy and a
        // cancellation source set.
        AddButton(actions, inspect, "InspectBruker2rr", async () => await InspectAsync());
        AddButton(actions, load, "LoadBruker2rrRows", LoadAsync);
        AddButton(actions, calculate, "CalculateVerifiedBruker2rr", CalculateAsync);
        AddButton(actions, save, "SaveBruker2rrRevision", SaveAsync);
        AddButton(actions, exportAudit, "ExportBruker2rrPreflight", ExportAuditAsync);
        // Cancel is the only action-row button allowed while busy; its click requests cancellation
        // of the running token source, if there is one.
        Configure(cancel, "CancelBruker2rr", () => cancellation?.Cancel(), true);
        actions.Children.Add(cancel);
        header.Children.Add(state);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(tabs);
        tabs.Items.Add(auditTab);
        tabs.Items.Add(dataTab);
        tabs.Items.Add(reviewTab);
        tabs.Items.Add(resultTab);

        StackPanel audit = new();
        audit.Children.Add(issues);
        audit.Children.Add(metadata);
        auditTab.Content = Scroll(audit);

        // Three columns: the row list at 290 device-independent units in column 0 (its default), a
        // 12-unit gap, and the scrollable spectrum and matrix previews taking the remaining width.
        Grid dataGrid = new();
        dataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        dataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        dataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dataGrid.Children.Add(rows);
        StackPanel preview = new();
        preview.Children.Add(spectrum);
        preview.Children.Add(matrixPlot);
        ScrollViewer scrollPreview = Scroll(preview);
        Grid.SetColumn(scrollPreview, 2);
        dataGrid.Children.Add(scrollPreview);
        dataTab.Content = dataGrid;

        StackPanel review = new() { Margin = new Thickness(6) };
        reviewTab.Content = Scroll(review);
        Note(review,
            "La inspección no acepta referencias ni tiempos. Revise la correspondencia de filas y aporte UNA ruta de codificación: b explícitos, o gradientes de área efectiva + modelo temporal revisado. Ningún campo se toma de otra rampa.",
            "Inspection accepts neither references nor timing. Review row correspondence and supply ONE encoding route: explicit b, or effective-area gradients plus reviewed timing. No field is copied from another ramp.");
        Label(review, confirm, "Confirmo que las filas adquiridas son atenuaciones de esta muestra y este procesado", "I confirm acquired rows are attenuations from this sample and processing");
        Field(review, evidence, "Evidencia de la revisión de filas, muestra y procesado", "Row, sample and processing review evidence");
        Label(review, declareGradient, "Si ExpVar falta o es un código numérico no interpretado: declaro que se varió el gradiente (no un tiempo)", "If ExpVar is missing or an uninterpreted numeric code: I declare gradient amplitude was varied (not timing)");
        Field(review, variableEvidence, "Fuente que identifica la variable experimental (no sustituye una declaración incompatible)", "Source identifying the experimental variable (does not override a conflicting declaration)");
        // Route A takes explicit b values, optionally backed by a loaded resolution receipt; Route
        // B takes gradient unit, convention, γ and effective timing. ReadReview passes the fields
        // of both routes together to the inspection.
        StackPanel routeA = new();
        Expander explicitBox = new() { Content = routeA, IsExpanded = true };
        review.Children.Add(explicitBox);
        Translate(() => explicitBox.Header = L("Ruta A · valores b revisados (s/m²)", "Route A · reviewed b values (s/m²)"));
        Field(routeA, bValues, "Un b por fila adquirida, en orden original; NO porcentajes ni una lista de otro experimento", "One b per acquired row, in original order; NOT percentages or a list from another experiment");
        Field(routeA, encodingEvidence, "Procedencia de los b y modelo físico", "b provenance and physical model");
        Note(routeA,
            "Los b escritos no anulan contradicciones. Cargue expresamente un recibo JSON atribuido: huella de fuentes, códigos resueltos, fuentes, revisor, modelo y los mismos b. Se conservará el conflicto como resuelto, no como certificación experimental.",
            "Typed b values do not override contradictions. Explicitly load an attributed JSON receipt: source fingerprint, resolved codes, sources, reviewer, model and identical b. Conflicts remain visible as resolved, not as experimental certification.");
        WrapPanel resolutionActions = new();
        routeA.Children.Add(resolutionActions);
        Configure(loadResolution, "LoadBruker2rrEncodingResolution", LoadEncodingResolution);
        resolutionActions.Children.Add(loadResolution);
        // Clearing the receipt changes EditorKey, so RefreshState reports pending edits until the
        // user inspects again.
        Configure(clearResolution, "ClearBruker2rrEncodingResolution", () =>
        {
            encodingResolution = null;
            RefreshResolution();
            RefreshState();
        });
        resolutionActions.Children.Add(clearResolution);
        routeA.Children.Add(resolutionInfo);
        StackPanel routeB = new();
        Expander physicalBox = new() { Content = routeB };
        review.Children.Add(physicalBox);
        Translate(() => physicalBox.Header = L("Ruta B · gradientes físicos y tiempos efectivos explícitos", "Route B · physical gradients and explicit effective timing"));
        Note(routeB,
            "El difflist estándar Bruker suele expresar G/cm con el área de la forma incorporada. Gdist/Glen guardados son datos literales, no una garantía del tiempo efectivo. No se supone que Gdist sea Δ efectivo ni se vuelve a aplicar la forma.",
            "Standard Bruker difflist normally uses G/cm with waveform area included. Saved Gdist/Glen are literal facts, not a guarantee of effective timing. Gdist is not assumed to be effective Δ, and waveform area is not applied twice.");
        Field(routeB, unit, "Unidad declarada de ESTA lista", "Declared unit of THIS list");
        Field(routeB, convention, "Convención de amplitud", "Amplitude convention");
        Field(routeB, gradientEvidence, "Evidencia de unidades, calibración y convención", "Units, calibration and convention evidence");
        Field(routeB, gamma, "γ revisada · rad s⁻¹ T⁻¹", "Reviewed γ · rad s⁻¹ T⁻¹");
        Field(routeB, gammaEvidence, "Fuente de γ y núcleo", "γ and nucleus source");
        Field(routeB, duration, "Duración efectiva de gradiente · ms", "Effective gradient duration · ms");
        Field(routeB, effectiveTime, "Tiempo de codificación efectivo · ms (incluye correcciones de secuencia/anchura finita)", "Effective encoding time · ms (includes sequence/finite-width corrections)");
        Field(routeB, timingEvidence, "Modelo físico y evidencia de los tiempos efectivos", "Physical model and effective-timing evidence");
        StackPanel conditions = new();
        Expander conditionsBox = new() { Content = conditions };
        review.Children.Add(conditionsBox);
        Translate(() => conditionsBox.Header = L("Declarar condiciones ausentes · sólo con evidencia", "Declare missing conditions · evidence required"));
        Field(conditions, nucleus, "Núcleo (vacío: conservar NUC1 original)", "Nucleus (blank: keep original NUC1)");
        Field(conditions, temperature, "Temperatura K (vacío: conservar TE original)", "Temperature K (blank: keep original TE)");
        Field(conditions, conditionsEvidence, "Procedencia de condiciones declaradas", "Declared-condition provenance");

        StackPanel numeric = new();
        Expander numericBox = new() { Content = numeric, IsExpanded = true };
        review.Children.Add(numericBox);
        Translate(() => numericBox.Header = L("Receta de la revisión NUEVA · no es el mapa anterior", "NEW revision recipe · not the previous map"));
        Field(numeric, ppmMin, "ppm mínima", "Minimum ppm");
        Field(numeric, ppmMax, "ppm máxima", "Maximum ppm");
        Field(numeric, bin, "Puntos originales por bin ppm (1–128; se conserva el bin final parcial)", "Original points per ppm bin (1–128; final partial bin is retained)");
        Field(numeric, method, "Algoritmo C# compartido", "Shared C# algorithm");
        // The legacy tag selects the existing backend (SelectedBackend null); the second tag is
        // sent as the numerical backend id. Index 0 is selected again now that the list has items.
        backend.Items.Add(new ComboBoxItem { Tag = "legacy" });
        backend.Items.Add(new ComboBoxItem { Tag = "pelbetor-train-portable-projected-v5" });
        backend.SelectedIndex = 0;
        // Item contents are set inside Translate so they are retranslated on every language
        // switch.
        Translate(() =>
        {
            ((ComboBoxItem)backend.Items[0]).Content = L("Motor archivado / C# existente", "Archived / existing C# backend");
            ((ComboBoxItem)backend.Items[1]).Content = L("BETA · TRAIn portable v5 · paridad web", "BETA · portable TRAIn v5 · web parity");
        });
        Field(numeric, backend, "Backend explícito · no sustituye revisiones anteriores", "Explicit backend · does not replace earlier revisions");
        Translate(() => processingConfirmed.Content = L("He revisado el procesado firmado/fase para estas fuentes y región ppm", "I reviewed signed processing/phase for these sources and ppm region"));
        numeric.Children.Add(processingConfirmed);
        Field(numeric, processingEvidence, "Procedencia de la revisión de procesado (obligatoria en BETA)", "Processing review provenance (required in BETA)");
        Note(numeric,
            "BETA: validación de software sintética, no validación experimental. La declaración de fase no convierte un procesado rechazado en aceptado. Ruido experimental: compatibilidad desconocida.",
            "BETA: synthetic software validation, not experimental validation. A phase declaration does not accept rejected processing. Experimental noise compatibility: unknown.");
        Configure(settingsButton, "Bruker2rrSolverSettings", EditSettings);
        numeric.Children.Add(settingsButton);
        numeric.Children.Add(recipeInfo);
        Note(numeric,
            "Este espacio calcula D medida. No aplica TTMS, temperatura ni conversión a masa molecular; no se presenta como ZenteTix ni sustituye el resumen de resina. La convergencia no valida el experimento.",
            "This workspace calculates measured D. It applies no TTMS, thermal normalization or molecular-mass conversion; it is not ZenteTix and does not replace a resin summary. Convergence does not validate the experiment.");

        StackPanel results = new();
        results.Children.Add(resultScope);
        results.Children.Add(resultPlot);
        resultTab.Content = Scroll(results);

        // Any edit to an inspected input withdraws the processing declaration and reruns
        // RefreshState, which then flags the report as stale because EditorKey changed.
        foreach (TextBox field in new[] { path, evidence, bValues, encodingEvidence, gradientEvidence, gamma, gammaEvidence, duration, effectiveTime, timingEvidence, nucleus, temperature, conditionsEvidence, variableEvidence })
            field.TextChanged += (_, _) =>
            {
                processingConfirmed.IsChecked = false;
                RefreshState();
            };
        // The ppm range is not part of EditorKey, so its edits only withdraw the processing
        // declaration, which a non-legacy backend receives together with that range. Edits to bin
        // and processingEvidence leave the box checked.
        ppmMin.TextChanged += (_, _) => processingConfirmed.IsChecked = false;
        ppmMax.TextChanged += (_, _) => processingConfirmed.IsChecked = false;
        // Switching backend withdraws the declaration and updates the BETA prefix on the recipe
        // line.
        backend.SelectionChanged += (_, _) =>
        {
            processingConfirmed.IsChecked = false;
            RefreshRecipe();
        };
        confirm.Checked += (_, _) => RefreshState();
        confirm.Unchecked += (_, _) => RefreshState();
        unit.SelectionChanged += (_, _) => RefreshState();
        convention.SelectionChanged += (_, _) => RefreshState();
        declareGradient.Checked += (_, _) => RefreshState();
        declareGradient.Unchecked += (_, _) => RefreshState();
        // The train method runs on the native engine and any other algorithm on the api engine.
        // settings is replaced by the AnalysisRunner.Clone result before those two fields are
        // written.
        method.SelectionChanged += (_, _) =>
        {
            if (method.SelectedItem is not string algorithm) return;
            settings = AnalysisRunner.Clone(settings);
            settings.InversionMethod = algorithm;
            settings.InversionEngine = algorithm == "train" ? "native" : "api";
            RefreshRecipe();
        };
        // Selection changes redraw the selected row's spectrum; ShowRow returns early while no
        // matrix is loaded.
        rows.SelectionChanged += (_, _) => ShowRow();
        // UiText.LanguageChanged is a static event, so the handler is removed on Closed; otherwise
        // the event would keep a reference to this window.
        UiText.LanguageChanged += ChangedLanguage;
        // Closing while busy is refused and the running work is asked to cancel. The window stays
        // open, so the user closes it again once WorkAsync has finished.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            cancellation?.Cancel();
            SetStatus("Cancelando antes de cerrar…", "Cancelling before closing…");
        };
        Closed += (_, _) => UiText.LanguageChanged -= ChangedLanguage;
        // Setting the path raises TextChanged, which already runs RefreshState before the texts
        // below are filled.
        if (initial2rrPath is not null)
            path.Text = initial2rrPath;
        RefreshLanguage();
    }

    /// <summary>
    /// L picks Spanish only for the es code and English for every other code; English, used for
    /// issue messages and saved reports, is true only for en.
    /// </summary>
    private bool English => UiText.Language == "en";
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Shared TextBlock factory: wrapping text at the given size, semibold when bold is set, with a
    /// 4/8 vertical margin.
    /// </summary>
    private static TextBlock Text(double size = 13, bool bold = false) => new()
    {
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 8)
    };

    private static ScrollViewer Scroll(UIElement content)
        => new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

    /// <summary>
    /// Registers the setter for replay in RefreshLanguage and applies it once now, so controls have
    /// text before the first language refresh.
    /// </summary>
    private void Translate(Action action)
    {
        translations.Add(action);
        action();
    }

    private void Note(Panel panel, string es, string en)
    {
        var label = Text();
        panel.Children.Add(label);
        Translate(() => label.Text = L(es, en));
    }

    /// <summary>
    /// Puts a translated caption above the control and gives the control the form's common minimum
    /// height and bottom spacing.
    /// </summary>
    private void Field(Panel panel, Control field, string es, string en)
    {
        Note(panel, es, en);
        field.MinHeight = 32;
        field.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(field);
    }

    /// <summary>
    /// Uses the check box's own content as its translated caption instead of a separate label.
    /// </summary>
    private void Label(Panel panel, CheckBox field, string es, string en)
    {
        panel.Children.Add(field);
        Translate(() => field.Content = L(es, en));
    }

    /// <summary>
    /// Clicks are ignored while busy unless allowDuringWork is set. Exceptions thrown synchronously
    /// by the action appear in the status line instead of escaping the event handler. The button is
    /// also registered under its name in the window's name scope.
    /// </summary>
    private void Configure(Button button, string name, Action action, bool allowDuringWork = false)
    {
        button.Name = name;
        button.Padding = new Thickness(12, 8, 12, 8);
        button.Margin = new Thickness(0, 4, 8, 7);
        button.MinHeight = 34;
        button.Click += (_, _) =>
        {
            try
            {
                if (!busy || allowDuringWork) action();
            }
            catch (Exception error)
            {
                SetStatusError(error);
            }
        };
        RegisterName(name, button);
    }

    /// <summary>
    /// The task from WorkAsync is discarded; WorkAsync catches every exception itself, so failures
    /// reach the status line instead of being lost.
    /// </summary>
    private void AddButton(Panel parent, Button button, string name, Func<Task> action)
    {
        Configure(button, name, () => _ = WorkAsync(action));
        parent.Children.Add(button);
    }

    /// <summary>
    /// The event may be raised off the UI thread. The refresh runs directly when already on the
    /// dispatcher thread and is queued there otherwise.
    /// </summary>
    private void ChangedLanguage(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) RefreshLanguage();
        else Dispatcher.BeginInvoke(RefreshLanguage);
    }

    /// <summary>
    /// Order matters: fixed texts come first, then every registered translation. The grid columns
    /// are then rebuilt because their headers are plain strings. Finally every derived view is
    /// redrawn from the current report, matrix, revision and status, so nothing keeps the old
    /// language.
    /// </summary>
    private void RefreshLanguage()
    {
        Title = product + L(" · DOSY 2rr · comprobación de entrada", " · DOSY 2rr · input firewall");
        heading.Text = L(
            "DOSY 2rr · leer, comprobar y calcular",
            "DOSY 2rr · read, verify and calculate");
        intro.Text = L(
            "Flujo independiente: no reemplaza el proyecto abierto ni modifica originales o resultados anteriores. Separa legibilidad, correspondencia de filas y codificación física.",
            "Detached workflow: never replaces the open project or modifies originals or earlier results. Readability, row correspondence and physical encoding are separate gates.");
        choose.Content = L("Elegir archivo 2rr…", "Choose 2rr file…");
        inspect.Content = L("1 · Comprobar entrada", "1 · Inspect inputs");
        load.Content = L("2 · Leer espectros", "2 · Read spectra");
        calculate.Content = L("3 · Calcular revisión nueva", "3 · Calculate new revision");
        save.Content = L("Guardar revisión e informe…", "Save revision and report…");
        exportAudit.Content = L("Exportar diagnóstico…", "Export preflight…");
        cancel.Content = L("Cancelar", "Cancel");
        settingsButton.Content = L("Límites D y parámetros del algoritmo…", "D limits and algorithm parameters…");
        loadResolution.Content = L("Cargar resolución b vinculada a fuentes…", "Load source-bound b resolution…");
        clearResolution.Content = L("Retirar resolución", "Remove resolution");
        RefreshResolution();
        save.ToolTip = L("Guarda la revisión ya calculada y su recibo fijado, no los campos pendientes del editor.", "Saves the already calculated revision and its frozen receipt, not pending editor fields.");
        auditTab.Header = L("Diagnóstico y parámetros", "Preflight and parameters");
        dataTab.Header = L("Filas, espectros y gradientes", "Rows, spectra and gradients");
        reviewTab.Header = L("Revisión de la codificación", "Encoding review");
        resultTab.Header = L("Revisión calculada", "Calculated revision");
        foreach (Action action in translations) action();
        // Columns bind to the Row record properties by name; the gradient header stays
        // untranslated.
        rows.Columns.Clear();
        rows.Columns.Add(new DataGridTextColumn { Header = L("Fila", "Row"), Binding = new Binding(nameof(Row.Number)), Width = 48 });
        rows.Columns.Add(new DataGridTextColumn { Header = L("Tipo", "Role"), Binding = new Binding(nameof(Row.Role)), Width = 120 });
        rows.Columns.Add(new DataGridTextColumn { Header = "g · original", Binding = new Binding(nameof(Row.Gradient)), Width = 100 });
        RefreshReport();
        RefreshRecipe();
        RefreshState();
        RefreshRows();
        ShowMatrix();
        ShowRow();
        ShowResult();
        RenderStatus();
    }

    /// <summary>
    /// Stores both language versions and the detail, then redraws; the detail is shown verbatim
    /// after the localized text.
    /// </summary>
    private void SetStatus(string es, string en, string detail = "")
    {
        statusEs = es;
        statusEn = en;
        statusDetail = detail;
        RenderStatus();
    }

    /// <summary>
    /// Any value other than Known, Coherent or Conflict is labelled Unknown.
    /// </summary>
    private static string EvidenceStateLabel(BrukerEncodingEvidenceState value) => value switch
    {
        BrukerEncodingEvidenceState.Known => L("Conocida", "Known"),
        BrukerEncodingEvidenceState.Coherent => L("Coherente", "Coherent"),
        BrukerEncodingEvidenceState.Conflict => L("Contradicción", "Conflict"),
        _ => L("Desconocida", "Unknown")
    };

    /// <summary>
    /// Builds a one-line heading from the severity (anything but Warning or Error shows as
    /// Information), the scope (Read only for InputReadability, Calculate otherwise), the issue
    /// code and a resolved marker. For example, an unresolved error in the reading scope gives
    /// Error · Read · followed by the code.
    /// </summary>
    private static string IssueHeading(Bruker2DIssue issue)
    {
        string severity = issue.Severity switch
        {
            Bruker2DIssueSeverity.Warning => L("Advertencia", "Warning"),
            Bruker2DIssueSeverity.Error => L("Error", "Error"),
            _ => L("Información", "Information")
        };
        string scope = issue.Scope == Bruker2DIssueScope.InputReadability
            ? L("Lectura", "Read")
            : L("Cálculo", "Calculate");
        return severity + " · " + scope + " · " + issue.Code +
               (issue.Resolved ? L(" · RESUELTA: resolución humana documentada", " · RESOLVED: documented human resolution") : "");
    }

    /// <summary>
    /// The exception message is appended untranslated as the status detail.
    /// </summary>
    private void SetStatusError(Exception error)
        => SetStatus("Error (mensaje original): ", "Error (original message): ", error.Message);

    private void RenderStatus() => status.Text = L(statusEs, statusEn) + statusDetail;

    /// <summary>
    /// Rebuilds the row list from the matrix and keeps the selection by row number when possible.
    /// </summary>
    private void RefreshRows()
    {
        if (matrix is null)
        {
            rows.ItemsSource = null;
            return;
        }
        // SelectedIndex is −1 when nothing is selected, so Math.Max turns that into row 0.
        int selected = rows.SelectedItem is Row current ? current.Number - 1 : Math.Max(0, rows.SelectedIndex);
        Bruker2DMetadata metadata = matrix.Metadata;
        // Example: a 16-row matrix with AcquiredRows 12 and 12 original gradients gives rows 1–12
        // as acquired with their gradient, and rows 13–16 as padding showing —. A null
        // AcquiredRows marks every row as padding.
        rows.ItemsSource = Enumerable.Range(0, matrix.Intensities.GetLength(0)).Select(i => new Row(
            i + 1,
            i < (metadata.AcquiredRows ?? 0) ? L("Adquirida", "Acquired") : L("Relleno/no asignada", "Padding/unmapped"),
            i < metadata.OriginalGradientValues.Count
                ? metadata.OriginalGradientValues[i].ToString("G8", UiText.Culture)
                : "—")).ToArray();
        // Clamps the kept selection to the new row count, so a selection beyond the end lands on
        // the last row.
        rows.SelectedIndex = Math.Min(selected, matrix.Intensities.GetLength(0) - 1);
    }

    /// <summary>
    /// Plots the whole signed matrix with 1-based row numbers as the second axis; nothing happens
    /// until LoadAsync has set matrix.
    /// </summary>
    private void ShowMatrix()
    {
        BrukerProcessed2D? current = matrix;
        if (current is null) return;
        matrixPlot.Set(current.Ppm, Enumerable.Range(1, current.Intensities.GetLength(0)).Select(i => (double)i).ToArray(),
            current.Intensities, false,
            L("Matriz 2rr original firmada · filas procesadas; relleno no usado para ajustar", "Original signed 2rr matrix · processed rows; padding never used for fitting"));
    }

    /// <summary>
    /// Summarises the recipe. With the default settings and the legacy backend it reads native /
    /// train · D=0.01 … 10 ×10⁻⁹ m²/s · 256 bins · 1000 iterations, with the decimal separator
    /// following UiText.Culture. A non-legacy backend adds a BETA portable v5 prefix.
    /// </summary>
    private void RefreshRecipe()
    {
        recipeInfo.Text = (SelectedBackend is null ? "" : "BETA portable v5 · ") +
            settings.InversionEngine + " / " + settings.InversionMethod +
            " · D=" + settings.MinimumDiffusion.ToString("G6", UiText.Culture) + " … " +
            settings.MaximumDiffusion.ToString("G6", UiText.Culture) + " ×10⁻⁹ m²/s · " +
            settings.GridSize + " bins · " + settings.MaxIterations + L(" iteraciones", " iterations");
    }

    /// <summary>
    /// Runs the settings dialog modally. A result with more than 512 grid bins is refused with an
    /// exception that Configure shows in the status line, and settings stays unchanged.
    /// </summary>
    private void EditSettings()
    {
        var editor = new DiffusionGridSettingsWindow(this, settings);
        if (editor.ShowDialog() == true && editor.Result is { } next)
        {
            if (next.GridSize > 512)
                throw new InvalidOperationException(L("2rr: límite de recursos 512 bins D; no se cambia automáticamente.", "2rr resource limit: 512 D bins; no automatic substitution."));
            settings = next;
            RefreshRecipe();
        }
    }

    /// <summary>
    /// Serialises every input the inspection depends on into one JSON string, so two snapshots
    /// match exactly when these fields and the receipt serialise the same. The ppm range, bin size,
    /// solver settings and backend are left out, so they can change without invalidating an
    /// inspection.
    /// </summary>
    private string EditorKey()
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            Path = path.Text,
            Confirmation = confirm.IsChecked,
            Evidence = evidence.Text,
            Values = bValues.Text,
            EncodingEvidence = encodingEvidence.Text,
            Unit = unit.SelectedItem,
            Convention = convention.SelectedItem,
            GradientEvidence = gradientEvidence.Text,
            Gamma = gamma.Text,
            GammaEvidence = gammaEvidence.Text,
            Duration = duration.Text,
            EffectiveTime = effectiveTime.Text,
            TimingEvidence = timingEvidence.Text,
            Nucleus = nucleus.Text,
            Temperature = temperature.Text,
            ConditionsEvidence = conditionsEvidence.Text,
            DeclareGradient = declareGradient.IsChecked,
            VariableEvidence = variableEvidence.Text,
            Resolution = encodingResolution
        });

    /// <summary>
    /// Null for the legacy item or when nothing is selected; otherwise the item's tag.
    /// </summary>
    private string? SelectedBackend => backend.SelectedItem is ComboBoxItem { Tag: string id } && id != "legacy" ? id : null;

    /// <summary>
    /// Extends EditorKey with the calculation recipe; CalculateAsync takes it before the run and
    /// compares it afterwards, discarding a result computed from an outdated recipe.
    /// </summary>
    private string CalculationEditorKey()
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            Input = EditorKey(),
            ppmMin = ppmMin.Text,
            ppmMax = ppmMax.Text,
            bin = bin.Text,
            Settings = settings,
            Backend = SelectedBackend,
            Processing = processingConfirmed.IsChecked,
            ProcessingEvidence = processingEvidence.Text
        });

    /// <summary>
    /// A loaded receipt is shown as awaiting verification because only the next inspection
    /// evaluates it; the text lists reviewer, model and source fingerprint.
    /// </summary>
    private void RefreshResolution()
        => resolutionInfo.Text = encodingResolution is null
            ? L("Sin resolución cargada.", "No resolution loaded.")
            : L("Resolución pendiente de comprobar: ", "Resolution awaiting verification: ") +
              encodingResolution.Reviewer + " · " + encodingResolution.Model + "\n" +
              encodingResolution.SourceFingerprint;

    /// <summary>
    /// Loads a receipt synchronously on the UI thread. The size is capped at 4 MiB (4,194,304
    /// bytes), null JSON is rejected, and the b list must exist, hold at most 4096 values and
    /// contain only finite numbers. Accepted values are written back into the route A fields, which
    /// makes the form differ from the inspected one.
    /// </summary>
    private void LoadEncodingResolution()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Bruker encoding resolution JSON|*.json",
            CheckFileExists = true,
            Title = L("Recibo de resolución para las fuentes exactas", "Resolution receipt for the exact sources")
        };
        if (dialog.ShowDialog(this) != true) return;
        using FileStream stream = new(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 4L * 1024L * 1024L)
            throw new InvalidDataException(L("Recibo demasiado grande.", "Resolution receipt too large."));
        Bruker2DEncodingResolution next = System.Text.Json.JsonSerializer.Deserialize<Bruker2DEncodingResolution>(stream,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidDataException(L("Recibo JSON vacío.", "Empty JSON receipt."));
        if (next.BValuesSi is null || next.BValuesSi.Count > 4096 || next.BValuesSi.Any(x => !double.IsFinite(x)))
            throw new InvalidDataException(L("Lista b del recibo no válida.", "Invalid receipt b list."));
        encodingResolution = next;
        // G17 with invariant culture, one value per line, round-trips through the invariant
        // parsing and newline splitting in ReadReview. These text changes also fire TextChanged,
        // which withdraws the processing declaration.
        bValues.Text = string.Join("\n", next.BValuesSi.Select(x => x.ToString("G17", CultureInfo.InvariantCulture)));
        encodingEvidence.Text = next.Model + " · " + next.Evidence;
        RefreshResolution();
        RefreshState();
        SetStatus("Recibo cargado, NO aceptado todavía: repita Comprobar entrada.", "Receipt loaded, NOT accepted yet: repeat Inspect inputs.");
    }

    /// <summary>
    /// Recomputes the state line and control availability. Load needs a current report that can be
    /// read, and calculate a current report that can be calculated. Save needs only a revision, and
    /// export only a report.
    /// </summary>
    private void RefreshState()
    {
        // current is false when no report exists or when any field in EditorKey changed since
        // inspection.
        bool current = report is not null && inspectedKey == EditorKey();
        state.Text = report is null
            ? L("Sin entrada comprobada. No se interpreta ni calcula una matriz por conjetura.", "No checked input. Matrix interpretation and calculation cannot be guessed.")
            : !current
                ? L("Edición pendiente: repita «Comprobar entrada». La revisión calculada anterior conserva su propio recibo.", "Pending edits: repeat Inspect inputs. The previous calculated revision retains its own receipt.")
                : L("Lectura: ", "Read: ") + (report.CanRead ? L("disponible", "available") : L("BLOQUEADA", "BLOCKED")) +
                  " · " + L("Cálculo: ", "Calculate: ") + (report.CanCalculate ? L("disponible tras comprobación", "available after verification") : L("BLOQUEADO; revise los motivos", "BLOCKED; review findings"));
        choose.IsEnabled = inspect.IsEnabled = !busy;
        load.IsEnabled = !busy && current && report?.CanRead == true;
        calculate.IsEnabled = !busy && current && report?.CanCalculate == true;
        save.IsEnabled = !busy && revision is not null;
        exportAudit.IsEnabled = !busy && report is not null;
        cancel.IsEnabled = busy;
        // While busy, the recipe controls are disabled or read-only, so the recipe cannot be
        // edited mid-run. Review fields stay editable, and RequireCurrent catches stale edits
        // afterwards.
        backend.IsEnabled = processingConfirmed.IsEnabled = settingsButton.IsEnabled = method.IsEnabled = !busy;
        processingEvidence.IsReadOnly = busy;
        ppmMin.IsReadOnly = ppmMax.IsReadOnly = bin.IsReadOnly = busy;
    }

    /// <summary>
    /// Runs one action at a time; a second call while busy returns at once. A fresh token source is
    /// created for each run and disposed in finally, and RefreshState runs before and after so the
    /// buttons reflect the busy flag.
    /// </summary>
    private async Task WorkAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        cancellation = new CancellationTokenSource();
        RefreshState();
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message instead of the exception text.
            SetStatus("Cancelado; originales y revisiones previas conservados.", "Cancelled; originals and earlier revisions retained.");
        }
        catch (Exception error)
        {
            SetStatusError(error);
        }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            busy = false;
            RefreshState();
        }
    }

    /// <summary>
    /// The filter pattern is the bare name 2rr, so the dialog lists only files with exactly that
    /// name. Choosing one sets path and, through TextChanged, marks any inspection stale.
    /// </summary>
    private void ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Bruker processed real 2D|2rr",
            CheckFileExists = true,
            Title = L("Seleccione el 2rr exacto de pdata/N", "Choose the exact pdata/N 2rr")
        };
        if (dialog.ShowDialog(this) == true)
            path.Text = dialog.FileName;
    }

    /// <summary>
    /// Maps experiment/pdata/N/2rr to the experiment folder and N; for example,
    /// /data/sample/10/pdata/1/2rr resolves to (/data/sample/10, 1). The path is rejected if the
    /// file is not named 2rr, there are fewer than three parent folders, the grandparent is not
    /// named pdata, or N is not a positive integer.
    /// </summary>
    private static (string ExperimentDirectory, int ProcessNumber) Resolve(string file)
    {
        string full = Path.GetFullPath(file);
        DirectoryInfo? process = Directory.GetParent(full);
        DirectoryInfo? pdata = process?.Parent;
        DirectoryInfo? experiment = pdata?.Parent;
        if (!Path.GetFileName(full).Equals("2rr", StringComparison.OrdinalIgnoreCase) ||
            process is null || pdata is null || experiment is null ||
            !pdata.Name.Equals("pdata", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(process.Name, out int number) || number <= 0)
            throw new InvalidDataException("Seleccione la ruta exacta experimento/pdata/N/2rr. / Choose an exact experiment/pdata/N/2rr path.");
        return (experiment.FullName, number);
    }

    /// <summary>
    /// Blank text means not given and returns null. A comma is read as the decimal point and
    /// parsing is invariant, so 2,5 with factor 0.001 yields 0.0025. Text that does not parse, NaN
    /// and infinity throw.
    /// </summary>
    private static double? Number(TextBox field, double factor = 1)
    {
        if (string.IsNullOrWhiteSpace(field.Text)) return null;
        if (!double.TryParse(field.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
            throw new InvalidDataException("Número no finito o formato inválido / Invalid or nonfinite number: " + field.Text);
        return value * factor;
    }

    /// <summary>
    /// Turns the form into the review passed to inspection; the timing fields, entered in ms,
    /// become seconds through the 0.001 factor.
    /// </summary>
    private Bruker2DReview ReadReview()
    {
        double[]? b = null;
        // b values are split on line breaks, semicolons and tabs, then parsed invariantly;
        // 1e9;2.5e9 gives two values. Unlike Number, a comma is not read as a decimal point, so
        // 2,5 fails to parse and throws. Whitespace-only text sends no list.
        if (!string.IsNullOrWhiteSpace(bValues.Text))
            b = bValues.Text.Split(new[] { '\r', '\n', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t =>
                {
                    if (!double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
                        throw new InvalidDataException("b: un número finito por línea, punto decimal, en s/m². / One finite b per line, decimal point, s/m².");
                    return v;
                }).ToArray();
        return new Bruker2DReview
        {
            ConfirmedAttenuationRows = confirm.IsChecked == true,
            Evidence = evidence.Text,
            ExplicitBValuesSi = b,
            EncodingEvidence = encodingEvidence.Text,
            GradientUnit = unit.SelectedItem is BrukerGradientUnit u ? u : default,
            GradientConvention = convention.SelectedItem is BrukerGradientConvention v ? v : default,
            GradientEvidence = gradientEvidence.Text,
            GammaRadiansPerSecondTesla = Number(gamma),
            GammaEvidence = gammaEvidence.Text,
            EffectiveGradientDurationSeconds = Number(duration, .001),
            EffectiveEncodingTimeSeconds = Number(effectiveTime, .001),
            TimingEvidence = timingEvidence.Text,
            Nucleus = nucleus.Text.Trim(),
            TemperatureKelvin = Number(temperature),
            ConditionsEvidence = conditionsEvidence.Text,
            ExperimentalVariable = declareGradient.IsChecked == true ? "Gradient" : "",
            ExperimentalVariableEvidence = variableEvidence.Text,
            EncodingResolution = encodingResolution
        };
    }

    /// <summary>
    /// Path and review are parsed before any background work, so their errors surface at once; the
    /// inspection itself runs on the thread pool with the run's token.
    /// </summary>
    public async Task InspectAsync()
    {
        var input = Resolve(path.Text);
        Bruker2DReview review = ReadReview();
        // The key is taken before the await and compared after it, so edits made during the
        // inspection discard its report instead of pairing it with a different form.
        string key = EditorKey();
        CancellationToken token = cancellation?.Token ?? CancellationToken.None;
        Bruker2DPreflightReport inspected = await Task.Run(() =>
            new Bruker2DPreflightService().Inspect(input.ExperimentDirectory, input.ProcessNumber, review, token), token);
        if (key != EditorKey())
            throw new InvalidOperationException(L("La edición cambió durante la comprobación; repítala.", "The editor changed during inspection; inspect again."));
        report = inspected;
        inspectedKey = key;
        // A new report invalidates the loaded matrix, the row list, both previews and the
        // processing declaration; the previous revision is left as it was.
        matrix = null;
        processingConfirmed.IsChecked = false;
        rows.ItemsSource = null;
        spectrum.Clear();
        matrixPlot.Clear();
        RefreshReport();
        RefreshState();
        SetStatus("Comprobación finalizada. No se ha calculado ni aceptado ningún resultado.", "Inspection complete. No result was calculated or accepted.");
        tabs.SelectedItem = auditTab;
    }

    /// <summary>
    /// Throws unless a report exists and the form still matches the snapshot taken at inspection.
    /// </summary>
    private void RequireCurrent()
    {
        if (report is null || inspectedKey != EditorKey())
            throw new InvalidOperationException(L("Repita primero la comprobación de entrada.", "Repeat input inspection first."));
    }

    /// <summary>
    /// RequireCurrent runs both before and after the background load, so a matrix read for a report
    /// that was invalidated by edits in the meantime is dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        RequireCurrent();
        Bruker2DPreflightReport source = report!;
        CancellationToken token = cancellation?.Token ?? CancellationToken.None;
        BrukerProcessed2D loaded = await Task.Run(() =>
            new Bruker2DPreflightService().Load(source, token), token);
        RequireCurrent();
        matrix = loaded;
        // The ppm fields are reset to the full range of the loaded axis with round-trip invariant
        // formatting; their TextChanged also withdraws the processing declaration.
        ppmMin.Text = loaded.Ppm.Min().ToString("G17", CultureInfo.InvariantCulture);
        ppmMax.Text = loaded.Ppm.Max().ToString("G17", CultureInfo.InvariantCulture);
        RefreshRows();
        ShowMatrix();
        tabs.SelectedItem = dataTab;
        SetStatus("Lectura completada; signo y escala NC_proc conservados.", "Read complete; signs and NC_proc scale retained.");
    }

    /// <summary>
    /// Copies the selected row out of the 2D intensity array (index Number − 1) and plots it signed
    /// against the ppm axis.
    /// </summary>
    private void ShowRow()
    {
        if (matrix is null || rows.SelectedItem is not Row row) return;
        int index = row.Number - 1;
        double[] values = Enumerable.Range(0, matrix.Ppm.Length).Select(j => matrix.Intensities[index, j]).ToArray();
        spectrum.Set(matrix.Ppm, new[] { new ProjectionComponentCurve.Series(
            L("Fila ", "Row ") + row.Number, values, Colors.RoyalBlue, false) },
            "ppm", L("Espectro de la fila seleccionada · amplitud original", "Selected-row spectrum · original amplitude"), signed: true);
    }

    /// <summary>
    /// Builds analysis options from the current report and recipe, runs the calculation on the
    /// thread pool, and keeps the result only if the inspection is still current and the recipe key
    /// is unchanged.
    /// </summary>
    private async Task CalculateAsync()
    {
        RequireCurrent();
        Bruker2DPreflightReport source = report!;
        CancellationToken token = cancellation?.Token ?? CancellationToken.None;
        string calculationKey = CalculationEditorKey();
        // A blank ppm field becomes NaN and is passed to the options as is.
        double minimum = Number(ppmMin) ?? double.NaN;
        double maximum = Number(ppmMax) ?? double.NaN;
        // The processing declaration is built only for a non-legacy backend. It binds the checkbox
        // state, the report's receipt fingerprint, the ppm range and the evidence text.
        Bruker2DAnalysisOptions options = new()
        {
            MinimumPpm = minimum,
            MaximumPpm = maximum,
            SpectralBinPoints = int.Parse(bin.Text, CultureInfo.InvariantCulture),
            Inversion = AnalysisRunner.Clone(settings),
            NumericalBackend = SelectedBackend,
            ProcessingReview = SelectedBackend is null ? null : new Bruker2DProcessingDeclaration(
                processingConfirmed.IsChecked == true,
                source.Receipt.Fingerprint,
                minimum,
                maximum,
                processingEvidence.Text)
        };
        // The Progress instance is created inside Task.Run, where no synchronization context is
        // captured, so its callbacks run off the UI thread; Dispatcher.Invoke moves each status
        // update onto it.
        Bruker2DAnalysisRevision calculated = await Task.Run(() =>
            Bruker2DAnalysisService.Calculate(source, options,
                new Progress<string>(s => Dispatcher.Invoke(() => SetStatus("Cálculo en curso: ", "Calculation in progress: ", s))), token), token);
        RequireCurrent();
        // A recipe edit during the run throws here, leaving revision at its previous value.
        if (calculationKey != CalculationEditorKey())
            throw new InvalidOperationException(L("La receta cambió durante el cálculo; no se incorpora el resultado a la edición actual. La revisión anterior se conserva.", "The recipe changed during calculation; the result is not attached to the current editor. The previous revision is retained."));
        revision = calculated;
        ShowResult();
        tabs.SelectedItem = resultTab;
        SetStatus("Revisión nueva calculada; revise convergencia, bordes y residuos antes de interpretar.", "New revision calculated; review convergence, boundaries and residuals before interpretation.");
    }

    /// <summary>
    /// Shows either a placeholder or the revision summary and the D-versus-ppm map. In the counts,
    /// NumericalConvergence false means unconverged and null means no signal, and a column with
    /// either edge flag counts once as an edge finding.
    /// </summary>
    private void ShowResult()
    {
        if (revision is null)
        {
            resultScope.Text = L("Sin revisión calculada. Un diagnóstico de entrada no es un resultado científico.", "No calculated revision. Input diagnostics are not scientific results.");
            return;
        }
        Bruker2DAnalysisRevision current = revision;
        // The D range is read from the first and last MeasuredD entries.
        resultScope.Text = L("RESULTADO · revisión ", "RESULT · revision ") + current.RevisionId + "\n" +
            current.Metadata.ExperimentDirectory + " · pdata/" + current.Metadata.ProcessNumber + "\n" +
            L("Recibo usado: ", "Applied receipt: ") + current.Source.Fingerprint + "\n" +
            current.Method + " · D=" + current.MeasuredD[0].ToString("G6", UiText.Culture) + " … " +
            current.MeasuredD[^1].ToString("G6", UiText.Culture) + " ×10⁻⁹ m²/s\n" +
            L("D medida sin TTMS ni corrección térmica. Columnas no convergidas: ", "Measured D without TTMS or thermal correction. Unconverged columns: ") +
            current.Columns.Count(c => c.NumericalConvergence == false) +
            L("; sin señal/D no identificable: ", "; no signal/D unidentified: ") +
            current.Columns.Count(c => c.NumericalConvergence is null) +
            L("; bordes a revisar: ", "; edge findings: ") + current.Columns.Count(c => c.LowerEdgeRequiresReview || c.UpperEdgeRequiresReview);
        if (current.NumericalContract is not null)
            resultScope.Text += "\n" + L("BETA portable v5 · sólo QA sintética de software. Suelo de residuo del modelo/malla; compatibilidad con ruido experimental desconocida. Declaración de procesado ≠ validación independiente.", "Portable v5 BETA · synthetic software QA only. Model/grid residual floor; experimental noise compatibility unknown. Processing declaration ≠ independent validation.");
        // Transposes the per-column distributions into rows of D and columns of ppm. For example,
        // 256 D values and 40 columns give a 256×40 array in which display[i, c] is column c's
        // weight at MeasuredD[i].
        double[,] display = new double[current.MeasuredD.Length, current.Columns.Length];
        for (int c = 0; c < current.Columns.Length; c++)
            for (int i = 0; i < current.MeasuredD.Length; i++)
                display[i, c] = current.Columns[c].Distribution[i];
        resultPlot.Set(current.Columns.Select(c => c.Ppm).ToArray(), current.MeasuredD, display, true,
            L("DOSY · D medida · no ZenteTix", "DOSY · measured D · not ZenteTix"));
    }

    /// <summary>
    /// Rebuilds the issue list and metadata text from the report; with no report, both are emptied.
    /// </summary>
    private void RefreshReport()
    {
        issues.Children.Clear();
        if (report is null)
        {
            metadata.Text = "";
            return;
        }
        foreach (Bruker2DIssue issue in report.Issues)
        {
            StackPanel row = new();
            TextBlock heading = Text(14, true);
            heading.Text = IssueHeading(issue);
            row.Children.Add(heading);
            TextBlock text = Text();
            text.Text = issue.Message(English) +
                "\n" + issue.Path + (issue.Resolved
                    ? "\n" + L("Resolución atribuida: ", "Attributed resolution: ") + issue.ResolutionEvidence
                    : "");
            row.Children.Add(text);
            // Unresolved errors get a dark orange stripe and everything else teal; the background
            // uses the PanelBrush resource when one is found, otherwise none.
            issues.Children.Add(new Border
            {
                Child = row,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 9),
                BorderThickness = new Thickness(4, 0, 0, 0),
                BorderBrush = issue.Severity == Bruker2DIssueSeverity.Error && !issue.Resolved ? Brushes.DarkOrange : Brushes.Teal,
                Background = TryFindResource("PanelBrush") as Brush
            });
        }
        // Metadata summary followed by every literal parameter sorted by key, one key = value per
        // line.
        Bruker2DMetadata m = report.Metadata;
        metadata.Text = L("Parámetros, declaraciones y procedencia (literales originales debajo)", "Parameters, declarations and provenance (original literals below)") + "\n" +
            m.ExperimentDirectory + " · pdata/" + m.ProcessNumber + "\n" +
            report.DataKind + "\nSI=" + m.Columns + " × " + m.ProcessedRows + " · XDIM=" + m.SubmatrixColumns + " × " + m.SubmatrixRows + " · DTYPP=" + m.DataType + " · BYTORDP=" + m.ByteOrder + " · NC_proc=" + m.NcProc +
            "\n" + L("Filas adquiridas / relleno: ", "Acquired / padding rows: ") + m.AcquiredRows + " / " + m.PaddingRows +
            "\nPULPROG=" + m.PulseProgram + " · NUC1=" + m.Nucleus + " · TE=" + m.TemperatureKelvin + " K · " + m.Solvent +
            "\n" + L("Índice activo por instrucciones: gp", "Active index from instructions: gp") + m.EncodingCoherence.ActiveGradientIndex +
            " · GPNAM=" + m.GradientShape + " · GPZ=" + m.EncodingCoherence.GradientZPercent + " % · " + L("multiplicador=", "multiplier=") + m.EncodingCoherence.PulseAmplitudeMultiplier +
            "\n" + L("Forma guardada: ", "Saved shape: ") + EvidenceStateLabel(m.EncodingCoherence.ShapeState) + " · " +
            L("coherencia de archivos: ", "file coherence: ") + EvidenceStateLabel(m.EncodingCoherence.ConsistencyState) +
            " · H=" + m.EncodingCoherence.DeclaredShapeIntegral + " · " + L("media muestras=", "sample mean=") + m.EncodingCoherence.SampleShapeIntegral +
            "\nUUID 2rr=" + m.EncodingCoherence.ProcessedAcquisitionUuid + " · UUID " + L("actual=", "current=") + m.EncodingCoherence.CurrentAcquisitionUuid +
            "\nExpVar=" + m.ExpVar + " · Xlist=" + m.GradientListPath + " · n=" + m.OriginalGradientValues.Count +
            "\n" + L("Convención de archivo: ", "File convention: ") + m.GradientListConvention + " · " + L("declaración para calcular: ", "declaration for calculation: ") + report.Receipt.Review.GradientUnit + " / " + report.Receipt.Review.GradientConvention +
            "\ndosy Gamma=" + m.SavedGammaHzPerGauss + " Hz/G · Glen=" + m.SavedGradientLengthMilliseconds + " ms · Gdist=" + m.SavedGradientDistanceMilliseconds + " ms" +
            "\n" + L("Huella sólo de fuentes: ", "Source-only fingerprint: ") + m.SourceFingerprint +
            "\n" + L("Recibo: ", "Receipt: ") + report.Receipt.Fingerprint + "\n\n" +
            string.Join("\n", m.LiteralParameters.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value));
    }

    /// <summary>
    /// Hands the calculated revision to SaveNewAsync with a chosen parent folder and reports the
    /// path it returns; pending form fields are not part of what is saved.
    /// </summary>
    private async Task SaveAsync()
    {
        if (revision is null) return;
        var dialog = new OpenFolderDialog
        {
            Title = L("Carpeta contenedora para una revisión NUEVA", "Parent folder for a NEW revision")
        };
        if (dialog.ShowDialog(this) != true) return;
        string saved = await Bruker2DAnalysisService.SaveNewAsync(revision, dialog.FolderName, English,
            cancellation?.Token ?? CancellationToken.None);
        SetStatus("Revisión e informe guardados: ", "Revision and report saved: ", saved);
    }

    /// <summary>
    /// Writes selected report parts as JSON. FileMode.CreateNew never overwrites: if the chosen
    /// file exists, even after the overwrite prompt, opening it throws and WorkAsync shows the
    /// error.
    /// </summary>
    private async Task ExportAuditAsync()
    {
        if (report is null) return;
        // The suggested name carries the local time in yyyyMMdd_HHmmss form.
        var dialog = new SaveFileDialog
        {
            Filter = "JSON|*.json",
            FileName = "Bruker2rr_preflight_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        await using var stream = new FileStream(dialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, new
        {
            report.Metadata,
            report.DataKind,
            report.Issues,
            report.Receipt,
            report.BValuesSi,
            report.CanRead,
            report.CanCalculate
        }, JsonDefaults.Options, cancellation?.Token ?? CancellationToken.None);
        SetStatus("Diagnóstico exportado; no es un cálculo: ", "Preflight exported; not a calculation: ", dialog.FileName);
    }

    /// <summary>
    /// Number is 1-based and maps back to matrix row Number − 1; Role and Gradient are display
    /// strings.
    /// </summary>
    private sealed record Row(int Number, string Role, string Gradient);
}
