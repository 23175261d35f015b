/*
 * Draws a heat-map preview of neural DOSY output and exports any laid-out plot as a
 * high-resolution PNG. NeuralDosyPlot paints one coloured cell per peak and diffusion row, using
 * the network mean or, when asked and available, a refinement. PngExportDialog reads width and dpi
 * into PngExportOptions, which checks them and derives the pixel height. SavePlot then asks for a
 * file and hands the path and options to a caller-supplied action, which can be
 * PngPlotExporter.Export. Export validates the destination, calls Render on the element's
 * dispatcher thread, writes a temporary file in the same folder and moves it onto the target.
 */
using PelbeTor.Core;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelbeTor.DesktopUi;

/// <summary>Deterministic vector preview of neural log10(D).</summary>
public sealed class NeuralDosyPlot : FrameworkElement
{
    /// <summary>
    /// A null revision leaves the control as a plain white rectangle.
    /// </summary>
    private NeuralDosyRevision? revision;
    private bool corrected;
    /// <summary>
    /// True only when physical display was requested and at least one refinement exists, so
    /// OnRender's refinement reads never both miss.
    /// </summary>
    private bool physical;
    /// <summary>
    /// Builds 256 frozen brushes from white at index 0 to pure blue or red at index 255; for
    /// example i = 0 gives value 255 and white, and i = 255 gives (0,0,255) or (255,0,0). Freezing
    /// lets the static arrays be shared by every instance.
    /// </summary>
    private static Brush[] Palette(bool negative) => Enumerable.Range(0, 256).Select(i =>
    {
        byte value = (byte)(255 - i);
        var brush = new SolidColorBrush(negative ? Color.FromRgb(255, value, value) : Color.FromRgb(value, value, 255));
        brush.Freeze();
        return brush;
    }).ToArray();

    private static readonly Brush[] positivePalette = Palette(false);
    private static readonly Brush[] negativePalette = Palette(true);

