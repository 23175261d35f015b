/*
 * Lets a user open a Bruker ser file, turn its CPMG echoes into a spatial preview, and view it as
 * a colour map of echo time against image frequency. LoadExperiment reads the data and builds a
 * first preview. Refresh rebuilds the preview from the FFT size, circular shift and phase typed in
 * the boxes. ShowPreview then hands the result to CpmgImage, which draws it. The fields raw and
 * preview are shared by all handlers, and Refresh, Export and the notebook button need a loaded
 * experiment first. Export writes the raw data and preview to JSON together with a hash through
 * TraceabilityService.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi
{
    /// <summary>Separate 2D CPMG spatial/echo window. It deliberately does not alter the conventional diffusion kernel.</summary>
    public sealed class UltrafastCpmgWindow : Window
    {
        private readonly TextBlock metadata;
        private readonly TextBlock status;
        private readonly TextBox fill;
        private readonly TextBox shift;
        private readonly TextBox phase;
        private readonly ComboBox mode;
        private readonly CpmgImage image;
        /// <summary>
        /// Stays null until LoadExperiment succeeds; handlers that need data check it and throw,
        /// and the button wrapper shows the message.
        /// </summary>
        private UltrafastCpmgRaw? raw;
        /// <summary>
        /// Replaced on every load or Refresh; CpmgImage only reads the instance assigned to it.
        /// </summary>
        private CpmgSpatialPreview? preview;

        public UltrafastCpmgWindow(Window owner, Action<ScientificReviewRecord>? acceptReview = null)
        {
            metadata = Text("Abra la carpeta del experimento mediante su archivo ser. No modifica datos ni aplica el kernel DOSY convencional.");
            status = Text(string.Empty);
            fill = new TextBox { Text = "256", Width = 68 };
            shift = new TextBox { Text = "0", Width = 68 };
            phase = new TextBox { Text = "0", Width = 68 };
            mode = new ComboBox { ItemsSource = new[] { "Magnitud · sólo inspección", "Real firmada · fase por revisar" }, SelectedIndex = 0, MinWidth = 240 };
            image = new CpmgImage { MinHeight = 280 };

            Owner = owner;
            Title = "Prime · Ultrafast espacial CPMG / D–T₂";
            Width = 1080; Height = 790; MinWidth = 820; MinHeight = 610;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(StyleProperty, typeof(Window));
            SetResourceReference(BackgroundProperty, "CanvasBrush");
            SetResourceReference(ForegroundProperty, "InkBrush");
            var root = new DockPanel { Margin = new Thickness(20) };
            Content = root;

            var controls = new StackPanel();
            controls.Children.Add(new TextBlock { Text = "Ultrafast · espacio y ecos CPMG", FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4,0,4,10) });
            var row = new WrapPanel();
            row.Children.Add(Button("Abrir SER Bruker…", Open));
            row.Children.Add(Button("Exportar inspección…", Export));
            // Throwing here is safe because the Button wrapper turns the exception into a status
            // message instead of letting it escape the click.
            row.Children.Add(Button("Procesar cuaderno / D–T₂…", () => { if (raw == null) throw new InvalidOperationException("Primero abra SER."); new UfNotebookWindow(this, raw, acceptReview).Show(); }));
            // Unlike the notebook button, this passes raw even while it is still null.
            row.Children.Add(Button(UiText.Language == "es" ? "Recorrido guiado / calibración y controles…" : "Guided workflow / calibration and controls…", () => new SequenceWorkflowWindow(this, raw, acceptReview).Show()));
            controls.Children.Add(row);
            controls.Children.Add(metadata);
            var advanced = new WrapPanel { Margin = new Thickness(2,10,2,8) };
            advanced.Children.Add(Text("Puntos FFT"));
            advanced.Children.Add(fill);
            advanced.Children.Add(Text("Desplazamiento circular (puntos)"));
            advanced.Children.Add(shift);
            advanced.Children.Add(Text("Fase (°)"));
            advanced.Children.Add(phase);
            advanced.Children.Add(Button("Actualizar vista", Refresh));
            advanced.Children.Add(mode);
            // Changing the mode only switches which stored surface is drawn, so no new preview is
            // computed; InvalidateVisual is needed because Signed is a plain property that does
            // not trigger rendering.
            mode.SelectionChanged += (_,_) => { image.Signed = mode.SelectedIndex == 1; image.InvalidateVisual(); };
            var advancedExpander = new Expander { Header = UiText.Language == "es" ? "Avanzado · procesado espacial" : "Advanced · spatial processing", Content = advanced, IsExpanded = false, Margin = new Thickness(3) };
            controls.Children.Add(Text(UiText.Language == "es" ? "Procesado estándar: FFT automática; desplazamiento 0; fase 0. Personalizar en Avanzado." : "Standard processing: automatic FFT; shift 0; phase 0. Customize in Advanced."));
            controls.Children.Add(advancedExpander);
            DockPanel.SetDock(controls, Dock.Top);
            root.Children.Add(controls);

            var footer = new StackPanel();
            footer.Children.Add(status);
            footer.Children.Add(Text("Procesar cuaderno / D–T₂ abre una ruta C# exploratoria con filtro y recortes explícitos, b aproximado y perfil uniforme supuesto. No valida D/Mw. Esta inspección conserva los datos completos. El eje horizontal es frecuencia de imagen, NO ppm; T₂ sería efectivo."));
            footer.Children.Add(Text("Fundamentos publicados: UF D–T₂, Ahola et al. (2015), DOI 10.1038/ncomms9363; chirp spin echoes, Ahola, Mankinen y Telkki (2017), DOI 10.1002/mrc.4540. Bibliografía completa en Ejemplos y referencias → Fundamentos publicados y cómo citarlos."));
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            root.Children.Add(image);
        }

        private static TextBlock Text(string value) => new() { Text = UiText.TranslateDisplay(value), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center };
        private Button Button(string title, Action action)
        {
            var b = new Button { Content = UiText.T(title), Margin = new Thickness(4), Padding = new Thickness(12,7,12,7) };
            // Every action runs inside this catch, so validation errors from Refresh, Open or the
            // lambdas show up as "No completado: …" in the status line instead of closing the
            // window.
            b.Click += (_,_) => { try { action(); } catch (Exception ex) { status.Text = "No completado: " + ex.Message; } };
            return b;
        }

        private void Open()
        {
            var dialog = new OpenFileDialog { Title = UiText.T("SER del experimento 2D_DOSY_CPMG.om"), Filter = "Bruker SER|ser" };
            if (dialog.ShowDialog(this) != true) return;
            // ReadBruker is given the folder that holds the chosen ser file, not the file path
            // itself.
            LoadExperiment(Path.GetDirectoryName(dialog.FileName)!);
        }

        public void LoadExperiment(string directory)
        {
            var loaded = UltrafastCpmg.ReadBruker(directory);
            // Finds the smallest power of two that is not less than the point count of the first
            // echo; for example, 300 points gives 512.
            int zero = 1;
            while (zero < loaded.Real[0].Length) zero *= 2;
            // The size is raised to at least 256, so 100 points (rounded up to 128) becomes 256.
            var initial = UltrafastCpmg.Preview(loaded, new CpmgPreviewRecipe(Math.Max(256, zero), 0, 0, 0));
            // Both fields are assigned only after reading and previewing have succeeded, so a
            // failed load keeps the previous experiment.
            raw = loaded; preview = initial;
            // Shows the FFT size actually chosen so that a later Refresh starts from it; the shift
            // and phase boxes go back to zero to match the recipe.
            fill.Text = initial.Recipe.ZeroFill.ToString(CultureInfo.InvariantCulture);
            shift.Text = "0"; phase.Text = "0";
            metadata.Text = UiText.F($"{loaded.Title} · {loaded.PulseProgram} · {loaded.Nucleus}/{loaded.Solvent} · {loaded.TemperatureK:F3} K\n") +
                            UiText.F($"{loaded.Real.Length} ecos × {loaded.Real[0].Length} puntos complejos · Δeco {loaded.EchoSpacingSeconds * 1000:G6} ms · SW {loaded.SpectralWidthHz:G6} Hz\n") +
                            UiText.F($"Lectura {loaded.ReadGradientPercent:G5} % · codificación {loaded.EncodingGradientPercent:G5} % · Δ difusión {loaded.DiffusionDelaySeconds:G6} s · chirp {loaded.ChirpDurationSeconds * 1000:G5} ms\n") +
                            UiText.F($"GRPDLY {loaded.DigitalFilterDelay:G9}, SIN truncarlo. SHA-256 {loaded.SourceHash[..16]}…");
            ShowPreview();
        }

        private void Refresh()
        {
            static double Parse(TextBox box)
            {
                // Tries the user's culture first so that a decimal comma is accepted, then falls
                // back to invariant-culture parsing.
                if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                    && !double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    throw new ArgumentException("Valor numérico inválido.");
                return v;
            }
            if (raw == null) throw new InvalidOperationException("Primero abra los datos.");
            double n = Parse(fill);
            // Rejects fractional values and anything outside 8 to 8192 before casting to int.
            if (n != Math.Truncate(n) || n < 8 || n > 8192) throw new ArgumentException("FFT: entero potencia de 2, máximo 8192.");
            preview = UltrafastCpmg.Preview(raw, new CpmgPreviewRecipe((int)n, Parse(shift), Parse(phase), 0));
            ShowPreview();
        }

        private void ShowPreview()
        {
            image.Preview = preview;
            image.Signed = mode.SelectedIndex == 1;
            image.InvalidateVisual();
            // A null Notice clears the status line.
            status.Text = preview?.Notice;
        }

        /// <summary>
        /// Because this is async void, failures after the await cannot reach the Button wrapper's
        /// try block, so this method catches and reports them itself.
        /// </summary>
        private async void Export()
        {
            try
            {
                if (raw == null || preview == null) throw new InvalidOperationException("No hay inspección para exportar.");
                var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "ultrafast-cpmg-inspection.json" };
                if (dialog.ShowDialog(this) != true) return;
                // The anonymous object is serialized with the full raw data and preview, plus a
                // fixed false approval flag.
                await TraceabilityService.WriteJsonAndHashAsync(dialog.FileName, new
                {
                    schemaVersion = "pelbetor.cpmg-inspection.v1", raw, preview, civilReviewApproved = false
                });
                status.Text = "Inspección y SHA-256 exportados; originales intactos. No es un mapa D cuantitativo.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }

    /// <summary>Original 2D matrix drawn with one common scale for all echoes; the horizontal axis is image frequency, not ppm.</summary>
    public sealed class CpmgImage : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes a theme brush change redraw the control on its own.
        /// </summary>
        public static readonly DependencyProperty InkProperty = DependencyProperty.Register("Ink", typeof(Brush), typeof(CpmgImage), new FrameworkPropertyMetadata(Brushes.Navy, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SurfaceProperty = DependencyProperty.Register("Surface", typeof(Brush), typeof(CpmgImage), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Preview and Signed are plain properties; whoever sets them must call InvalidateVisual to
        /// see the change.
        /// </summary>
        public CpmgSpatialPreview? Preview { get; set; }
        public bool Signed { get; set; }

        public CpmgImage()
        {
            // Binds to theme resources, so the Navy and White defaults apply only when those
            // resources are missing.
            SetResourceReference(InkProperty, "InkBrush");
            SetResourceReference(SurfaceProperty, "PanelBrush");
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            Brush ink = GetValue(InkProperty) as Brush ?? Brushes.Navy;
            dc.DrawRectangle(GetValue(SurfaceProperty) as Brush ?? Brushes.White, null, new Rect(RenderSize));
            var p = Preview;
            if (p == null) { Text("Sin adquisición cargada", 30, 30); return; }
            // Fixed margins leave room for the axis labels; width and height are kept at least 1
            // so the cell sizes stay positive in a tiny window.
            const double left = 75, top = 35; double width = Math.Max(1, ActualWidth - left - 40), height = Math.Max(1, ActualHeight - top - 75);
            var surface = Signed ? p.RealByEcho : p.MagnitudeByEcho;
            // Reading surface[0] assumes the preview has at least one echo row.
            int rowsCount = surface.Length, cols = surface[0].Length;
            // A single maximum absolute value over all echoes scales every row, so late echoes
            // look fainter instead of being normalised one by one.
            double scale = surface.SelectMany(r => r).Max(Math.Abs);
            // The channels fall linearly with the level, and the byte cast truncates; level 0 is
            // (245,248,250) and level 255 is (66,186,204).
            var greens = Enumerable.Range(0,256).Select(i => new SolidColorBrush(Color.FromRgb((byte)(245 - .7*i), (byte)(248 - .24*i), (byte)(250 - .18*i)))).ToArray();
            var reds = Enumerable.Range(0,256).Select(i => new SolidColorBrush(Color.FromRgb(250, (byte)(245 - .62*i), (byte)(238 - .75*i)))).ToArray();
            // The 512 brushes are frozen because they are built on every render and never change
            // afterwards.
            foreach(var brush in greens.Concat(reds)) brush.Freeze();
            for (int eco = 0; eco < rowsCount; eco++)
                for (int point = 0; point < cols; point++)
                {
                    // A square-root mapping brightens weak signal; a value at a quarter of the
                    // scale gives 255·0.5 = 127.5, truncated to level 127. An all-zero surface
                    // uses level 0 everywhere.
                    int level = scale > 0 ? Math.Clamp((int)(255 * Math.Sqrt(Math.Abs(surface[eco][point]) / scale)), 0, 255) : 0;
                    // Negative values use the red ramp and others the green one; the extra 0.3 on
                    // each cell's size overlaps neighbours to hide hairline gaps from
                    // anti-aliasing.
                    dc.DrawRectangle(surface[eco][point] < 0 ? reds[level] : greens[level], null, new Rect(left + width * point / cols, top + height * eco / rowsCount, width / cols + .3, height / rowsCount + .3));
                }
            dc.DrawRectangle(null, new Pen(ink, .7), new Rect(left, top, width, height));
            Text(Signed ? "Real con signo · azul + / naranja − · √|I| visual" : "Magnitud |S| · escala común a todos los ecos · √I visual", left + 90, 9);
            // Five ticks at evenly spaced indices using integer division; with 512 columns the
            // frequency labels come from points 0, 127, 255, 383 and 511, and the echo-time labels
            // are picked the same way from the rows.
            for (int tick = 0; tick <= 4; tick++) { int point = tick * (cols - 1) / 4; Text(p.SpatialFrequencyHz[point].ToString("G5", UiText.Culture), left + width * tick / 4 - 20, top + height + 6); int eco = tick * (rowsCount - 1) / 4; Text(p.EchoTimesSeconds[eco].ToString("F3", UiText.Culture), 17, top + height * tick / 4 - 8); }
            Text("t eco / s", 8, 9); Text("Frecuencia espacial / Hz (NO ppm)", left + width * .30, top + height + 31);
            // The local function captures dc and ink and uses the element's DPI so the text scales
            // correctly on high-DPI screens.
            void Text(string text, double x, double y, double size = 12) => dc.DrawText(new FormattedText(UiText.TranslateDisplay(text), UiText.Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x,y));
        }
    }
}
