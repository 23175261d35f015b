/*
 * Hosts a dialog that runs local DRECT/DREAM neural DOSY reconstructions on copies of the supplied
 * requests, keeps every result as a separate revision, and lets the user refine, review, save or
 * reopen those revisions. Button handlers read the form, call the Core or DesktopServices entry
 * points (often through Task.Run), and append each result to the revisions list and the outputs
 * list box in the same order, so the two share indices. One nullable CancellationTokenSource works
 * as both the cancel handle and the busy flag. Each operation returns early while it is set,
 * creates it with SetBusy(true), and clears it in finally.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>
/// The window is modeless: its dialogs and child windows are shown with Show(), and closing is
/// blocked while an operation still owns the cancellation source.
/// </summary>
public sealed class NeuralDosyWindow : Window
{
    /// <summary>
    /// Product name, used in the title and passed to every service and child window that records
    /// results.
    /// </summary>
    private readonly string product;
    /// <summary>
    /// Deep copies of the caller's requests, made by Snapshot. Index i here matches index i in the
    /// source combo box.
    /// </summary>
    private readonly NeuralDosyRequest[] inputs;
    private readonly ComboBox source = new() { MinWidth = 340 };
    private readonly ComboBox method = new() { ItemsSource = new[] { "DREAM", "DRECT" }, SelectedIndex = 0, MinWidth = 120 };
    /// <summary>
    /// The group-count box starts at 300, the top of the 2–300 range shown in its label. The mask
    /// box starts at 1, read as a percentage and divided by 100 in Run.
    /// </summary>
    private readonly TextBox minimum = Box(), maximum = Box(), columns = Box("300"), mask = Box("1");
    private readonly TextBox python = Box(), drect = Box(), dream = Box(), runner = Box();
    private readonly CheckBox review = new() { VerticalContentAlignment = VerticalAlignment.Center, Margin = new(4) };
    private readonly CheckBox corrected = new() { IsChecked = true, Margin = new(4) };
    private readonly CheckBox physicalReview = new() { Margin = new(4) }, physicalView = new() { Margin = new(4), IsEnabled = false };
    /// <summary>
    /// Defaults for the physical fit: a measured D range of 1e-12 to 1e-8 m²/s split into 256
    /// logarithmic nodes.
    /// </summary>
    private readonly TextBox physicalMinimum = Box("1e-12"), physicalMaximum = Box("1e-8"), physicalBins = Box("256");
    private readonly TextBlock status = Text(""), details = Text(""), quality = Text("");
    private readonly ListBox outputs = new() { MinWidth = 220, MaxWidth = 280, MaxHeight = 200, Margin = new(4) };
    private readonly NeuralDosyPlot plot = new();
    /// <summary>
    /// Each revision added here is paired with one item added to outputs.Items, so
    /// outputs.SelectedIndex indexes this list directly. Nothing is ever removed from it.
    /// </summary>
    private readonly List<NeuralDosyRevision> revisions = [];
    /// <summary>
    /// Every button that starts work or opens a dialog, so SetBusy can disable them all at once.
    /// The Cancel button is kept out of this list so it stays usable while busy.
    /// </summary>
    private readonly List<Button> runButtons = [];
    private readonly Button cancel;
    /// <summary>
    /// Non-null only while an operation runs. Run, Refine, ReviewBoundaries, Save and Open all
    /// return early when it is set, which stops two operations from overlapping.
    /// </summary>
    private CancellationTokenSource? cancellation;

    public NeuralDosyWindow(Window owner, string product, IReadOnlyList<NeuralDosyRequest> requests)
    {
        // An empty request list is rejected before any control is built, because RefreshSource and
        // Run index inputs[0] and later items directly.
        if (requests.Count == 0)
            throw new ArgumentException(L("Abra primero un mapa o una región espectral.","Open a map or spectral region first."));
        // Each request is deep-copied before it is validated, so later changes the caller makes to
        // its arrays cannot reach this window's inputs.
        inputs=[..requests.Select(Snapshot)];foreach(var q in inputs) q.Validate(false);
        this.product = product; Owner = owner;
        Title = product + " · DRECT / DREAM · " + L("revisión IA experimental","experimental AI review");
        // Caps the window at the desktop work area, with a floor of 300. The preferred 1250×900
        // size then shrinks to fit. For example, on a work area 1024 wide, Width becomes 1024 and
        // MinWidth becomes min(900, 1024) = 900.
        MaxWidth = Math.Max(300,SystemParameters.WorkArea.Width);
        MaxHeight = Math.Max(300,SystemParameters.WorkArea.Height);
        Width = Math.Min(1250,MaxWidth); Height = Math.Min(900,MaxHeight);
        MinWidth = Math.Min(900,Width); MinHeight = Math.Min(650,Height); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI"); FontSize = 13; Background = new SolidColorBrush(Color.FromRgb(245,248,251));
        var root = new DockPanel { Margin = new(18) }; Content = root;

        var header = new StackPanel();
        // Header controls can exceed a high-DPI display even when the canvas can use the rest.
        // Keep the form, candidate list and actions reachable by scrolling; never clip actions vertically.
        var headerScroll = new ScrollViewer { Content = header, MaxHeight = 270, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The root DockPanel lays out children in the order they are added. The header goes on
        // top, the status area at the bottom, then the quality card and footer under the header.
        // The analysis lane is added last, so it fills whatever space is left.
        DockPanel.SetDock(headerScroll, Dock.Top); root.Children.Add(headerScroll);
        header.Children.Add(new TextBlock { Text = L("Reconstrucción DOSY con IA","AI DOSY reconstruction"), FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new(4) });
        header.Children.Add(Text(L("DRECT y DREAM · pesos originales · ejecución local en CPU · revisión separada; no cambia el mapa, las referencias ni los resultados guardados.", "DRECT and DREAM · original weights · local CPU inference · separate review; maps, references and saved results remain unchanged.")));

        var directButton = new Button { Content = L("Nuevo · DRECT / DREAM B23 · 23 b reales, sin interpolar…", "New · DRECT / DREAM B23 · 23 actual b values, no interpolation…"), Margin = new(4), Padding = new(12,7,12,7), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(directButton, "NeuralDirectB23Review");
        directButton.ToolTip = L("Abre un método de investigación distinto, con validación independiente no superada. No cambia los algoritmos originales ni el mapa visible.", "Opens a distinct research method whose independent validation did not pass. Original algorithms and the visible map remain unchanged.");
        // The direct B23 window receives the same copied inputs. If constructing it throws, the
        // message goes to the status line and this window stays open.
        directButton.Click += (_, _) => { try { new NeuralDosyDirectWindow(this, product, inputs).Show(); } catch (Exception e) { status.Text = e.Message; } };
        runButtons.Add(directButton);
        header.Children.Add(directButton);

        var grid = new WrapPanel();
        // The combo box shows one label per copied request, in input order, and selects the first
        // one.
        source.ItemsSource = inputs.Select(q=>q.SourceLabel).ToArray(); source.SelectedIndex = 0;
        grid.Children.Add(source); grid.Children.Add(method); header.Children.Add(grid);
        // Local helper that stacks a caption above a text box and adds the pair to the wrapping
        // controls row.
        var controls = new WrapPanel(); void AddBox(string title, TextBox box) {
            var s = new StackPanel(); s.Children.Add(Text(title)); s.Children.Add(box); controls.Children.Add(s);
        }
        AddBox(L("ppm mínimo","Minimum ppm"), minimum); AddBox(L("ppm máximo","Maximum ppm"), maximum);
        AddBox(L("Máx. grupos ppm (2–300)","Max. ppm groups (2–300)"), columns); AddBox(L("Máscara primer b (%)","First-b mask (%)"), mask); header.Children.Add(controls);
        // This checkbox's state is passed to Prepare as the consent flag. RefreshSource clears it
        // each time the source changes, so consent is given per selected ramp.
        review.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 1100, Text = L("Acepto esta preparación experimental: medias firmadas de grupos ppm, máscara positiva en el primer b e interpolación lineal a 30 nodos dentro del intervalo medido. No son 30 observaciones nuevas. Normalización I(b mínimo), sin extrapolar a b=0; no calcular Mn/Mw/PDI con esta salida.", "I accept this experimental preparation: signed ppm-group means, positive first-b mask and linear interpolation to 30 nodes inside measured support. These are not 30 new observations. Normalization is I(minimum b), without extrapolation to b=0; do not compute Mn/Mw/PDI from this output.") };
        header.Children.Add(review);

        // Builds one path row: caption on the left, a browse button on the right, and the text box
        // filling the middle. The browse button goes into runButtons, so it is disabled while
        // busy.
        var setup = new StackPanel(); void AddPath(string title, TextBox box, bool executable) {
            var row = new DockPanel { };
            var label = Text(title); label.Width = 205; DockPanel.SetDock(label, Dock.Left); row.Children.Add(label);
            var button = new Button { Content = "…", Width = 32, Margin = new(4) }; runButtons.Add(button); DockPanel.SetDock(button, Dock.Right); row.Children.Add(button);
            row.Children.Add(box); setup.Children.Add(row);
            button.Click += (_,_) => {
                // Executables are chosen with a file dialog that requires an existing file. Source
                // directories use a folder dialog. The text box changes only when the dialog
                // returns true.
                if (executable) { var d = new Microsoft.Win32.OpenFileDialog { CheckFileExists=true }; if (d.ShowDialog(this) == true) box.Text=d.FileName; }
                else { var d = new Microsoft.Win32.OpenFolderDialog(); if (d.ShowDialog(this) == true) box.Text=d.FolderName; }
            };
        }
        AddPath(L("Python con PyTorch","Python with PyTorch"), python, true); AddPath("Runner", runner, true); AddPath(L("Fuentes locales DRECT","Local DRECT sources"), drect, false); AddPath(L("Fuentes locales DREAM","Local DREAM sources"), dream, false);
        setup.Children.Add(Text(L("Se comprueban los hashes de las fuentes y del checkpoint publicado antes de importar; sólo weights_only=True. No se descargan modelos, no se entrena y no se cambia la instalación Python. Las rutas son explícitas; conserve los permisos de uso de las fuentes externas.", "Published source/checkpoint hashes are checked before import; weights_only=True only. No models are downloaded, no training runs and Python is not modified. Paths are explicit; retain external-source usage permissions.")));
        header.Children.Add(new Expander { Header=L("Instalación local y procedencia","Local installation and provenance"), Content=setup, Margin=new(4), IsExpanded=false });

        var physicalPanel = new StackPanel {};
        var physicalFields = new WrapPanel();
        void AddPhysicalField(string title, TextBox box) {
            var s = new StackPanel(); s.Children.Add(Text(title)); s.Children.Add(box); physicalFields.Children.Add(s);
        }
        AddPhysicalField(L("D mínima medida (m²/s)","Minimum measured D (m²/s)"), physicalMinimum);
        AddPhysicalField(L("D máxima medida (m²/s)","Maximum measured D (m²/s)"), physicalMaximum);
        AddPhysicalField(L("Nodos D logarítmicos","Logarithmic D nodes"), physicalBins);
        physicalPanel.Children.Add(physicalFields);
        physicalReview.Content = new TextBlock { TextWrapping=TextWrapping.Wrap, MaxWidth=1100,
            Text=L("Confirmo este método nuevo: IA + ajuste físico positivo sobre TODAS las adquisiciones originales con signo. La red sólo propone un prior; no es una salida nativa de DRECT/DREAM. Se conserva el mapa neuronal. Presupuesto de residuo: 1,05 × referencia NNLS certificada, no ruido medido. Sin Mn/Mw/PDI ni aceptación científica automática.","I confirm this new method: AI + positive physical fit over ALL original signed acquisitions. The network only proposes a prior; this is not native DRECT/DREAM output. The neural map is retained. Residual budget: 1.05 × certified NNLS reference, not measured noise. No Mn/Mw/PDI or automatic scientific acceptance.") };
        physicalPanel.Children.Add(physicalReview);
        physicalPanel.Children.Add(Text(L("Nuevo · selección predictiva: la IA se vuelve a ejecutar dentro de 3 particiones de entrenamiento. Se predicen sólo puntos interiores no usados; los dos extremos b son anclajes. Se conserva el mismo límite de residuo y se permite λ=0 (sólo NNLS) cuando la IA no ayuda. Esta comparación elige la regularización; no valida la distribución ni su incertidumbre.","New · predictive selection: AI is rerun within 3 training partitions. Only unused interior points are predicted; both b endpoints are anchors. The same residual limit is retained and λ=0 (NNLS only) is allowed when AI does not help. This comparison selects regularization; it does not validate the distribution or its uncertainty.")));
        var predictiveActions = new WrapPanel();
        // Makes two teal buttons, for the selected revision and then for all revisions. Both call
        // Refine with predictive set to true.
        foreach (var both in new[] { false, true }) {
            var run = new Button {
                Content = both ? L("IA + físico predictivo · todas","Predictive AI + physical · all") : L("IA + físico predictivo · seleccionada","Predictive AI + physical · selected"),
                Margin = new(4), Padding = new(10,6,10,6), Background = new SolidColorBrush(Color.FromRgb(15,130,130)), Foreground = Brushes.White
            };
            AutomationProperties.SetAutomationId(run, both ? "NeuralPredictiveAll" : "NeuralPredictiveSelected");
            // The async handler awaits Refine, which handles its own exceptions and reports them
            // on the status line.
            run.Click += async (_, _) => await Refine(both, predictive: true);
            runButtons.Add(run); predictiveActions.Children.Add(run);
        }
        physicalPanel.Children.Add(predictiveActions);
        var comparisonActions = new WrapPanel();
        // The same pair of buttons for the earlier v1 physical selector, with predictive set to
        // false. They sit in a collapsed nested expander.
        foreach (var both in new[] { false, true }) {
            var run = new Button {
                Content = both ? L("Físico v1 anterior · todas","Earlier physical v1 · all") : L("Físico v1 anterior · seleccionada","Earlier physical v1 · selected"),
                Margin = new(4), Padding = new(10,6,10,6)
            };
            AutomationProperties.SetAutomationId(run, both ? "NeuralPhysicalAll" : "NeuralPhysicalSelected");
            run.Click += async (_, _) => await Refine(both, predictive: false);
            runButtons.Add(run); comparisonActions.Children.Add(run);
        }
        physicalPanel.Children.Add(new Expander { Header=L("Comparar con el selector anterior (v1)","Compare with the previous selector (v1)"), Content=comparisonActions });
        header.Children.Add(new Expander { Header=L("IA + ajuste físico · método independiente y revisión nueva","AI + physical fit · separate method and new review"), Content=physicalPanel, Margin=new(4) });
        // Fills the four runtime paths from discovery. If discovery throws, the boxes stay empty
        // for the user to fill in by hand.
        try { var info=NeuralDosyRuntimeOptions.Discover(); python.Text=info.PythonExecutable; runner.Text=info.RunnerScript; drect.Text=info.DrectSourceDirectory; dream.Text=info.DreamSourceDirectory; } catch(Exception e) { status.Text=e.Message; }

        var actions = new WrapPanel();
        // The first button reconstructs only the ramp chosen in the source combo box. The second
        // reconstructs every input, one revision per ramp.
        actions.Children.Add(RunButton(L("Reconstruir rampa seleccionada","Reconstruct selected ramp"),false));
        actions.Children.Add(RunButton(L("Reconstruir todas · una revisión por rampa","Reconstruct all · one review per ramp"),true));
        cancel = new Button { Content = L("Cancelar","Cancel"), Margin = new(4), IsEnabled = false };
        // Cancel only signals the token. The running operation's finally block clears the busy
        // state once it unwinds.
        cancel.Click += (_,_) => cancellation?.Cancel(); actions.Children.Add(cancel);
        var save = new Button { Content=L("Guardar todas las revisiones…","Save all reviews…"),Margin=new(4)}; save.Click += async (_,_)=> await Save(); runButtons.Add(save); actions.Children.Add(save);
        var saveSelected = new Button { Content=L("Guardar sólo la seleccionada…","Save selected review only…"),Margin=new(4)}; saveSelected.Click += async (_,_)=> await Save(true); runButtons.Add(saveSelected); actions.Children.Add(saveSelected);
        var openReview = new Button { Content=L("Abrir revisión IA…","Open AI review…"),Margin=new(4)}; openReview.Click += async (_,_)=> await Open(); runButtons.Add(openReview); actions.Children.Add(openReview);
        // Toggling corrected D changes only how the current revision is drawn, not the revision
        // itself. Each toggle redraws through RefreshOutput.
        corrected.Content = L("D corregida = D medida × fRef × fT (una vez)", "Corrected D = measured D × fRef × fT (once)"); corrected.Checked += (_,_) => RefreshOutput(); corrected.Unchecked += (_,_) => RefreshOutput();
        header.Children.Add(actions);
        // Starts disabled. RefreshOutput and SetBusy enable it only when the selected revision
        // carries a physical or predictive refinement and nothing is running.
        physicalView.Content = L("Ver ajuste físico (la red original se conserva)","View physical fit (original network retained)"); AutomationProperties.SetAutomationId(physicalView,"NeuralPhysicalView"); physicalView.Checked += (_,_) => RefreshOutput(); physicalView.Unchecked += (_,_) => RefreshOutput();

        // The controls above are generously sized.  Make the output region scrollable
        // instead of letting automatic warning/status text exceed and cover the plot.
        var outputText = new StackPanel(); outputText.Children.Add(details); outputText.Children.Add(status);
        // Status and detail text sit at the bottom with a height cap of 90, so long warnings
        // scroll instead of taking space from the plot.
        var outputScroll=new ScrollViewer{Content=outputText,MaxHeight=90,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        DockPanel.SetDock(outputScroll,Dock.Bottom);root.Children.Add(outputScroll);
        quality.Foreground = new SolidColorBrush(Color.FromRgb(145,82,0)); quality.FontWeight = FontWeights.SemiBold;
        quality.Text = L("IA experimental · ninguna reconstrucción está aceptada científicamente. Se revisan por separado soporte de entrada y bordes de salida.","Experimental AI · no reconstruction is scientifically accepted. Input support and output endpoints are reviewed separately.");
        var qualityScroll = new ScrollViewer { Content = quality, MaxHeight = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var qualityCard = new Border { Background = new SolidColorBrush(Color.FromRgb(255,246,230)), BorderBrush = new SolidColorBrush(Color.FromRgb(215,165,80)), BorderThickness=new(1), CornerRadius=new(6), Padding=new(8), Margin=new(4,6,4,8), Child=qualityScroll };
        DockPanel.SetDock(qualityCard,Dock.Top); root.Children.Add(qualityCard);
        var footer=new WrapPanel{Margin=new(2,0,2,4)};
        footer.Children.Add(physicalView);
        footer.Children.Add(corrected);
        var supportReview = new Button { Content = L("Revisar soporte y bordes · seleccionada…", "Review support and boundaries · selected…"), Margin=new(4), Padding=new(10,6,10,6) };
        AutomationProperties.SetAutomationId(supportReview, "NeuralBoundaryReviewSelected");
        supportReview.ToolTip = L("Suplemento independiente sobre los valores guardados. No ajusta, no ejecuta IA y no cambia el mapa.", "Separate supplement over stored values. No fit, AI inference or map change.");
        // Routes to ReviewBoundaries, which analyzes the selected revision and opens a separate
        // window. Nothing in the revision list changes.
        supportReview.Click += async (_,_) => await ReviewBoundaries();
        runButtons.Add(supportReview);
        footer.Children.Add(supportReview);
        DockPanel.SetDock(footer,Dock.Top);root.Children.Add(footer);

        var analysisLane = new DockPanel();
        root.Children.Add(analysisLane);

        // The revision list is docked left and the plot is added last, so the plot takes the rest
        // of the lane's width.
        DockPanel.SetDock(outputs,Dock.Left);
        analysisLane.Children.Add(outputs);
        analysisLane.Children.Add(plot);
        // Re-scales the cap on each panel as the window resizes. For example, at 900 high the
        // header cap is 0.26×900 = 234 and the quality cap is 108. At 500 high, 130 is raised to
        // the 140 floor. At 1250 wide the list cap is 275.
        SizeChanged += (_,_) => {
            headerScroll.MaxHeight = Math.Clamp(ActualHeight * 0.26,140,270);
            qualityScroll.MaxHeight = Math.Clamp(ActualHeight * 0.12,70,110);
            outputs.MaxWidth = Math.Clamp(ActualWidth * 0.22,220,280);
        };
        // A selection in the list redraws the plot and scrolls the item into view. Closing is
        // refused while an operation runs: the first close request cancels it, and the user must
        // close again after it finishes.
        source.SelectionChanged += (_,_) => RefreshSource(); outputs.SelectionChanged += (_,_) => { RefreshOutput(); if (outputs.SelectedItem is not null) outputs.ScrollIntoView(outputs.SelectedItem); }; Closing += (_,e) => { if (cancellation is not null) { e.Cancel=true; cancellation.Cancel(); status.Text=L("Cancelando el proceso propio; vuelva a cerrar al terminar.","Cancelling the owned process; close again when finished."); } };
        // Fills the ppm range and status for the initially selected input, index 0.
        RefreshSource();
    }

    /// <summary>
    /// Record copy with fresh arrays for every array member, including each inner row of the jagged
    /// spectra and column groups. The copy shares no array storage with the original.
    /// </summary>
    internal static NeuralDosyRequest Snapshot(NeuralDosyRequest q) => q with {
        BSi=[..q.BSi], Ppm=[..q.Ppm], WidthPpm=[..q.WidthPpm], SignedSpectra=[..q.SignedSpectra.Select(r=>r.ToArray())],
        ColumnGroups=[..q.ColumnGroups.Select(g=>g.ToArray())], ExcludedColumnGroups=[..q.ExcludedColumnGroups.Select(g=>g.ToArray())]
    };
    /// <summary>
    /// Picks Spanish only when the UI language is exactly "es"; any other value yields English.
    /// </summary>
    private static string L(string es,string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// Static, so field initializers can call it to build uniform text boxes with an optional
    /// starting value.
    /// </summary>
    private static TextBox Box(string value="") => new() { Text=value, MinWidth=80, Margin=new(4), Padding=new(6), VerticalContentAlignment=VerticalAlignment.Center };
    private static TextBlock Text(string text) => new() { Text=text, TextWrapping=TextWrapping.Wrap, Margin=new(5), Foreground=new SolidColorBrush(Color.FromRgb(25,49,68)) };
    private Button RunButton(string label, bool all)
    {
        var button = new Button { Content = label, Margin = new(4), Padding = new(12,7,12,7) };
        button.Click += async (_,_) => await Run(all);
        runButtons.Add(button);
        return button;
    }
    /// <summary>
    /// Disables or enables all runButtons and every input control as a group. The physical-view
    /// checkbox is enabled only when idle and when the selected index is inside revisions and that
    /// revision has a refinement. Cancel is enabled only while busy.
    /// </summary>
    private void SetBusy(bool busy) { foreach (var b in runButtons) b.IsEnabled = !busy; foreach (var c in new Control[]{source,method,minimum,maximum,columns,mask,python,runner,drect,dream,review,physicalReview,physicalMinimum,physicalMaximum,physicalBins,outputs,corrected}) c.IsEnabled = !busy; physicalView.IsEnabled=!busy && outputs.SelectedIndex>=0 && outputs.SelectedIndex<revisions.Count && (revisions[outputs.SelectedIndex].PhysicalRefinement is not null || revisions[outputs.SelectedIndex].PredictiveRefinement is not null); cancel.IsEnabled = busy; }
    private void RefreshSource()
    {
        // A negative index means nothing is selected, so nothing is filled in.
        if (source.SelectedIndex < 0) return;
        var q = inputs[source.SelectedIndex];
        // Writes the ppm bounds with the invariant culture, so Number's first, invariant parse
        // reads them back unchanged.
        minimum.Text = q.Ppm.Min().ToString("G10", CultureInfo.InvariantCulture);
        maximum.Text = q.Ppm.Max().ToString("G10", CultureInfo.InvariantCulture);
        review.IsChecked = false;
        status.Text = $"{q.SourceLabel} · {q.BSi.Length} {L("adquisiciones conservadas","retained acquisitions")} · {q.Ppm.Length} ppm · fRef={q.ReferenceFactor:G7} · fT={q.TemperatureFactor:G7}";
    }
    /// <summary>
    /// Tries invariant parsing first, then the UI culture. For example, under a Spanish culture
    /// "1,5" fails the invariant Float parse, which does not allow group separators, then parses as
    /// 1.5. "NaN" or "Infinity" parse but fail IsFinite, so Number throws.
    /// </summary>
    private static double Number(TextBox box) => (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || double.TryParse(box.Text,NumberStyles.Float,UiText.Culture,out v)) && double.IsFinite(v)
        ? v : throw new ArgumentException("Invalid finite number: " + box.Text);

    /// <summary>
    /// Prepares every chosen input before the busy state starts, so a bad form value fails early
    /// with nothing to undo. It then runs the inferences one after another, continuing past
    /// failures of individual items.
    /// </summary>
    private async Task Run(bool all)
    {
        if (cancellation is not null) return;
        try {
            double lo=Number(minimum), hi=Number(maximum), count=Number(columns), fraction=Number(mask)/100;
            // Rejects fractional group counts such as 300.5. "3e2" passes as 300, because Float
            // style allows exponents.
            if (count != Math.Truncate(count)) throw new ArgumentException(L("El número de grupos debe ser entero.","Group count must be an integer."));
            var selected = all ? inputs : [inputs[source.SelectedIndex]];
            // checked() turns an out-of-range count into an OverflowException. The general catch
            // shows its message on the status line.
            var prepared = selected.Select(q=>q.Prepare((string)method.SelectedItem!,lo,hi,checked((int)count),fraction,review.IsChecked==true)).ToArray();
            var runtime = new NeuralDosyRuntimeOptions(python.Text.Trim(),runner.Text.Trim(),drect.Text.Trim(),dream.Text.Trim());
            // firstNewRevision marks where this batch begins, so the summary counts only revisions
            // added by this run.
            cancellation = new(); SetBusy(true); var failures=new List<string>(); int firstNewRevision = revisions.Count;
            for (int i=0;i<prepared.Length;i++)
            {
                // Cancellation is checked between items and also passed into each inference.
                cancellation.Token.ThrowIfCancellationRequested();
                status.Text = $"{i+1}/{prepared.Length} · {prepared[i].SourceLabel} · {L("inferencia local; originales intactos…","local inference; originals unchanged…")}";
                // Progress is created here on the UI thread, so assessment reports update the
                // quality text on that thread. The label is captured per item. Each success adds
                // the revision and its list entry together and selects it.
                try { var label=prepared[i].SourceLabel; var progress=new Progress<SampleDiffusionLinearReview>(assessment => quality.Text=label+"\n"+NeuralDosyDiagnostics.DescribeInput(assessment,UiText.Language)); var revision=await NeuralDosyService.RunAsync(prepared[i],runtime,product,cancellation.Token,progress); revisions.Add(revision); outputs.Items.Add(revision.Input.Method+" · "+revision.Input.SourceLabel); outputs.SelectedIndex=revisions.Count-1; }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { failures.Add(prepared[i].SourceLabel+": "+e.Message); }
            }
            var completed = revisions.Skip(firstNewRevision).ToArray();
            // The endpoint column totals add up the zero-D and upper-D counts of the batch,
            // counting 0 for revisions without a quality assessment.
            var summary = completed.Length+"/"+prepared.Length+L(" inferencias terminadas; "," inferences completed; ")+completed.Length+L(" revisiones científicas pendientes; 0 aceptadas. "," scientific reviews pending; 0 accepted. ")+L("Columnas con máximo en D=0 / Dmáx: ","Columns with maximum at D=0 / Dmax: ")+completed.Sum(r=>r.QualityAssessment?.ZeroEndpointColumns ?? 0)+" / "+completed.Sum(r=>r.QualityAssessment?.UpperEndpointColumns ?? 0)+". "+L("Ningún resultado anterior se ha sustituido; guarde por separado.","No previous result was replaced; save separately.");
            status.Text = summary + (failures.Count==0 ? "" : "\n" + L("Lote IA parcial / bloqueado: ","Partial / blocked AI batch: ") + string.Join("\n",failures));
        } catch (OperationCanceledException) { status.Text = L("Cancelado. Las revisiones ya terminadas siguen visibles; ningún resultado histórico ha cambiado.","Cancelled. Completed reviews remain visible; historical results are unchanged."); } catch (Exception e) { status.Text = e.Message; } finally { cancellation?.Dispose(); cancellation=null; SetBusy(false); }
    }

    private void RefreshOutput()
    {
        // Returns when the selection is outside the revisions list, for example while the list is
        // empty.
        if (outputs.SelectedIndex<0 || outputs.SelectedIndex>=revisions.Count) return; var r=revisions[outputs.SelectedIndex];
        bool refined = r.PhysicalRefinement is not null || r.PredictiveRefinement is not null;
        // The physical view is shown only when the box is checked and the selected revision
        // actually has a refinement. Otherwise the plot falls back to the network output.
        physicalView.IsEnabled = cancellation is null && refined; bool showPhysical = physicalView.IsChecked==true && refined;
        plot.Set(r,corrected.IsChecked==true,showPhysical);
        // When the physical view is shown, a predictive refinement is described in preference to a
        // v1 refinement.
        quality.Text = showPhysical ? r.PredictiveRefinement is not null ? NeuralDosyPredictive.Describe(r,UiText.Language) : NeuralDosyPhysical.Describe(r,UiText.Language) : NeuralDosyDiagnostics.DescribeOutput(r,UiText.Language);
        // The acquisition count reads as the original b values in the physical view and as "→ 30"
        // interpolated nodes otherwise. The checkpoint hash is cut to its first 12 characters, or
        // fewer if it is shorter.
        details.Text=$"{r.Input.Method} · {r.Input.SourceLabel} · {r.Input.BSi.Length}"+(showPhysical?L(" adquisiciones originales"," original acquisitions"):" → 30")+$" · {r.Input.Ppm.Length}/{r.Input.OriginalPpmCount} ppm · "+(showPhysical?L("Método físico independiente: amplitud por nodo condicionada a I(bmín), no fracción molecular. La varianza de DREAM no se transfiere a este ajuste. Red original disponible desmarcando la vista física. ","Separate physical method: per-node amplitude conditional on I(bmin), not molecular fraction. DREAM variance is not transferred to this fit. Uncheck physical view to inspect the original network. "):L("Sin extrapolación; salida normalizada de red, no amplitud integrada. Varianza DREAM: estimación del modelo, no incertidumbre validada. ","No extrapolation; normalized neural output, not integrated amplitude. DREAM variance: model estimate, not validated uncertainty. "))+"SHA256 "+r.Output.CheckpointSha256[..Math.Min(12,r.Output.CheckpointSha256.Length)]+"…\n"+string.Join(" · ",r.Output.Warnings);
    }

    /// <summary>
    /// Creates new refined revisions from original neural revisions. The parents are never
    /// modified, and each result is appended as a new entry.
    /// </summary>
    private async Task Refine(bool all, bool predictive = false)
    {
        if (cancellation is not null) return;
        try {
            if (revisions.Count == 0 || outputs.SelectedIndex < 0) throw new InvalidOperationException(L("Calcule o abra primero una revisión neuronal.","Calculate or open a neural review first."));
            // The node count must be a whole number. checked() below rejects values that do not
            // fit in an int.
            double count = Number(physicalBins); if (count != Math.Truncate(count)) throw new ArgumentException(L("Los nodos deben ser enteros.","Node count must be an integer."));
            var options = new NeuralDosyPhysicalOptions { MinimumMeasuredDSi=Number(physicalMinimum), MaximumMeasuredDSi=Number(physicalMaximum), Bins=checked((int)count), Reviewed=physicalReview.IsChecked==true };
            options.Validate();
            // For "all", takes only unrefined revisions, groups them by source hash and method,
            // and keeps the last one added in each group. That way a ramp that was reconstructed
            // or opened twice is refined once, from its newest revision.
            var selected = all ? revisions.Where(r => r.PhysicalRefinement is null && r.PredictiveRefinement is null).GroupBy(r=>r.Input.SourceHash+":"+r.Input.Method).Select(g=>g.Last()).ToArray() : [revisions[outputs.SelectedIndex]];
            if (selected.Length == 0) throw new InvalidOperationException(L("No hay revisiones neuronales originales en esta lista.","There are no original neural reviews in this list."));
            // A single selection must be an original revision. Refining an already refined
            // revision is refused.
            if (selected.Any(r=>r.PhysicalRefinement is not null || r.PredictiveRefinement is not null)) throw new InvalidOperationException(L("Seleccione la revisión neuronal original para crear una comparación nueva.","Select the original neural review to create a new comparison."));
            var runtime = new NeuralDosyRuntimeOptions(python.Text.Trim(), runner.Text.Trim(), drect.Text.Trim(), dream.Text.Trim());
            cancellation = new(); SetBusy(true); int completed=0; var failures=new List<string>();
            foreach (var parent in selected)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Each refinement runs on the thread pool, with progress routed back to the status
                // line. The physical view is checked before the new item is selected, so the
                // selection change draws the refinement.
                try { var progress = new Progress<string>(message => status.Text=parent.Input.SourceLabel+" · "+message); var refined = predictive ? await Task.Run(() => NeuralDosyPredictive.RefineAsync(parent,options,runtime,cancellation.Token,progress),cancellation.Token) : await Task.Run(()=>NeuralDosyPhysical.Refine(parent,options,cancellation.Token,progress),cancellation.Token); revisions.Add(refined); outputs.Items.Add(RevisionLabel(refined)); physicalView.IsChecked=true; outputs.SelectedIndex=revisions.Count-1; completed++; }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { failures.Add(parent.Input.SourceLabel+": "+e.Message); }
            }
            status.Text = completed+"/"+selected.Length+L(" revisiones físicas nuevas; originales intactos. Guarde por separado. Compatibilidad experimental no establecida."," new physical reviews; originals unchanged. Save separately. Experimental compatibility is not established.")+(failures.Count==0?"":"\n"+string.Join("\n",failures));
        } catch (OperationCanceledException) { status.Text=L("Cancelado; revisiones terminadas conservadas, sin reemplazar resultados.","Cancelled; completed reviews retained without replacing results."); } catch (Exception e) { status.Text=e.Message; } finally { cancellation?.Dispose(); cancellation=null; SetBusy(false); }
    }

    /// <summary>
    /// A predictive refinement takes precedence over v1 in the label. Unrefined revisions get the
    /// same "Method · Source" text that Run uses.
    /// </summary>
    private static string RevisionLabel(NeuralDosyRevision r)
        => r.Input.Method + (r.PredictiveRefinement is not null ? " + " + L("físico predictivo","predictive physical") : r.PhysicalRefinement is not null ? " + " + L("físico v1","physical v1") : "") + " · " + r.Input.SourceLabel;

    private async Task ReviewBoundaries()
    {
        if (cancellation is not null) return;
        // Declared outside the try block so the window below can use them after the finally block
        // has cleared the busy state.
        NeuralDosyRevision? parent = null;
        NeuralDosyBoundaryReview? supplement = null;
        try {
            if (outputs.SelectedIndex < 0 || outputs.SelectedIndex >= revisions.Count) throw new InvalidOperationException(L("Calcule o abra primero una revisión y selecciónela.","Calculate or open a review and select it first."));
            parent = revisions[outputs.SelectedIndex];
            cancellation = new(); SetBusy(true);
            status.Text = L("Comprobando el soporte de los coeficientes guardados; sin inferencia ni ajuste…","Checking support of stored coefficients; no inference or fitting…");
            // The analysis runs off the UI thread and can be cancelled through the shared token.
            supplement = await Task.Run(() => NeuralDosyBoundaryReviewService.Analyze(parent,cancellation.Token), cancellation.Token);
            status.Text = L("Diagnóstico separado preparado. El mapa y todos sus valores permanecen intactos.","Separate diagnostic prepared. The map and all its values remain unchanged.");
        } catch (OperationCanceledException) { status.Text=L("Diagnóstico cancelado; revisión anterior intacta.","Diagnostic cancelled; original review unchanged."); }
        catch (Exception e) { status.Text=e.Message; }
        finally { cancellation?.Dispose(); cancellation=null; SetBusy(false); }
        // The child window opens only after a successful analysis and after busy state has ended,
        // so a failure to open it cannot leave the dialog locked.
        if (parent is not null && supplement is not null)
        {
            try { new NeuralDosyBoundaryWindow(this,product,parent,supplement).Show(); } catch (Exception e) { status.Text=L("No se ha podido abrir el diagnóstico; la revisión y el mapa no se han modificado. ","The diagnostic could not be opened; the review and map remain unchanged. ")+e.Message; }
        }
    }

    /// <summary>
    /// Saves either every revision or only the selected one into a new JSON file. The list to save
    /// is taken before the file dialog opens.
    /// </summary>
    private async Task Save(bool selectedOnly=false)
    {
        if (cancellation is not null) return;
        try {
            if (revisions.Count==0) throw new InvalidOperationException(L("No hay revisiones IA terminadas.","No completed AI reviews."));
            if (selectedOnly && (outputs.SelectedIndex<0 || outputs.SelectedIndex>=revisions.Count)) throw new InvalidOperationException(L("Seleccione una revisión terminada.","Select a completed review."));
            var toSave = selectedOnly ? new[] { revisions[outputs.SelectedIndex] } : revisions.ToArray();
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Neural DOSY revision (*.json)|*.json",FileName="DOSY_AI_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".json",OverwritePrompt=true};
            // A cancelled file dialog returns before the busy state starts. The finally block
            // still runs and simply re-enables the controls.
            if (dialog.ShowDialog(this) != true) return;
            cancellation=new(); SetBusy(true); status.Text=L("Verificando y guardando la evidencia; la ventana sigue disponible…","Verifying and saving evidence; the window remains responsive…");
            // The service call runs on the thread pool with the shared token, so the user can
            // cancel a long save.
            await Task.Run(()=>NeuralDosyService.SaveNewAsync(dialog.FileName,toSave,cancellation.Token),cancellation.Token);
            status.Text=L("Revisión y SHA256 guardados en un archivo nuevo: ","Review and SHA256 saved to a new file: ")+dialog.FileName;
        } catch (OperationCanceledException) { status.Text=L("Guardado cancelado; resultados anteriores conservados.","Save cancelled; previous results retained."); } catch (Exception e) { status.Text=e.Message; } finally { cancellation?.Dispose(); cancellation=null; SetBusy(false); }
    }

    /// <summary>
    /// Loads revisions from a chosen JSON file and appends them after the existing ones, keeping
    /// list items and revisions in step.
    /// </summary>
    private async Task Open()
    {
        if (cancellation is not null) return;
        try {
            var dialog=new Microsoft.Win32.OpenFileDialog { Filter="Neural DOSY revision (*.json)|*.json", CheckFileExists=true };
            if (dialog.ShowDialog(this)!=true) return;
            cancellation=new(); SetBusy(true); status.Text=L("Leyendo y verificando la evidencia guardada; sin recalcular…","Reading and verifying saved evidence; no recalculation…");
            var loaded=await Task.Run(()=>NeuralDosyService.LoadAsync(dialog.FileName,cancellation.Token),cancellation.Token);
            // Every loaded revision gets its own label, and the last entry in the list is
            // selected.
            foreach(var r in loaded) { revisions.Add(r); outputs.Items.Add(RevisionLabel(r)); } outputs.SelectedIndex=revisions.Count-1; status.Text=L("Revisión verificada abierta sin ejecutar IA ni recalcular.","Verified review opened without AI inference or recalculation.");
        } catch (OperationCanceledException) { status.Text=L("Apertura cancelada; la lista anterior se conserva.","Open cancelled; previous list retained."); } catch (Exception e) { status.Text=e.Message; } finally { cancellation?.Dispose(); cancellation=null; SetBusy(false); }
    }
}
