/*
 * A WPF dialog, built entirely in code, calibrates a new probe profile from a reference signal's
 * attenuation across the workspace's selected spectra. The constructor takes the measurement
 * context, analysis settings, an optional normalization intensity and the points from the
 * workspace, then fills the fields with defaults. Evaluate fits the included points and enables
 * Save. Save stores the fitted profile locally and, if requested, in the cloud, then enables
 * Apply. Any edit to a field, checkbox or point inclusion calls Invalidate, which drops the fit,
 * so the buttons enforce the order Evaluate, Save, Apply.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.DesktopUi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PelbeTor.Desktop.Dialogs;

public sealed class ProbeReferenceCalibrationDialog : Window
{
    /// <summary>
    /// Returns the English text only when UiText.Language is exactly "en", otherwise the Spanish
    /// one.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "en" ? en : es;
    private readonly WorkspaceViewModel workspace;
    private readonly ProbeReferenceMeasurement context;
    private readonly PelbeTor.Core.AnalysisSettings settings;
    /// <summary>
    /// When null, PlotPoints uses the first row's intensity as I₀; the same value is passed
    /// unchanged to the fit in Evaluate.
    /// </summary>
    private readonly double? normalization;
    private readonly ReferencePointRow[] rows;
    private readonly TextBox name = new(), identity = new(), dref = new(), temperature = new(), solvent = new(), nucleus = new();
    private readonly TextBox source = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
    private readonly TextBox family = new(), serial = new(), instrument = new();
    private readonly CheckBox cloud = new();
    private readonly CheckBox confirmed = new();
    private readonly CheckBox synthetic = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock fitText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
    private readonly ScientificPlot plot = new() { Height = 260, XLabel = "(g/100)²", YLabel = "ln(I/I₀)", ReverseX = false };
    private readonly Button save;
    private readonly Button apply;
    /// <summary>
    /// Holds the last successful fit; null means there is no valid fit, and Invalidate or a failed
    /// Evaluate resets it.
    /// </summary>
    private ProbeReferenceMeasurement? measurement;
    /// <summary>
    /// Profile produced by the last successful local save; Apply does nothing without it, and a new
    /// Evaluate clears it.
    /// </summary>
    private ProbeProfile? saved;

    public ProbeReferenceCalibrationDialog(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        var input = workspace.ProbeReferenceInput(); context = input.Measurement; settings = input.Settings; normalization = input.OriginalIntensity;
        rows = input.Points.Select(p => new ReferencePointRow(p)).ToArray();
        Title = L("Añadir sonda · calibrar con referencia", "Add probe · reference calibration");
        // Each size is capped by a fraction of the work area, e.g. a 1280-wide work area gives
        // min(1020, 1203.2) = 1020, while a 900-wide one gives 846.
        Width = Math.Min(1020, SystemParameters.WorkArea.Width * .94); Height = Math.Min(860, SystemParameters.WorkArea.Height * .92); MinWidth = 760; MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "BackgroundBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        var d = new DockPanel { Margin = new Thickness(22) };
        Content = d;
        var buttons = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        d.Children.Add(buttons);
        buttons.Children.Add(status);
        var row = new WrapPanel();
        buttons.Children.Add(row);
        row.Children.Add(B(L("Evaluar pendiente", "Evaluate slope"), Evaluate));
        // Both action buttons start disabled; only a successful Evaluate enables Save, and only a
        // successful Save enables Apply.
        save = B(L("Guardar nueva sonda", "Save new probe"), Save); save.IsEnabled = false;
        row.Children.Add(save);
        apply = B(L("Aplicar a esta rampa", "Apply to this ramp"), Apply); apply.IsEnabled = false;
        row.Children.Add(apply);
        row.Children.Add(B(L("Cerrar", "Close"), Close));
        var body = new StackPanel();
        d.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(T(L("Calibra desde tu referencia", "Calibrate from your reference"), 24, true));
        body.Children.Add(T(L("Selecciona primero la rampa y el máximo local del disolvente en el espectro. Esta sección ajusta la atenuación de esa señal; no asigna el D del agua de forma universal.", "Select the ramp and the solvent's local maximum in the spectrum first. This section fits that signal's attenuation; water has no universal diffusion value."), 12));
        body.Children.Add(T($"{context.ReferenceName} · {context.ReferencePpm:G6} ppm · {context.Solvent} · {context.TemperatureKelvin:G8} K\n{context.AcquisitionKey}\n{settings.Sequence} / {settings.Shape} / {settings.SmsqTimingModel} · δ={settings.DeltaMilliseconds:G8} ms · Δ={settings.BigDeltaMilliseconds:G8} ms · gap={settings.BppGapMilliseconds:G8} ms", 12));
        var id = workspace.ProbeReferenceIdentity();
        // The default name ends with the current local time to the minute, so names created within
        // the same minute are identical.
        name.Text = L("Sonda calibrada ", "Calibrated probe ") + DateTime.Now.ToString("yyyy-MM-dd HHmm"); identity.Text = context.ReferenceName;
        // The nucleus is locked whenever the context already supplies a non-empty one, and can be
        // typed in only when it is blank.
        temperature.Text = WorkspaceViewModel.F(context.TemperatureKelvin, "G12"); solvent.Text = context.Solvent; nucleus.Text = context.Nucleus; nucleus.IsReadOnly = context.Nucleus.Length > 0;
        family.Text = id.Family; serial.Text = id.Sequence; instrument.Text = id.Instrument;
        body.Children.Add(Row(Field(L("Nombre de la sonda", "Probe name"), name), Field(L("Identidad de la referencia (H₂O / HDO / otra)", "Reference identity (H₂O / HDO / other)"), identity)));
        body.Children.Add(Row(Field(L("D documentado · ×10⁻⁹ m²/s", "Documented D · ×10⁻⁹ m²/s"), dref), Field(L("Temperatura real · K", "Actual temperature · K"), temperature), Field(L("Disolvente / composición", "Solvent / composition"), solvent)));
        body.Children.Add(Field(L("Fuente de D a esta temperatura y composición", "Source for D at this temperature and composition"), source));
        body.Children.Add(Row(Field(L("Familia", "Family"), family), Field(L("Número de serie", "Serial number"), serial), Field(L("Instrumento", "Instrument"), instrument), Field(L("Núcleo", "Nucleus"), nucleus)));
        confirmed.Content = L("Confirmo la identidad de la referencia y que su D corresponde a la temperatura/composición indicada.", "I confirm the reference identity and that its D corresponds to the stated temperature/composition.");
        body.Children.Add(confirmed);
        synthetic.Content = L("Datos sintéticos: prueba de software, no calibración experimental", "Synthetic data: software test, not experimental calibration");
        body.Children.Add(synthetic);
        body.Children.Add(T(L("Puntos de la referencia · la selección del proyecto se conserva", "Reference points · project selections remain unchanged"), 16, true));
        // Only the Include column is editable; toggling it sets ReferencePointRow.Included, whose
        // Changed event leads to Invalidate.
        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, Height = 160, Margin = new Thickness(0, 8, 0, 8) };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = L("Incluir", "Include"), Binding = new System.Windows.Data.Binding(nameof(ReferencePointRow.Included)) });
        grid.Columns.Add(new DataGridTextColumn { Header = L("Espectro", "Spectrum"), Binding = new System.Windows.Data.Binding(nameof(ReferencePointRow.Label)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "g · %", Binding = new System.Windows.Data.Binding(nameof(ReferencePointRow.GradientPercent)) { StringFormat = "G6" }, IsReadOnly = true, MinWidth = 80 });
        grid.Columns.Add(new DataGridTextColumn { Header = "I", Binding = new System.Windows.Data.Binding(nameof(ReferencePointRow.Intensity)) { StringFormat = "G6" }, IsReadOnly = true, MinWidth = 110 });
        body.Children.Add(grid);
        body.Children.Add(plot);
        body.Children.Add(fitText);
        cloud.Content = L("Guardar también en mi biblioteca en la nube (cuenta asociada)", "Also save in my cloud library (paired account)");
        // Disabled without a paired cloud identity; Save checks the identity again before
        // uploading.
        cloud.IsEnabled = workspace.ProbeCloudIdentity is not null;
        body.Children.Add(cloud);
        body.Children.Add(T(workspace.ProbeCloudSummary, 11));
        // Handlers are attached after the initial Text values are set, so filling the defaults
        // does not trigger Invalidate.
        foreach (var box in new[] { name, identity, dref, temperature, solvent, nucleus, source, family, serial, instrument })
            box.TextChanged += (_, _) => Invalidate();
        confirmed.Checked += (_, _) => Invalidate(); confirmed.Unchecked += (_, _) => Invalidate();
        synthetic.Checked += (_, _) => Invalidate(); synthetic.Unchecked += (_, _) => Invalidate();
        foreach (var row2 in rows) row2.Changed += (_, _) => Invalidate();
        // The first plot has no fit line because measurement is still null.
        PlotPoints();
    }
    private static TextBlock T(string text, double size, bool bold = false) => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Changes the padding and minimum height of the TextBox passed in, and stacks the label above
    /// it.
    /// </summary>
    private static FrameworkElement Field(string label, TextBox box)
    {
        box.Padding = new Thickness(8);
        box.MinHeight = 32;
        var p = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
        p.Children.Add(T(label, 11));
        p.Children.Add(box);
        return p;
    }
    private static FrameworkElement Row(params FrameworkElement[] children)
    {
        // One column per child, so the fields in a row share the width equally.
        var g = new UniformGrid { Columns = children.Length };
        foreach (var child in children) g.Children.Add(child);
        return g;
    }
    private static Button B(string label, Action action)
    {
        var b = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => action();
        return b;
    }
    /// <summary>
    /// Keeps saved but disables Apply, so a profile from an earlier fit cannot be applied while the
    /// inputs differ from it.
    /// </summary>
    private void Invalidate()
    {
        measurement = null;
        save.IsEnabled = false;
        apply.IsEnabled = false;
        PlotPoints();
        fitText.Text = L("Evalúa de nuevo tras editar condiciones o puntos.", "Evaluate again after editing conditions or points.");
    }

    /// <summary>
    /// Each row's point is copied with the row's current inclusion, so the stored points, and the
    /// project selection they come from, stay unchanged.
    /// </summary>
    private ProbeReferencePoint[] Points() => rows.Select(r => r.Point with { Included = r.Included }).ToArray();

    private void PlotPoints()
    {
        // Example: with no normalization and a first intensity of 2000, a point at 50 % with
        // intensity 500 plots at x = 0.5² = 0.25 and y = ln(0.25) ≈ −1.386.
        var i0 = normalization ?? rows[0].Intensity;
        // Points with zero or negative intensity are left off the plot because their logarithm is
        // undefined; they still go to the fit through Points.
        var positive = rows.Where(r => r.Intensity > 0).ToArray();
        var included = positive.Where(r => r.Included).ToArray();
        var excluded = positive.Where(r => !r.Included).ToArray();
        var series = new List<PlotSeries>
        {
            new() { Name = L("Incluidos", "Included"), Scatter = true, X = included.Select(p => Math.Pow(p.GradientPercent / 100, 2)).ToArray(), Y = included.Select(p => Math.Log(p.Intensity / i0)).ToArray(), Color = System.Windows.Media.Colors.Turquoise },
            new() { Name = L("Excluidos", "Excluded"), Scatter = true, X = excluded.Select(p => Math.Pow(p.GradientPercent / 100, 2)).ToArray(), Y = excluded.Select(p => Math.Log(p.Intensity / i0)).ToArray(), Color = System.Windows.Media.Colors.Gray }
        };
        if (measurement is { } m)
        {
            // The fit line is drawn only across the range of the plotted included points, as a
            // straight segment between its two ends.
            var xMin = included.Min(p => Math.Pow(p.GradientPercent / 100, 2));
            var xMax = included.Max(p => Math.Pow(p.GradientPercent / 100, 2));
            double[] x = [xMin, xMax];
            series.Add(new() { Name = L("Ajuste", "Fit"), X = x, Y = x.Select(v => m.Intercept + m.Slope * v).ToArray(), Color = System.Windows.Media.Colors.MediumPurple });
        }
        plot.Series = series;
    }

    private void Evaluate()
    {
        try
        {
            // The confirmation is checked before any number is parsed; every failure is caught
            // below, clears the fit and shows its message in status.
            if (confirmed.IsChecked != true) throw new ArgumentException(L("Confirma la identidad y el D documentado.", "Confirm the identity and documented D."));
            // Copies the context and replaces the fields the user can edit; SourceKind records
            // whether the data were marked as synthetic.
            var candidate = context with
            {
                ReferenceName = identity.Text.Trim(),
                TemperatureKelvin = WorkspaceViewModel.Number(temperature.Text, "T"),
                ReferenceDiffusion1e9 = WorkspaceViewModel.Number(dref.Text, "Dref"),
                ReferenceDiffusionEvidence = source.Text.Trim(),
                Solvent = solvent.Text.Trim(),
                Nucleus = nucleus.Text.Trim(),
                SourceKind = synthetic.IsChecked == true ? "synthetic-software-qa" : "experimental"
            };
            // Identity, solvent and nucleus are trimmed above, so fields that hold only whitespace
            // are rejected here.
            if (candidate.ReferenceName.Length == 0 || candidate.Solvent.Length == 0 || candidate.Nucleus.Length == 0) throw new ArgumentException(L("Identifica referencia, núcleo y disolvente.", "Identify the reference, nucleus and solvent."));
            // The fit uses the current inclusions and the same normalization as the plot, so the
            // drawn line matches the plotted points.
            measurement = ProbeReferenceCalibration.Evaluate(candidate, Points(), settings, normalization);
            // A new fit invalidates any earlier saved profile, so Apply stays off until this fit
            // is saved.
            saved = null;
            save.IsEnabled = true;
            apply.IsEnabled = false;
            // The fit summary shows slope, R², slope standard error, included count and G100.
            fitText.Text = $"m = {measurement.Slope:G8} · R² = {measurement.RSquared:G7} · SE(m) = {measurement.SlopeStandardError:G5} · n = {measurement.IncludedCount}\nG100 = {measurement.GradientTeslaPerMeter:G8} T/m\n" +
                L("Revisa residuos, puntos y procedencia. El error de la pendiente no incluye incertidumbre de Dref ni del modelo.", "Review residuals, points and provenance. Slope error excludes uncertainty in Dref and the model.");
            status.Text = L("Ajuste evaluado. Guardar crea una sonda nueva y no cambia el cálculo activo.", "Fit evaluated. Saving creates a new probe and leaves the active calculation unchanged.");
            PlotPoints();
        }
        catch (Exception ex) { measurement = null; save.IsEnabled = false; status.Text = ex.Message; }
    }

    /// <summary>
    /// Save is disabled on entry, so further clicks cannot start a second save while the cloud
    /// calls are awaited.
    /// </summary>
    private async void Save()
    {
        // Without an evaluated fit there is nothing to save.
        if (measurement is null) return; save.IsEnabled = false;
        try
        {
            // The profile is built from the fit and the current name and identity fields; these
            // fields were edited after Evaluate only if Invalidate ran, which would have nulled
            // measurement.
            var profile = ProbeReferenceCalibration.CreateProfile(measurement, name.Text, family.Text, serial.Text, instrument.Text);
            workspace.SaveProbeReferenceCalibration(profile, measurement);
            // Set right after the local save, so a later cloud failure still counts as saved: the
            // error message then says the local copy exists and Save stays disabled.
            saved = profile;
            status.Text = workspace.Status;
            apply.IsEnabled = true;
            if (cloud.IsChecked == true)
            {
                // The identity is read again here and throws if it has become unavailable, which
                // goes to the catch with the local copy already stored.
                var id = workspace.ProbeCloudIdentity ?? throw new InvalidOperationException(L("Asocia tu cuenta antes de guardar en la nube.", "Pair your account before saving to the cloud."));
                using var client = new ProbeCloudClient();
                await client.SaveProfile(id, saved, measurement);
                // After the upload the workspace resynchronizes its cloud library, and the status
                // then replaces the local-save message.
                await workspace.SynchronizeProbeCloudAsync();
                status.Text = L("Sonda guardada localmente y en tu biblioteca en la nube.", "Probe saved locally and in your cloud library.");
            }
        }
        catch (Exception ex) { status.Text = (saved is null ? "" : L("La copia local está guardada. ", "The local copy is saved. ")) + ex.Message; save.IsEnabled = saved is null; }
    }

    /// <summary>
    /// Wraps one point for the grid; only Included can change, and that change is reported through
    /// Changed.
    /// </summary>
    private sealed class ReferencePointRow(ProbeReferencePoint point)
    {
        public ProbeReferencePoint Point { get; } = point;
        /// <summary>
        /// Shows the text after the last '|' in SpectrumId, or the whole id when it contains no
        /// '|'.
        /// </summary>
        public string Label => Point.SpectrumId.Split('|').Last();
        public double GradientPercent => Point.GradientPercent;
        public double Intensity => Point.Intensity;
        public bool Included
        {
            get => included;
            // Changed fires only on a real change, so setting the same value again does not
            // invalidate the fit.
            set { if (included == value) return; included = value; Changed?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler? Changed;
        /// <summary>
        /// Starts from the point's own inclusion, which Points later writes into a copy.
        /// </summary>
        private bool included = point.Included;
    }

    private void Apply()
    {
        // Applies only a profile saved from the current fit; errors and the workspace status both
        // appear in the status text.
        try { if (saved is not null) { workspace.ApplyProbeProfile(saved); status.Text = workspace.Status; } }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
