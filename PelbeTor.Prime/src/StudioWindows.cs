using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.Prime.App;

/// <summary>
/// Secondary studio windows of the main window: the algorithm guide and chooser, the examples
/// library, physical corrections, Ralvino's documentary cards and the hover card of a peak.
/// They show and choose; nothing here changes the session.
/// </summary>
internal static class StudioWindows
{
    /// <summary>
    /// Every studio window goes through here: centred on its owner, never smaller than 690 × 480,
    /// title passed through TranslateDisplay, and the body wrapped in a scroll viewer so long
    /// content stays reachable.
    /// </summary>
    static PrimeWindow Shell(Window owner, string title, UIElement body, double width = 980, double height = 720) => new()
    {
        Owner = owner, Title = UiText.TranslateDisplay(title), Width = width, Height = height,
        MinWidth = 690, MinHeight = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Content = new ScrollViewer { Content = body, Padding = new Thickness(22), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
    };

    /// <summary>Lets the user pick one of the map algorithms; returns its id, or null when cancelled.</summary>
    public static string? Algorithms(MainWindow owner, string selectedId)
    {
        var es = UiText.Language == "es";
        var list = new ListBox { MinHeight = 320 };
        foreach (var d in DiffusionAlgorithmCatalogue.MapChoices)
            list.Items.Add(new ListBoxItem { Tag = d.Id, Content = StudioUi.Section(d.Name(UiText.Language), d.Description(UiText.Language)), IsSelected = d.Id == selectedId });
        // Set only by the accept button; it is returned only when ShowDialog reports true.
        string? chosen = null;
        var body = new StackPanel { Children = { StudioUi.Text(es ? "Elija el método del próximo cálculo. El mapa actual conserva sus parámetros." : "Choose the method of the next calculation. The current map keeps its parameters."), list } };
        // The window is built before the buttons because their handlers close it. The button row
        // is then appended to the same body the window already shows.
        var window = Shell(owner, es ? "Prime · algoritmos" : "Prime · algorithms", body, 860, 680);
        body.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                StudioUi.Action(es ? "Usar este método" : "Use this method", () =>
                {
                    // The throw comes before DialogResult is set, so an empty selection never
                    // closes the dialog as accepted.
                    chosen = (list.SelectedItem as ListBoxItem)?.Tag as string
                        ?? throw new InvalidOperationException(es ? "Seleccione un método." : "Select a method.");
                    // Setting DialogResult on a modal WPF window closes it and makes ShowDialog
                    // return true.
                    window.DialogResult = true;
                }, primary: true),
                StudioUi.Action(es ? "Cancelar" : "Cancel", window.Close),
            }
        });
        // Cancel and the title-bar close both leave DialogResult unset, so either path returns
        // null.
        return window.ShowDialog() == true ? chosen : null;
    }

    /// <summary>Guide to the map algorithms, marking the one the session's options use.</summary>
    public static Window Algorithms(MainWindow owner, PrimeSession session)
    {
        // Only this id gets the "in use" suffix and the highlighted card.
        var current = DiffusionAlgorithmCatalogue.SelectionId(session.Options.Solver);
        var body = new StackPanel();
        foreach (var d in DiffusionAlgorithmCatalogue.MapChoices)
            body.Children.Add(StudioUi.Card(StudioUi.Section(d.Name(UiText.Language) + (d.Id == current ? (UiText.Language == "es" ? " · en uso" : " · in use") : ""),
                d.Description(UiText.Language)), d.Id == current));
        // Returned unshown; the caller decides how to show it.
        return Shell(owner, UiText.Language == "es" ? "Prime · guía de algoritmos" : "Prime · algorithm guide", body);
    }

    /// <summary>The library of published real examples shipped with Prime.</summary>
    public static Window Examples(MainWindow owner, string? selected = null)
    {
        var es = UiText.Language == "es";
        var body = new StackPanel { Children = { StudioUi.Text(es ? "Biblioteca de ejemplos reales publicados" : "Library of published real examples", 20, true) } };
        foreach (var example in ResearchLibrary.Examples)
            body.Children.Add(StudioUi.Card(StudioUi.Text(example.ToString() ?? ""), selected is not null && example.ToString() == selected));
        return Shell(owner, es ? "Prime · ejemplos reales" : "Prime · real examples", body);
    }

    /// <summary>
    /// The physical corrections that the calibration settings would apply to the study (reference,
    /// temperature and viscosity factors). <paramref name="shown"/> receives the window once it is shown.
    /// </summary>
    public static void Corrections(MainWindow owner, PrimeStudy study, CalibrationSettings calibration, double? selectedPpm, Action<Window> shown)
    {
        var es = UiText.Language == "es";
        var result = Calibration.Apply(study, calibration);
        var body = new StackPanel
        {
            Children =
            {
                StudioUi.Text(es ? "Correcciones físicas" : "Physical corrections", 20, true),
                StudioUi.Card(StudioUi.Text(UiText.F($"Factor de referencia {result.ReferenceFactor:G6} · factor de temperatura {result.TemperatureFactor:G6}\nTemperatura de salida {result.OutputTemperatureK:F2} K · viscosidad {result.OutputViscosityPas:G5} Pa·s"))),
                StudioUi.Text(selectedPpm is double ppm ? UiText.F($"Selección δ {ppm:F4} ppm. Los originales no cambian.") : UiText.T("Sin selección. Los originales no cambian."), 12),
            }
        };
        var window = Shell(owner, es ? "Prime · correcciones" : "Prime · corrections", body, 820, 560);
        // Shown modeless; the callback receives the window only after Show, so the caller can
        // track or close it.
        window.Show();
        shown(window);
    }

    /// <summary>Hover card of a peak: title, summary and the documentary candidates (compact).</summary>
    public static UIElement PeakCard(string title, string body, PrimeCandidate[] candidates)
    {
        var panel = new StackPanel { Children = { StudioUi.Text(title, 15, true), StudioUi.Text(body, 12) } };
        // At most the first three candidates. An empty array leaves only the title and summary.
        foreach (var candidate in candidates.Take(3)) panel.Children.Add(StudioUi.Candidate(candidate, compact: true));
        var card = StudioUi.Card(panel);
        // Fixed width so the hover card does not stretch with long text.
        card.Width = 420;
        return card;
    }

    /// <summary>Ralvino's documentary reading of each context (newest first): selection, facts, advice and candidates.</summary>
    public static Window Ralvino(MainWindow owner, AssistantContext[] contexts, string currentFingerprint)
    {
        var body = new StackPanel();
        foreach (var context in contexts)
        {
            var panel = new StackPanel { Children = { StudioUi.Text(context.Selection, 16, true), StudioUi.Text(context.NumericalFacts, 12), StudioUi.Text(context.Recommendation) } };
            foreach (var warning in context.Warnings) panel.Children.Add(StudioUi.Text("⚠ " + warning, 12));
            foreach (var candidate in context.Candidates) panel.Children.Add(StudioUi.Candidate(candidate));
            // The context whose fingerprint matches the current one is the highlighted card.
            body.Children.Add(StudioUi.Card(panel, context.Fingerprint == currentFingerprint));
        }
        // One title for both languages; Shell still runs it through TranslateDisplay.
        return Shell(owner, "Ralvino · hipótesis documentales", body);
    }
}