    public NeuralDosyPlot() { }
    public void Set(NeuralDosyRevision value, bool useCorrection, bool usePhysical = false)
    {
        revision = value; corrected = useCorrection;
        // If neither refinement exists this stays false even when usePhysical is true, which makes
        // the null-forgiving PhysicalRefinement access in OnRender reachable only when
        // PredictiveRefinement is null and PhysicalRefinement is not.
        physical = usePhysical && (value.PhysicalRefinement is not null || value.PredictiveRefinement is not null);
        // Setting state alone does not repaint; InvalidateVisual schedules OnRender.
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc); double w = ActualWidth, h = ActualHeight;
        // Below 200 × 160 nothing is drawn, not even the white background, so the margins of the
        // plot rectangle below always stay positive.
        if (w < 200 || h < 160) return;
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
        if (revision is null) return;
        NeuralDosyRevision r = revision; NeuralDosyResponse o = r.Output;
        var font = new Typeface("Segoe UI");
        // Static local helper, so all state is passed in; it draws text in dark slate grey using
        // the element's DPI scale.
        static void Text(DrawingContext dc, FrameworkElement owner, Typeface font, double w, double h, string text, double x, double y, double size = 12, double? availableWidth = null)
        {
            var ft = new FormattedText(text, UiText.Culture, FlowDirection.LeftToRight, font, size, Brushes.DarkSlateGray, VisualTreeHelper.GetDpi(owner).PixelsPerDip);
            if (availableWidth is { } width)
            {
                ft.MaxTextWidth = Math.Max(1, width);
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
            // The position is clamped so the text stays inside the element, with its right edge
            // kept at least 3 px from the border.
            dc.DrawText(ft, new Point(Math.Clamp(x, 0, Math.Max(0, w - ft.WidthIncludingTrailingWhitespace - 3)), Math.Clamp(y, 0, Math.Max(0, h - ft.Height))));
        }
        // Display weights come from the predictive refinement first, then the physical one,
        // otherwise the network mean; every source is indexed [peak][diffusion row].
        double[][] display = physical ? r.PredictiveRefinement?.Weights ?? r.PhysicalRefinement!.Weights : o.Mean;
        double[] measuredDPi = physical ? r.PredictiveRefinement?.MeasuredDSi ?? r.PhysicalRefinement!.MeasuredDSi : o.MeasuredDSi;
        // In physical mode the refinement's D values are turned into log10 so that rows are spaced
        // logarithmically; in the other mode the measured values are used as given.
        double[] measured = physical ? measuredDPi.Select(Math.Log10).ToArray() : measuredDPi;
        // The correction factor scales only the tick labels; cell positions are unaffected.
        double factor = corrected ? r.Input.ReferenceFactor * r.Input.TemperatureFactor : 1;
        // The plot area leaves 80 px on the left for D labels, 48 px at the top for the title, 25
        // px on the right and 57 px at the bottom for the ppm axis.
        Rect g = new(80, 48, w - 105, h - 105);
        // Only the text before the first '·' of the source label is kept.
        string source = r.Input.SourceLabel.Split('·')[0].Trim();
        Text(dc, this, font, w, h, source + " · " + r.Input.Method + " · " + (physical ? r.PredictiveRefinement is not null ? (UiText.Language == "es" ? "IA + físico predictivo · revisión necesaria" : "Predictive AI + physical · review required") : (UiText.Language == "es" ? "IA + físico v1 · revisión necesaria" : "AI + physical v1 · review required") : (UiText.Language == "es" ? "DOSY experimental · salida de red sin recortar" : "Experimental DOSY · unclipped neural output")), 16, 12, 16, w - 32);
        // The negated test also catches NaN, so an all-zero or NaN grid gets max = 1 instead of
        // dividing by zero or NaN.
        double max = display.SelectMany(x => x).Select(Math.Abs).Max(); if (!(max > 0)) max = 1;
        // The loop reads edges[j + 1], so the edges need one more entry than there are measured
        // rows.
        double[] edges = NeuralDosyDiagnostics.CellEdges(measured);
        double yMin = measured[0], span = measured[^1] - yMin;
        // The horizontal range spans every peak's centre plus or minus half its width.
        double xMin = r.Input.Ppm.Select((p, j) => p - r.Input.WidthPpm[j] / 2).Min(), xMax = r.Input.Ppm.Select((p, j) => p + r.Input.WidthPpm[j] / 2).Max();
        dc.PushClip(new RectangleGeometry(g));
        for (int i = 0; i < o.Ppm.Length; i++) for (int j = 0; j < measured.Length; j++)
        {
            double v = Math.Clamp(Math.Abs(display[i][j]) / max, 0, 1);
            // The square root brightens weak cells: a magnitude of 0.25 of the maximum maps to
            // index 127, about half intensity. Non-negative weights use blue, negative ones red.
            Brush b = (display[i][j] >= 0 ? positivePalette : negativePalette)[(int)(255 * Math.Sqrt(v))];
            // The ppm axis is reversed so higher shifts sit on the left. With xMin = 0, xMax = 10,
            // a peak at 8 ppm of width 1 starts at (10 − 8 − 0.5) / 10 = 0.15 of the plot width.
            double x = g.Left + g.Width * (xMax - o.Ppm[i] - r.Input.WidthPpm[i] / 2) / (xMax - xMin);
            // Rows run downward from the first measured value at the top edge.
            double y = g.Top + g.Height * (edges[j] - yMin) / span;
            double cellH = g.Height * (edges[j + 1] - edges[j]) / span;
            dc.DrawRectangle(b, null, new Rect(x, y, g.Width * r.Input.WidthPpm[i] / (xMax - xMin), cellH));
        }
        // Pops the clip pushed before the cells so the frame and labels can draw outside the plot
        // area.
        dc.Pop();
        dc.DrawRectangle(null, new Pen(Brushes.SlateGray, .7), g);
        // Five ticks at 0, ¼, ½, ¾ and 1 of each axis.
        for (int i = 0; i <= 4; i++)
        {
            // In physical mode the log10 row position is raised back to a power of ten before
            // scaling; the result is multiplied by 1e9 to read in 10⁻⁹ m²/s.
            double v = (physical ? Math.Pow(10, yMin + span * i / 4d) : yMin + span * i / 4d) * factor * 1e9;
            Text(dc, this, font, w, h, v.ToString("G4", UiText.Culture), 8, g.Top + g.Height * i / 4 - 6);
            // The x labels go from xMax at the left to xMin at the right, matching the reversed
            // cell placement.
            Text(dc, this, font, w, h, (xMax - (xMax - xMin) * i / 4).ToString("G4", UiText.Culture), g.Left + g.Width * i / 4 - 14, g.Bottom + 8);
        }
        Text(dc, this, font, w, h, (corrected ? "D corr." : (UiText.Language == "es" ? "D medida" : "D measured")) + " · 10⁻⁹ m²/s · " + (physical ? "log₁₀" : (UiText.Language == "es" ? "lineal" : "linear")), 14, h - 28);
        Text(dc, this, font, w, h, "δ / ppm", w / 2, g.Bottom + 30);
    }
}

