/*
 * Drives a bilingual WPF window that takes a spatially encoded diffusion acquisition (CPMG raw
 * data, or an imported uniform EPSI/SPEN contract) through calibration, inversion, control
 * comparison and review. A loaded `SequenceWorkflowDocument` is kept as a snapshot, and the
 * editable text fields are merged back into a fresh copy by `Capture` whenever an action needs
 * current values. `CalculateAsync` runs `SequenceWorkflow.Run` on a background task with the
 * captured copy and records it as `fittedDocument` beside the result. Any relevant edit or newly
 * set document clears both, so export and review acceptance only ever see a result paired with the
 * exact input that produced it. Every visible string is registered as a closure in `translations`
 * and re-run on language change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

public sealed class SequenceWorkflowWindow : Window
{
    /// <summary>
    /// Each closure rewrites one piece of UI text for the current language. `RefreshLanguage` runs
    /// them in registration order, and the list only grows while the window lives.
    /// </summary>
    private readonly List<Action> translations = new();
    /// <summary>
    /// Text boxes keyed by the names passed to `Field`. `Number`, `Capture` and `SetDocument` look
    /// them up by these keys, so a key not created in the constructor throws
    /// `KeyNotFoundException`.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly TabControl tabs = new();
    private readonly WrapPanel toolbar = new();
    private readonly TextBlock readiness = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly TextBlock resultText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly TextBlock sourceText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    /// <summary>
    /// All three grids auto-generate columns from the property names of their row objects. Headers
    /// come from `ColumnCaption`.
    /// </summary>
    private readonly DataGrid echoes = Table(); private readonly DataGrid spatial = Table(); private readonly DataGrid controls = Table();
    private readonly CheckBox reviewed = new(); private readonly CheckBox controlReviewed = new();
    private readonly ComboBox plotChoice = new() { SelectedIndex = 0, Margin = new Thickness(8), Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly SequenceMatrixPlot plot = new() { MinHeight = 290 };
    private readonly CpmgImage preview = new() { MinHeight = 220, Signed = true };
    /// <summary>
    /// Receives an accepted review. When it is null, `Accept` refuses and only export remains.
    /// </summary>
    private readonly Action<ScientificReviewRecord>? acceptReview;
    private readonly Button run;
    private readonly Button cancel;
    /// <summary>
    /// Last document set through `SetDocument`. Field edits are not written back here; they exist
    /// only in the copies `Capture` returns.
    /// </summary>
    private SequenceWorkflowDocument? document;
    /// <summary>
    /// Input that produced `result`. It is always set and cleared together with `result`.
    /// </summary>
    private SequenceWorkflowDocument? fittedDocument;
    private SequenceWorkflowResult? result;
    /// <summary>
    /// Non-null only while `CalculateAsync` is running, so it also serves as the busy flag that
    /// blocks a second start.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// `loading` suppresses `Edited` while `SetDocument` fills the fields. `closed` stops a
    /// finishing calculation from touching the UI after the window closes.
    /// </summary>
    private bool loading, closed;
    /// <summary>
    /// Goes through `Capture`, so reading it throws when a numeric field cannot be parsed or the
    /// FFT size is out of range.
    /// </summary>
    public SequenceWorkflowDocument? CurrentDocument => document is null ? null : Capture();
    public SequenceWorkflowResult? CurrentResult => result;
    /// <summary>
    /// Only the exact language code "es" selects Spanish; any other language shows English.
    /// </summary>
    private static string Bi(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Builds the header and toolbar, a bottom bar with readiness text and run/cancel/export, and
    /// six tab pages. It then wires edit tracking, language and close handling, and finally
    /// refreshes all texts.
    /// </summary>
    public SequenceWorkflowWindow(Window owner, UltrafastCpmgRaw? raw = null, Action<ScientificReviewRecord>? acceptReview = null)
    {
        this.acceptReview = acceptReview; Owner = owner; Width = 1200; Height = 850; MinWidth = 960; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; SetResourceReference(StyleProperty, typeof(Window));
        SetResourceReference(BackgroundProperty, "CanvasBrush"); SetResourceReference(ForegroundProperty, "InkBrush");
        DesktopUiLocalization.SetSkip(this, true); translations.Add(() => Title = Bi("Prime · recorrido SPEN / ultrafast", "Prime · SPEN / ultrafast workflow"));
        var root = new DockPanel { Margin = new Thickness(18) }; Content = root;
        var header = new StackPanel { Children = { Label("De los datos crudos a la comparación experimental", "From raw data to experimental comparison", 24), Label("Datos → ecos → fase y posición → perfil/kernel → inversión → controles", "Data → echoes → phase and position → profile/kernel → inversion → controls", 12) } };
        toolbar.Children.Add(Action("Abrir CPMG SER…", "Open CPMG SER…", OpenCpmg));
        toolbar.Children.Add(Action("Importar contrato SPEN/EPSI…", "Import SPEN/EPSI contract…", OpenSpen));
        toolbar.Children.Add(Action("Cargar trabajo…", "Load workflow…", Load));
        toolbar.Children.Add(AsyncAction("Guardar trabajo…", "Save workflow…", SaveAsync));
        toolbar.Children.Add(Action("Planificar adquisición…", "Plan acquisition…", () => new AcquisitionPlannerWindow(this, null).Show()));
        header.Children.Add(toolbar); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var bottom = new StackPanel(); bottom.Children.Add(readiness);
        var actions = new WrapPanel() { };
        // Created through `AsyncAction`, so exceptions and cancellation from `CalculateAsync` end
        // up in the readiness text instead of escaping the click handler.
        run = AsyncAction("Reconstruir e invertir", "Reconstruct and invert", CalculateAsync); actions.Children.Add(run);
        // Stays disabled except while a calculation runs; cancelling the token surfaces as
        // `OperationCanceledException` in the run button's handler.
        cancel = Action("Cancelar", "Cancel", () => cancellation?.Cancel()); cancel.IsEnabled = false; actions.Children.Add(cancel);
        actions.Children.Add(AsyncAction("Exportar resultado y trazabilidad…", "Export result and provenance…", ExportAsync));
        bottom.Children.Add(actions); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        // Added last and without a dock setting, so the DockPanel gives the tab control all the
        // space left between header and bottom bar.
        root.Children.Add(tabs);

        // Pages are added in order, so tab indexes follow it: `Preview` jumps to 1 (Echoes) and a
        // finished calculation to 4 (Inversion).
        var data = Page("1 · Datos", "1 · Data"); data.Children.Add(sourceText);
        data.Children.Add(Label("CPMG usa una transformada espacial y tiempo de eco. EPSI uniforme usa su contrato explícito de orden, fase, eje espacial y kernel. Importe el contrato de la secuencia realmente adquirida.", "CPMG uses one spatial transform and echo time. Uniform EPSI uses its explicit echo-order, phase, spatial-axis and kernel contract. Import the contract for the acquired sequence."));
        Field(data, "sample", "Identidad de la muestra/preparación", "Sample/preparation identity"); Field(data, "nucleus", "Núcleo", "Nucleus"); Field(data, "solvent", "Disolvente", "Solvent"); Field(data, "temperature", "Temperatura adquirida / K", "Acquisition temperature / K"); Field(data, "sequence", "Programa de pulsos y evidencia del contrato", "Pulse program and contract evidence");
        var echoPage = Page("2 · Ecos", "2 · Echoes"); echoPage.Children.Add(Label("Orden de los registros y tiempos de eco: se importan del contrato revisado. Los ecos CPMG no son una dimensión ppm; el eje temporal permanece sin transformar.", "Record order and echo times come from the reviewed contract. CPMG echoes are not a ppm dimension; the time axis remains untransformed.")); echoPage.Children.Add(echoes); echoPage.Children.Add(preview);
        var phasePage = Page("3 · Fase / eje", "3 · Phase / axis"); phasePage.Children.Add(Label("CPMG: fase global y desplazamiento se aplican a los registros complejos; las fases espaciales importadas se aplican después. La señal real conserva su signo. Declare el tratamiento del filtro digital en la evidencia de fase.", "CPMG: global phase and shift are applied to complex records; imported spatial phases are applied afterwards. Real signal retains its sign. Document digital-filter handling in the phase evidence."));
        // These CPMG processing and evidence fields are disabled by `SetDocument` when the
        // document has no CPMG section.
        Field(phasePage, "zeroFill", "Puntos FFT (potencia de 2)", "FFT points (power of 2)"); Field(phasePage, "phase", "Fase global / grados", "Global phase / degrees"); Field(phasePage, "shift", "Desplazamiento circular / puntos complejos", "Circular shift / complex points"); Field(phasePage, "phaseEvidence", "Evidencia de fase/filtro", "Phase/filter evidence"); Field(phasePage, "positionEvidence", "Evidencia del eje espacial y unidades", "Spatial-axis evidence and units"); phasePage.Children.Add(Action("Previsualizar fase CPMG", "Preview CPMG phase", Preview));
        var calibPage = Page("4 · Perfil / kernel", "4 · Profile / kernel");
        calibPage.Children.Add(Label("Importe la calibración CPMG con índices, posición, fase, perfil de bobina, kernel y rejillas D/T₂. Las coordenadas y el perfil deben corresponder a los mismos puntos. En EPSI, la respuesta de bobina debe estar documentada dentro del kernel aportado.", "Import CPMG calibration containing indices, coordinates, phase, coil profile, kernel and D/T2 grids. Coordinates and profile must match the same positions. In EPSI, coil response must be documented in the supplied kernel."));
        var buttons = new WrapPanel(); buttons.Children.Add(Action("Importar calibración CPMG…", "Import CPMG calibration…", ImportCalibration)); buttons.Children.Add(Action("Guardar plantilla de calibración…", "Save calibration template…", ExportCalibration)); buttons.Children.Add(Action("Importar perfil medido CSV…", "Import measured profile CSV…", ImportCoil)); calibPage.Children.Add(buttons); calibPage.Children.Add(spatial);
        calibPage.Children.Add(Label("CSV del perfil: position,profile; separador coma y decimales con punto. Debe contener exactamente el eje de posiciones seleccionado. El archivo se conserva por su SHA-256.", "Profile CSV: position,profile; comma separator and decimal point. It must contain exactly the selected position axis. The source file is recorded by SHA-256.", 12)); reviewed.Content = Label("He revisado orden, fase, posición, perfil y kernel de esta secuencia", "I reviewed echo order, phase, position, profile and kernel for this sequence", 12); calibPage.Children.Add(reviewed);
        var invert = Page("5 · Inversión", "5 · Inversion"); invert.Children.Add(Label("NNLS con kernel suministrado · parámetros avanzados opcionales", "NNLS with supplied kernel · optional advanced parameters", 12));
        var advanced = new StackPanel(); Field(advanced, "ridge", "Ridge CPMG (0 por defecto)", "CPMG ridge (default 0)");
        var exp = new Expander { Content = advanced, IsExpanded = false, Margin = new Thickness(8) }; translations.Add(() => exp.Header = Bi("Avanzado · regularización", "Advanced · regularization")); invert.Children.Add(exp);
        // Replacing `ItemsSource` resets the selection, so the index is saved and restored.
        // `Math.Max` turns an initial -1 into 0. The item order must match the switch in
        // `RefreshPlot`: 0 weights, 1 observed, 2 prediction, 3 residuals.
        translations.Add(() => { var i = plotChoice.SelectedIndex; plotChoice.ItemsSource = new[] { Bi("Mapa de amplitudes", "Amplitude map"), Bi("Señal observada", "Observed signal"), Bi("Predicción", "Prediction"), Bi("Residuos con signo", "Signed residuals") }; plotChoice.SelectedIndex = Math.Max(0, i); });
        plotChoice.SelectionChanged += (_, _) => RefreshPlot(); invert.Children.Add(plotChoice); invert.Children.Add(plot); invert.Children.Add(resultText);
        var controlsPage = Page("6 · Controles / informe", "6 · Controls / report");
        controlsPage.Children.Add(Label("Compare una región D–T₂ o ppm–D con un control DOSY convencional de la misma muestra y condiciones. La tolerancia se declara antes de comparar; el resultado nunca se reescala para hacerlo coincidir.", "Compare a D–T2 or ppm–D region against a conventional DOSY control of the same sample and conditions. Declare the tolerance before comparing; the result is never rescaled to force agreement."));
        controlsPage.Children.Add(Action("Importar controles documentados JSON…", "Import documented controls JSON…", ImportControls));
        controlsPage.Children.Add(Action("Guardar plantilla de control…", "Save control template…", ExportControlTemplate));
        controlsPage.Children.Add(controls);
        var controlInput = new StackPanel(); var controlExpander = new Expander { Content = controlInput, IsExpanded = false, Margin = new Thickness(8) }; translations.Add(() => controlExpander.Header = Bi("Añadir control DOSY y región correspondiente", "Add DOSY control and corresponding region")); controlsPage.Children.Add(controlExpander);
        // The tolerance defaults to 0.05 and, like every numeric field, is read through `Number`
        // when a control is added.
        Field(controlInput, "controlLabel", "Identidad del pico/banda del control", "Control peak/band identity"); Field(controlInput, "controlHash", "SHA-256 del resultado DOSY convencional", "Conventional DOSY result SHA-256"); Field(controlInput, "controlD", "D del control / ×10⁻⁹ m²/s", "Control D / ×10⁻⁹ m²/s"); Field(controlInput, "controlU", "Incertidumbre estándar de D (opcional)", "D standard uncertainty (optional)"); Field(controlInput, "controlDmin", "D mínima de la región / ×10⁻⁹ m²/s", "Region minimum D / ×10⁻⁹ m²/s"); Field(controlInput, "controlDmax", "D máxima de la región / ×10⁻⁹ m²/s", "Region maximum D / ×10⁻⁹ m²/s"); Field(controlInput, "controlOtherMin", "Límite inferior: T₂ / s (CPMG) o ppm (EPSI)", "Lower limit: T2 / s (CPMG) or ppm (EPSI)"); Field(controlInput, "controlOtherMax", "Límite superior: T₂ / s (CPMG) o ppm (EPSI)", "Upper limit: T2 / s (CPMG) or ppm (EPSI)"); Field(controlInput, "controlTolerance", "Tolerancia relativa declarada (0–0,5)", "Declared relative tolerance (0–0.5)"); fields["controlTolerance"].Text = "0.05"; Field(controlInput, "controlEvidence", "Fuente, preparación, condiciones y justificación", "Source, preparation, conditions and justification");
        controlReviewed.Content = Label("Confirmo la misma muestra, núcleo, disolvente y temperatura; he revisado la región", "I confirm the same sample, nucleus, solvent and temperature; I reviewed the region", 12); controlInput.Children.Add(controlReviewed); controlInput.Children.Add(Action("Añadir control", "Add control", AddControl)); controlInput.Children.Add(Action("Retirar control seleccionado", "Remove selected control", RemoveControl));
        Field(controlsPage, "reviewNote", "Interpretación, controles y límites revisados", "Reviewed interpretation, controls and limitations"); controlsPage.Children.Add(Action("Añadir revisión al proyecto/informe", "Add review to project/report", Accept)); controlsPage.Children.Add(Label("Fuentes: UF D–T₂ 10.1038/ncomms9363; chirp 10.1002/mrc.4540; SPEN-DOSY 10.1039/C6CC09028A, 10.1002/mrc.5194 y 10.1002/mrc.5488.", "Sources: UF D–T2 10.1038/ncomms9363; chirp 10.1002/mrc.4540; SPEN-DOSY 10.1039/C6CC09028A, 10.1002/mrc.5194 and 10.1002/mrc.5488."));
        // Only fields that feed the calculation invalidate the result. Control inputs and the
        // review note are excluded by their key prefix, so typing there keeps the current result.
        // Toggling the review checkbox does invalidate it.
        foreach (var p in fields.Where(p => p.Key != "reviewNote" && !p.Key.StartsWith("control", StringComparison.Ordinal))) p.Value.TextChanged += (_, _) => Edited(); reviewed.Click += (_, _) => Edited();
        // On close, any running calculation is cancelled and the handler is removed from the
        // static `UiText.LanguageChanged` event, so that event no longer references this window.
        UiText.LanguageChanged += LanguageChanged; Closed += (_, _) => { closed = true; cancellation?.Cancel(); UiText.LanguageChanged -= LanguageChanged; };
        // The property name is stored in `SortMemberPath` because `RefreshLanguage` later
        // re-captions existing columns from it.
        foreach (var g in new[] { echoes, spatial, controls }) g.AutoGeneratingColumn += (_, e) => { e.Column.SortMemberPath = e.PropertyName; e.Column.Header = ColumnCaption(e.PropertyName); };
        // When raw CPMG data is passed in, the window opens with a document built from it;
        // otherwise it starts empty until something is opened or loaded.
        if (raw is not null) SetDocument(SequenceWorkflow.FromCpmg(raw));
        RefreshLanguage();
    }
    private static DataGrid Table() => new() { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, MinHeight = 140, MaxHeight = 280, Margin = new Thickness(8) };
    /// <summary>
    /// Sets the text immediately and also registers it for later language switches.
    /// </summary>
    private TextBlock Label(string es, string en, double size = 12) { var label = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(8) }; translations.Add(() => label.Text = Bi(es, en)); label.Text = Bi(es, en); return label; }
    /// <summary>
    /// Wraps each page in a scroll viewer so long pages scroll inside their tab.
    /// </summary>
    private StackPanel Page(string es, string en) { var page = new StackPanel(); var tab = new TabItem { Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }; translations.Add(() => tab.Header = Bi(es, en)); tabs.Items.Add(tab); return page; }
    private void Field(Panel p, string key, string es, string en) { p.Children.Add(Label(es, en)); var t = new TextBox { Margin = new Thickness(8, 0, 8, 6), Padding = new Thickness(8), MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 280 }; fields[key] = t; p.Children.Add(t); }
    /// <summary>
    /// Exceptions from synchronous actions are shown as translated readiness text. Validation
    /// failures in this class are thrown on purpose and reported this way.
    /// </summary>
    private Button Action(string es, string en, Action action) { var b = new Button { Margin = new Thickness(5), Padding = new Thickness(12, 8, 12, 8) }; translations.Add(() => b.Content = Bi(es, en)); b.Click += (_, _) => { try { action(); } catch (Exception ex) { readiness.Text = UiText.TranslateDisplay(ex.Message); } }; return b; }
    /// <summary>
    /// The click handler is async void, so every exception must be caught here. Cancellation gets
    /// its own message; anything else shows the translated exception message.
    /// </summary>
    private Button AsyncAction(string es, string en, Func<Task> action) { var b = new Button { Margin = new Thickness(5), Padding = new Thickness(12, 8, 12, 8) }; translations.Add(() => b.Content = Bi(es, en)); b.Click += async (_, _) => { try { await action(); } catch (OperationCanceledException) { readiness.Text = Bi("Cancelado.", "Cancelled."); } catch (Exception ex) { readiness.Text = UiText.TranslateDisplay(ex.Message); } }; return b; }
    private double Number(string key)
    {
        // Tries the UI culture first, then invariant. With Spanish culture, "0,05" parses as 0.05.
        // "0.05" fails there because `NumberStyles.Float` does not allow group separators, so the
        // invariant retry reads it as 0.05. The error message names the field key, not its label.
        if (!double.TryParse(fields[key].Text, NumberStyles.Float, UiText.Culture, out var value) && !double.TryParse(fields[key].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new ArgumentException(Bi("Complete el número: ", "Complete number: ") + key);
        return value;
    }
    public void SetDocument(SequenceWorkflowDocument input)
    {
        // The snapshot becomes `document`, while the fields below are filled from `input`.
        // `loading` keeps these assignments from triggering `Edited`.
        document = SequenceWorkflow.Snapshot(input); loading = true;
        try
        {
            // The "R" round-trip format with invariant culture writes the temperature back
            // exactly; `Number` accepts it through its invariant fallback.
            fields["sample"].Text = input.SampleId; fields["nucleus"].Text = input.Nucleus; fields["solvent"].Text = input.Solvent; fields["temperature"].Text = input.TemperatureK.ToString("R", CultureInfo.InvariantCulture); fields["sequence"].Text = input.SequenceEvidence;
            var c = input.Cpmg;
            // Without CPMG, the processing fields are blanked and ridge shows "0". The review box
            // takes the CPMG flag first, then the SPEN flag, and is unchecked when neither exists.
            fields["zeroFill"].Text = c?.Processing.ZeroFill.ToString(CultureInfo.InvariantCulture) ?? ""; fields["phase"].Text = c?.Processing.PhaseDegrees.ToString("R", CultureInfo.InvariantCulture) ?? ""; fields["shift"].Text = c?.Processing.CircularShiftComplexPoints.ToString("R", CultureInfo.InvariantCulture) ?? ""; fields["ridge"].Text = c?.Ridge.ToString("R", CultureInfo.InvariantCulture) ?? "0"; fields["phaseEvidence"].Text = c?.PhaseEvidence ?? ""; fields["positionEvidence"].Text = c?.PositionEvidence ?? ""; reviewed.IsChecked = c?.PhaseAndSequenceReviewed ?? input.Spen?.Reviewed ?? false;
            foreach (var key in new[] { "zeroFill", "phase", "shift", "ridge", "phaseEvidence", "positionEvidence" }) fields[key].IsEnabled = c is not null;
            // For SPEN, each echo time is index × spacing: with 0.002 s spacing the third record
            // (i = 2) shows 0.004 s. For CPMG, times come from the calibration array, and
            // `ElementAtOrDefault` shows 0 where that array is shorter than the echo order.
            echoes.ItemsSource = c is null ? input.Spen?.EchoOrder.Select((e, i) => new { Record = e, Time_s = i * input.Spen.EchoSpacingSeconds }).ToArray() : c.EchoOrder.Select((e, i) => new { Record = e, Time_s = c.EchoTimesSeconds.ElementAtOrDefault(i) }).ToArray();
            // Rows follow `SpatialIndices`; shorter parallel arrays yield 0 or null instead of
            // throwing, and a missing kernel row counts as 0 bins. SPEN documents leave the grid
            // empty.
            spatial.ItemsSource = c?.SpatialIndices.Select((z, i) => new { Index = z, Position = c.PositionAxis.ElementAtOrDefault(i), Unit = c.PositionUnit, Phase_rad = c.SpatialPhaseRadians.ElementAtOrDefault(i), Profile = c.CoilProfile.ElementAtOrDefault(i), KernelBins = c.DiffusionKernel.ElementAtOrDefault(i)?.Length ?? 0 }).ToArray();
            controls.ItemsSource = input.Controls;
            // Setting any document discards the previous result, so export and review cannot pair
            // a result with a different input.
            result = null; fittedDocument = null; RefreshDynamic();
        }
        finally { loading = false; }
    }
    private SequenceWorkflowDocument Capture()
    {
        // Every action that reads the form fails here until a document is open.
        var input = document ?? throw new InvalidOperationException(Bi("Abra primero una adquisición o trabajo.", "Open an acquisition or workflow first."));
        if (input.Cpmg is { } c)
        {
            // The FFT size must be a whole number from 8 to 8192: "1024" passes, while "1024.5"
            // and "4" are rejected.
            var zero = Number("zeroFill"); if (zero != Math.Truncate(zero) || zero < 8 || zero > 8192) throw new ArgumentException("FFT: integer 8–8192 required.");
            // Nested `with` expressions produce new records, so `document` itself keeps its loaded
            // values; only the returned copy carries the field edits.
            input = input with { Cpmg = c with { Processing = c.Processing with { ZeroFill = (int)zero, PhaseDegrees = Number("phase"), CircularShiftComplexPoints = Number("shift") }, Ridge = Number("ridge"), PhaseEvidence = fields["phaseEvidence"].Text, PositionEvidence = fields["positionEvidence"].Text, PhaseAndSequenceReviewed = reviewed.IsChecked == true } };
        }
        else if (input.Spen is { } s) input = input with { Spen = s with { Reviewed = reviewed.IsChecked == true } };
        // Identity fields are trimmed before use, so a value of spaces becomes empty.
        return input with { SampleId = fields["sample"].Text.Trim(), Nucleus = fields["nucleus"].Text.Trim(), Solvent = fields["solvent"].Text.Trim(), TemperatureK = Number("temperature"), SequenceEvidence = fields["sequence"].Text.Trim() };
    }
    /// <summary>
    /// Drops the current result on any relevant user edit. It is ignored while `SetDocument` is
    /// filling fields.
    /// </summary>
    private void Edited() { if (loading) return; result = null; fittedDocument = null; RefreshDynamic(); }
    private void RefreshDynamic()
    {
        // Shows the route, whether the data is synthetic or supplied, and the source hash computed
        // from the document.
        sourceText.Text = document is null ? Bi("Abra los datos o cargue un trabajo guardado.", "Open raw data or load a saved workflow.") : document.Route + " · " + (document.Synthetic ? Bi("SINTÉTICO", "SYNTHETIC") : Bi("DATOS APORTADOS", "SUPPLIED DATA")) + "\nSHA-256 " + SequenceWorkflow.SourceHash(document);
        if (result is { } res)
        {
            resultText.Text = Bi("Residuo relativo: ", "Relative residual: ") + res.RelativeResidual.ToString("P3", UiText.Culture) + "\n" + UiText.TranslateDisplay(res.Notice);
            // After a calculation, the controls grid shows the result's evaluated controls instead
            // of the document's list.
            controls.ItemsSource = res.Controls; readiness.Text = Bi("Cálculo terminado. Revise residuos y controles antes de añadirlo al informe.", "Calculation complete. Review residuals and controls before adding to the report.");
        }
        else { resultText.Text = Bi("Sin resultado vigente: reconstruya tras editar.", "No current result: reconstruct after editing."); try { readiness.Text = string.Join("\n", SequenceWorkflow.CheckReadiness(Capture()).Take(3).Select(UiText.TranslateDisplay)); } catch (Exception ex) { readiness.Text = UiText.TranslateDisplay(ex.Message); } }
        RefreshPlot();
    }
    private void RefreshPlot()
    {
        // Index 0, and -1 before any item is selected, fall to the default arm and plot the fitted
        // weights.
        var r = result; double[][]? m = r is null ? null : plotChoice.SelectedIndex switch { 1 => r.Observed, 2 => r.Prediction, 3 => r.Residual, _ => r.Weights };
        var cpmg = plotChoice.SelectedIndex == 0;
        plot.Values = m;
        // The amplitude map uses the result's D and other axes. The raw views use echo times for
        // CPMG or the result's other axis for SPEN across x, and the position axis across y. With
        // no result, every axis ends up null.
        plot.XAxis = cpmg ? r?.OtherAxis : fittedDocument?.Cpmg?.EchoTimesSeconds ?? (fittedDocument?.Spen is null ? null : r?.OtherAxis);
        plot.YAxis = cpmg ? r?.MeasuredD : fittedDocument?.Cpmg?.PositionAxis ?? fittedDocument?.Spen?.PositionAxis;
        // Observed, predicted and residual views are drawn signed, because they can be negative.
        plot.Caption = cpmg && r is not null ? "D / ×10⁻⁹ m²·s⁻¹ × " + r.OtherAxisUnit : Bi("Posición × eco / frecuencia", "Position × echo / frequency"); plot.Signed = !cpmg; plot.InvalidateVisual();
    }
    private void Preview()
    {
        // Previews with the processing values currently in the fields, including unsaved edits. It
        // runs on the UI thread without cancellation and then switches to the Echoes tab.
        var input = Capture(); if (input.RawCpmg is null || input.Cpmg is null) throw new InvalidOperationException("Preview requires a CPMG acquisition."); preview.Preview = UltrafastCpmg.Preview(input.RawCpmg, input.Cpmg.Processing, CancellationToken.None); preview.InvalidateVisual(); tabs.SelectedIndex = 1;
    }
    public async Task CalculateAsync()
    {
        // The input is captured and snapshotted before the task starts, so later edits cannot
        // change what is fitted. The tabs and toolbar are disabled so no other document can be set
        // mid-run.
        if (cancellation is not null) return; var input = SequenceWorkflow.Snapshot(Capture()); result = null; fittedDocument = null; RefreshPlot(); cancellation = new CancellationTokenSource(); run.IsEnabled = false; cancel.IsEnabled = true; tabs.IsEnabled = false; toolbar.IsEnabled = false;
        // If the window closed during the run, the output is dropped. Otherwise, result and fitted
        // input are stored together and the Inversion tab is shown.
        try { var output = await Task.Run(() => SequenceWorkflow.Run(input, cancellation.Token), cancellation.Token); if (closed) return; result = output; fittedDocument = input; tabs.SelectedIndex = 4; RefreshDynamic(); }
        finally { cancellation.Dispose(); cancellation = null; if (!closed) { run.IsEnabled = true; cancel.IsEnabled = false; tabs.IsEnabled = true; toolbar.IsEnabled = true; } }
    }
    private static T Read<T>(string file)
    {
        // Files over 64 MiB (67,108,864 bytes) are refused before reading. JSON that deserializes
        // to null is reported as an empty file.
        if (new FileInfo(file).Length > 64 * 1024 * 1024) throw new InvalidDataException("Workflow file exceeds 64 MiB.");
        return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonDefaults.Options) ?? throw new InvalidDataException("Empty workflow file.");
    }
    private string? Choose(string filter = "JSON|*.json") { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter }; return dialog.ShowDialog(this) == true ? dialog.FileName : null; }
    /// <summary>
    /// The Bruker reader is given the directory holding the chosen `ser` file, not the file itself.
    /// </summary>
    private void OpenCpmg() { if (Choose("Bruker SER|ser") is { } f) SetDocument(SequenceWorkflow.FromCpmg(UltrafastCpmg.ReadBruker(Path.GetDirectoryName(f)!))); }
    private void OpenSpen()
    {
        // Starts a new uniform EPSI/SPEN document around the imported contract with empty sample
        // fields and no controls. The contract's review flag is forced off so it must be
        // reconfirmed.
        if (Choose() is not { } f) return; var spen = Read<SpatialReconstructionInput>(f); SetDocument(new("pelbetor.sequence-workflow.v1", "uniform-epsi-spen", false, "", "", "", 0, "", null, null, spen with { Reviewed = false }, []));
    }
    private void Load()
    {
        // Only the exact v1 schema string is accepted.
        if (Choose() is not { } f) return; var item = Read<SequenceWorkflowDocument>(f); if (item.Schema != "pelbetor.sequence-workflow.v1") throw new InvalidDataException("Unsupported workflow schema."); SetDocument(item);
    }
    /// <summary>
    /// Captures first, so invalid fields abort before the save dialog opens; the saved JSON
    /// includes unsaved field edits.
    /// </summary>
    private async Task SaveAsync() { var data = Capture(); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "spatial-sequence-workflow.json" }; if (dialog.ShowDialog(this) == true) await AtomicProjectFile.WriteAsync(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(data, JsonDefaults.Options), CancellationToken.None); }
    private void ImportCalibration()
    {
        // Requires CPMG raw data. The imported calibration replaces the whole CPMG section,
        // overriding the processing fields, and resets its review flag. Current identity fields
        // are kept through `Capture`.
        var input = Capture(); if (input.RawCpmg is null) throw new InvalidOperationException("Open CPMG raw data before importing its calibration."); if (Choose() is not { } f) return; var data = Read<CpmgWorkflowCalibration>(f); SetDocument(input with { Cpmg = data with { PhaseAndSequenceReviewed = false } });
    }
    /// <summary>
    /// Writes the current CPMG section, including field edits, so it can be edited and re-imported
    /// with `ImportCalibration`.
    /// </summary>
    private void ExportCalibration() { var c = Capture().Cpmg ?? throw new InvalidOperationException("Open CPMG raw data first."); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "cpmg-calibration-template.json" }; if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(c, JsonDefaults.Options)); }
    private void ImportCoil()
    {
        // A position axis of fewer than four points is treated as no spatial calibration yet.
        var input = Capture(); var c = input.Cpmg ?? throw new InvalidOperationException("Open CPMG raw data and its spatial calibration first."); if (c.PositionAxis.Length < 4) throw new InvalidOperationException("Supply the spatial calibration before importing the measured profile."); if (Choose("CSV|*.csv") is not { } file) return;
        // Files over 2,000,000 bytes are refused before reading.
        if (new FileInfo(file).Length > 2_000_000) throw new InvalidDataException("Profile file is too large.");
        // Blank lines are dropped. What remains must be the exact header plus one row per
        // position: 64 positions need 65 non-blank lines.
        var lines = File.ReadAllLines(file).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray(); if (lines.Length != c.PositionAxis.Length + 1 || lines[0].Trim() != "position,profile") throw new InvalidDataException("Expected position,profile header and exactly one row per spatial position.");
        var profile = new double[c.PositionAxis.Length];
        // Each row's position must match the axis within max(1e-12, |axis| × 1e-8). An axis value
        // of 0.005 allows 5e-11; a value of 0 allows 1e-12. Profile values must be finite and
        // strictly positive.
        for (var index = 0; index < profile.Length; index++) { var parts = lines[index + 1].Split(','); if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var position) || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out profile[index]) || !double.IsFinite(position) || !double.IsFinite(profile[index]) || profile[index] <= 0 || Math.Abs(position - c.PositionAxis[index]) > Math.Max(1e-12, Math.Abs(c.PositionAxis[index]) * 1e-8)) throw new InvalidDataException("Profile positions must match the reviewed coordinate axis; intensities must be finite and positive."); }
        // Records the file's SHA-256 and name as the profile source. The review flag is reset
        // because the profile changed.
        SetDocument(input with { Cpmg = c with { CoilProfile = profile, CoilSourceHash = TraceabilityService.ComputeFileSha256(file), CoilEvidence = Path.GetFileName(file), PhaseAndSequenceReviewed = false } });
    }
    /// <summary>
    /// The imported array replaces all existing controls rather than being appended.
    /// </summary>
    private void ImportControls() { var input = Capture(); if (Choose() is { } f) SetDocument(input with { Controls = Read<SequenceControl[]>(f) }); }
    private void AddControl()
    {
        // The route string decides how the second pair of limits is read: T₂ seconds for the CPMG
        // route, ppm for any other route.
        var input = Capture(); if (controlReviewed.IsChecked != true) throw new InvalidOperationException(Bi("Revise muestra, condiciones y región del control.", "Review the control sample, conditions and region.")); var other0 = Number("controlOtherMin"); var other1 = Number("controlOtherMax"); var cpmg = input.Route == "spatial-cpmg-d-t2";
        // A blank uncertainty is stored as null. Text that is present but unparseable still
        // throws.
        double? uncertainty = string.IsNullOrWhiteSpace(fields["controlU"].Text) ? null : Number("controlU");
        // Sample, nucleus, solvent and temperature are copied from the captured document, not
        // typed separately. The reviewed flag is set to true because the checkbox was required
        // above.
        var control = new SequenceControl(fields["controlLabel"].Text.Trim(), input.SampleId, input.Nucleus, input.Solvent, input.TemperatureK, fields["controlHash"].Text.Trim(), Number("controlD"), uncertainty, Number("controlDmin"), Number("controlDmax"), cpmg ? other0 : null, cpmg ? other1 : null, cpmg ? null : other0, cpmg ? null : other1, Number("controlTolerance"), true, fields["controlEvidence"].Text.Trim());
        // The confirmation is cleared after each addition, so every new control needs its own
        // confirmation.
        SetDocument(input with { Controls = input.Controls.Append(control).ToArray() }); controlReviewed.IsChecked = false;
    }
    /// <summary>
    /// The selected row's position in the grid's unsorted source is used as the position in the document's control array.
    /// </summary>
    private void RemoveControl() { var input = Capture(); var index = controls.SelectedItem is { } item && controls.ItemsSource is { } source ? source.Cast<object>().ToList().IndexOf(item) : -1; if (index < 0 || index >= input.Controls.Length) throw new InvalidOperationException(Bi("Seleccione un control.", "Select a control.")); SetDocument(input with { Controls = input.Controls.Where((_, i) => i != index).ToArray() }); }
    private void ExportControlTemplate()
    {
        // Writes a one-element array in the shape `ImportControls` reads back. The template has
        // placeholder zeros, a 0.05 tolerance and the reviewed flag off.
        var input = Capture(); var example = new SequenceControl("", input.SampleId, input.Nucleus, input.Solvent, input.TemperatureK, "", 0, null, 0, 0, null, null, null, null, .05, false, ""); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "conventional-dosy-controls.json" }; if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(new[] { example }, JsonDefaults.Options));
    }
    /// <summary>
    /// Exports the fitted input rather than the current fields, together with the result and engine
    /// fingerprint, so the file describes exactly what was calculated.
    /// </summary>
    private async Task ExportAsync() { if (result is null || fittedDocument is null) throw new InvalidOperationException(Bi("Calcule antes de exportar.", "Calculate before exporting.")); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "spatial-sequence-result.json" }; if (dialog.ShowDialog(this) == true) await TraceabilityService.WriteJsonAndHashAsync(dialog.FileName, new { schema = "pelbetor.sequence-export.v1", document = fittedDocument, result, engine = ScientificCheckpoint.EngineFingerprint }, CancellationToken.None); }
    public ScientificReviewRecord CreateAcceptedReview(string note)
    {
        // Built only from the fitted document and its result, so edits made after the calculation
        // cannot enter the review.
        if (result is null || fittedDocument is null) throw new InvalidOperationException("Calculate a current result before accepting a review.");
        var engine = new { document = fittedDocument, result };
        return ScientificReviewRecord.CreateForAcquisition("ultrafast-validation", result.SourceHash, engine, result.Synthetic).Accept(note);
    }
    /// <summary>
    /// Delivers the review to the owning project through the callback; a window opened without one
    /// can only export.
    /// </summary>
    private void Accept() { if (acceptReview is null) throw new InvalidOperationException(Bi("Abra este recorrido desde un proyecto para adjuntar la revisión; puede exportarla aquí.", "Open this workflow from a project to attach its review; export remains available here.")); acceptReview(CreateAcceptedReview(fields["reviewNote"].Text)); readiness.Text = Bi("Revisión añadida con la adquisición y parámetros calculados.", "Review added with the calculated acquisition and parameters."); }
    private void LanguageChanged(object? sender, EventArgs e) => RefreshLanguage();
    private void RefreshLanguage()
    {
        // Texts are rewritten first, then existing grid headers, and finally the dynamic texts
        // that depend on the current result.
        foreach (var action in translations) action();
        foreach (var g in new[] { echoes, spatial, controls }) foreach (var c in g.Columns) c.Header = ColumnCaption(c.SortMemberPath);
        RefreshDynamic();
    }

    private static string ColumnCaption(string key) => key switch
    {
        "Record" => Bi("Registro original", "Original record"), "Time_s" => Bi("Tiempo / s", "Time / s"), "Index" => Bi("Índice", "Index"), "Position" => Bi("Posición", "Position"), "Unit" => Bi("Unidad", "Unit"), "Phase_rad" => Bi("Fase / rad", "Phase / rad"), "Profile" => Bi("Perfil", "Profile"), "KernelBins" => Bi("Bins del kernel", "Kernel bins"), "Label" => Bi("Control", "Control"), "SampleId" => Bi("Muestra", "Sample"), "Nucleus" => Bi("Núcleo", "Nucleus"), "Solvent" => Bi("Disolvente", "Solvent"), "TemperatureK" => "T / K", "ConventionalSourceHash" => Bi("SHA-256 DOSY convencional", "Conventional DOSY SHA-256"), "ConventionalD" => Bi("D del control / ×10⁻⁹", "Control D / ×10⁻⁹"), "ConventionalStandardUncertainty" => Bi("Incertidumbre estándar", "Standard uncertainty"), "MinimumD" => "D min", "MaximumD" => "D max", "MinimumT2" => "T₂ min / s", "MaximumT2" => "T₂ max / s", "MinimumPpm" => "ppm min", "MaximumPpm" => "ppm max", "RelativeTolerance" => Bi("Tolerancia relativa", "Relative tolerance"), "ConditionsAndRegionReviewed" => Bi("Condiciones/región revisadas", "Conditions/region reviewed"), "Evidence" => Bi("Evidencia", "Evidence"), "EstimatedD" => Bi("D calculada / ×10⁻⁹", "Calculated D / ×10⁻⁹"), "RelativeDifference" => Bi("Diferencia relativa", "Relative difference"), "WithinDeclaredTolerance" => Bi("Dentro de tolerancia", "Within tolerance"), "SignalFraction" => Bi("Fracción de señal", "Signal fraction"), _ => key
    };
}
