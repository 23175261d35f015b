using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.Prime.App;

// Members of the main window that its pieces call and no piece defines.
public partial class MainWindow
{
    /// <summary>
    /// Figures are captured from the open study only: while an operation runs, or with no study
    /// open, the report-figure menu stays disabled.
    /// </summary>
    void RefreshFigureExport()
    {
        if (MapMenu.Parent is MenuItem report) report.IsEnabled = !busy && session.Study is not null;
    }

    /// <summary>
    /// Smoke check of the peak review: the tallest narrow maximum away from the reference region
    /// is opened in its analysis window, fitted, its distribution calculated and saved, and a
    /// region change must invalidate the result. A detected reference maximum near 0 ppm is
    /// opened too and must keep its reviewed region. Windows are captured into the folder.
    /// </summary>
    async Task SmokePeakReviewAsync(string folder)
    {
        var study = Study;
        var peaks = Signals.Detect(study).Where(p => !p.Broad).ToArray();
        var target = peaks.Where(p => Math.Abs(p.Ppm) > .2).MaxBy(p => p.Height)
            ?? throw new InvalidOperationException("Revisión de picos: no hay un máximo estrecho que abrir.");
        void capture(Window window, string name) => CaptureWindow(window, Path.Combine(folder, name));
        var width = Dialogs.Number(HalfWidth.Text);
        // The smoke review never adds its results to the open session, so the commits are ignored.
        var window = new PeakAnalysisWindow(this, study, Signals.LocalMaximum(study, target.Ppm, Math.Max(target.FwhmPpm, .005)), width,
            ReadOptions(), PrimeJson.Clone(distributionSettings), (_, _) => { });
        window.Show();
        try { await window.SmokeCheckAsync(capture); }
        finally { window.Close(); }
        if (peaks.Where(p => Math.Abs(p.Ppm) <= .2).MaxBy(p => p.Height) is { } reference)
        {
            var referenceWindow = new PeakAnalysisWindow(this, study, Signals.LocalMaximum(study, reference.Ppm, Math.Max(reference.FwhmPpm, .005)), width,
                ReadOptions(), PrimeJson.Clone(distributionSettings), (_, _) => { });
            referenceWindow.Show();
            try { await referenceWindow.SmokeReferenceCheckAsync(capture); }
            finally { referenceWindow.Close(); }
        }
    }

    /// <summary>
    /// Opens a batch result whose entry carries a reviewed encoding. The retained session is
    /// shown only when its study holds exactly that encoding (the same b values and evidence);
    /// otherwise the result belongs to another encoding and is refused.
    /// </summary>
    async Task OpenBatchResultAsync(PrimeBatchEntry entry, PrimeSession detail)
    {
        var encoding = entry.Encoding!;
        var study = detail.Study ?? throw new PrimeBatchException(BatchL("El resultado guardado no tiene estudio.", "The saved result has no study."));
        var matches = await Task.Run(() => study.BSi.SequenceEqual(encoding.B) && study.EncodingEvidence == encoding.Evidence.Trim());
        if (!matches)
            throw new PrimeBatchException(BatchL("El resultado guardado no corresponde a la codificación revisada de la entrada.",
                "The saved result does not match the entry's reviewed encoding."));
        var document = batchDocument ?? throw new PrimeBatchException(BatchL("Lote cerrado. La sesión cargada se conserva.", "Batch closed. The loaded session is retained."));
        PublishBatchDetail(document, entry, detail);
    }