/// <summary>Validates deterministic high-resolution PNG dimensions before a file is staged.</summary>
public sealed class PngExportOptions
{
    public int PixelWidth { get; set; } = 4800;
    public double Dpi { get; set; } = 300;

    public void Validate()
    {
        // Width is accepted from 512 to 12000 pixels inclusive.
        if (PixelWidth is < 512 or > 12_000) throw new ArgumentOutOfRangeException(nameof(PixelWidth), "PNG width must be 512–12000 pixels.");
        // NaN and infinity are rejected explicitly, because the range pattern alone would let NaN
        // through.
        if (double.IsNaN(Dpi) || double.IsInfinity(Dpi) || Dpi is < 72 or > 1_200) throw new ArgumentOutOfRangeException(nameof(Dpi), "PNG resolution must be 72–1200 dpi.");
    }

    /// <summary>Preserves the on-screen plot aspect ratio. More pixels add resolution, never new scientific information.</summary>
    public (int Width, int Height) GetDimensions(Size logicalSize)
    {
        Validate();
        if (!double.IsFinite(logicalSize.Width) || !double.IsFinite(logicalSize.Height) || logicalSize.Width < 32 || logicalSize.Height < 32)
            throw new InvalidOperationException("The plot must have a visible, laid-out area before PNG export.");
        // Height follows the on-screen aspect ratio and is rounded up; for example 4800 px across
        // an 800 × 500 plot gives 3000 px.
        double scaledHeight = Math.Ceiling(PixelWidth * logicalSize.Height / logicalSize.Width);
        // A 12000 px width on a square plot would need 144 million pixels and is refused here, as
        // is any height above 16000.
        if (scaledHeight is > 16_000 or < 1 || (double)PixelWidth * scaledHeight > 64_000_000)
            throw new InvalidOperationException("The requested PNG exceeds the 64 million pixel / 16000 pixel height limit. Reduce its width or change the plot aspect ratio.");
        return (PixelWidth, (int)scaledHeight);
    }
}

