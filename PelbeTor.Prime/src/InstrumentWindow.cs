/*
 * Runs a modal dialog that records the probe label and notes and lets the user choose how the
 * study's b values are sourced: keep or import them, rescale by a new Gmax, compute them for a
 * rectangular PGSE, or calibrate them against a solute of known D. Picking a mode swaps that
 * mode's input group into the form. The check button reads the fields into a request, computes a
 * preview off the UI thread and shows it beside the old b values. Applying a non-import mode needs
 * a preview whose request hash still matches the current fields. The caller reads Settings,
 * Preview and the two request flags after the dialog closes.
 */
using PelbeTor.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

internal sealed class InstrumentWindow : PrimeWindow
{
    private readonly PrimeStudy study;
    /// <summary>
    /// The position of each mode entry is cast straight to GradientCalibrationMode, so item i
    /// stands for enum value i.
    /// </summary>
    private readonly ComboBox probe = new(), mode = new(), unit = new();
    /// <summary>
    /// Holds every input box by key, for all modes, so values persist when the user switches modes
    /// and back; Read looks them up here.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly TextBlock status = StudioUi.Text("");
    private readonly StackPanel methodFields = new(), previewPanel = new();
    private readonly CheckBox reviewed = new() { Content = "He revisado la secuencia, las unidades y la fuente de la calibración" };
    private readonly Button apply = new() { Content = "Guardar configuración" };
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 4, Visibility = Visibility.Collapsed };
    private readonly TextBox notes = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
    /// <summary>
    /// Maps each mode to the controls shown for it; the SelectionChanged handler copies one list
    /// into methodFields.
    /// </summary>
    private readonly Dictionary<GradientCalibrationMode, List<UIElement>> groups = new();
    /// <summary>
    /// Set while a preview is being computed; it blocks a second check, an apply and closing the
    /// window.
    /// </summary>
    private bool calculating;
    public InstrumentSettings Settings { get; private set; }
    public GradientCalibrationPreview? Preview { get; private set; }
    public bool ImportEncoding { get; private set; }
    public bool ProbeLibraryRequested { get; private set; }
    private GradientCalibrationMode SelectedMode => (GradientCalibrationMode)mode.SelectedIndex;
    public InstrumentWindow(Window owner, PrimeStudy source, InstrumentSettings settings, double? selected)
    {
        // Settings is a clone, so the caller's object stays as it was unless the dialog replaces
        // it on apply.
        Owner = owner; study = source; Settings = PrimeJson.Clone(settings);
        Style = (Style)FindResource(typeof(Window)); Title = "Prime · sonda y calibración del gradiente";
        Width = 1100; Height = 840; MinWidth = 850; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var header = StudioUi.Section("ADQUISICIÓN  /  CONFIGURACIÓN", "La sonda identifica el instrumento. La calibración define b. Patrón interno y temperatura son correcciones posteriores distintas.");
        header.Children.Insert(1, StudioUi.Text("Sonda y calibración", 26, true)); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel { }; footer.Children.Add(progress); footer.Children.Add(status);
        var actions = new WrapPanel(); apply.SetResourceReference(FrameworkElement.StyleProperty, "Primary"); actions.Children.Add(apply); actions.Children.Add(StudioUi.Action("Cancelar", () => Close()));
        footer.Children.Add(actions); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

        // Three columns: form and preview share the width equally, with a fixed 24-pixel gap in
        // the middle column.
        var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); root.Children.Add(body);
        var left = new StackPanel(); body.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var right = new ScrollViewer { Content = previewPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetColumn(right, 2); body.Children.Add(right);
        left.Children.Add(StudioUi.Text("1 · Sonda", 18, true));
        // A stored probe label not in the list falls back to the "other" entry; its detail is
        // expected in the notes.
        probe.ItemsSource = new[] { "Automática", "TBO", "BBO / BBFO", "TXI / TBI", "CryoProbe", "HR-MAS", "Microsonda", "Otra (ver notas)" }; probe.SelectedItem = probe.Items.Contains(settings.Probe) ? settings.Probe : "Otra (ver notas)"; left.Children.Add(probe);
        // Closes the dialog with false and a flag, so the caller tells a library request apart
        // from a cancel.
        left.Children.Add(StudioUi.Action(UiText.Language == "es" ? "Biblioteca de sondas · local / cuenta cloud…" : "Probe library · local / cloud account…", () => { ProbeLibraryRequested = true; DialogResult = false; }));
        var detected = InstrumentConfiguration.Detect(study);
        left.Children.Add(StudioUi.Card(StudioUi.Section("Detectado en los originales", detected.Label + "\n" + detected.Notice), true));
        notes.Text = settings.ProbeNotes; left.Children.Add(StudioUi.Text("Notas / identificación de la sonda")); left.Children.Add(notes);
        left.Children.Add(StudioUi.Text("2 · Origen de la codificación", 18, true));
        mode.ItemsSource = new[] { "Conservar b actual / importar b SI", "Gmax · reescalar b existente", "Gmax · PGSE rectangular revisado", "Calibrar b mediante soluto conocido" }; mode.SelectedIndex = 0; left.Children.Add(mode); left.Children.Add(methodFields);
        unit.ItemsSource = new[] { "T/m", "G/cm", "G/mm" }; unit.SelectedIndex = 0;
        groups[GradientCalibrationMode.RescaleExisting] = new List<UIElement> { StudioUi.Text("Unidades de ambas Gmax"), unit, Field("gmax", "Gmax nueva / medida", .5), Field("before", "Gmax usada para b anterior", .5) };
        groups[GradientCalibrationMode.RectangularPgse] = new List<UIElement> { Field("pgseGmax", "Gmax (T/m) · 1 G/cm = 0,01 T/m", .5), Field("delta", "δ · duración de cada pulso rectangular (ms)", 1), Field("bigDelta", "Δ · separación entre comienzos (ms)", 50), StudioUi.Text("Sólo dos pulsos rectangulares con modelo Stejskal–Tanner. No use d20 sin comprobar su definición. Bipolares, SMSQ y secuencias espaciales necesitan b de su forma de onda.", 12) };
        // The solute centre starts at the caller's selected ppm, or 0 when none is given; the
        // temperature starts at the study's.
        groups[GradientCalibrationMode.Solute] = new List<UIElement> { Field("ppm", "Centro del soluto (ppm)", selected ?? 0), Field("width", "Semianchura de integración (ppm)", .04), Field("expected", "D documentada del soluto (10⁻⁹ m²/s)", 1), Field("temperature", "Temperatura de la D documentada (K)", study.TemperatureK), StudioUi.Text("Debe ser un soluto adecuado, sin solapamiento ni convección. D fuente debe corresponder al mismo medio y temperatura. Tras aplicarla se desactiva el patrón posterior para evitar duplicar la calibración; otros patrones independientes pueden revisarse después.", 12) };
        var import = new StackPanel(); import.Children.Add(StudioUi.Text(study.BSi.Length == 0 ? "Todavía no hay b revisada." : study.EncodingEvidence));
        import.Children.Add(StudioUi.Action("Importar manifiesto b SI…", () => { ImportEncoding = true; DialogResult = false; })); groups[GradientCalibrationMode.CurrentOnly] = new List<UIElement> { import };
        // Field returns a StackPanel whose second child is the same TextBox stored under
        // "evidence", so both casts and lookups reach one box.
        var evidence = Field("evidence", "Fuente, método y condiciones (mínimo 30 caracteres)", ""); ((TextBox)((StackPanel)evidence).Children[1]).AcceptsReturn = true; fields["evidence"].Height = 80; fields["evidence"].TextWrapping = TextWrapping.Wrap;
        // Created with an empty action; the async Click handler attached below does the work.
        var check = StudioUi.Action("Previsualizar y comprobar", () => { });
        check.Click += async (_, _) =>
        {
            if (calculating) return;
            calculating = true;
            check.IsEnabled = apply.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            status.Text = "Comprobando codificación y ajuste del soluto…";
            try
            {
                var request = Read();
                // The request is read on the UI thread before Task.Run, because the worker must
                // not touch WPF controls.
                var result = await Task.Run(() => InstrumentConfiguration.Preview(study, request));
                // The fields stay editable during the await; comparing hashes of the old and a
                // fresh request rejects a preview built from inputs that have since changed.
                if (PrimeJson.Hash(Read()) != PrimeJson.Hash(request))
                    throw new InvalidOperationException("Los campos cambiaron durante el cálculo. Repita la previsualización.");
                Preview = result; ShowPreview(); status.Text = "Comprobación completada. Revise la tabla antes de aplicar.";
            }
            catch (Exception error) { Preview = null; status.Text = error.Message; }
            finally
            {
                calculating = false;
                check.IsEnabled = apply.IsEnabled = true;
                progress.Visibility = Visibility.Collapsed;
            }
        };
        left.Children.Add(evidence); left.Children.Add(reviewed); left.Children.Add(check);
        // Index -1 is skipped. CurrentOnly hides evidence, review and check because it needs no
        // preview. Every mode change drops the preview and redraws the panel.
        mode.SelectionChanged += (_, _) => { if (mode.SelectedIndex < 0) return; methodFields.Children.Clear(); foreach (var element in groups[SelectedMode]) methodFields.Children.Add(element); evidence.Visibility = reviewed.Visibility = check.Visibility = SelectedMode == GradientCalibrationMode.CurrentOnly ? Visibility.Collapsed : Visibility.Visible; Preview = null; apply.Content = SelectedMode == GradientCalibrationMode.CurrentOnly ? "Guardar configuración" : "Aplicar calibración a una copia"; ShowPreview(); };
        apply.Click += (_, _) =>
        {
            if (calculating) return;
            try
            {
                if (SelectedMode != GradientCalibrationMode.CurrentOnly)
                {
                    // Re-reads the fields and compares with the request stored in the preview, so
                    // editing any value after previewing forces a new preview.
                    if (Preview == null || PrimeJson.Hash(Read()) != PrimeJson.Hash(Preview.Record.Request)) throw new InvalidOperationException("Previsualice la configuración actual antes de aplicarla.");
                    if (Dialogs.Message(this, "Se creará una copia de la adquisición con nueva b. Los resultados anteriores no se trasladan: deberá recalcularlos. Guarde antes el proyecto actual si desea conservar sus resultados. Los originales nunca se modifican.\n\n¿Aplicar esta revisión?", "Aplicar calibración", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                }
                // A fresh InstrumentSettings carries only the probe and notes; an empty probe
                // selection stores "Automática".
                Settings = new InstrumentSettings { Probe = probe.SelectedItem?.ToString() ?? "Automática", ProbeNotes = notes.Text };
                DialogResult = true;
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        // Closing is refused during a preview so the awaited continuation never updates a closed
        // window.
        Closing += (_, e) => { if (calculating) { e.Cancel = true; status.Text = "Espere a que termine la comprobación (sólo ajuste local)."; } };
        // SelectedIndex was already 0 before the handler was attached; going through -1 makes the
        // change to 0 fire the handler and fill the first mode's fields.
        mode.SelectedIndex = -1;
        mode.SelectedIndex = 0;
    }
    /// <summary>
    /// Stores the box under key; Dictionary.Add throws on a repeated key, so each key may be
    /// created only once. Defaults use invariant culture, so .5 shows as "0.5".
    /// </summary>
    private FrameworkElement Field(string key, string label, object value)
    {
        var stack = new StackPanel(); stack.Children.Add(StudioUi.Text(label, 12));
        var box = new TextBox { Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" };
        stack.Children.Add(box);
        fields.Add(key, box); return stack;
    }
    /// <summary>
    /// Selects each of the four modes in turn, which runs the SelectionChanged handler, and checks
    /// that each shows fields and that Read succeeds on its defaults. It ends back on mode 0.
    /// </summary>
    internal void CheckModes()
    {
        for (int i = 0; i < 4; i++)
        {
            mode.SelectedIndex = i;
            if (methodFields.Children.Count == 0) throw new InvalidOperationException("Configuración sin campos para el método seleccionado.");
            Read();
        }
        mode.SelectedIndex = 0;
    }
    /// <summary>
    /// Only the selected mode's keys are parsed, so bad text in another mode's hidden fields does
    /// not block this one.
    /// </summary>
    private GradientCalibrationRequest Read()
    {
        double N(string name) => Dialogs.Number(fields[name].Text);
        var request = new GradientCalibrationRequest { Mode = SelectedMode, Reviewed = reviewed.IsChecked == true, Evidence = fields["evidence"].Text };
        if (request.Mode == GradientCalibrationMode.RescaleExisting) { request.Gmax = N("gmax"); request.PreviousGmax = N("before"); request.GradientUnit = unit.SelectedItem.ToString()!; }
        if (request.Mode == GradientCalibrationMode.RectangularPgse) { request.Gmax = N("pgseGmax"); request.SmallDeltaMs = N("delta"); request.DeltaMs = N("bigDelta"); }
        if (request.Mode == GradientCalibrationMode.Solute) { request.Ppm = N("ppm"); request.HalfWidthPpm = N("width"); request.ExpectedD = N("expected"); request.ReferenceTemperatureK = N("temperature"); }
        return request;
    }
    /// <summary>
    /// Rebuilds the right panel from scratch, so calling it after any change leaves no stale cards.
    /// </summary>
    private void ShowPreview()
    {
        previewPanel.Children.Clear();
        previewPanel.Children.Add(StudioUi.Text("3 · Vista previa / trazabilidad", 18, true));
        if (InstrumentConfiguration.ProtectedTbo(study))
            previewPanel.Children.Add(StudioUi.Card(StudioUi.Section("TBO · calibración experimental protegida", "Se conserva TBO_HDO_20260904. Seleccionar otra etiqueta de sonda no la sustituye por un valor nominal."), true));
        previewPanel.Children.Add(StudioUi.Card(StudioUi.Section("Actual", study.EncodingEvidence.Length > 0 ? study.EncodingEvidence : "b SI no disponible")));
        if (Preview is { } p)
        {
            previewPanel.Children.Add(StudioUi.Card(StudioUi.Section("Revisión propuesta", p.Record.Explanation), true));
            // Anonymous property names become the column headers. A row past the end of the
            // current b array shows an empty Anterior; with three rows and no b yet, all three are
            // empty.
            previewPanel.Children.Add(new DataGrid { AutoGenerateColumns = true, ItemsSource = study.Rows.Select((r, i) => new { r.Experiment, Anterior = study.BSi.Length > i ? (double?)study.BSi[i] : null, Propuesta = p.B[i], Unit = "s/m²" }), Height = 240 });
        }
        else
            previewPanel.Children.Add(StudioUi.Card(StudioUi.Section("Sin cambios aplicados", "Elija un método y pulse Previsualizar. Para una nueva secuencia o forma de gradiente, importe un manifiesto b SI revisado; no fuerce PGSE rectangular.")));
        // The link is added in both the preview and the no-preview case.
        previewPanel.Children.Add(StudioUi.Action("Fuente · Stejskal–Tanner (1965) ↗", () => StudioUi.OpenUrl("https://doi.org/10.1063/1.1695690")));
    }
}
