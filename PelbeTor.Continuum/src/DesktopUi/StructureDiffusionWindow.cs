namespace PelbeTor.DesktopUi;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;
using PelbeTor.Shared;

public sealed partial class StructureDiffusionWindow : Window
{
    private readonly RadioButton
        fromCatalog = new() { Name = "CompoundMode", GroupName = "StructureSource", IsChecked = true },
        fromSmiles = new() { Name = "StructureMode", GroupName = "StructureSource", Margin = new Thickness(18, 0, 0, 0) };
    private readonly StackPanel catalogFields = new(), smilesFields = new(), inputs = new();
    private readonly TextBox
        filter = new() { Name = "CompoundFilter" },
        smiles = new() { Name = "StructureSmiles" },
        catalogSmiles = new() { Name = "CatalogSmiles", IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox
        compounds = new() { Name = "CompoundPicker", DisplayMemberPath = "Name" },
        solvents = new() { Name = "SolventPicker", DisplayMemberPath = "Id" },
        model = new() { Name = "ModelMode" };
    private readonly CheckBox withSpectra;
    private readonly Button viewSpectra;
    private readonly TextBlock spectrumStatus = new() { Name = "CompoundSpectrumStatus", TextWrapping = TextWrapping.Wrap };
    private readonly Expander referencePanel = new() { Name = "PublishedDiffusionPanel", Margin = new Thickness(0, 6, 0, 0) };
    private readonly Expander linksPanel = new() { Name = "ProtonSourceLinks", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock sourceLinks = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox referenceRows = new() { Name = "PublishedDiffusionValues", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private CompoundSpectrumLibrary? spectrumLibrary;
    private string? libraryError;
    private readonly TextBox temperature = new() { Name = "TemperatureK" }, viscosity = new() { Name = "ViscosityMpaS" };
    private readonly TextBlock solventHint = new() { TextWrapping = TextWrapping.Wrap }, status = new() { Name = "PredictionStatus", TextWrapping = TextWrapping.Wrap };
    private readonly Button
        predict = new() { Name = "PredictDiffusion", IsDefault = true, Padding = new Thickness(16, 7, 16, 7) },
        cancel = new() { IsEnabled = false, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 7, 12, 7) };
    private readonly TextBox result = new() { Name = "PredictionResult", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 15 };
    private readonly Image depiction = new() { Name = "MoleculeDepiction", Height = 112, Stretch = Stretch.Uniform };
    private readonly TextBlock depictionStatus = new() { Name = "MoleculeDepictionStatus", TextWrapping = TextWrapping.Wrap };
    private readonly TabItem structure3DTab = new() { Name = "Molecule3DTab", Header = "3D" };
    private readonly Molecule3DView structure3D = new();
    private readonly TextBlock structure3DMessage = new() { Name = "Molecule3DMessage", TextWrapping = TextWrapping.Wrap };
    private CancellationTokenSource? loading3D;
    private Func<string>? message3D;
    private string rendered3D = "";
    private CancellationTokenSource? drawing;
    private string depictedInput = "";
    private Func<string>? depictionMessage;
    private readonly List<Action> translations = [];
    private SmallMoleculeDiffusionCatalog? catalog;
    private CancellationTokenSource? pending;
    private Func<string>? outcome;
    private bool closed;
    private Func<string>? renderResult;
    private static string T(string es, string en) => UiText.Language == "es" ? es : en;

    private static string N(double value, string format = "G6") => value.ToString(format, UiText.Culture);

    private static string ModelDescription(string mode) => mode switch
    {
        "geometry" => T("geométrico (λ = 0, Vᴏʜ = 0)", "geometric (λ = 0, Vᴏʜ = 0)"),
        "fitted" => T("parámetros ajustados en el artículo", "parameters fitted in the paper"),
        "transferred" => T("parámetros transferidos en el artículo", "parameters transferred in the paper"),
        _ => mode
    };

    private static string ViscosityDescription(string source) => source switch
    {
        "user" => T("introducida a la temperatura solicitada", "entered at the requested temperature"),
        "tabulated" => T("tabulada en el artículo", "tabulated in the paper"),
        "water" => T("correlación térmica del agua", "temperature correlation for water"),
        "arrhenius" => T("ley de Arrhenius del disolvente", "solvent Arrhenius law"),
        "handbook" => T("correlación del Chemical Properties Handbook", "Chemical Properties Handbook correlation"),
        _ => source
    };

    private static string GeometryWarning(string warning) => warning switch
    {
        "The geometry represents a single charged or zwitterionic species. Specific solvation and ion pairing can affect diffusion." => T("Una molécula carbenoide se ha representado sin su contraión; la atracción electrostática de ese par puede reducir la cohesión del gel.", warning),
        "This flexible structure can depart from the rigid-body prediction." => T("PEG es un oligómero flexible; la geometría rígida se ha generado a partir de un conformador concreto y puede no representar el ensamblaje del gel.", warning),
        "One or more tetrahedral stereocentres are unspecified in the supplied SMILES." => T("La entrada no fija toda la estereoquímica; los descriptores de esta forma están indicados como tales.", warning),
        "MMFF94 reached its iteration limit for one or more conformers." => T("La optimización MMFF94 no ha convergido completamente para uno o más confórmeros.", warning),
        "SI S11 uses one stereo-unspecified graph for these distinct sugars." => T("El material suplementario usa una sola estructura sin estereoquímica para estos azúcares.", warning),
        "SI S2.1 uses a representative dihydrodibenzanthracene; source isomer unspecified." => T("El material suplementario usa una estructura representativa, sin indicar el isómero concreto.", warning),
        "Name follows CC(C)(C)CBr, the second, duplicated source label in urbank_dataset.csv." => T("Este registro sigue CC(C)(C)CBr, la segunda etiqueta duplicada del dataset de origen.", warning),
        _ => warning
    };

    public StructureDiffusionWindow(Window owner)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 820;
        Height = 805;
        MinWidth = 500;
        MinHeight = 450;
        FontFamily = owner.FontFamily;
        SetResourceReference(BackgroundProperty, "CanvasBrush");
        SetResourceReference(ForegroundProperty, "InkBrush");
        DesktopUiLocalization.SetSkip(this, true);
        translations.Add(() => Title = T("Difusión desde una estructura", "Diffusion from a structure"));
        var root = new StackPanel { Margin = new Thickness(24, 12, 24, 20) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(inputs);
        var scope = new TextBlock { TextWrapping = TextWrapping.Wrap, Name = "StructureModelScope" };
        translations.Add(() => scope.Text = T("Predicción hidrodinámica de una estructura discreta, no una medida DOSY. Un oligómero definido no representa la distribución de una resina; este modelo no determina Mn, Mw ni dispersidad.", "Hydrodynamic prediction for a discrete structure, not a DOSY measurement. A defined oligomer does not represent a resin distribution; this model does not determine Mn, Mw or dispersity."));
        inputs.Children.Add(scope);

        var mode = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        inputs.Children.Add(mode);
        Caption(fromCatalog, "Buscar en el catálogo", "Search the catalogue");
        Caption(fromSmiles, "Introducir SMILES", "Enter SMILES");
        mode.Children.Add(fromCatalog);
        mode.Children.Add(fromSmiles);
        inputs.Children.Add(catalogFields);
        inputs.Children.Add(smilesFields);
        Field(catalogFields, filter, "Buscar por nombre, alias o SMILES", "Find by name, alias or SMILES");
        withSpectra = new CheckBox { Name = "CompoundWithSpectra", Margin = new Thickness(0, 5, 0, 0) };
        Caption(withSpectra, "Solo compuestos con datos de RMN de ¹H", "Only compounds with ¹H NMR data");
        catalogFields.Children.Add(withSpectra);
        Field(catalogFields, compounds, "Compuesto", "Compound");
        catalogFields.Children.Add(catalogSmiles);
        AutomationProperties.SetName(catalogSmiles, "SMILES");
        viewSpectra = new Button { Name = "CompoundSpectraButton", Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        Caption(viewSpectra, "Consultar datos de RMN de ¹H…", "View ¹H NMR records…");
        catalogFields.Children.Add(spectrumStatus);
        catalogFields.Children.Add(viewSpectra);
        linksPanel.Content = new ScrollViewer { Content = sourceLinks, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        catalogFields.Children.Add(linksPanel);
        var referenceLibrary = new Button { Name = "BrowseMolecularReferences", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        Caption(referenceLibrary, "Explorar catálogos de referencia…", "Browse reference catalogues…");
        referenceLibrary.Click += (_, _) =>
        {
            var window = new MolecularReferencesWindow(this, UiText.Language == "es", Path.Combine(StructureDiffusionPython.ModelDirectory, "data", "reference-index.json"));
            DesktopUiLocalization.SetSkip(window, true);
            window.ShowDialog();
        };
        catalogFields.Children.Add(referenceLibrary);
        referencePanel.Content = referenceRows;
        catalogFields.Children.Add(referencePanel);
        translations.Add(() => AutomationProperties.SetName(referenceRows, T("Referencias de difusión publicadas", "Published diffusion references")));
        AutomationProperties.SetLiveSetting(spectrumStatus, AutomationLiveSetting.Polite);

        Field(smilesFields, smiles, "Estructura molecular (SMILES)", "Molecular structure (SMILES)");
        Field(inputs, solvents, "Disolvente", "Solvent");
        Field(inputs, temperature, "Temperatura (K)", "Temperature (K)");
        Field(inputs, viscosity, "Viscosidad a esa temperatura (mPa·s, opcional)", "Viscosity at this temperature (mPa·s, optional)");
        inputs.Children.Add(solventHint);
        Field(inputs, model, "Modelo", "Model");
        var paper = new ComboBoxItem { Tag = "auto" };
        var geometry = new ComboBoxItem { Tag = "geometry" };
        Caption(paper, "Parámetros disponibles del artículo", "Available paper parameters");
        Caption(geometry, "Solo geometría (λ = 0, Vᴏʜ = 0)", "Geometry only (λ = 0, Vᴏʜ = 0)");
        model.Items.Add(paper);
        model.Items.Add(geometry);
        model.SelectedIndex = 0;

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 8) };
        root.Children.Add(actions);
        Caption(predict, "Calcular D", "Calculate D");
        Caption(cancel, "Cancelar cálculo", "Cancel calculation");
        actions.Children.Add(predict);
        actions.Children.Add(cancel);
        root.Children.Add(status);

        var output = new Grid();
        output.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        output.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        output.Children.Add(result);
        var views = new TabControl { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, Name = "MoleculeViews" };
        var twoD = new StackPanel();
        twoD.Children.Add(new Border { Background = Brushes.White, Child = depiction });
        twoD.Children.Add(depictionStatus);
        var flat = new TabItem { Name = "Molecule2DTab", Header = "2D", Content = twoD };
        AutomationProperties.SetAutomationId(flat, flat.Name);
        views.Items.Add(flat);
        var threeD = new StackPanel();
        var conformerCaption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        translations.Add(() => conformerCaption.Text = T("Confórmero ilustrativo. D se calcula por separado.", "Illustrative conformer. D is calculated separately."));
        threeD.Children.Add(conformerCaption);
        threeD.Children.Add(structure3DMessage);
        threeD.Children.Add(structure3D);
        structure3DTab.Content = threeD;
        views.Items.Add(structure3DTab);
        AutomationProperties.SetAutomationId(structure3DTab, structure3DTab.Name);
        AutomationProperties.SetLiveSetting(structure3DMessage, AutomationLiveSetting.Polite);
        views.SelectedItem = structure3DTab;
        views.SelectionChanged += (_, e) => { if (e.OriginalSource == views) Refresh3D(); };
        Grid.SetColumn(views, 1);
        output.Children.Add(views);
        root.Children.Add(output);

        AutomationProperties.SetAutomationId(depiction, depiction.Name);
        AutomationProperties.SetAutomationId(depictionStatus, depictionStatus.Name);
        translations.Add(() => AutomationProperties.SetName(depiction, T("Estructura molecular 2D", "2D molecular structure")));
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(result, AutomationLiveSetting.Polite);
        translations.Add(() => AutomationProperties.SetName(result, T("Predicción del coeficiente de difusión", "Predicted diffusion coefficient")));
        fromCatalog.Checked += (_, _) => ChangeSource();
        fromSmiles.Checked += (_, _) => ChangeSource();
        filter.TextChanged += (_, _) => FilterCompounds();
        withSpectra.Checked += (_, _) => FilterCompounds();
        withSpectra.Unchecked += (_, _) => FilterCompounds();
        viewSpectra.Click += (_, _) =>
        {
            if (spectrumLibrary is { } library && compounds.SelectedItem is DiffusionCompound compound)
                new CompoundSpectraWindow(this, library, compound).ShowDialog();
        };
        compounds.SelectionChanged += (_, _) => { UpdateSelection(); Invalidate(); };
        solvents.SelectionChanged += (_, _) => { UpdateSolvent(); Invalidate(); };
        model.SelectionChanged += (_, _) => Invalidate();
        foreach (var field in new[] { temperature, viscosity, smiles })
            field.TextChanged += (_, _) => Invalidate();
        predict.Click += async (_, _) => await Calculate();
        cancel.Click += (_, _) => pending?.Cancel();
        UiText.LanguageChanged += LanguageChanged;
        Closed += (_, _) => { closed = true; pending?.Cancel(); drawing?.Cancel(); loading3D?.Cancel(); UiText.LanguageChanged -= LanguageChanged; };
        ChangeSource();
        try
        {
            catalog = SmallMoleculeDiffusionCatalog.LoadApplicationCatalog(Path.Combine(StructureDiffusionPython.ModelDirectory, "data", "catalog.json"));
            try { spectrumLibrary = new CompoundSpectrumLibrary(Path.Combine(StructureDiffusionPython.ModelDirectory, "data", "compound_spectra.public.sqlite3")); }
            catch (Exception ex) { libraryError = ex.Message; }
            withSpectra.IsEnabled = spectrumLibrary is not null;
            FilterCompounds();
            compounds.SelectedItem = catalog.Molecules.FirstOrDefault(x => x.Name.Equals("naphthalene", StringComparison.OrdinalIgnoreCase));
            solvents.ItemsSource = catalog.Solvents;
            solvents.SelectedItem = catalog.Solvents.FirstOrDefault(x => x.Id == "THF-d8") ?? catalog.Solvents.First();
            temperature.Text = N(((DiffusionSolvent)solvents.SelectedItem).ReferenceTemperatureK);
        }
        catch (Exception ex)
        {
            outcome = () => T("No se pudo cargar el catálogo. ", "Could not load the catalogue. ") + ex.Message;
            inputs.IsEnabled = false; predict.IsEnabled = false;
        }
        RefreshLanguage();
    }

    private void Caption(ContentControl control, string es, string en)
        => translations.Add(() => control.Content = T(es, en));

    private void Field(Panel parent, Control control, string es, string en)
    {
        var label = new Label { Target = control, Padding = new Thickness(0, 7, 0, 2) };
        Caption(label, es, en);
        parent.Children.Add(label);
        parent.Children.Add(control);
        AutomationProperties.SetLabeledBy(control, label);
        control.MinHeight = 26;
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) RefreshLanguage();
        else Dispatcher.InvokeAsync(RefreshLanguage);
    }

    private void RefreshLanguage()
    {
        if (closed) return;
        foreach (var translation in translations) translation();
        UpdateSelection(); UpdateSolvent();
        status.Text = outcome?.Invoke() ?? "";
        if (renderResult is not null) result.Text = renderResult();
        depictionStatus.Text = depictionMessage?.Invoke() ?? "";
        structure3D.SetLanguage(UiText.Language == "es");
        structure3DMessage.Text = message3D?.Invoke() ?? "";
    }

    private void ChangeSource()
    {
        var catalog = fromSmiles.IsChecked != true;
        catalogFields.Visibility = catalog ? Visibility.Visible : Visibility.Collapsed;
        smilesFields.Visibility = catalog ? Visibility.Collapsed : Visibility.Visible;
        Invalidate();
    }

    private void FilterCompounds()
    {
        if (catalog is null) return;
        var selected = compounds.SelectedItem as DiffusionCompound;
        var term = filter.Text.Trim();
        var matches = catalog.Molecules
            .Where(c => withSpectra.IsChecked != true || (spectrumLibrary?.Counts.GetValueOrDefault(c.Smiles) ?? 0) > 0)
            .Where(c =>
                c.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                c.Aliases.Any(a => a.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                c.Smiles.Contains(term, StringComparison.Ordinal))
            .ToArray();
        compounds.ItemsSource = matches;
        compounds.SelectedItem = selected is not null && matches.Contains(selected) ? selected
            : matches.Length == 1 ? matches[0] : null;
        UpdateSelection(); Invalidate();
    }

    private void UpdateSelection()
    {
        var selected = compounds.SelectedItem as DiffusionCompound;
        catalogSmiles.Text = selected?.Smiles ?? (compounds.Items.Count == 0 ? T("Ninguna coincidencia.", "No matches.") : "");
        int spectra = 0;
        var indexed = selected is not null && spectrumLibrary is not null &&
            spectrumLibrary.Counts.TryGetValue(selected.Smiles, out spectra);
        viewSpectra.IsEnabled = indexed && spectra > 0;
        spectrumStatus.Text = libraryError is null
            ? selected is null ? ""
              : indexed
                ? spectra switch
                  {
                    1 => T("1 registro de RMN de ¹H disponible.", "1 available ¹H NMR record."),
                    0 => T("Pendiente de datos experimentales de RMN de ¹H.", "Awaiting experimental ¹H NMR data."),
                    _ => T($"{spectra} registros de RMN de ¹H disponibles.", $"{spectra} available ¹H NMR records.")
                  }
                : T("Estructura sin ficha espectral.", "No library entry for this structure.")
            : T("Biblioteca espectral no disponible. ", "Spectral library unavailable. ") + libraryError;
        referencePanel.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
        linksPanel.Visibility = Visibility.Collapsed;
        sourceLinks.Inlines.Clear();
        referenceRows.Text = "";
        referencePanel.Header = T("Valores de difusión del suplemento", "Diffusion values from the supplement");
        if (selected is null) return;
        if (spectrumLibrary is null) { referenceRows.Text = T("Biblioteca no disponible.", "Library unavailable."); return; }
        try
        {
            var diffusion = spectrumLibrary.DiffusionReferences(selected.Smiles);
            referencePanel.Header = (referencePanel.Header?.ToString() ?? "") + $" ({diffusion.Count})";
            var blocks = new List<string> { diffusion.Count == 0 ? T("Sin referencia de difusión tabulada para esta estructura.", "No tabulated diffusion reference for this structure.") : T("Condiciones de la fuente, no de tu muestra. No se aplican al cálculo ni identifican el espectro de ¹H.", "Source conditions, not your sample. These values do not enter the calculation or identify the ¹H spectrum.") };
            foreach (var item in diffusion)
            {
                var kind = item.ReferenceKind switch { "normalized" => T("normalizada", "normalized"), "reconstructed_from_published_molecular_weight" => T("reconstruida a partir de la masa publicada", "reconstructed from published molecular weight"), "internally_referenced" => T("con referencia interna", "internally referenced"), "reported" => T("comunicada", "reported"), _ => item.ReferenceKind };
                var model = item.Variant switch { "geometry" => T("geométrico", "geometry"), "table_1_by_solvent" => T("Tabla 1 según disolvente", "Table 1 by solvent"), "set_C_donor_type_fit" => T("conjunto C, ajuste por tipo de donador", "Set C, donor-type fit"), _ => item.Variant };
                blocks.Add($"{item.Table}:{item.Row} · {item.Solvent}, {N(item.TemperatureK, "G6")} K · DOI {item.Doi}{Environment.NewLine}" + T("D de referencia", "Reference D") + $" ({kind}): {N(item.ReferenceM2S, "0.####E+00")} m²/s  ·  " + T("D teórica impresa", "Printed theoretical D") + $" ({model}): {N(item.PrintedTheoryM2S, "0.####E+00")} m²/s");
            }
            referenceRows.Text = string.Join(Environment.NewLine + Environment.NewLine, blocks);
            var links = spectrumLibrary.SourceLinks(selected.Smiles);
            if (links.Count > 0)
            {
                linksPanel.Header = T("Otras fuentes de ¹H (enlace; sin datos numéricos incluidos)", "Other ¹H sources (link only; numeric data not included)") + $" ({links.Count})";
                if (spectra == 0) spectrumStatus.Text = T("Fuente de ¹H disponible por enlace; esta edición no incluye los datos numéricos.", "A ¹H source is available by link; this edition does not include its numerical data.");
                foreach (var source in links)
                {
                    if (sourceLinks.Inlines.Count > 0) sourceLinks.Inlines.Add(new LineBreak());
                    if (Uri.TryCreate(source.Url, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
                    {
                        var link = new Hyperlink(new Run(source.Source + " · " + source.Identifier)) { ToolTip = source.Url };
                        link.Click += (_, _) =>
                        {
                            try { _ = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
                            catch (Exception) { MessageBox.Show(this, url.AbsoluteUri, T("Dirección de la fuente", "Source address")); }
                        };
                        sourceLinks.Inlines.Add(link);
                    }
                    else sourceLinks.Inlines.Add(new Run($"{source.Source} · {source.Identifier} · {source.Url}"));
                    sourceLinks.Inlines.Add(new Run(" · " + source.License));
                }
                linksPanel.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex) { referenceRows.Text = T("No se pudieron leer las referencias de difusión: ", "Could not read diffusion references: ") + ex.Message; }
    }

    private void UpdateSolvent()
    {
        if (solvents.SelectedItem is not DiffusionSolvent solvent) return;
        var text = T("Referencia del artículo", "Paper reference") + $"  {N(solvent.ViscosityMpaS)} mPa·s · {N(solvent.ReferenceTemperatureK)} K";
        if (solvent.MinTemperatureK is { } low && solvent.MaxTemperatureK is { } high)
            text += T(". Intervalo de la correlación", ". Correlation range") + $"  {N(low)}–{N(high)} K.";
        else if (solvent.ViscosityPoints.Count > 0)
            text += T(". Otras temperaturas tabuladas", ". Other tabulated temperatures") + "  " + string.Join(", ", solvent.ViscosityPoints.Select(p => N(p.TemperatureK))) + " K.";
        else if (solvent.ViscosityLaw == "reference")
            text += T(". A otra temperatura, introduce la viscosidad.", ". At another temperature, enter the viscosity.");
        solventHint.Text = text;
    }

    private void Invalidate()
    {
        pending?.Cancel();
        renderResult = null;
        outcome = null;
        result.Clear();
        status.Text = "";
        RefreshDepiction();
    }

    private void RefreshDepiction()
    {
        var input = fromSmiles.IsChecked != true
            ? (compounds.SelectedItem as DiffusionCompound)?.Smiles ?? ""
            : smiles.Text.Trim();
        if (input == depictedInput || closed) return;
        depictedInput = input;
        loading3D?.Cancel();
        loading3D = null;
        rendered3D = "";
        structure3D.Clear();
        message3D = null;
        structure3DMessage.Text = "";
        Refresh3D();
        drawing?.Cancel();
        drawing = null;
        depiction.Source = null;
        depiction.ToolTip = null;
        AutomationProperties.SetHelpText(depiction, "");
        depictionMessage = null;
        depictionStatus.Text = "";
        if (input.Length == 0) return;
        var operation = new CancellationTokenSource();
        drawing = operation;
        _ = DrawStructure(input, operation);
    }

    private void Refresh3D()
    {
        if (closed) return;
        if (!structure3DTab.IsSelected)
        {
            loading3D?.Cancel();
            loading3D = null;
            if (rendered3D.Length == 0) { message3D = null; structure3DMessage.Text = ""; }
            return;
        }
        if (depictedInput.Length == 0 || rendered3D == depictedInput || loading3D is not null) return;
        var operation = new CancellationTokenSource();
        loading3D = operation;
        _ = Load3D(depictedInput, operation);
    }

    private async Task Load3D(string structure, CancellationTokenSource operation)
    {
        try
        {
            message3D = () => T("Generando el confórmero…", "Generating the conformer…");
            structure3DMessage.Text = message3D();
            await Task.Delay(220, operation.Token);
            var data = await StructureDiffusionPython.PredictAsync(new { mode = "view3d", smiles = structure }, operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            var atoms = data.GetProperty("atoms").EnumerateArray().Select(a => new Molecule3DAtom(
                a.GetProperty("element").GetString()!,
                a.GetProperty("x").GetDouble(),
                a.GetProperty("y").GetDouble(),
                a.GetProperty("z").GetDouble(),
                a.GetProperty("charge").GetInt32(),
                a.GetProperty("isotope").GetInt32())).ToArray();
            var bonds = data.GetProperty("bonds").EnumerateArray().Select(b => new Molecule3DBond(
                b.GetProperty("a").GetInt32(),
                b.GetProperty("b").GetInt32(),
                b.GetProperty("order").GetDouble())).ToArray();
            structure3D.SetModel(data.GetProperty("smiles").GetString()!, data.GetProperty("method").GetString()!, atoms, bonds);
            rendered3D = structure;
            message3D = null;
            structure3DMessage.Text = "";
        }
        catch (Exception) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            structure3D.Clear();
            message3D = () => T("No se pudo generar la estructura 3D.", "Could not generate the 3D structure.");
            structure3DMessage.Text = message3D();
        }
        finally
        {
            if (ReferenceEquals(loading3D, operation)) loading3D = null;
            operation.Dispose();
        }
    }

    private async Task DrawStructure(string structure, CancellationTokenSource operation)
    {
        try
        {
            await Task.Delay(220, operation.Token);
            var value = await StructureDiffusionPython.PredictAsync(new { mode = "depict", smiles = structure }, operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            var canonical = value.GetProperty("smiles").GetString()!;
            using var image = new MemoryStream(value.GetProperty("pngBase64").GetBytesFromBase64());
            var bitmap = new BitmapImage();
            bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = image; bitmap.EndInit();
            bitmap.Freeze();
            depiction.Source = bitmap;
            depiction.ToolTip = canonical;
            AutomationProperties.SetHelpText(depiction, canonical);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            depictionMessage = () => T("No se ha podido dibujar esta estructura.", "This structure could not be drawn.");
            depictionStatus.Text = depictionMessage();
        }
        finally
        {
            if (ReferenceEquals(drawing, operation)) drawing = null;
            operation.Dispose();
        }
    }

    private static double Positive(string text, string label)
    {
        if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0)
            return value;
        throw new ArgumentException(T("Introduce un número positivo para ", "Enter a positive number for ") + label + ".");
    }
}
