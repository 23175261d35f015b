using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.Shared;

namespace PelbeTor.Desktop.SmallMolecules;

internal sealed class StructureDiffusionWindow : Window
{
    readonly RadioButton fromCatalog = new() { Name = "CompoundMode", GroupName = "StructureSource", IsChecked = true };
    readonly RadioButton fromSmiles = new() { Name = "StructureMode", GroupName = "StructureSource", Margin = new Thickness(18, 0, 0, 0) };
    readonly StackPanel catalogFields = new(), smilesFields = new(), inputs = new();
    readonly TextBox filter = new() { Name = "CompoundFilter" }, smiles = new() { Name = "StructureSmiles" };
    readonly ComboBox compounds = new() { Name = "CompoundPicker", DisplayMemberPath = nameof(DiffusionCompound.Name) };
    readonly CheckBox withSpectra = new() { Name = "CompoundWithSpectra", Margin = new Thickness(0, 5, 0, 0) };
    readonly Button viewSpectra = new() { Name = "CompoundSpectraButton", Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBlock spectrumStatus = new() { Name = "CompoundSpectrumStatus", TextWrapping = TextWrapping.Wrap };
    readonly Expander referencePanel = new() { Name = "DiffusionReferences", Margin = new Thickness(0, 6, 0, 2) };
    readonly TextBox referenceText = new() { Name = "DiffusionReferenceValues", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) };
    CompoundSpectrumLibrary? spectrumLibrary;
    string? libraryError;
    readonly TextBox catalogSmiles = new() { Name = "CatalogSmiles", IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap };
    readonly ComboBox solvents = new() { Name = "SolventPicker", DisplayMemberPath = nameof(DiffusionSolvent.Id) };
    readonly TextBox temperature = new() { Name = "TemperatureK" }, viscosity = new() { Name = "ViscosityMpaS" };
    readonly TextBlock solventHint = new() { TextWrapping = TextWrapping.Wrap };
    readonly ComboBox model = new() { Name = "ModelMode" };
    readonly Button predict = new() { Name = "PredictDiffusion", IsDefault = true, Padding = new Thickness(16, 7, 16, 7) };
    readonly Button cancel = new() { IsEnabled = false, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 7, 12, 7) };
    readonly Button exportGeometry = new() { Name = "ExportStructureGeometry", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
    JsonElement? geometryForExport;
    readonly TextBlock status = new() { Name = "PredictionStatus", TextWrapping = TextWrapping.Wrap };
    readonly TextBox result = new() { Name = "PredictionResult", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 15 };
    readonly Image depiction = new()
    {
        Name = "MoleculeDepiction",
        Height = 112,
        Stretch = System.Windows.Media.Stretch.Uniform
    };
    readonly TextBlock depictionStatus = new()
    {
        Name = "MoleculeDepictionStatus",
        TextWrapping = TextWrapping.Wrap
    };
    readonly TabControl structureTabs = new();
    readonly TabItem spatialTab = new() { Name = "Molecule3DTab", Header = "3D" };
    readonly Molecule3DView spatial = new() { MinHeight = 190 };
    readonly TextBlock spatialStatus = new() { TextWrapping = TextWrapping.Wrap };
    CancellationTokenSource? spatialRequest;
    string spatialInput = "";
    Func<string>? spatialMessage;
    CancellationTokenSource? drawing;
    string depictedInput = "";
    Func<string>? depictionMessage;
    readonly List<Action> translations = [];
    SmallMoleculeDiffusionCatalog? catalog;
    CancellationTokenSource? pending;
    Func<string>? outcome;
    bool closed;
    Func<string>? renderResult;

    static string T(string es, string en) => UiText.Language == "es" ? es : en;

    static string N(double value, string format = "G6") => value.ToString(format, UiText.Culture);

    static string ModelDescription(string mode) => mode switch
    {
        "geometry" => T("geométrico (λ = 0, Vᴏʜ = 0)", "geometric (λ = 0, Vᴏʜ = 0)"),
        "fitted" => T("parámetros ajustados en el artículo", "parameters fitted in the paper"),
        "transferred" => T("parámetros transferidos en el artículo", "parameters transferred in the paper"),
        _ => mode
    };

    static string ViscosityDescription(string source) => source switch
    {
        "user" => T("introducida a la temperatura solicitada", "entered at the requested temperature"),
        "tabulated" => T("tabulada en el artículo", "tabulated in the paper"),
        "water" => T("correlación térmica del agua", "temperature correlation for water"),
        "arrhenius" => T("ley de Arrhenius del disolvente", "solvent Arrhenius law"),
        "handbook" => T("correlación del Chemical Properties Handbook", "Chemical Properties Handbook correlation"),
        _ => source
    };

    static string GeometryWarning(string warning) => warning switch
    {
        "The geometry represents a single charged or zwitterionic species. Specific solvation and ion pairing can affect diffusion." =>
            T("La geometría representa una especie cargada o un zwitterión. La solvatación específica y el apareamiento ión-contraión pueden afectar la difusión.", warning),
        "This flexible structure can depart from the rigid-body prediction." =>
            T("La estructura es flexible; pueden aparecer desviaciones respecto de la predicción de cuerpo rígido.", warning),
        "One or more tetrahedral stereocentres are unspecified in the supplied SMILES." =>
            T("Uno o más centros tetraédricos no están especificados en el SMILES suministrado.", warning),
        "MMFF94 reached its iteration limit for one or more conformers." =>
            T("MMFF94 alcanzó su límite de iteraciones para uno o más confórmeros.", warning),
        "SI S11 uses one stereo-unspecified graph for these distinct sugars." =>
            T("El material suplementario S11 usa un grafo sin estereoquímica para estos azúcares distintos.", warning),
        "SI S2.1 uses a representative dihydrodibenzanthracene; source isomer unspecified." =>
            T("El material suplementario S2.1 usa una dihidrodibenztraceno representativo; el isómero de la fuente no se especifica.", warning),
        "Name follows CC(C)(C)CBr, the second, duplicated source label in urbank_dataset.csv." =>
            T("El nombre sigue a CC(C)(C)CBr, la segunda etiqueta duplicada de la fuente en urbank_dataset.csv.", warning),
        _ => warning
    };

    public StructureDiffusionWindow(Window owner, StructurePredictionContext? context)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = Math.Min(730, SystemParameters.WorkArea.Width * 0.96);
        Height = Math.Min(805, SystemParameters.WorkArea.Height * 0.94);
        MinWidth = Math.Min(500, Width);
        MinHeight = Math.Min(450, Height);
        FontFamily = owner.FontFamily;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        DesktopUiLocalization.SetSkip(this, true);
        translations.Add(() => Title = T("Difusión desde una estructura", "Diffusion from a structure"));

        StackPanel panel = new() { Margin = new Thickness(24, 12, 24, 20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        foreach (var radio in new Control[] { fromCatalog, fromSmiles, withSpectra })
            radio.SetResourceReference(ForegroundProperty, "TextBrush");
        TextBlock heading = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 8) };
        translations.Add(() => heading.Text = T("Moléculas pequeñas", "Small molecules"));
        panel.Children.Add(heading);
        Button external = new()
        {
            Name = "OpenPolymerStandards",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        Caption(external, "Polímeros · patrones y concentración ↗",
            "Polymers · standards and concentration ↗");
        external.Click += (_, _) =>
        {
            try
            {
                PolymerTools.PolymerWorkbenchLauncher.Open(UiText.Language == "es");
            }
            catch (Exception exc)
            {
                MessageBox.Show(this, exc.Message,
                    T("Herramienta local de polímeros", "Local polymer workbench"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        panel.Children.Add(external);
        Button databases = new()
        {
            Name = "OpenReferenceDatabases",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4)
        };
        Caption(databases, "Consultar bases de referencia…", "Browse reference databases…");
        databases.Click += (_, _) => new MolecularReferencesWindow(this, UiText.Language == "es",
            Path.Combine(StructureDiffusionPython.ModelDirectory, "data", "reference-index.json")).ShowDialog();
        panel.Children.Add(databases);
        panel.Children.Add(inputs);
        WrapPanel source = new() { Margin = new Thickness(0, 6, 0, 0) };
        inputs.Children.Add(source);
        Caption(fromCatalog, "Buscar en el catálogo", "Search the catalogue");
        Caption(fromSmiles, "Introducir SMILES", "Enter SMILES");
        source.Children.Add(fromCatalog);
        source.Children.Add(fromSmiles);
        inputs.Children.Add(catalogFields);
        inputs.Children.Add(smilesFields);
        Field(catalogFields, filter, "Buscar por nombre, alias o SMILES", "Find by name, alias or SMILES");
        Caption(withSpectra, "Solo compuestos con datos de RMN de ¹H", "Only compounds with ¹H NMR data");
        catalogFields.Children.Add(withSpectra);
        Field(catalogFields, compounds, "Compuesto", "Compound");
        catalogFields.Children.Add(catalogSmiles);
        AutomationProperties.SetName(catalogSmiles, "SMILES");
        Caption(viewSpectra, "Consultar datos de RMN de ¹H…", "View ¹H NMR records…");
        catalogFields.Children.Add(spectrumStatus);
        catalogFields.Children.Add(viewSpectra);
        referencePanel.Content = referenceText;
        catalogFields.Children.Add(referencePanel);
        AutomationProperties.SetLiveSetting(spectrumStatus, AutomationLiveSetting.Polite);
        Field(smilesFields, smiles, "Estructura molecular (SMILES)", "Molecular structure (SMILES)");
        Field(inputs, solvents, "Disolvente", "Solvent");
        Field(inputs, temperature, "Temperatura (K)", "Temperature (K)");
        Field(inputs, viscosity, "Viscosidad a esa temperatura (mPa·s, opcional)", "Viscosity at this temperature (mPa·s, optional)");
        inputs.Children.Add(solventHint);
        Field(inputs, model, "Modelo", "Model");
        ComboBoxItem auto = new() { Tag = "auto" }, geometry = new() { Tag = "geometry" };
        Caption(auto, "Parámetros disponibles del artículo", "Available paper parameters");
        Caption(geometry, "Solo geometría (λ = 0, Vᴏʜ = 0)", "Geometry only (λ = 0, Vᴏʜ = 0)");
        model.Items.Add(auto);
        model.Items.Add(geometry);
        model.SelectedIndex = 0;

        WrapPanel actions = new() { Margin = new Thickness(0, 14, 0, 8) };
        panel.Children.Add(actions);
        Caption(predict, "Calcular D", "Calculate D");
        Caption(cancel, "Cancelar cálculo", "Cancel calculation");
        actions.Children.Add(predict);
        actions.Children.Add(cancel);
        panel.Children.Add(status);
        Grid predictionBody = new() { Name = "MoleculePredictionPanel" };
        predictionBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        predictionBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        predictionBody.Children.Add(result);
        StackPanel depictionPanel = new() { Margin = new Thickness(8, 0, 0, 0) };
        depictionPanel.Children.Add(new Border { Background = Brushes.White, Child = depiction });
        depictionPanel.Children.Add(depictionStatus);
        TabItem twoD = new() { Header = "2D", Content = depictionPanel };
        AutomationProperties.SetAutomationId(twoD, "Molecule2DTab");
        StackPanel threeD = new();
        threeD.Children.Add(spatial);
        threeD.Children.Add(spatialStatus);
        spatialTab.Content = threeD;
        structureTabs.Items.Add(twoD);
        structureTabs.Items.Add(spatialTab);
        structureTabs.SelectedItem = spatialTab;
        AutomationProperties.SetAutomationId(spatialTab, spatialTab.Name);
        translations.Add(() => spatial.SetLanguage(UiText.Language == "es"));
        structureTabs.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Source, structureTabs)) RefreshSpatial();
        };
        Grid.SetColumn(structureTabs, 1);
        predictionBody.Children.Add(structureTabs);
        panel.Children.Add(predictionBody);
        AutomationProperties.SetAutomationId(depiction, depiction.Name);
        AutomationProperties.SetAutomationId(depictionStatus, depictionStatus.Name);
        translations.Add(() => AutomationProperties.SetName(depiction, T("Estructura molecular 2D", "2D molecular structure")));
        Caption(exportGeometry, "Guardar geometría para el laboratorio web…", "Save geometry for the web laboratory…");
        panel.Children.Add(exportGeometry);
        exportGeometry.Click += (_, _) => ExportGeometry();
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
            if (spectrumLibrary is null || compounds.SelectedItem is not DiffusionCompound compound) return;
            new CompoundSpectraWindow(this, spectrumLibrary, compound).ShowDialog();
        };
        compounds.SelectionChanged += (_, _) =>
        {
            UpdateSelection();
            Invalidate();
        };
        solvents.SelectionChanged += (_, _) =>
        {
            UpdateSolvent();
            Invalidate();
        };
        model.SelectionChanged += (_, _) => Invalidate();
        foreach (var text in new[] { temperature, viscosity, smiles })
            text.TextChanged += (_, _) => Invalidate();
        predict.Click += async (_, _) => await Calculate();
        cancel.Click += (_, _) => pending?.Cancel();
        UiText.LanguageChanged += LanguageChanged;
        Closed += (_, _) =>
        {
            closed = true;
            pending?.Cancel();
            drawing?.Cancel();
            spatialRequest?.Cancel();
            UiText.LanguageChanged -= LanguageChanged;
        };
        ChangeSource();
        try
        {
            catalog = SmallMoleculeDiffusionCatalog.LoadApplicationCatalog(
                Path.Combine(StructureDiffusionPython.ModelDirectory, "data", "catalog.json"));
            try
            {
                spectrumLibrary = new CompoundSpectrumLibrary(Path.Combine(StructureDiffusionPython.ModelDirectory,
                    "data", "compound_spectra.sqlite3"));
            }
            catch (Exception libraryExc)
            {
                libraryError = libraryExc.Message;
            }
            withSpectra.IsEnabled = spectrumLibrary is not null;
            FilterCompounds();
            compounds.SelectedItem = catalog.Molecules.FirstOrDefault(x =>
                x.Name.Equals("naphthalene", StringComparison.OrdinalIgnoreCase));
            solvents.ItemsSource = catalog.Solvents;
            string? solventId = context is null ? "THF-d8" : SolventId(context.Solvent);
            solvents.SelectedItem = catalog.Solvents.FirstOrDefault(x =>
                x.Id.Equals(solventId, StringComparison.OrdinalIgnoreCase));
            double? kelvin = context is null ? (solvents.SelectedItem as DiffusionSolvent)?.ReferenceTemperatureK : context.TemperatureK;
            temperature.Text = kelvin.HasValue ? N(kelvin.Value, "G12") : "";
            if (context is not null)
            {
                var acquired = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                acquired.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                translations.Add(() => acquired.Text = T("Adquisición", "Acquisition") + " · " +
                    (context.Solvent ?? T("disolvente pendiente", "solvent pending")) + " · " +
                    (context.TemperatureK is double t ? N(t, "G12") + " K" : T("temperatura pendiente", "temperature pending")));
                panel.Children.Insert(1, acquired);
            }
        }
        catch (Exception ex)
        {
            outcome = () => T("No se pudo cargar el catálogo. ", "Could not load the catalogue. ") + ex.Message;
            inputs.IsEnabled = false;
            predict.IsEnabled = false;
        }
        RefreshLanguage();
    }

    static string? SolventId(string? name) => name?.Trim().Normalize(NormalizationForm.FormKC).ToUpperInvariant() switch
    {
        null => null,
        "CD3OD" or "METHANOL-D4" => "MeOD",
        "C7D8" or "TOLUENE-D8" => "Tol-d8",
        "C4D8O" or "TETRAHYDROFURAN-D8" => "THF-d8",
        "BENZENE-D6" => "C6D6",
        "CYCLOHEXANE-D12" => "C6D12",
        "CHLOROFORM-D" => "CDCl3",
        "DICHLOROMETHANE-D2" => "CD2Cl2",
        "ACETONITRILE-D3" => "CD3CN",
        "DIMETHYL SULFOXIDE-D6" => "DMSO-d6",
        "HEAVY WATER" or "DEUTERIUM OXIDE" => "D2O",
        "WATER" => "H2O",
        "CH3OH" or "METHANOL" => "MeOH",
        "CHLOROFORM" => "CHCl3",
        var value => value
    };

    void Caption(ContentControl control, string es, string en) => translations.Add(() => control.Content = T(es, en));

    void Field(Panel parent, Control control, string es, string en)
    {
        Label label = new() { Target = control, Padding = new Thickness(0, 7, 0, 2) };
        label.SetResourceReference(ForegroundProperty, "TextBrush");
        Caption(label, es, en);
        parent.Children.Add(label);
        parent.Children.Add(control);
        AutomationProperties.SetLabeledBy(control, label);
        control.MinHeight = 26;
    }

    void LanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(RefreshLanguage); return; }
        RefreshLanguage();
    }

    void RefreshLanguage()
    {
        if (closed) return;
        foreach (var action in translations) action();
        UpdateSelection();
        UpdateSolvent();
        status.Text = outcome?.Invoke() ?? "";
        depictionStatus.Text = depictionMessage?.Invoke() ?? "";
        spatialStatus.Text = spatialMessage?.Invoke() ?? "";
        if (renderResult is not null) result.Text = renderResult();
    }

    void ChangeSource()
    {
        bool catalogMode = !fromSmiles.IsChecked.GetValueOrDefault();
        catalogFields.Visibility = catalogMode ? Visibility.Visible : Visibility.Collapsed;
        smilesFields.Visibility = catalogMode ? Visibility.Collapsed : Visibility.Visible;
        Invalidate();
    }

    void FilterCompounds()
    {
        if (catalog is null) return;
        DiffusionCompound? selected = compounds.SelectedItem as DiffusionCompound;
        string term = filter.Text.Trim();
        DiffusionCompound[] visible = catalog.Molecules
            .Where(c => !withSpectra.IsChecked.GetValueOrDefault()
                || spectrumLibrary is not null && spectrumLibrary.Counts.GetValueOrDefault(c.Smiles) > 0)
            .Where(c => c.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || c.Aliases.Any(a => a.Contains(term, StringComparison.OrdinalIgnoreCase))
                || c.Smiles.Contains(term, StringComparison.Ordinal)).ToArray();
        compounds.ItemsSource = visible;
        compounds.SelectedItem = selected is not null && visible.Contains(selected) ? selected
            : visible.Length == 1 ? visible[0] : null;
        UpdateSelection();
        Invalidate();
    }

    void UpdateSelection()
    {
        var selected = compounds.SelectedItem as DiffusionCompound;
        catalogSmiles.Text = selected?.Smiles ?? (compounds.Items.Count == 0 ? T("Ninguna coincidencia.", "No matches.") : "");
        int spectra = 0;
        bool hasRecords = selected is not null && spectrumLibrary?.Counts.TryGetValue(selected.Smiles, out spectra) == true;
        viewSpectra.IsEnabled = hasRecords && spectra > 0;
        spectrumStatus.Text = libraryError is not null
            ? T("Biblioteca espectral no disponible. ", "Spectral library unavailable. ") + libraryError
            : selected is null ? ""
            : hasRecords ? spectra switch
            {
                0 => T("Pendiente de datos experimentales de RMN de ¹H.", "Awaiting experimental ¹H NMR data."),
                1 => T("1 registro de RMN de ¹H disponible.", "1 available ¹H NMR record."),
                _ => T($"{spectra} registros de RMN de ¹H disponibles.", $"{spectra} available ¹H NMR records.")
            } : T("Estructura sin ficha espectral.", "No library entry for this structure.");
        referencePanel.Visibility = selected is not null && spectrumLibrary is not null ? Visibility.Visible : Visibility.Collapsed;
        if (selected is null || spectrumLibrary is null) return;
        try
        {
            var references = spectrumLibrary.DiffusionReferences(selected.Smiles);
            referencePanel.Header = T("Difusión de referencia", "Reference diffusion") + $" ({references.Count})";
            referenceText.Text = references.Count == 0
                ? T("Sin coeficientes tabulados para esta estructura.", "No tabulated diffusion coefficients for this structure.")
                : string.Join(Environment.NewLine + Environment.NewLine, references.Select(row =>
                {
                    string kind = row.Kind switch
                    {
                        "normalized" => T("normalizada", "normalised"),
                        "reported" => T("publicada", "reported"),
                        "reconstructed_from_published_molecular_weight" => T("reconstruida desde la masa publicada", "reconstructed from published mass"),
                        "internally_referenced" => T("con referencia interna", "internally referenced"),
                        _ => row.Kind
                    };
                    string variant = row.ModelVariant switch
                    {
                        "set_C_donor_type_fit" => T("ajuste por tipo de donador", "donor-type fit"),
                        "table_1_by_solvent" => T("tabla 1 por disolvente", "Table 1 by solvent"),
                        "geometry" => T("geométrico", "geometry"),
                        _ => row.ModelVariant
                    };
                    return $"{row.Solvent} · {N(row.TemperatureK, "G6")} K · {row.Table}, {T("fila", "row")} {row.Row}\n" +
                        $"D ({kind})  {N(row.Reference, "0.000E+00")} m²/s\n" +
                        $"{T("Predicción publicada", "Published prediction")} ({variant})  {N(row.PrintedTheory, "0.000E+00")} m²/s\n" +
                        $"DOI {row.Doi}";
                }));
            var links = spectrumLibrary.MetadataLinks(selected.Smiles);
            if (links.Count > 0)
            {
                spectrumStatus.Text += T($" {links.Count} fuente(s) sólo con enlace.", $" {links.Count} link-only source(s).");
                referenceText.Text += "\n\n" + T("Fuentes externas (sin datos numéricos)", "External sources (no numerical data)") +
                    "\n" + string.Join("\n", links);
            }
        }
        catch (Exception exc)
        {
            referencePanel.Header = T("Difusión de referencia", "Reference diffusion");
            referenceText.Text = T("No se pudo consultar la referencia. ", "Could not load reference data. ") + exc.Message;
        }
    }

    void UpdateSolvent()
    {
        if (solvents.SelectedItem is not DiffusionSolvent solvent) { solventHint.Text = ""; return; }
        string text = T("Referencia del artículo", "Paper reference") + $"  {N(solvent.ViscosityMpaS)} mPa·s · {N(solvent.ReferenceTemperatureK)} K";
        if (solvent.MinTemperatureK is double min && solvent.MaxTemperatureK is double max)
            text += T(". Intervalo de la correlación", ". Correlation range") + $"  {N(min)}–{N(max)} K.";
        else if (solvent.ViscosityPoints.Length > 0)
            text += T(". Otras temperaturas tabuladas", ". Other tabulated temperatures") + "  " +
                string.Join(", ", solvent.ViscosityPoints.Select(p => N(p.TemperatureK))) + " K.";
        else if (solvent.ViscosityLaw == "reference")
            text += T(". A otra temperatura, introduce la viscosidad.",
                ". At another temperature, enter the viscosity.");
        solventHint.Text = text;
    }

    void Invalidate()
    {
        pending?.Cancel();
        outcome = null;
        renderResult = null;
        result.Clear();
        status.Text = "";
        geometryForExport = null;
        exportGeometry.Visibility = Visibility.Collapsed;
        RefreshDepiction();
    }

    void RefreshDepiction()
    {
        string input = fromSmiles.IsChecked == true
            ? smiles.Text.Trim()
            : (compounds.SelectedItem as DiffusionCompound)?.Smiles ?? "";
        if (input == depictedInput || closed)
        {
            return;
        }
        depictedInput = input;
        RefreshSpatial();
        drawing?.Cancel();
        drawing = null;
        depiction.Source = null;
        depiction.ToolTip = null;
        AutomationProperties.SetHelpText(depiction, "");
        depictionMessage = null;
        depictionStatus.Text = "";
        if (input.Length == 0)
        {
            return;
        }
        drawing = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _ = DrawStructure(input, drawing);
    }

    void RefreshSpatial()
    {
        string input = spatialTab.IsSelected ? depictedInput : "";
        if (closed || input == spatialInput) return;
        spatialInput = input;
        spatialRequest?.Cancel();
        spatialRequest = null;
        spatial.Clear();
        spatialMessage = null;
        spatialStatus.Text = "";
        if (input.Length == 0) return;
        spatialMessage = () => T("Calculando el confórmero…", "Calculating the conformer…");
        spatialStatus.Text = spatialMessage();
        spatialRequest = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        _ = LoadSpatial(input, spatialRequest);
    }

    async Task LoadSpatial(string structure, CancellationTokenSource request)
    {
        try
        {
            await Task.Delay(220, request.Token);
            JsonElement prediction = await StructureDiffusionPython.PredictAsync(
                new { mode = "view3d", structure }, request.Token);
            request.Token.ThrowIfCancellationRequested();
            Molecule3DAtom[] atoms = [.. prediction.GetProperty("atoms").EnumerateArray()
                .Select(a => new Molecule3DAtom(
                    a.GetProperty("element").GetString(),
                    a.GetProperty("x").GetDouble(),
                    a.GetProperty("y").GetDouble(),
                    a.GetProperty("z").GetDouble(),
                    a.GetProperty("charge").GetInt32(),
                    a.GetProperty("isotope").GetInt32()))];
            Molecule3DBond[] bonds = [.. prediction.GetProperty("bonds").EnumerateArray()
                .Select(b => new Molecule3DBond(
                    b.GetProperty("a").GetInt32(), b.GetProperty("b").GetInt32(),
                    b.GetProperty("order").GetDouble()))];
            spatial.SetModel(prediction.GetProperty("smiles").GetString(),
                prediction.GetProperty("method").GetString(), atoms, bonds);
            spatialMessage = null;
        }
        catch (Exception) when (request.IsCancellationRequested || closed)
        {
            if (!closed && ReferenceEquals(spatialRequest, request))
                spatialMessage = () => T("Se ha agotado el tiempo del visor 3D.",
                    "The 3D viewer timed out.");
        }
        catch (Exception)
        {
            spatial.Clear();
            spatialMessage = () => T("La geometría 3D no está disponible para esta estructura.",
                "3D geometry is unavailable for this structure.");
        }
        finally
        {
            if (ReferenceEquals(spatialRequest, request))
            {
                spatialRequest = null;
                if (!closed) spatialStatus.Text = spatialMessage?.Invoke() ?? "";
            }
            request.Dispose();
        }
    }

    async Task DrawStructure(string structure, CancellationTokenSource operation)
    {
        try
        {
            await Task.Delay(220, operation.Token);
            JsonElement prediction = await StructureDiffusionPython.PredictAsync(new { mode = "depict", structure },
                operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            string? canonical = prediction.GetProperty("smiles").GetString();
            MemoryStream stream = new(prediction.GetProperty("pngBase64").GetBytesFromBase64());
            using (stream)
            {
                BitmapImage image = new();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                depiction.Source = image;
                depiction.ToolTip = canonical;
                AutomationProperties.SetHelpText(depiction, canonical);
                depictionMessage = () => T("Estructura 2D", "2D structure") + " · " + canonical;
                depictionStatus.Text = depictionMessage();
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        catch (Exception) when (operation.IsCancellationRequested) { }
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

    static double Positive(string text, string label)
    {
        if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
            double.IsFinite(value) && value > 0) return value;
        throw new ArgumentException(T("Introduce un número positivo para ", "Enter a positive number for ") + label + ".");
    }

    async Task Calculate()
    {
        if (catalog is null) return;
        double kelvin;
        double? viscosityMpaS = null;
        string smilesJson;
        string modelText = model.SelectedItem is ComboBoxItem item ? (item.Tag?.ToString() ?? "auto") : "auto";
        try
        {
            kelvin = Positive(temperature.Text, T("la temperatura", "the temperature"));
            if (!string.IsNullOrWhiteSpace(viscosity.Text))
            {
                viscosityMpaS = Positive(viscosity.Text, T("la viscosidad", "the viscosity"));
            }
            else if (modelText == "geometry" && solvents.SelectedItem is DiffusionSolvent selectedWithoutViscosity &&
                Math.Abs(kelvin - selectedWithoutViscosity.ReferenceTemperatureK) >= 1e-7)
            {
                throw new ArgumentException(T("Introduce la viscosidad (mPa·s) del disolvente a la temperatura solicitada.", "Enter the solvent viscosity (mPa·s) at the requested temperature."));
            }
            if (fromSmiles.IsChecked == true)
            {
                if (smiles.Text.Trim().Length == 0) throw new ArgumentException(T("Introduce una estructura de SMILES.", "Enter a SMILES structure."));
                smilesJson = JsonSerializer.Serialize(smiles.Text.Trim());
            }
            else
            {
                if (compounds.SelectedItem is not DiffusionCompound compoundValue) throw new ArgumentException(T("Seleccione un compuesto del catálogo.", "Select a catalogue compound."));
                smilesJson = JsonSerializer.Serialize(compoundValue.Smiles);
            }
        }
        catch (Exception exc) when (exc is ArgumentException or FormatException or OverflowException or JsonException)
        {
            outcome = () => exc.Message;
            status.Text = exc.Message;
            result.Clear();
            return;
        }

        CancellationTokenSource? previous = pending;
        CancellationTokenSource request = new();
        pending = request;
        previous?.Cancel();
        previous?.Dispose();
        predict.IsEnabled = false;
        cancel.IsEnabled = true;
        renderResult = null;
        outcome = () => T("Calculando los descriptores 3D…", "Calculating 3D descriptors…");
        status.Text = outcome();
        result.Clear();
        StructureDiffusionResult? calculated = null;
        DiffusionCompound? compound = null;
        DiffusionSolvent? solvent = null;
        bool ambiguousCanonical = false;
        string[] warnings = [];
        try
        {
            compound = fromSmiles.IsChecked == true
                ? catalog.Molecules.FirstOrDefault(c => string.Equals(
                      c.Smiles, smiles.Text.Trim(), StringComparison.Ordinal))
                : compounds.SelectedItem as DiffusionCompound;
            solvent = solvents.SelectedItem as DiffusionSolvent;
            if (solvent is null) throw new ArgumentException(T("Seleccione un disolvente.", "Select a solvent."));
            string mode = modelText;
            JsonElement prediction = await StructureDiffusionPython.CalculateAsync(smilesJson,
                kelvin, mode, viscosityMpaS, request.Token);
            request.Token.ThrowIfCancellationRequested();
            geometryForExport = prediction.GetProperty("geometry").Clone();
            string canonical = prediction.GetProperty("smiles").GetString() ?? "";
            ambiguousCanonical = fromSmiles.IsChecked == true && catalog!.Molecules
                .Count(c => string.Equals(c.Smiles, canonical, StringComparison.Ordinal)) > 1;
            if (ambiguousCanonical && compound is not null)
            {
                compound = new DiffusionCompound(compound!.Name, compound.Aliases, smiles.Text.Trim(),
                    "Entered SMILES; catalogue entry shares this canonical structure.", compound.StructureNote);
            }
            else if (compound is not null)
            {
                compound = new DiffusionCompound(compound.Name, compound.Aliases, canonical, compound.Source,
                    compound.StructureNote);
            }
            else
            {
                compound = new DiffusionCompound(canonical, DiffusionCompound.NoAliases, canonical,
                    T("SMILES introducido; ausente del catálogo del artículo", "Entered SMILES; absent from the paper catalogue"));
            }
            calculated = new StructureDiffusionResult(kelvin,
                prediction.GetProperty("duplicateAtomCount").GetInt32(),
                prediction.GetProperty("donorCount").GetInt32(),
                prediction.GetProperty("angularRg2A2").GetDouble(),
                prediction.GetProperty("hullVolumeA3").GetDouble(),
                prediction.GetProperty("rgVhullRatio").GetDouble(),
                prediction.GetProperty("perrinFactor").GetDouble(),
                prediction.GetProperty("viscosityMpaS").GetDouble(),
                modelText == "geometry" || solvent.ViscosityLaw == "reference"
                    || Math.Abs(kelvin - solvent.ReferenceTemperatureK) < 1e-7
                    ? T("parámetros de referencia", "reference parameters")
                    : Math.Abs(kelvin - solvent.ReferenceTemperatureK) <= 0.5
                        ? T("parámetros de referencia; temperatura casi idéntica", "reference parameters; nearly identical temperature")
                        : T("parámetros transferidos en el artículo", "parameters transferred in the paper"),
                prediction.GetProperty("mode").GetString() ?? mode,
                prediction.GetProperty("DM2S").GetDouble(),
                prediction.GetProperty("viscositySource").GetString() ?? "",
                prediction.GetProperty("viscosityEvidence").GetString() ?? "");
            warnings = prediction.GetProperty("globalWarnings").EnumerateArray().Select(w => w.GetString() ?? "").ToArray();
        }
        catch (StructurePredictionException exc)
        {
            outcome = () => T("El motor de geometría incluido no pudo iniciarse. Repara el programa con el instalador de Legacy. ", "The bundled geometry engine could not start. Repair the application using the Legacy installer. ") + exc.Message;
            status.Text = outcome();
            return;
        }
        catch (OperationCanceledException)
        {
            if (!closed) outcome = () => T("Cálculo cancelado.", "Calculation cancelled.");
        }
        catch (Exception exc)
        {
            outcome = () => T("No se pudo calcular D. ", "Could not calculate D. ") + exc.Message;
        }
        finally
        {
            if (ReferenceEquals(pending, request)) { pending = null; predict.IsEnabled = true; cancel.IsEnabled = false; }
            request.Dispose();
        }
        if (closed) return;
        if (calculated is null || compound is null || solvent is null)
        {
            status.Text = outcome?.Invoke() ?? "";
            return;
        }
        renderResult = Render;
        outcome = null;
        result.Text = renderResult();
        status.Text = T("Predicción lista.", "Prediction ready.");
        exportGeometry.Visibility = Visibility.Visible;

        string Render()
        {
        var rows = new List<string>
        {
            T("D predicha", "Predicted D") + "  " + N(calculated.DM2S, "0.000E+00") + " m²/s",
            $"{compound.Name}  ·  {solvent.Id}  ·  {N(kelvin)} K  ·  {N(calculated.ViscosityMpaS)} mPa·s",
            T("Modelo", "Model") + "  " + ModelDescription(calculated.Mode) + "  ·  κ = " + N(catalog!.Kappa),
            $"Vhull = {N(calculated.HullVolumeA3)} Å³  ·  Fₚ = {N(calculated.PerrinFactor)}  ·  nHBD = {calculated.DonorCount}",
            T("Geometría", "Geometry") + "  " + compound.Source,
            T("Viscosidad", "Viscosity") + "  " + ViscosityDescription(calculated.ViscositySource)
        };
        if (calculated.Mode != "geometry")
        {
            rows.Add(T("Tabla 1", "Table 1") + $" ({solvent.ParameterSourceId})  ·  λ = {N(solvent.SlipLengthA)} Å  ·  Vᴏʜ = {N(solvent.DonorVolumeA3)} Å³");
        }
        if (!string.IsNullOrEmpty(calculated.ViscosityEvidence))
        {
            rows.Add(T("Fuente de η", "Source of η") + "  " + calculated.ViscosityEvidence);
        }
        rows.Add(T("Catálogo (SHA-256)", "Catalogue (SHA-256)") + "  " + catalog!.CatalogSha256);
        if (Math.Abs(kelvin - solvent.ReferenceTemperatureK) >= 1e-7 &&
            calculated.Mode != "geometry")
        {
            rows.Add(T("Se mantienen los parámetros de interacción del artículo al cambiar la temperatura.", "The paper's interaction parameters are held fixed at the new temperature."));
        }
        if (!string.IsNullOrEmpty(compound.StructureNote)) rows.Add(GeometryWarning(compound.StructureNote));
        if (ambiguousCanonical)
        {
            rows.Add(T("Varias entradas del catálogo comparten este SMILES canónico. Se ha calculado la geometría de la estructura introducida.", "Several catalogue entries share this canonical SMILES. Geometry was calculated for the entered structure."));
        }
        rows.AddRange(warnings.Select(GeometryWarning));
        return string.Join(Environment.NewLine, rows);
        }
    }

    void ExportGeometry()
    {
        if (geometryForExport is not JsonElement geometry) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "pelbetor-geometry.json",
            DefaultExt = ".json",
            Filter = "JSON (*.json)|*.json",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        string temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, geometry.GetRawText());
            File.Move(temporary, dialog.FileName, overwrite: true);
            status.Text = T("Geometría guardada. Puedes abrir el JSON en el laboratorio web.", "Geometry saved. You can open the JSON in the web laboratory.");
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            status.Text = T("No se pudo guardar la geometría. ", "Could not save the geometry. ") + exc.Message;
        }
        finally
        {
            try { File.Delete(temporary); } catch (Exception cleanupExc) when (cleanupExc is IOException or UnauthorizedAccessException) { }
        }
    }
}