/// <summary>Small modal settings for scientific PNG reports and publications.</summary>
public sealed class PngExportDialog : Window
{
    /// <summary>
    /// Picks the Spanish text when the UI language is "es", otherwise the English one.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// The initial texts match the default preset at index 1.
    /// </summary>
    private readonly System.Windows.Controls.TextBox width = new() { Text = "4800", MinWidth = 100 }, dpi = new() { Text = "300", MinWidth = 100 };
    private readonly System.Windows.Controls.TextBlock preview = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 12) };
    private readonly FrameworkElement plot;
    public PngExportOptions Options { get; private set; } = new();

    public PngExportDialog(Window owner, FrameworkElement plot)
    {
        Owner = owner; this.plot = plot; Title = L("Exportar PNG · alta resolución", "Export PNG · high resolution"); Width = 530; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13; ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var panel = new StackPanel { Margin = new Thickness(22) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = L("PNG listo para informes y publicaciones", "PNG for reports and publications"), FontSize = 21, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = L("Se conserva la vista actual, sus ejes, referencias, zoom y tema. Exportar no recalcula ni cambia los resultados.", "The current axes, references, zoom and theme are retained. Export does not recalculate or change results."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) });
        var presets = new System.Windows.Controls.ComboBox { ItemsSource = new[] { L("2400 px · 150 ppp", "2400 px · 150 dpi"), L("4800 px · 300 ppp (recomendado)", "4800 px · 300 dpi (recommended)"), L("7200 px · 600 ppp", "7200 px · 600 dpi"), L("Personalizado", "Custom") }, SelectedIndex = 1 };
        panel.Children.Add(presets);
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) }; grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
        var l = new StackPanel(); l.Children.Add(new TextBlock { Text = L("Anchura (píxeles)", "Width (pixels)") }); l.Children.Add(width); var r = new StackPanel { Margin = new Thickness(12, 0, 0, 0) }; r.Children.Add(new TextBlock { Text = L("Resolución (ppp)", "Resolution (dpi)") }); r.Children.Add(dpi); Grid.SetColumn(r, 1); grid.Children.Add(l); grid.Children.Add(r); panel.Children.Add(grid);
        panel.Children.Add(preview);
        panel.Children.Add(new TextBlock { Text = L("La proporción se conserva. Más píxeles no añaden información experimental ni mejoran la identificabilidad.", "Aspect ratio is retained. More pixels do not add experimental information or improve identifiability."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var buttons = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; panel.Children.Add(buttons);
        var cancel = new Button { Content = L("Cancelar", "Cancel"), IsCancel = true, Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7) };
        var save = new Button { Content = L("Elegir archivo…", "Choose file…"), IsDefault = true, Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7) };
        buttons.Children.Add(cancel); buttons.Children.Add(save);
        // Set while a preset writes the two text boxes, whose TextChanged handlers would otherwise
        // switch the combo box to Custom.
        bool settingPreset = false;
        // Only indices 0–2 carry values; choosing Custom (3) leaves the current texts in place.
        presets.SelectionChanged += (_, _) => { if (presets.SelectedIndex is >= 0 and < 3) { settingPreset = true; try { int[] w = [2400, 4800, 7200]; int[] p = [150, 300, 600]; width.Text = w[presets.SelectedIndex].ToString(CultureInfo.InvariantCulture); dpi.Text = p[presets.SelectedIndex].ToString(CultureInfo.InvariantCulture); } finally { settingPreset = false; } } };
        // Any failure to parse, validate or size shows the limits and disables saving. The size in
        // cm is pixels / dpi × 2.54, so 4800 px at 300 dpi gives 40.6 cm.
        void Update() { try { var options = Read(); var (pw, ph) = options.GetDimensions(new Size(plot.ActualWidth, plot.ActualHeight)); preview.Text = $"{pw} × {ph} px · {options.Dpi:G5} {L("ppp", "dpi")} · {pw / options.Dpi * 2.54:F1} × {ph / options.Dpi * 2.54:F1} cm"; save.IsEnabled = true; } catch { preview.Text = L("Introduzca 512–12000 píxeles y 72–1200 ppp. Máximo 64 millones de píxeles. La gráfica debe estar visible.", "Enter 512–12000 pixels and 72–1200 dpi. Maximum 64 million pixels. The plot must be visible."); save.IsEnabled = false; } }
        // A manual edit switches the preset to Custom unless the change came from the preset
        // handler itself.
        void ValueChanged() { if (!settingPreset) presets.SelectedIndex = 3; Update(); }
        // The first Update call fills the preview before any edit.
        width.TextChanged += (_, _) => ValueChanged(); dpi.TextChanged += (_, _) => ValueChanged(); Update();
        // Options are read again at click time; if the dialog is cancelled, Options keeps its
        // defaults.
        save.Click += (_, _) => { Options = Read(); DialogResult = true; };
    }

    private PngExportOptions Read()
    {
        // A comma decimal separator in dpi is accepted by replacing it with a point; width must be
        // a plain invariant integer. Failure throws FormatException, which Update catches.
        if (!int.TryParse(width.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pixels)
            || !double.TryParse(dpi.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double resolution))
            throw new FormatException();
        var options = new PngExportOptions { PixelWidth = pixels, Dpi = resolution };
        options.Validate(); return options;
    }

    /// <summary>Runs the modal and then opens a safe save dialog. Returns false on cancellation or export failure.</summary>
    public static bool SavePlot(Window owner, FrameworkElement plot, string suggestedName, Action<string, PngExportOptions> export)
    {
        var dialog = new PngExportDialog(owner, plot);
        // Returns false when the settings dialog is cancelled, before any file dialog opens.
        if (dialog.ShowDialog() != true) return false;
        // The file dialog itself asks before replacing an existing file.
        var file = new SaveFileDialog { Filter = L("Imagen PNG", "PNG image") + "|*.png", DefaultExt = ".png", AddExtension = true, OverwritePrompt = true, FileName = suggestedName };
        if (file.ShowDialog(owner) != true) return false;
        try
        {
            // The export action receives the chosen path and options; how it treats an existing
            // file depends on the caller.
            export(file.FileName, dialog.Options);
            MessageBox.Show(owner, L("PNG guardado en alta resolución:\n", "High-resolution PNG saved:\n") + file.FileName, L("Exportar PNG", "Export PNG"), MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the export is shown as a warning and reported as false.
            MessageBox.Show(owner, L("No se pudo exportar el PNG. Los datos y resultados no se han modificado.\n", "PNG could not be exported. Data and results have not been modified.\n") + ex.Message, L("Exportar PNG", "Export PNG"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}

/// <summary>Deterministic visual-layer renderer for scientific PNG deliverables.</summary>
public static class PngPlotExporter
{
    public static BitmapSource Render(FrameworkElement element, PngExportOptions options, Action<DrawingContext>? draw = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(element); ArgumentNullException.ThrowIfNull(options);
        // VerifyAccess throws when called off the element's dispatcher thread.
        element.Dispatcher.VerifyAccess(); ct.ThrowIfCancellationRequested();
        Size size = new(element.ActualWidth, element.ActualHeight);
        var (targetW, targetH) = options.GetDimensions(size);

        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            // Convert screen-relative visual spacing into physical output pixels.
            double v = targetW / (size.Width * options.Dpi / 96);
            // With an 800-unit-wide element, 4800 px at 300 dpi: 800 × 300 / 96 = 2500, so the
            // scale is 1.92, and 800 × 1.92 at 300/96 pixels per unit fills exactly 4800 pixels.
            context.PushTransform(new ScaleTransform(v, v));
            // Clips to the element's own area in its local units, before any content is drawn.
            context.PushClip(new RectangleGeometry(new Rect(size)));
            // A supplied drawing callback replaces the brush copy of the element entirely.
            if (draw is not null) draw(context);
            else
            {
                // The Viewbox starts at the element's local origin, so the brush samples exactly
                // the element's area rather than an area shifted by its offset within its parent.
                // An opaque backdrop is painted first so that transparent regions of the plot take
                // the on-screen background instead of staying clear.
                context.DrawRectangle(Backdrop(element), null, new Rect(size));
                // AutoLayoutContent = false keeps the brush from laying the element out again, so
                // it is captured in its current layout.
                var source = new VisualBrush(element)
                {
                    AutoLayoutContent = false, Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(size),
                    ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(size), AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top
                };
                context.DrawRectangle(source, null, new Rect(size));
            }
            // Pops the clip and then the scale, the reverse of the order they were pushed.
            context.Pop(); context.Pop();
        }
        ct.ThrowIfCancellationRequested();
        // The bitmap's DPI equals the chosen dpi, which is why the scale above divides by dpi /
        // 96.
        RenderTargetBitmap bitmap = new(targetW, targetH, options.Dpi, options.Dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        ct.ThrowIfCancellationRequested();
        // One row buffer at 4 bytes per pixel; width is at most 12000, so at most 48000 bytes.
        byte[] pixels = new byte[checked(targetW * 4)];
        bool hasInk = false, hasContrast = false; uint? first = null;
        // Scanning stops as soon as both a visible pixel and a second colour have been seen.
        for (int y = 0; y < targetH && !(hasInk && hasContrast); y++)
        {
            // Checks for cancellation once every 32 rows.
            if ((y & 31) == 0) ct.ThrowIfCancellationRequested();
            bitmap.CopyPixels(new Int32Rect(0, y, targetW, 1), pixels, pixels.Length, 0);
            for (int offset = 0; offset < pixels.Length; offset += 4)
            {
                // Packs the four bytes of a pixel into one value so pixels can be compared at
                // once.
                uint pixel = pixels[offset] | ((uint)pixels[offset + 1] << 8) | ((uint)pixels[offset + 2] << 16) | ((uint)pixels[offset + 3] << 24);
                // The first pixel becomes the reference; any pixel that differs from it proves
                // contrast.
                if ((first ??= pixel) != pixel) hasContrast = true;
                if (pixels[offset + 3] != 0) hasInk = true;
                if (hasInk && hasContrast) break;
            }
        }
        // Thrown before Export creates any file, so a blank render never replaces a target.
        if (!hasInk || !hasContrast) throw new InvalidOperationException("The PNG render is empty or uniform. Display the plot and retry; no file has been replaced.");
        bitmap.Freeze(); return bitmap;
    }

    private static Brush Backdrop(FrameworkElement element)
    {
        // Walks up visual parents, falling back to the logical parent for nodes that are not
        // visuals.
        for (DependencyObject? node = element; node is not null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            Brush? b = node switch { Panel p => p.Background, Border border => border.Background, Control c => c.Background, _ => null };
            // Skips brushes with zero opacity and solid brushes with zero alpha; other brush types
            // are accepted whenever their opacity is above zero.
            if (b is not null && b.Opacity > 0 && (b is not SolidColorBrush s || s.Color.A != 0)) return b;
        }
        // When no ancestor has a visible background, the CanvasBrush resource is used, then the
        // system window brush.
        return (element.TryFindResource("CanvasBrush") as Brush) ?? SystemColors.WindowBrush;
    }

    /// <summary>Writes transactionally. Existing targets require explicit overwrite consent.</summary>
    public static void Export(string path, FrameworkElement element, PngExportOptions options, Action<DrawingContext>? draw = null, bool overwrite = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A PNG destination is required.", nameof(path));
        string destination = Path.GetFullPath(path);
        if (!Path.GetExtension(destination).Equals(".png", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The destination must have a .png extension.", nameof(path));
        string? directory = Path.GetDirectoryName(destination);
        // Directory.Exists returns false for a null directory, so this also covers a root path and
        // makes the later directory! access hold.
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("The PNG destination folder does not exist.");
        // This check runs before rendering; the later move repeats the overwrite rule in case a
        // file appears meanwhile.
        if (!overwrite && File.Exists(destination)) throw new IOException("The PNG destination already exists; overwrite was not approved.");

        BitmapSource source = Render(element, options, draw, ct);
        // The temporary name starts with a dot and carries a GUID so it is unique; keeping it in
        // the destination folder makes the final move a rename on the same volume.
        string temporary = Path.Combine(directory!, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally block deletes the temporary file after a failed write, a cancellation or a
        // failed move; after a successful move it no longer exists.
        try
        {
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source));
            // CreateNew fails rather than reuse an existing file, and Flush(true) pushes the data
            // to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { encoder.Save(stream); stream.Flush(true); }
            // A final cancellation check happens before the destination is touched; File.Move
            // replaces an existing target only when overwrite was approved.
            ct.ThrowIfCancellationRequested(); File.Move(temporary, destination, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