/// <summary>Result windows of the analysis: a distribution, a flow review and plain tables.</summary>
internal static class AnalysisWindows
{
    /// <summary>
    /// A table of rows (one column per public property). The window's content is a DockPanel with
    /// the note and exactly one DataGrid, which callers may reach through Content.
    /// </summary>
    public static Window Table(Window owner, string title, System.Collections.IEnumerable rows, string note)
    {
        // Columns are generated from the row type's public properties; the grid is read-only.
        var grid = new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = true };
        var text = StudioUi.Text(note, 12);
        // The note is docked on top. The grid, as the panel's last child, fills the rest, so it
        // must stay last.
        DockPanel.SetDock(text, Dock.Top);
        return new PrimeWindow
        {
            Owner = owner, Title = UiText.TranslateDisplay(title), Width = 1000, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new DockPanel { Margin = new Thickness(18), Children = { text, grid } },
        };
    }

    /// <summary>
    /// A saved region distribution: weights over calibrated D with its reference markers, the
    /// observed and predicted attenuation, and its summary. With a study and a commit callback the
    /// window also offers the component revision of this distribution.
    /// </summary>
    public static Window Distribution(Window owner, RegionDistribution distribution, object? history = null, PrimeStudy? study = null, Action<RegionDistribution>? commit = null)
    {
        var es = UiText.Language == "es";
        var weights = new CurvePlot
        {
            Height = 260, LogX = true, Title = UiText.F($"Distribución δ {distribution.Ppm:F4} ± {distribution.HalfWidth:G3} ppm"), XLabel = "D / 10⁻⁹ m²/s",
            Curves = [new PlotCurve(es ? "Pesos" : "Weights", distribution.CalibratedD, distribution.Weights, Brushes.RoyalBlue)],
            VerticalMarkers = DistributionPlotReferences.Markers(distribution.Calibration),
        };
        // Acquisitions are numbered from 1, e.g. three observations give x = 1, 2, 3. The
        // prediction is drawn against the same index.
        var index = Enumerable.Range(1, distribution.Observed.Length).Select(i => (double)i).ToArray();
        var fit = new CurvePlot
        {
            Height = 200, Title = es ? "Atenuación observada y predicha" : "Observed and predicted attenuation", XLabel = es ? "Adquisición" : "Acquisition",
            Curves = [new PlotCurve("Medida", index, distribution.Observed, Brushes.RoyalBlue, true), new PlotCurve(es ? "Predicción" : "Prediction", index, distribution.Prediction, Brushes.DarkOrange)],
        };
        var body = new StackPanel
        {
            Children =
            {
                weights,
                StudioUi.Text(DistributionPlotReferences.Note(distribution.Calibration), 12),
                fit,
                StudioUi.Text(UiText.F($"{distribution.Status} · residuo relativo {distribution.RelativeResidual:G4} · D medio {distribution.DiffusionMoments.Mean:G5} ×10⁻⁹ m²/s") + "\n" + UiText.TranslateDisplay(distribution.Summary)),
            }
        };
        // Built before the optional button because that button uses this window as the owner of
        // the components dialog.
        var window = new PrimeWindow
        {
            Owner = owner, Title = es ? "Prime · distribución de la región" : "Prime · region distribution", Width = 1000, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = body, Padding = new Thickness(22), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // The component review appears only when both a study and a commit callback are given.
        if (study is not null && commit is not null)
            body.Children.Add(StudioUi.Action(es ? "Revisar componentes…" : "Review components…", () => WorkflowWindows.Components(window, distribution).ShowDialog()));
        return window;
    }

    /// <summary>
    /// Reviews a convection audit and returns the reviewed request for the conditional flow
    /// inversion (signal, model, D range, bins and note), or null when the user cancels.
    /// </summary>
    public static FlowInversionRequest? FlowReview(MainWindow owner, FlowAudit audit, Action noise, Action encoding, Action figures)
    {
        var es = UiText.Language == "es";
        // Reference inputs are left out. The signal list keeps this order, so its SelectedIndex
        // indexes candidates directly.
        var candidates = audit.Diagnoses.Where(d => !d.Input.IsReference).ToArray();
        var signal = new ComboBox { ItemsSource = candidates.Select(d => d.Input.Label).ToArray(), SelectedIndex = 0 };
        var model = new ComboBox();
        // Refills the model list for the chosen signal and preselects its preferred model. With no
        // signal selected, both are cleared.
        void models() { model.ItemsSource = signal.SelectedIndex < 0 ? null : candidates[signal.SelectedIndex].Models.Select(m => m.Model).ToArray(); model.SelectedItem = signal.SelectedIndex < 0 ? null : candidates[signal.SelectedIndex].PreferredModel; }
        // Called once after subscribing so the model list is filled for the initial signal.
        signal.SelectionChanged += (_, _) => models(); models();
        // Defaults: D from 0.01 to 10 ×10⁻⁹ m²/s over 96 bins.
        var minimum = new TextBox { Text = "0.01" }; var maximum = new TextBox { Text = "10" }; var bins = new TextBox { Text = "96" }; var note = new TextBox { AcceptsReturn = true, MinHeight = 60, TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel
        {
            Children =
            {
                StudioUi.Text(audit.AssistantSummary, 12),
                StudioUi.Text(es ? "Señal" : "Signal"), signal, StudioUi.Text(es ? "Modelo de flujo" : "Flow model"), model,
                StudioUi.Text(es ? "D medida mínima / máxima (10⁻⁹ m²/s)" : "Minimum / maximum measured D (10⁻⁹ m²/s)"), minimum, maximum,
                StudioUi.Text(es ? "Intervalos" : "Bins"), bins, StudioUi.Text(es ? "Nota de revisión" : "Review note"), note,
            }
        };
        FlowInversionRequest? request = null;
        var window = new PrimeWindow
        {
            Owner = owner, Title = es ? "Prime · revisión de convección" : "Prime · convection review", Width = 900, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = body, Padding = new Thickness(22), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        body.Children.Add(new WrapPanel
        {
            Children =
            {
                StudioUi.Action(es ? "Ruido receptor…" : "Receiver noise…", noise),
                StudioUi.Action(es ? "Codificación…" : "Encoding…", encoding),
                StudioUi.Action(es ? "Figuras…" : "Figures…", figures),
                StudioUi.Action(es ? "Invertir con este modelo" : "Invert with this model", () =>
                {
                    // Signal, then model, then note are checked. Any failure throws before the
                    // request exists.
                    var chosen = signal.SelectedItem as string ?? throw new InvalidOperationException(es ? "Seleccione una señal." : "Select a signal.");
                    var flow = model.SelectedItem as string ?? throw new InvalidOperationException(es ? "Seleccione un modelo." : "Select a model.");
                    if (string.IsNullOrWhiteSpace(note.Text)) throw new InvalidOperationException(es ? "Escriba la nota de revisión." : "Write the review note.");
                    // Numbers are parsed here. A parse failure leaves request null and the dialog
                    // unaccepted. The note is stored trimmed.
                    request = new FlowInversionRequest(chosen, flow, Dialogs.Number(minimum.Text), Dialogs.Number(maximum.Text), Dialogs.Natural(bins.Text), note.Text.Trim());
                    window.DialogResult = true;
                }, primary: true),
                StudioUi.Action(es ? "Cancelar" : "Cancel", window.Close),
            }
        });
        // Returns the request only when the dialog was accepted, otherwise null.
        return window.ShowDialog() == true ? request : null;
    }
}
