/*
 * Runs and reviews an experimental B23 neural DOSY inference (DREAM or DRECT) in a WPF window.
 * Inputs are snapshotted and validated once in the constructor. The user prepares one input or all
 * of them, runs inference through NeuralDosyDirectService, can derive a physical refinement from a
 * chosen revision, and can save, reopen or export the results as a PNG. Every new or loaded
 * revision goes through Add, which keeps the revisions list and the outputs ListBox in step. The
 * selection then drives the map plot, the signed-point table and the diagnostics text. The single
 * cancellation field also serves as the busy flag: each long operation returns early while it is
 * set, creates it, calls SetBusy(true), and clears it in finally. Closing the window during such
 * work cancels the work and leaves the window open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

/// <summary>Experimental DRECT/DREAM B23 window. No accepted molecular distribution is calculated.</summary>
public sealed class NeuralDosyDirectWindow : Window
{
    /// <summary>
    /// Used as the title prefix and passed to the service on every inference run.
    /// </summary>
    private readonly string product;
    /// <summary>
    /// Snapshots of the requests, in the same order as the source combo items, so
    /// source.SelectedIndex indexes this array directly.
    /// </summary>
    private readonly NeuralDosyRequest[] inputs;
    private readonly ComboBox source = new() { MinWidth = 300, Margin = new(4) };
    /// <summary>
    /// Run casts SelectedItem straight to string, so the items must stay strings.
    /// </summary>
    private readonly ComboBox method = new() { ItemsSource = new[] { "DREAM", "DRECT" }, SelectedIndex = 0, MinWidth = 125, Margin = new(4) };
    /// <summary>
    /// RefreshSource fills this and maximum from the ppm range of the selected input.
    /// </summary>
    private readonly TextBox minimum = Box();
    private readonly TextBox maximum = Box();
    /// <summary>
    /// Upper bound on group count passed to preparation. Run rejects non-integers.
    /// </summary>
    private readonly TextBox columns = Box("300");
    /// <summary>
    /// Entered as a percentage. Run divides it by 100, so the default "1" becomes 0.01.
    /// </summary>
    private readonly TextBox mask = Box("1");
    /// <summary>
    /// Run refuses to start unless this is checked. RefreshSource unchecks it on every source
    /// change, so each input needs its own confirmation.
    /// </summary>
    private readonly CheckBox review = new() { Margin = new(5) };
    private readonly CheckBox corrected = new() { IsChecked = true, Margin = new(5) };
    /// <summary>
    /// Starts disabled. SetBusy enables it only when the selected revision carries a
    /// PhysicalRefinement.
    /// </summary>
    private readonly CheckBox physicalView = new() { Margin = new(5), IsEnabled = false };
    private readonly TextBox physicalMinimum = Box("1e-12");
    private readonly TextBox physicalMaximum = Box("1e-8");
    private readonly TextBox physicalBins = Box("256");
    private readonly CheckBox physicalReview = new() { Margin = new(5) };
    /// <summary>
    /// Single sink for progress and error messages. A footer copy and the status tooltip are bound
    /// to its Text.
    /// </summary>
    private readonly TextBlock status = Text("");
    private readonly TextBlock details = Text("");
    private readonly TextBlock sourceDetails = Text("");
    private readonly TextBlock quality = Text("");
    private readonly TextBlock validation = Text("");
    private readonly TextBlock displayedResult = Text("");
    /// <summary>
    /// Assigned inside the constructor, before ReloadRuntime writes to it, so it must not be read
    /// earlier.
    /// </summary>
    private readonly TextBox runtimeDetails;
    private readonly ListBox outputs = new() { MinWidth = 190, MaxWidth = 255, Margin = new(4), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Parallel to outputs.Items: index i of the ListBox is revision i. Add is the only place that
    /// appends to either.
    /// </summary>
    private readonly List<NeuralDosyDirectRevision> revisions = [];
    /// <summary>
    /// Every button made by Action or AsyncAction, so SetBusy can disable them together. The cancel
    /// button is kept out so it stays usable while busy.
    /// </summary>
    private readonly List<Button> actions = [];
    private readonly Button cancel = new() { Margin = new(4), Padding = new(12, 7, 12, 7), IsEnabled = false };
    private readonly NeuralDosyDirectPlot plot = new();
    private readonly TabControl tabs = new() { Margin = new(4) };
    private readonly NeuralDosySignedInputPlot inputPlot = new() { MinHeight = 180, Height = 220 };
    private readonly ComboBox inputColumn = new() { MinWidth = 200, Margin = new(5) };
    private readonly DataGrid inputPoints = new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        Margin = new(5),
        HeadersVisibility = DataGridHeadersVisibility.Column,
        EnableRowVirtualization = true
    };
    /// <summary>
    /// Null until discovery succeeds, and reset to null whenever a reload fails, so Run cannot use
    /// a configuration that failed its last check.
    /// </summary>
    private PelbeTor.Core.NeuralDosyDirectRuntimeOptions? runtime;
    /// <summary>
    /// Non-null exactly while a run, refinement, save or open is in progress. Every long operation
    /// and ReloadRuntime checks it to avoid overlapping work.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Returns the Spanish text when UiText.Language is "es" and the English text for any other
    /// language.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    private static TextBox Box(string value = "") => new() { Text = value, Width = 112, Margin = new(4), Padding = new(6), VerticalContentAlignment = VerticalAlignment.Center };
    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(5), Foreground = new SolidColorBrush(Color.FromRgb(25, 49, 68)) };

    /// <summary>
    /// An empty request list throws before any state is set. Each request is snapshotted and
    /// validated with Validate(false); a validation failure propagates out and the window is not
    /// built.
    /// </summary>
    public NeuralDosyDirectWindow(Window owner, string product, IReadOnlyList<NeuralDosyRequest> requests)
    {
        if (requests.Count == 0) throw new ArgumentException(L("Abra primero una matriz espectral conservada.", "Open a retained spectral matrix first."));
        inputs = requests.Select(NeuralDosyWindow.Snapshot).ToArray();
        foreach (NeuralDosyRequest q in inputs) q.Validate(false);
        this.product = product;
        Owner = owner;
        Title = product + " · DRECT / DREAM B23 · " + L("investigación experimental", "experimental research");
        // Size limits fit the work area but never go below 300. Example: a 1280×720 work area
        // gives Width 1280, Height 720, MinWidth 850, MinHeight 620.
        MaxWidth = Math.Max(300, SystemParameters.WorkArea.Width);
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height);
        Width = Math.Min(1320, MaxWidth);
        Height = Math.Min(940, MaxHeight);
        MinWidth = Math.Min(850, Width);
        MinHeight = Math.Min(620, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(245, 248, 251));

        // DockPanel docks children in the order they are added: header, banner, commands,
        // interpretation row, footer, result label. The last child added, the middle panel, fills
        // the space that remains.
        DockPanel root = new() { Margin = new(14) };
        Content = root;
        StackPanel header = new();
        ScrollViewer headerScroll = new() { Content = header, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(headerScroll, Dock.Top);
        root.Children.Add(headerScroll);
        TextBlock title = new() { Text = L("DRECT / DREAM · entrada directa B23", "DRECT / DREAM · direct B23 input"), FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new(3) };
        StackPanel prepContent = new();
        prepContent.Children.Add(Text(L("Método nuevo de investigación: las 23 adquisiciones firmadas y sus 23 b reales entran en la red. Sin interpolación a 30, sin volver a invertir el mapa fuente y sin cambiar sus referencias o resultados.", "New research method: all 23 signed acquisitions and their 23 actual b values enter the network. No interpolation to 30, no source-map reinversion and no change to its references or results.")));
        // The warning stays visible above everything else because it is docked at the top outside
        // the collapsible header.
        validation.Text = L("VALIDACIÓN INDEPENDIENTE NO SUPERADA · DRECT falla controles de componentes falsas; DREAM falla controles de componentes débiles y regresión sin ruido. No es una alternativa aceptada a TRAIn. Ningún componente está aceptado; no calcular Mn, Mw ni PDI. La varianza DREAM no está calibrada experimentalmente.", "INDEPENDENT VALIDATION DID NOT PASS · DRECT fails false-component controls; DREAM fails weak-component and noiseless-regression controls. This is not an accepted alternative to TRAIn. No component is accepted; do not calculate Mn, Mw or PDI. DREAM variance is not experimentally calibrated.");
        validation.FontWeight = FontWeights.SemiBold;
        validation.Foreground = new SolidColorBrush(Color.FromRgb(128, 65, 0));
        Border validationBanner = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 244, 223)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 171, 93)),
            BorderThickness = new(1),
            CornerRadius = new(7),
            Padding = new(7),
            Margin = new(4, 6, 4, 7),
            Child = validation
        };
        DockPanel.SetDock(validationBanner, Dock.Top);
        root.Children.Add(validationBanner);
        AutomationProperties.SetAutomationId(source, "NeuralDirectNextSource");
        AutomationProperties.SetName(source, L("Entrada del próximo cálculo", "Input for the next calculation"));
        AutomationProperties.SetAutomationId(method, "NeuralDirectNextAlgorithm");
        AutomationProperties.SetName(method, L("Algoritmo del próximo cálculo", "Algorithm for the next calculation"));
        Grid nextSetup = new();
        nextSetup.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        nextSetup.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel nextSource = new();
        nextSource.Children.Add(Text(L("Entrada del próximo cálculo", "Input for the next calculation")));
        // Labels come from the same array and in the same order as inputs, which keeps the combo
        // index valid for inputs.
        source.ItemsSource = inputs.Select(q => q.SourceLabel).ToArray();
        source.SelectedIndex = 0;
        nextSource.Children.Add(source);
        nextSetup.Children.Add(nextSource);
        StackPanel nextMethod = new() { MinWidth = 215 };
        nextMethod.Children.Add(Text(L("Algoritmo del próximo cálculo", "Algorithm for the next calculation")));
        nextMethod.Children.Add(method);
        Grid.SetColumn(nextMethod, 1);
        nextSetup.Children.Add(nextMethod);
        header.Children.Add(nextSetup);
        prepContent.Children.Add(sourceDetails);
        WrapPanel fields = new();
        Field(fields, L("ppm mínimo", "Minimum ppm"), minimum);
        Field(fields, L("ppm máximo", "Maximum ppm"), maximum);
        Field(fields, L("Máx. grupos (2–300)", "Max. groups (2–300)"), columns);
        Field(fields, L("Máscara primer b (%)", "First-b mask (%)"), mask);
        prepContent.Children.Add(fields);
        review.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("Confirmo esta preparación: recorte ppm, medias firmadas de grupos y máscara positiva en el menor b. Se conservan los 23 valores b y todos los puntos de atenuación con su signo. Perfiles positivos por bin, condicionados a I(b mínimo), no fracciones moleculares ni salida nativa de los artículos originales.", "I confirm this preparation: ppm crop, signed group means and positive mask at minimum b. All 23 b values and every signed attenuation point are retained. Positive per-bin profiles conditional on I(minimum b), not molecular fractions or native output from the original papers.") };
        prepContent.Children.Add(review);
        StackPanel runtimeContent = new();
        runtimeContent.Children.Add(Text(L("Una única instalación local compartida. Se verifican los manifiestos, pesos y código antes de ejecutar. No se descargan ni entrenan modelos y no se cambia Python. Las rutas de pesos no se duplican en este proyecto ni en el paquete.", "One shared local installation. Manifests, weights and code are verified before execution. No model downloads, training or Python changes. Weight paths are not duplicated in this project or package.")));
        // The reference is captured inside the Add call so the field is set before ReloadRuntime
        // runs at the end of the constructor.
        runtimeContent.Children.Add(runtimeDetails = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new(0), Margin = new(6), Background = Brushes.Transparent });
        runtimeContent.Children.Add(Action(L("Volver a leer configuración local", "Reload local configuration"), "NeuralDirectReloadRuntime", ReloadRuntime));
        prepContent.Children.Add(new Expander
        {
            Header = L("Instalación local · rutas explícitas y procedencia", "Local installation · explicit paths and provenance"),
            Content = runtimeContent,
            Margin = new(4)
        });
        StackPanel physicalContent = new();
        WrapPanel physicalFields = new();
        Field(physicalFields, L("D medida mín. (m²/s)", "Min. measured D (m²/s)"), physicalMinimum);
        Field(physicalFields, L("D medida máx. (m²/s)", "Max. measured D (m²/s)"), physicalMaximum);
        Field(physicalFields, L("Nodos D logarítmicos", "Logarithmic D nodes"), physicalBins);
        physicalContent.Children.Add(physicalFields);
        physicalReview.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("Confirmo un ajuste físico distinto sobre las 23 observaciones firmadas; la IA sólo propone un prior. Presupuesto de residuo 1,05 × NNLS certificado, no ruido medido. Nueva revisión, sin aceptación científica ni Mn/Mw/PDI; el perfil de red se conserva.", "I confirm a distinct physical fit over all 23 signed observations; AI only supplies a prior. Residual budget 1.05 × certified NNLS, not measured noise. New review, no scientific acceptance or Mn/Mw/PDI; the neural profile is retained.") };
        physicalContent.Children.Add(physicalReview);
        // The refinement button lives in this expander but is registered in actions like the
        // others, so it is disabled while busy.
        physicalContent.Children.Add(AsyncAction(L("Crear revisión B23 + físico · seleccionada", "Create B23 + physical review · selected"), "NeuralDirectPhysicalSelected", Refine));
        prepContent.Children.Add(new Expander
        {
            Header = L("Opcional · IA B23 + ajuste físico independiente", "Optional · B23 AI + separate physical fit"),
            Content = physicalContent,
            Margin = new(4)
        });
        DockPanel prepHeader = new();
        TextBlock prepLabel = Text(L("Preparación y límites", "Preparation and limits"));
        prepLabel.VerticalAlignment = VerticalAlignment.Center;
        prepLabel.Margin = new(18, 3, 4, 3);
        DockPanel.SetDock(prepLabel, Dock.Right);
        prepHeader.Children.Add(prepLabel);
        prepHeader.Children.Add(title);
        // Inserted at index 0 so the collapsed preparation section appears above the
        // next-calculation selectors that were added earlier.
        header.Children.Insert(0, new Expander
        {
            Header = prepHeader,
            Content = prepContent,
            Margin = new(4, 0, 4, 1),
            IsExpanded = false,
            ToolTip = L("Abrir la preparación del próximo cálculo; revise y confirme antes de ejecutar", "Open preparation for the next calculation; review and confirm before running")
        });
        WrapPanel commands = new();
        commands.Children.Add(AsyncAction(L("Calcular seleccionada", "Calculate selected"), "NeuralDirectRunSelected", () => Run(false)));
        commands.Children.Add(AsyncAction(L("Calcular todas", "Calculate all"), "NeuralDirectRunAll", () => Run(true)));
        cancel.Content = L("Cancelar", "Cancel");
        // Only signals the token. The running operation's finally block disposes it and restores
        // the controls.
        cancel.Click += (_, _) => cancellation?.Cancel();
        commands.Children.Add(cancel);
        commands.Children.Add(AsyncAction(L("Guardar todas…", "Save all…"), "NeuralDirectSaveAll", () => Save(false)));
        commands.Children.Add(AsyncAction(L("Guardar seleccionada…", "Save selected…"), "NeuralDirectSaveSelected", () => Save(true)));
        commands.Children.Add(AsyncAction(L("Abrir B23…", "Open B23…"), "NeuralDirectOpen", Open));
        Button exportButton = Action("PNG…", "NeuralDirectExportPng", ExportPng);
        exportButton.ToolTip = L("Exportar exactamente el mapa B23 mostrado, sin cálculo nuevo", "Export the exact displayed B23 map, without a new calculation");
        commands.Children.Add(exportButton);
        DockPanel.SetDock(commands, Dock.Top);
        root.Children.Add(commands);
        WrapPanel interpretation = new();
        corrected.Content = L("D corregida = D medida × fRef × fT, una vez", "Corrected D = measured D × fRef × fT, once");
        physicalView.Content = L("Ver físico · el perfil de red se conserva", "View physical · neural profile retained");
        interpretation.Children.Add(corrected);
        interpretation.Children.Add(physicalView);
        DockPanel.SetDock(interpretation, Dock.Top);
        root.Children.Add(interpretation);
        StackPanel footerContent = new();
        // The header copy of status is trimmed to one line. This bound copy repeats the full,
        // wrapped text inside the expanded footer.
        TextBlock bound = Text("");
        bound.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = status });
        footerContent.Children.Add(bound);
        footerContent.Children.Add(quality);
        footerContent.Children.Add(details);
        // Starts from the initial width. The SizeChanged handler keeps it 85 pixels narrower than
        // the window, with a floor of 300.
        Grid footerHeader = new() { Width = Math.Max(300, Width - 85) };
        footerHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        footerHeader.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        TextBlock footerTitle = Text(L("Diagnóstico y estado", "Diagnostics and status"));
        footerTitle.FontWeight = FontWeights.SemiBold;
        footerTitle.Margin = new(3, 0, 8, 0);
        footerHeader.Children.Add(footerTitle);
        status.FontSize = 12;
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.Margin = new(8, 0, 0, 0);
        status.SetBinding(ToolTipProperty, new Binding("Text") { Source = status });
        Grid.SetColumn(status, 1);
        footerHeader.Children.Add(status);
        Expander footer = new()
        {
            Header = footerHeader,
            Content = footerContent,
            IsExpanded = false,
            Margin = new(5)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(new ScrollViewer
        {
            Content = footer,
            MaxHeight = 155,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // Docks the scroll viewer that wraps the footer, which is the child just added, at the
        // bottom.
        DockPanel.SetDock(root.Children[root.Children.Count - 1], Dock.Bottom);
        AutomationProperties.SetAutomationId(displayedResult, "NeuralDirectDisplayedResult");
        displayedResult.Text = L("Resultado mostrado: ninguno · seleccione o abra una revisión archivada", "Displayed result: none · select or open an archived review");
        displayedResult.FontWeight = FontWeights.SemiBold;
        displayedResult.FontSize = 14;
        displayedResult.Margin = new(5, 4, 5, 4);
        DockPanel.SetDock(displayedResult, Dock.Top);
        root.Children.Add(displayedResult);

        // Added last, so it takes all space left between the top-docked rows and the bottom
        // footer.
        DockPanel middle = new();
        root.Children.Add(middle);
        DockPanel.SetDock(outputs, Dock.Left);
        ScrollViewer.SetHorizontalScrollBarVisibility(outputs, ScrollBarVisibility.Disabled);
        middle.Children.Add(outputs);
        middle.Children.Add(tabs);
        plot.MinHeight = 320;
        ScrollViewer plotScroll = new()
        {
            Content = plot,
            Background = Brushes.White,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        tabs.Items.Add(new TabItem { Header = L("Mapa D · perfil por bin", "D map · per-bin profile"), Content = plotScroll });
        Grid inputView = new() { Background = Brushes.White };
        inputView.RowDefinitions.Add(new() { Height = GridLength.Auto });
        inputView.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star), MinHeight = 100 });
        inputView.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star), MinHeight = 70 });
        StackPanel inputToolbar = new();
        inputToolbar.Children.Add(Text(L("23 observaciones originales, con signo · diagnóstico sin ajuste ni censura", "23 original signed observations · diagnostic without fitting or censoring")));
        inputToolbar.Children.Add(inputColumn);
        inputView.Children.Add(inputToolbar);
        inputPlot.MinHeight = 100;
        // NaN clears the fixed 220 height from the field initializer so the star row can size the
        // plot.
        inputPlot.Height = double.NaN;
        Grid.SetRow(inputPlot, 1);
        inputView.Children.Add(inputPlot);
        Grid.SetRow(inputPoints, 2);
        inputView.Children.Add(inputPoints);
        // Binding paths are SignedPoint property names, so renaming those properties needs no
        // change here.
        Column(L("Adquisición", "Acquisition"), nameof(SignedPoint.Acquisition), "{0}");
        Column("b / s·mm⁻²", nameof(SignedPoint.BPerMm2), "{0:G8}");
        Column(L("Intensidad firmada", "Signed intensity"), nameof(SignedPoint.Intensity), "{0:G8}");
        Column("I(b) / I(bmin)", nameof(SignedPoint.Relative), "{0:G8}");
        inputView.MinHeight = 320;
        ScrollViewer inputScroll = new()
        {
            Content = inputView,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        tabs.Items.Add(new TabItem { Header = L("Los 23 puntos con signo", "All 23 signed points"), Content = inputScroll });
        // Selection and checkbox handlers funnel into the three refresh methods. The outputs
        // handler is what makes Add's selection update the whole view.
        source.SelectionChanged += (_, _) => RefreshSource();
        outputs.SelectionChanged += (_, _) => RefreshOutput();
        inputColumn.SelectionChanged += (_, _) => RefreshPoints();
        corrected.Checked += (_, _) => RefreshPlot();
        corrected.Unchecked += (_, _) => RefreshPlot();
        physicalView.Checked += (_, _) => RefreshPlot();
        physicalView.Unchecked += (_, _) => RefreshPlot();
        // Keeps panels proportional to the window. Example: height 800 gives a header limit of
        // 200; height 400 gives 100, clamped up to 140. Width 1000 gives an outputs limit of 200,
        // inside the 190–255 range.
        SizeChanged += (_, _) =>
        {
            headerScroll.MaxHeight = Math.Clamp(ActualHeight * .25, 140, 260);
            validation.MaxWidth = Math.Max(250, ActualWidth - 65);
            outputs.MaxWidth = Math.Clamp(ActualWidth * .20, 190, 255);
            footerHeader.Width = Math.Max(300, ActualWidth - 85);
        };
        // While work runs, the first close request is refused and turned into a cancellation. The
        // user must close again once the finally block has cleared the busy state.
        Closing += (_, e) =>
        {
            if (cancellation != null)
            {
                e.Cancel = true;
                cancellation.Cancel();
                status.Text = L("Cancelando sólo el trabajo de esta ventana; vuelva a cerrar al terminar.", "Cancelling this window's work only; close again when finished.");
            }
        };
        // Reads the configuration first, then fills the source fields. RefreshSource ends with
        // SetBusy, which sets the initial enabled state of every control.
        ReloadRuntime();
        RefreshSource();
    }

    /// <summary>
    /// Stacks a label above the text box and appends the pair to the given panel.
    /// </summary>
    private static void Field(Panel target, string label, TextBox field)
    {
        StackPanel p = new();
        p.Children.Add(Text(label));
        p.Children.Add(field);
        target.Children.Add(p);
    }

    /// <summary>
    /// Adds a read-only, star-width column bound to a SignedPoint property by name with the given
    /// format.
    /// </summary>
    private void Column(string label, string path, string format)
    {
        inputPoints.Columns.Add(new DataGridTextColumn
        {
            Header = label,
            Binding = new Binding(path) { StringFormat = format },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
    }

    /// <summary>
    /// Wraps a synchronous callback so any exception is shown in status instead of escaping the
    /// click handler. The button is recorded for SetBusy.
    /// </summary>
    private Button Action(string label, string id, Action callback)
    {
        Button b = new() { Content = label, Margin = new(4), Padding = new(11, 7, 11, 7) };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) =>
        {
            try { callback(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        actions.Add(b);
        return b;
    }

    /// <summary>
    /// The async click handler awaits the callback and reports exceptions in status, so a failed
    /// task is not left unobserved. The callbacks handle their own busy state.
    /// </summary>
    private Button AsyncAction(string label, string id, Func<Task> callback)
    {
        Button b = new() { Content = label, Margin = new(4), Padding = new(11, 7, 11, 7) };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += async (_, _) =>
        {
            try { await callback(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        actions.Add(b);
        return b;
    }

    /// <summary>
    /// Skipped while an operation runs, so the configuration cannot change under it. runtime is
    /// only replaced after RequireConfigured passes.
    /// </summary>
    private void ReloadRuntime()
    {
        if (cancellation != null) return;
        try
        {
            var current = PelbeTor.Core.NeuralDosyDirectRuntimeOptions.Discover();
            RequireConfigured(current);
            runtime = current;
            // The accepted configuration is shown as indented JSON in the read-only details box.
            runtimeDetails.Text = System.Text.Json.JsonSerializer.Serialize(runtime, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            status.Text = L("Configuración local B23 leída; sus hashes se comprobarán antes de inferir. Los originales y el método predeterminado no cambian.", "Local B23 configuration read; its hashes will be checked before inference. Originals and the default method remain unchanged.");
        }
        catch (Exception ex)
        {
            // Clearing runtime makes Run refuse to start until a later reload succeeds.
            runtime = null;
            runtimeDetails.Text = ex.Message;
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Requires all eight listed paths to be non-blank. Only emptiness is checked here; existence
    /// and hashes are left to later stages.
    /// </summary>
    private static void RequireConfigured(PelbeTor.Core.NeuralDosyDirectRuntimeOptions config)
    {
        if (new[] { config.PythonExecutable, config.RunnerScript, config.ModelScript, config.OriginalRunnerScript, config.DrectSourceDirectory, config.DreamSourceDirectory, config.DrectManifestPath, config.DreamManifestPath }.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException(L("Falta la configuración local B23: revise las rutas explícitas de Instalación local y vuelva a leer la configuración. No se descarga ni se ejecuta ningún modelo.", "Local B23 configuration is missing: review the explicit Local installation paths and reload configuration. No model is downloaded or executed."));
    }

    /// <summary>
    /// A request counts as already prepared if it was reviewed or already has column groups. Such
    /// inputs bypass regrouping in Run, and SetBusy locks the preparation boxes for them.
    /// </summary>
    private bool Prepared(NeuralDosyRequest q) => q.PreparationReviewed || q.ColumnGroups.Length != 0;

    /// <summary>
    /// Returns when nothing is selected. The ppm bounds are written with invariant culture and G10
    /// so Number can parse them back without loss.
    /// </summary>
    private void RefreshSource()
    {
        if (source.SelectedIndex < 0) return;
        NeuralDosyRequest q = inputs[source.SelectedIndex];
        minimum.Text = q.Ppm.Min().ToString("G10", System.Globalization.CultureInfo.InvariantCulture);
        maximum.Text = q.Ppm.Max().ToString("G10", System.Globalization.CultureInfo.InvariantCulture);
        review.IsChecked = false;
        // A b count other than 23 only adds a warning here and does not block the run; the later
        // stages decide.
        sourceDetails.Text = $"{q.SourceLabel} · {q.BSi.Length} b · {q.Ppm.Length} ppm · fRef={q.ReferenceFactor:G8} · fT={q.TemperatureFactor:G8}. " + (Prepared(q) ? L("Preparación guardada: se conservan exactamente los grupos, máscara, datos y factores; no se agrupa de nuevo.", "Saved preparation: groups, mask, data and factors are preserved exactly; no regrouping.") : L("La preparación de abajo afecta sólo a una revisión B23 nueva.", "Preparation below affects only a new B23 review.")) + (q.BSi.Length == 23 ? "" : L(" B23 no admite esta entrada: requiere exactamente 23 b distintos.", " B23 cannot process this input: exactly 23 distinct b values are required."));
        // Re-evaluates enabled states because the new source may differ in whether its preparation
        // is editable.
        SetBusy(cancellation != null);
    }

    /// <summary>
    /// Disables every action and selector while busy and enables only cancel. Preparation boxes
    /// also require an unprepared selected input. The physical view also requires a refined
    /// selected revision.
    /// </summary>
    private void SetBusy(bool busy)
    {
        foreach (Button b in actions) b.IsEnabled = !busy;
        foreach (Control c in new Control[] { source, method, review, physicalReview, physicalMinimum, physicalMaximum, physicalBins, outputs, corrected })
            c.IsEnabled = !busy;
        bool editablePreparation = source.SelectedIndex >= 0 && !Prepared(inputs[source.SelectedIndex]);
        foreach (TextBox box in new[] { minimum, maximum, columns, mask }) box.IsEnabled = !busy && editablePreparation;
        physicalView.IsEnabled = !busy && Selected?.PhysicalRefinement != null;
        cancel.IsEnabled = busy;
    }

    /// <summary>
    /// Parses invariant culture first, then UiText.Culture. "&amp;&amp;" binds tighter than "||",
    /// so the result is rejected when both parses fail or when the value is NaN or infinite.
    /// Example: "1,05" fails the invariant Float parse but gives 1.05 under a comma-decimal
    /// culture.
    /// </summary>
    private static double Number(TextBox box)
    {
        if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            && !double.TryParse(box.Text, System.Globalization.NumberStyles.Float, UiText.Culture, out value)
            || !double.IsFinite(value))
            throw new ArgumentException(L("Número finito no válido: ", "Invalid finite number: ") + box.Text);
        return value;
    }

    /// <summary>
    /// Null when nothing is selected or the index is past the revisions list.
    /// </summary>
    private NeuralDosyDirectRevision? Selected => outputs.SelectedIndex is >= 0 and var i && i < revisions.Count ? revisions[i] : null;

    /// <summary>
    /// Appends to both collections and then selects the new item. The SelectionChanged handler then
    /// runs RefreshOutput, so each added revision is shown at once.
    /// </summary>
    private void Add(NeuralDosyDirectRevision r)
    {
        revisions.Add(r);
        // The label adds "+ physical" only for refined revisions, so a parent and its refinement
        // can be told apart in the list.
        outputs.Items.Add(new TextBlock { Text = r.Input.Method + " B23" + (r.PhysicalRefinement != null ? " + " + L("físico", "physical") : "") + "\n" + r.Input.SourceLabel, TextWrapping = TextWrapping.Wrap, Margin = new(3) });
        outputs.SelectedIndex = revisions.Count - 1;
        outputs.ScrollIntoView(outputs.SelectedItem);
    }

    /// <summary>
    /// All checks and preparation happen before busy state is entered. Any bad field therefore
    /// aborts the whole batch with a status message and leaves the window idle.
    /// </summary>
    private async Task Run(bool all)
    {
        if (cancellation != null) return;
        try
        {
            if (source.SelectedIndex < 0) throw new InvalidOperationException(L("Seleccione una rampa.", "Select a ramp."));
            if (review.IsChecked != true) throw new InvalidOperationException(L("Confirme la preparación experimental y sus límites antes de ejecutar B23.", "Confirm experimental preparation and its limitations before running B23."));
            var config = runtime ?? throw new InvalidOperationException(L("No hay configuración local B23 verificada; revise Instalación local.", "No verified local B23 configuration; review Local installation."));
            RequireConfigured(config);
            // "Calculate all" processes every input. Otherwise only the one chosen in the source
            // combo is processed.
            var selected = all ? inputs : [inputs[source.SelectedIndex]];
            string selectedMethod = (string)method.SelectedItem;
            double count = Number(columns);
            // Rejects fractional counts such as 300.5. The checked cast below throws an overflow
            // for values beyond int range, and the generic handler reports it.
            if (count != Math.Truncate(count)) throw new ArgumentException(L("El número de grupos debe ser entero.", "Group count must be an integer."));
            // Prepared inputs keep their groups and only take the chosen method through a record
            // copy. Others are cropped to the ppm range, grouped, and masked with the percentage
            // divided by 100.
            var prepared = selected.Select(q => Prepared(q)
                ? NeuralDosyDirectPreparation.FromPrepared(q with { Method = selectedMethod })
                : NeuralDosyDirectPreparation.Prepare(q, selectedMethod,
                    Number(minimum), Number(maximum), checked((int)count), Number(mask) / 100, true)).ToArray();
            cancellation = new();
            SetBusy(true);
            int completed = 0;
            var failures = new List<string>();
            // Inputs run one after another. Each success is added immediately, so finished
            // revisions survive a later cancellation.
            foreach (var q in prepared)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The counter includes failures. Example: with 3 inputs, after one success and one
                // failure the third shows "3/3".
                status.Text = $"{completed + failures.Count + 1}/{prepared.Length} · {q.SourceLabel} · " + L("inferencia B23 local…", "local B23 inference…");
                try
                {
                    var progress = new Progress<string>(message => status.Text = q.SourceLabel + " · " + message);
                    Add(await NeuralDosyDirectService.RunAsync(q, config, product, cancellation.Token, progress));
                    completed++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failures.Add(q.SourceLabel + ": " + ex.Message); }
            }
            // Reports successes out of the total, with one line per failed input appended.
            status.Text = $"{completed}/{prepared.Length} " + L("revisiones B23 nuevas; 0 aceptadas. Guarde por separado; originales intactos.", "new B23 reviews; 0 accepted. Save separately; originals unchanged.") + (failures.Count == 0 ? "" : "\n" + string.Join("\n", failures));
        }
        catch (OperationCanceledException) { status.Text = L("Cancelado; las revisiones terminadas se conservan. Ningún resultado anterior ha cambiado.", "Cancelled; completed reviews retained. No previous result changed."); }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Builds a new refined revision from the selected one without altering it. Refining an already
    /// refined revision is refused.
    /// </summary>
    private async Task Refine()
    {
        if (cancellation != null) return;
        try
        {
            NeuralDosyDirectRevision parent = Selected ?? throw new InvalidOperationException(L("Seleccione una revisión B23 terminada.", "Select a completed B23 review."));
            if (parent.PhysicalRefinement != null) throw new InvalidOperationException(L("Seleccione el perfil B23 original para crear una comparación nueva.", "Select the original B23 profile to create a new comparison."));
            // The node count must be an integer. As in Run, the checked cast turns overflow into
            // an exception shown in status.
            double bins = Number(physicalBins);
            if (bins != Math.Truncate(bins)) throw new ArgumentException(L("Los nodos D deben ser enteros.", "D node count must be an integer."));
            var options = new NeuralDosyPhysicalOptions
            {
                MinimumMeasuredDSi = Number(physicalMinimum), MaximumMeasuredDSi = Number(physicalMaximum), Bins = checked((int)bins),
                Reviewed = physicalReview.IsChecked == true
            };
            // Validation runs before entering busy state, so invalid options leave the window
            // idle.
            options.Validate();
            cancellation = new();
            SetBusy(true);
            var progress = new Progress<string>(message => status.Text = parent.Input.SourceLabel + " · " + message);
            // The fit runs on the thread pool. The Progress instance was created on the UI thread,
            // so its messages are posted back there.
            var refined = await Task.Run(() => NeuralDosyDirectPhysical.Refine(parent, options, cancellation.Token, progress), cancellation.Token);
            // Checked before Add, so the selection change that Add triggers plots the new revision
            // in physical view.
            physicalView.IsChecked = true;
            Add(refined);
            status.Text = L("Revisión B23 + físico nueva; perfil original intacto. Sigue pendiente de revisión científica. Guarde por separado.", "New B23 + physical review; original profile unchanged. Scientific review is still required. Save separately.");
        }
        catch (OperationCanceledException) { status.Text = L("Ajuste cancelado; los originales se conservan.", "Fit cancelled; originals retained."); }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Returns when nothing is selected. Otherwise it rebuilds labels, diagnostics and the column
    /// list, and plots the selection.
    /// </summary>
    private void RefreshOutput()
    {
        NeuralDosyDirectRevision? r = Selected;
        if (r == null) return;
        displayedResult.Text = L("Resultado mostrado: ", "Displayed result: ") + r.Input.Method + " B23" + (r.PhysicalRefinement != null && physicalView.IsChecked == true ? " + " + L("físico", "physical") : "") + " · " + r.Input.SourceLabel;
        quality.Text = NeuralDosyDirectService.Describe(r, UiText.Language);
        details.Text = $"{r.Input.Method} B23 · {r.Input.SourceLabel} · 23/23 b · {r.Input.Ppm.Length}/{r.Input.OriginalPpmCount} ppm · fRef={r.Input.ReferenceFactor:G8}; fT={r.Input.TemperatureFactor:G8}. " + L("Perfiles condicionales, no masas. ", "Conditional profiles, not masses. ") + string.Join(" · ", r.Output.Warnings);
        // Items are 1-based labels with the ppm value. Example: index 0 at 3.5 ppm becomes "1 ·
        // 3.5 ppm". Selecting index 0 next refreshes the point table.
        inputColumn.ItemsSource = Enumerable.Range(0, r.Input.Ppm.Length).Select(i => (i + 1) + " · " + r.Input.Ppm[i].ToString("G7", UiText.Culture) + " ppm").ToArray();
        inputColumn.SelectedIndex = 0;
        RefreshPlot();
        // Recomputes enabled states so the physical-view checkbox follows whether this revision is
        // refined.
        SetBusy(cancellation != null);
    }

    /// <summary>
    /// Does nothing without a selection. The physical layer is drawn only when the checkbox is on
    /// and the revision has a refinement.
    /// </summary>
    private void RefreshPlot()
    {
        NeuralDosyDirectRevision? r = Selected;
        if (r != null)
        {
            bool showPhysical = physicalView.IsChecked == true && r.PhysicalRefinement != null;
            displayedResult.Text = L("Resultado mostrado: ", "Displayed result: ") + r.Input.Method + " B23" + (showPhysical ? " + " + L("físico", "physical") : "") + " · " + r.Input.SourceLabel;
            plot.Set(r, corrected.IsChecked == true, showPhysical);
        }
    }

    /// <summary>
    /// Fills the table and plot for one ppm column of the selected revision, and ignores
    /// out-of-range column indices.
    /// </summary>
    private void RefreshPoints()
    {
        NeuralDosyDirectRevision? r = Selected;
        int column = inputColumn.SelectedIndex;
        if (r == null || column < 0 || column >= r.Input.Ppm.Length) return;
        // IndexOf returns the first acquisition holding the smallest b, so ties resolve to the
        // earliest one.
        int normalization = Array.IndexOf(r.Input.BSi, r.Input.BSi.Min());
        // Every Relative value in this column is divided by this intensity. A zero value gives
        // infinite or NaN ratios under double arithmetic.
        double norm = r.Input.SignedSpectra[normalization][column];
        // Acquisitions are numbered from 1. Dividing by 1e6 converts b from s/m² to s/mm², for
        // example 2.5e9 becomes 2500.
        inputPoints.ItemsSource = Enumerable.Range(0, r.Input.BSi.Length).Select(i => new SignedPoint(
            i + 1, r.Input.BSi[i] / 1e6, r.Input.SignedSpectra[i][column], r.Input.SignedSpectra[i][column] / norm)).ToArray();
        inputPlot.Set(r.Input, column);
    }

    /// <summary>
    /// Saves either the selected revision or all of them into one new file. An empty set or a
    /// dismissed dialog ends without entering busy state.
    /// </summary>
    private async Task Save(bool selectedOnly)
    {
        if (cancellation != null) return;
        try
        {
            var toSave = selectedOnly ? [Selected ?? throw new InvalidOperationException(L("Seleccione una revisión.", "Select a review."))] : revisions.ToArray();
            if (toSave.Length == 0) throw new InvalidOperationException(L("No hay revisiones B23 terminadas.", "No completed B23 reviews."));
            // The default name uses the local time. Overwriting an existing file requires
            // confirmation.
            SaveFileDialog dialog = new() { Filter = "B23 research review (*.direct-b23.json)|*.direct-b23.json", FileName = "DOSY_B23_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".direct-b23.json", OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            cancellation = new();
            SetBusy(true);
            status.Text = L("Verificando y guardando una revisión de investigación nueva…", "Verifying and saving a new research review…");
            // Task.Run with an async lambda returns the inner task, so the await covers the whole
            // save, not only its start.
            await Task.Run(() => NeuralDosyDirectService.SaveNewAsync(dialog.FileName, toSave, cancellation.Token), cancellation.Token);
            status.Text = L("Revisión B23 y SHA256 preparados: ", "B23 review and SHA256 ready: ") + dialog.FileName;
        }
        catch (OperationCanceledException) { status.Text = L("Guardado cancelado; no se sustituye ninguna revisión anterior.", "Save cancelled; no prior review is replaced."); }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Appends every revision read from the file through Add, so the last one loaded ends up
    /// selected.
    /// </summary>
    private async Task Open()
    {
        if (cancellation != null) return;
        try
        {
            OpenFileDialog dialog = new() { Filter = "B23 research review (*.direct-b23.json;*.json)|*.direct-b23.json;*.json", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            cancellation = new();
            SetBusy(true);
            status.Text = L("Leyendo y verificando la revisión B23 guardada; sin calcular…", "Reading and verifying the saved B23 review; no computation…");
            foreach (var loaded in await Task.Run(() => NeuralDosyDirectService.LoadAsync(dialog.FileName, cancellation.Token), cancellation.Token)) Add(loaded);
            status.Text = L("Revisión B23 verificada abierta; sin inferencia ni inversión.", "Verified B23 review opened; no inference or inversion.");
        }
        catch (OperationCanceledException) { status.Text = L("Apertura cancelada; revisiones anteriores intactas.", "Open cancelled; previous reviews unchanged."); }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Runs synchronously through Action, so its exceptions reach status. It is skipped while busy.
    /// </summary>
    private void ExportPng()
    {
        if (cancellation != null) return;
        if (Selected == null) throw new InvalidOperationException(L("Seleccione una revisión B23 terminada.", "Select a completed B23 review."));
        // Switches to the map tab and forces a layout pass so the plot has a measured size before
        // it is rendered to an image.
        tabs.SelectedIndex = 0;
        UpdateLayout();
        // Status changes only when the dialog reports a completed export.
        if (PngExportDialog.SavePlot(this, plot, "DOSY_B23_" + Selected.Input.Method + ".png", (path, settings) =>
            plot.ExportPng(path, settings, true)))
            status.Text = L("PNG preparado desde la revisión visible, sin inferencia ni cálculo nuevo.", "PNG ready from the visible review, without inference or new computation.");
    }

    /// <summary>
    /// One row of the signed-point table. Its property names are used as the column binding paths.
    /// </summary>
    public sealed record SignedPoint(int Acquisition, double BPerMm2, double Intensity, double Relative);
}