    /// <summary>
    /// Figures of the convection audit: apparent D against diffusion time for every signal, and
    /// the echoes of each non-reference signal with its preferred flow model. Nothing is refitted.
    /// </summary>
    void FlowFigures_Click(object sender, RoutedEventArgs e)
    {
        if (session.Flow is not FlowAudit flow) { Dialogs.Message(this, "Analice convección primero."); return; }
        var language = UiText.Language;
        var figures = new List<FlowFigure> { FlowFigures.Trend(flow, true, language) };
        foreach (var diagnosis in flow.Diagnoses.Where(d => !d.Input.IsReference))
            figures.Add(FlowFigures.Echoes(diagnosis, diagnosis.Models.FirstOrDefault(m => m.Model == diagnosis.PreferredModel), false, language));
        var body = new StackPanel();
        foreach (var figure in figures)
        {
            body.Children.Add(new CurvePlot
            {
                Title = figure.Title, XLabel = figure.XTitle + " · " + figure.YTitle, Height = 360, Margin = new Thickness(0, 0, 0, 6),
                Curves = figure.Series.Select(s => new PlotCurve(s.Label, s.X, s.Y, (Brush)new BrushConverter().ConvertFromString(s.Color)!, s.Points)).ToArray(),
            });
            body.Children.Add(new TextBlock { Text = figure.Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        }
        new PrimeWindow
        {
            Owner = this, Title = language == "es" ? "Prime · figuras de convección" : "Prime · convection figures", Width = 1000, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = body, Padding = new Thickness(20), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        }.Show();
    }
    /// <summary>
    /// The global family-profile map: a fitted family calibration profile (JSON) is applied to
    /// every included ppm column of the calculated map, with the family context, the documented
    /// global applicability and the response weighting declared here. The revision is shown next
    /// to the source map and kept in the session only on explicit request; the source map is never
    /// changed. Keeping and exporting refuse once the session or its map changed.
    /// </summary>
    Window OpenFamilyMapCalibration()
    {
        var map = session.Map ?? throw new InvalidOperationException(UiText.T("Calcule o abra un mapa primero."));
        var study = Study; var owner = session; var es = UiText.Language == "es";
        FamilyCalibrationProfile? profile = null; FamilyMapCalibrationRevision? revision = null;
        TextBox field(string text = "") => new() { Text = text, Margin = new Thickness(0, 2, 0, 8) };
        var family = field(); var architecture = field(); var solvent = field(); var signal = field(); var instrument = field(); var protocol = field();
        var temperature = field(map.Raw.OutputTemperatureK.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
        var concentration = field(); var concentrationUnit = field("mg/mg"); var massReference = field();
        var contextEvidence = new TextBox { AcceptsReturn = true, MinHeight = 50, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) };
        var reviewed = new CheckBox { Content = es ? "Aplicabilidad global revisada en todas las columnas incluidas" : "Global applicability reviewed across all included columns", Margin = new Thickness(0, 4, 0, 4) };
        var globalEvidence = new TextBox { AcceptsReturn = true, MinHeight = 50, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) };
        var basis = new ComboBox { ItemsSource = new[] { "unknown", "number", "mass", "mass_assumed" }, SelectedIndex = 0, Margin = new Thickness(0, 2, 0, 8) };
        var responseEvidence = field();
        var plot = new PelbeTor.DesktopUi.FamilyMapCalibrationPlot { Height = 360, Margin = new Thickness(0, 8, 0, 8) };
        plot.Set(map.Raw, null);
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel();
        void row(string label, UIElement control) { body.Children.Add(new TextBlock { Text = label }); body.Children.Add(control); }
        void stale() { if (!ReferenceEquals(session, owner) || !ReferenceEquals(session.Map, map)) throw new InvalidOperationException(UiText.T("La sesión o su mapa cambiaron; vuelva a abrir el mapa familiar.")); }
        var window = new PrimeWindow
        {
            Owner = this, Title = es ? "Prime · mapa global con perfil familiar" : "Prime · global map with family profile", Width = 980, Height = 900,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = body, Padding = new Thickness(20), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        body.Children.Add(StudioUi.Action(es ? "Abrir perfil familiar…" : "Open family profile…", () =>
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json" };
            if (Dialogs.Show(open, window) != true) return;
            profile = System.Text.Json.JsonSerializer.Deserialize<FamilyCalibrationProfile>(File.ReadAllText(open.FileName), JsonDefaults.Options) ?? throw new InvalidDataException("Empty profile.");
            FamilyCalibrationProfiles.Validate(profile);
            var m = profile.Input.Metadata;
            family.Text = m.Family; architecture.Text = m.Architecture; solvent.Text = m.Solvent; signal.Text = m.Signal; instrument.Text = m.Instrument; protocol.Text = m.Protocol;
            concentrationUnit.Text = m.ConcentrationUnit; massReference.Text = m.MassReferenceKind;
            summary.Text = (es ? "Perfil: " : "Profile: ") + profile.Revision + " · " + profile.Equation;
        }));
        row(es ? "Familia" : "Family", family); row(es ? "Arquitectura" : "Architecture", architecture); row(es ? "Disolvente" : "Solvent", solvent);
        row(es ? "Señal" : "Signal", signal); row(es ? "Instrumento" : "Instrument", instrument); row(es ? "Protocolo" : "Protocol", protocol);
        row(es ? "Temperatura de salida del mapa (K)" : "Map output temperature (K)", temperature); row(es ? "Concentración" : "Concentration", concentration);
        row(es ? "Unidad de concentración" : "Concentration unit", concentrationUnit); row(es ? "Tipo de referencia de masa" : "Mass reference kind", massReference);
        row(es ? "Evidencia del contexto" : "Context evidence", contextEvidence);
        body.Children.Add(reviewed); row(es ? "Evidencia de aplicabilidad global" : "Global applicability evidence", globalEvidence);
        row(es ? "Base de respuesta" : "Response basis", basis); row(es ? "Evidencia de la respuesta" : "Response evidence", responseEvidence);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        actions.Children.Add(StudioUi.Action(es ? "Calcular mapa familiar" : "Calculate family map", async () =>
        {
          try
          {
            stale();
            var chosen = profile ?? throw new InvalidOperationException(UiText.T("Abra un perfil familiar primero."));
            var context = new MolecularFamilyContext
            {
                Family = family.Text.Trim(), Architecture = architecture.Text.Trim(), Solvent = solvent.Text.Trim(), Signal = signal.Text.Trim(),
                Instrument = instrument.Text.Trim(), Protocol = protocol.Text.Trim(), TemperatureK = Dialogs.Number(temperature.Text), Concentration = Dialogs.Number(concentration.Text),
                ConcentrationUnit = concentrationUnit.Text.Trim(), MassReferenceKind = massReference.Text.Trim(), Evidence = contextEvidence.Text.Trim(),
            };
            bool isReviewed = reviewed.IsChecked == true; string evidence = globalEvidence.Text, response = (string)basis.SelectedItem, responseNote = responseEvidence.Text;
            var parent = session.FamilyMapRevisions.LastOrDefault(r => r.SourceMapHash == FamilyMapCalibration.SourceFingerprint(map.Raw))?.Revision;
            summary.Text = UiText.T("Calculando el mapa familiar…");
            revision = await Task.Run(() => FamilyMapCalibration.Apply(map.Raw, chosen, context, isReviewed, evidence, response, responseNote, 0, study.Synthetic, parent));
            plot.Set(map.Raw, revision);
            summary.Text = FamilyMapCalibration.Describe(revision, UiText.Language);
          }
          catch (Exception error) { summary.Text = UiText.TranslateDisplay(error.Message); }
        }));
        actions.Children.Add(StudioUi.Action(es ? "Conservar en la sesión" : "Keep in session", () =>
        {
            stale();
            var kept = revision ?? throw new InvalidOperationException(UiText.T("Calcule el mapa familiar primero."));
            if (session.FamilyMapRevisions.Any(r => r.Revision == kept.Revision)) return;
            session.FamilyMapRevisions.Add(kept); MarkRecoveryDirty();
            Status.Text = UiText.T("Revisión de mapa familiar conservada; el mapa original no cambia.");
        }));
        actions.Children.Add(StudioUi.Action(es ? "Exportar revisión…" : "Export revision…", async () =>
        {
          try
          {
            var kept = revision ?? throw new InvalidOperationException(UiText.T("Calcule el mapa familiar primero."));
            var folder = new Microsoft.Win32.OpenFolderDialog { Title = es ? "Carpeta nueva de la revisión" : "New folder for the revision" };
            if (Dialogs.Show(folder, window) != true) return;
            await FamilyMapCalibrationExport.ExportAsync(kept, Path.Combine(folder.FolderName, "family_map_" + kept.Revision[..8]), UiText.Language);
            summary.Text += "\n" + (es ? "Exportada en " : "Exported to ") + folder.FolderName;
          }
          catch (Exception error) { summary.Text = UiText.TranslateDisplay(error.Message); }
        }));
        body.Children.Add(actions); body.Children.Add(summary); body.Children.Add(plot);
        return window;
    }
}
