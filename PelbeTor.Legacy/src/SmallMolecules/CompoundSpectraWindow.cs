/*
 * Shows the experimental ¹H NMR records that a CompoundSpectrumLibrary holds for one compound's
 * SMILES. The user picks a record and sees its conditions, sample metadata and source, plus either
 * a plotted trace with its points or a table of signals, and can save the record as CSV. The
 * constructor builds the layout and fills the picker, and selecting the first entry runs
 * ShowSelected through the SelectionChanged handler. ShowSelected and ExportSelected share the
 * recordLoaded and exporting flags, which together decide whether the export button is enabled.
 * All visible text passes through T, so it follows the language in UiText.Language.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

// Built in PelbeTor.DesktopUi (namespace of the small-molecule library), where PelbeTor.Continuum's and PelbeTor.Legacy's structure windows open it.
namespace PelbeTor.DesktopUi;

public sealed class CompoundSpectraWindow : Window
{
    private readonly CompoundSpectrumLibrary library;
    private readonly DiffusionCompound compound;
    private readonly ComboBox records = new() { Name = "SpectrumRecordPicker", MinHeight = 28 };
    private readonly TextBlock conditions = new()
    {
        Name = "SpectrumConditions",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 4),
    };
    private readonly TextBlock sample = new()
    {
        Name = "SpectrumSampleDescription",
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock source = new()
    {
        Name = "SpectrumSource",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };
    private readonly TextBlock status = new()
    {
        Name = "SpectrumRecordStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 6),
    };
    private readonly Button export = new()
    {
        Name = "ExportSpectrumCsv",
        Padding = new Thickness(10, 4, 10, 4),
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 0, 0, 6),
        IsEnabled = false,
    };
    /// <summary>
    /// The "ppm" mode draws ppm decreasing from left to right, the usual orientation for NMR spectra.
    /// </summary>
    private readonly ProjectionComponentCurve plot = new()
    {
        Name = "SpectrumTrace",
        Height = 210,
    };
    private readonly DataGrid points = new()
    {
        Name = "SpectrumPoints",
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        EnableRowVirtualization = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
    };
    /// <summary>
    /// True from the moment a file is chosen until the CSV write ends. ShowSelected reads it so
    /// that changing records mid-export cannot re-enable the button.
    /// </summary>
    private bool exporting;
    /// <summary>
    /// Set only as the last step of a successful ShowSelected and cleared at its start, so a record
    /// that failed to load, or no selection at all, can never be exported.
    /// </summary>
    private bool recordLoaded;

    public CompoundSpectraWindow(
        Window owner,
        CompoundSpectrumLibrary library,
        DiffusionCompound compound)
    {
        Owner = owner;
        this.library = library;
        this.compound = compound;
        Title = T("RMN de ¹H · ", "¹H NMR · ") + compound.Name;
        Width = 810;
        Height = 700;
        MinWidth = 480;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = owner.FontFamily;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        DesktopUiLocalization.SetSkip(this, true);

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBox
        {
            Text = compound.Smiles,
            Name = "SpectrumCompoundSmiles",
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
        });
        var pickerLabel = new Label
        {
            Content = T("Registro experimental", "Experimental record"),
            Target = records,
            Padding = new Thickness(0, 7, 0, 2),
        };
        pickerLabel.SetResourceReference(ForegroundProperty, "TextBrush");
        header.Children.Add(pickerLabel);
        header.Children.Add(records);
        AutomationProperties.SetLabeledBy(records, pickerLabel);
        header.Children.Add(conditions);
        header.Children.Add(new ScrollViewer
        {
            Content = sample,
            MaxHeight = 96,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        header.Children.Add(source);
        var footer = new DockPanel();
        export.Content = T("Exportar datos (CSV)…", "Export data (CSV)…");
        DockPanel.SetDock(export, Dock.Right);
        footer.Children.Add(export);
        footer.Children.Add(status);
        header.Children.Add(footer);
        // ExportSelected catches its own write errors and reports them in the status line.
        export.Click += async (_, _) => await ExportSelected();
        header.Children.Add(plot);
        root.Children.Add(points);
        AutomationProperties.SetName(plot, T(
            "Traza experimental, eje horizontal en ppm decrecientes",
            "Experimental trace, descending ppm axis"));
        AutomationProperties.SetName(points, T("Datos numéricos de RMN de ¹H", "Numeric ¹H NMR data"));
        // The plot stays hidden until a record of kind "trace" is displayed.
        plot.Visibility = Visibility.Collapsed;
        // The handler is attached before the items are added, so setting SelectedIndex to 0 below
        // fires ShowSelected for the first record.
        records.SelectionChanged += (_, _) => ShowSelected();
        try
        {
            foreach (var cached in library.List(compound.Smiles))
            {
                // Blank parts are dropped, so a record with kind "peak_list", solvent CDCl3 and
                // frequency 400 reads "Peak list · CDCl3 · 400 MHz", followed by any experiment
                // and source text. A missing frequency yields null and is skipped.
                var detail = string.Join(" · ", new[]
                {
                    TypeName(cached.Kind),
                    cached.Solvent,
                    cached.FrequencyMHz is { } frequency ? N(frequency) + " MHz" : null,
                    cached.Experiment,
                    cached.Source,
                    cached.SourceId,
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // The record itself is kept in Tag, and ShowSelected and ExportSelected read it
                // back from there.
                records.Items.Add(new ComboBoxItem { Tag = cached, Content = detail });
            }

            // With no records nothing gets selected, so the export button stays disabled and only
            // this message shows.
            if (records.Items.Count > 0) records.SelectedIndex = 0;
            else status.Text = T("Pendiente de datos experimentales de RMN de ¹H.",
                "Awaiting experimental ¹H NMR data.");
        }
        catch (Exception ex)
        {
            // Items added before a listing failure remain in the picker.
            ShowError(ex);
        }
    }

    private void ShowSelected()
    {
        // Every display is cleared first so that an empty selection or a failed load leaves
        // nothing from the previous record on screen.
        recordLoaded = false;
        export.IsEnabled = false;
        plot.Visibility = Visibility.Collapsed;
        plot.Clear();
        points.ItemsSource = null;
        points.Columns.Clear();
        conditions.Text = "";
        sample.Text = "";
        source.Inlines.Clear();
        status.Text = "";
        // A cleared selection, where SelectedIndex is -1, stops here with the emptied view.
        if (records.SelectedItem is not ComboBoxItem { Tag: CompoundSpectrumRecord record })
            return;
        try
        {
            // Missing values are shown as an em dash, so all four conditions always appear.
            var conditionItems = new List<string>
            {
                T("Disolvente", "Solvent") + "  " + (record.Solvent ?? "—"),
                "T  " + (record.TemperatureK is { } temperature ? N(temperature) + " K" : "—"),
                "ν  " + (record.FrequencyMHz is { } frequency ? N(frequency) + " MHz" : "—"),
                T("Referencia", "Reference") + "  " + (record.Reference ?? "—"),
            };
            conditions.Text = T("Condiciones del registro", "Recorded conditions") + "  ·  " +
                string.Join("   ·   ", conditionItems);
            sample.Text = SampleMetadata(record.MetadataJson);
            var sourceText = record.Source + "  " + record.SourceId;
            // Only absolute http or https addresses become clickable, which limits the shell
            // launch below to web links. Any other value is shown as plain text.
            if (Uri.TryCreate(record.SourceUrl, UriKind.Absolute, out var sourceUrl) &&
                (sourceUrl.Scheme == "https" || sourceUrl.Scheme == "http"))
            {
                var link = new Hyperlink(new Run(sourceText)) { NavigateUri = sourceUrl, ToolTip = sourceUrl.AbsoluteUri };
                link.Click += (_, _) =>
                {
                    // A launch failure is written to the status line instead of propagating out of
                    // the click handler.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sourceUrl.AbsoluteUri) { UseShellExecute = true }); }
                    catch (Exception ex) { status.Text = T("No se pudo abrir la fuente. ", "Could not open the source. ") + ex.Message; }
                };
                source.Inlines.Add(link);
            }
            else source.Inlines.Add(new Run(sourceText));
            source.Inlines.Add(new Run("  ·  " + record.License));
            // The tooltip appears only when the record carries a hash.
            source.ToolTip = record.SourceHash is null ? null : "SHA-256  " + record.SourceHash;
            // Only the kind "trace" is plotted, and every other kind is treated as a list of
            // signals.
            if (record.Kind == "trace")
            {
                var trace = library.Trace(record);
                var intensity = T("Intensidad", "Intensity");
                // The series name is the localized kind label, and the heading is the same
                // intensity heading as the table column.
                plot.Set(trace.Ppm, [new ProjectionComponentCurve.Series(TypeName(record.Kind), trace.Intensity, Colors.SteelBlue)],
                    "ppm", intensity, signed: true);
                plot.Visibility = Visibility.Visible;
                // These binding paths resolve to "Ppm" and "Intensity", which match the property
                // names of the anonymous rows built below.
                Column("δ / ppm", nameof(CompoundSpectrumTrace.Ppm));
                Column(intensity, nameof(CompoundSpectrumTrace.Intensity));
                // Rows pair entries by index, so Intensity needs at least as many values as Ppm.
                // An exception here is handled by the catch below.
                points.ItemsSource = trace.Ppm
                    .Select((ppm, i) => new { Ppm = ppm, Intensity = trace.Intensity[i] })
                    .ToArray();
            }
            else
            {
                var signals = library.Signals(record);
                // The shift column is always present, while each later column is added only when
                // at least one signal has that value.
                Column("δ / ppm", "Shift");
                if (signals.Any(point => point.Atom is not null))
                    Column(T("Asignación", "Assignment"), nameof(CompoundSpectrumPoint.Atom));
                if (signals.Any(point => point.Multiplicity is not null))
                    Column(T("Multiplicidad", "Multiplicity"), nameof(CompoundSpectrumPoint.Multiplicity));
                if (signals.Any(point => point.Integral is not null))
                    Column(T("Integral", "Integral"), nameof(CompoundSpectrumPoint.Integral));
                if (signals.Any(point => point.Amplitude is not null))
                    Column(T("Intensidad", "Intensity"), nameof(CompoundSpectrumPoint.Amplitude));
                // A single shift such as 7.26 is shown as "7.26", and a signal with no single
                // value shows its range, for example "1.2–1.35".
                points.ItemsSource = signals.Select(point => new
                {
                    Shift = point.Ppm is { } ppm ? N(ppm) : N(point.PpmMin) + "–" + N(point.PpmMax),
                    Atom = point.Atom,
                    Multiplicity = point.Multiplicity,
                    Integral = point.Integral,
                    Amplitude = point.Amplitude,
                }).ToArray();
            }

            // The count comes from record.PointCount, not from the number of rows just loaded.
            status.Text = TypeName(record.Kind) + "  ·  " +
                record.PointCount.ToString("N0", UiText.Culture) +
                (record.Kind == "trace" ? T(" puntos", " points") : T(" señales", " signals"));
            // Setting the flag only after every step has succeeded means an exception anywhere
            // above leaves export disabled.
            recordLoaded = true;
            export.IsEnabled = !exporting;
        }
        catch (Exception ex)
        {
            // recordLoaded stays false, so the export button remains off after an error.
            ShowError(ex);
        }
    }

    private async Task ExportSelected()
    {
        // This guard stops double clicks and exports when nothing is loaded.
        if (exporting || !recordLoaded ||
            records.SelectedItem is not ComboBoxItem { Tag: CompoundSpectrumRecord record })
            return;
        // Characters that cannot appear in file names become underscores, so a name such as "A/B"
        // gives the stem "A_B-…".
        var stem = compound.Name + "-" + record.SourceId + "-" + record.Id;
        foreach (var invalid in Path.GetInvalidFileNameChars()) stem = stem.Replace(invalid, '_');
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = stem + ".csv",
            Title = T("Exportar datos de RMN de ¹H", "Export ¹H NMR data"),
        };
        // ShowDialog returns a nullable bool, and any result other than true counts as a cancel.
        if (dialog.ShowDialog(this) != true) return;
        exporting = true;
        export.IsEnabled = false;
        var path = dialog.FileName;
        try
        {
            // The path and record were captured before this point, so changing the selection while
            // the write runs does not change what is exported.
            await Task.Run(() => library.ExportCsv(path, compound, record));
            // The success message appears only if the exported record is still selected, so it
            // cannot overwrite the status of a record chosen in the meantime.
            if (ReferenceEquals((records.SelectedItem as ComboBoxItem)?.Tag, record))
                status.Text = T("CSV guardado", "CSV saved") + "  ·  " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            status.Text = T("No se pudo guardar el CSV. ", "Could not save the CSV. ") + ex.Message;
        }
        finally
        {
            exporting = false;
            // The button's state follows whatever record is loaded now, not the one that was
            // exported.
            export.IsEnabled = recordLoaded;
        }
    }

    /// <summary>
    /// Builds multi-line text from a JSON object: a warning when the conditions conflict, the
    /// condition strings, then the sample description. Malformed JSON makes Parse throw, and
    /// ShowSelected's catch reports that through ShowError.
    /// </summary>
    private static string SampleMetadata(string json)
    {
        // For an object with Mol_common_name, this returns the name followed by the concentration
        // value and units. For example,
        // {"Mol_common_name":"A","Concentration_val":"10","Concentration_val_units":"mM"} gives "A
        // 10 mM". Any other element is returned as its raw text.
        static string SampleItem(JsonElement item)
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("Mol_common_name", out var name))
                return item.ToString();
            var fields = new List<string> { name.ToString() };
            foreach (var property in new[] { "Concentration_val", "Concentration_val_units" })
            {
                string? value = item.TryGetProperty(property, out var quantity) ? quantity.ToString() : null;
                // Empty strings, "." and "?" count as absent values and are skipped.
                if (value is not null and not "" and not "." and not "?") fields.Add(quantity.ToString());
            }
            return string.Join(" ", fields);
        }

        if (string.IsNullOrWhiteSpace(json)) return "";
        using var document = JsonDocument.Parse(json);
        // A root that is an array or a scalar yields no text.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return "";
        var fields = new List<string>();
        // The warning is added only when the value is the JSON literal true. A string "true" does
        // not count.
        if (document.RootElement.TryGetProperty("conditionsConflict", out var conflict) &&
            conflict.ValueKind == JsonValueKind.True)
            fields.Add(T(
                "Hay discrepancias entre las condiciones declaradas y la cabecera.",
                "The declared conditions and the acquisition header disagree."));
        foreach (var property in new[] { "conditions", "conditionsNote" })
            if (document.RootElement.TryGetProperty(property, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(value.GetString()))
                fields.Add(value.GetString()!);
        if (document.RootElement.TryGetProperty("sampleDescription", out var sample))
        {
            // Array entries are joined with "; ", and a single object is formatted directly.
            var text = sample.ValueKind == JsonValueKind.Array
                ? string.Join("; ", sample.EnumerateArray().Select(SampleItem))
                : SampleItem(sample);
            if (!string.IsNullOrWhiteSpace(text)) fields.Add(T("Muestra", "Sample") + "  ·  " + text);
        }
        return string.Join(Environment.NewLine, fields);
    }

    /// <summary>
    /// Star widths split the table width equally among the columns. ConverterCulture formats bound
    /// numbers in the UI culture.
    /// </summary>
    private void Column(string heading, string path)
    {
        points.Columns.Add(new DataGridTextColumn
        {
            Header = heading,
            Binding = new System.Windows.Data.Binding(path) { ConverterCulture = UiText.Culture },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 65,
        });
    }

    /// <summary>
    /// Only the table, the plot and the status line are reset here, so any condition or source text
    /// already written stays visible.
    /// </summary>
    private void ShowError(Exception error)
    {
        points.ItemsSource = null;
        plot.Visibility = Visibility.Collapsed;
        status.Text = T("No se pudo leer el registro espectral. ", "Could not read the spectral record. ") +
            error.Message;
    }

    /// <summary>
    /// Spanish is used only when the language is exactly "es", and every other value gives English.
    /// </summary>
    private static string T(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// The "G9" format keeps up to nine significant digits, so 7.26 becomes "7.26", or "7,26" in a
    /// culture that uses a decimal comma.
    /// </summary>
    private static string N(double number) => number.ToString("G9", UiText.Culture);

    /// <summary>
    /// An unrecognized kind is shown as its raw string.
    /// </summary>
    private static string TypeName(string kind) => kind switch
    {
        "trace" => T("Espectro procesado", "Processed spectrum"),
        "peak_list" => T("Lista de picos", "Peak list"),
        "assigned_shifts" => T("Desplazamientos asignados", "Assigned chemical shifts"),
        "literature_shifts" => T("Señales tabuladas en la bibliografía", "Literature-reported signals"),
        _ => kind,
    };
}
