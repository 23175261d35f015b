/*
 * Checks that light and dark themes render legibly and consistently by building real windows from
 * the current study, asserting colour contrast and themed control behaviour, and saving PNG
 * captures and a JSON summary into the given folder. SmokeThemeAsync drives the whole run: each
 * check goes through a local Expect that either records its message or throws, and every window it
 * opens is collected so the finally block can close them and restore the starting theme. The
 * static helpers walk the visual tree, compare solid brushes, compute contrast ratios, and render
 * elements to bitmaps for pixel checks and PNG files. The file also has an update-dialog handler
 * and a threshold editor initializer.
 */
#nullable enable

using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The run stops at the first failed check, because Expect throws before recording it. So when
    /// the summary is written, the checks list holds only passed messages. The theme and a hash of
    /// the session are taken first so they can be restored and compared at the end.
    /// </summary>
    async Task SmokeThemeAsync(string folder)
    {
        var checks = new List<string>();
        var windows = new List<Window>();
        var study = Study;
        var originalTheme = PrimeTheme.IsDark;
        var originalSession = PrimeJson.Hash(session);
        void Expect(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException("Fallo visual: " + message);
            checks.Add(message);
        }
        try
        {
            // Both themes get the same contrast rules. The 4.5 threshold is the WCAG minimum ratio
            // for normal-size text.
            foreach (var dark in new[] { false, true })
            {
                PrimeTheme.Apply(dark);
                foreach (var brush in new[] { "CanvasBrush", "PanelBrush", "SoftBrush", "FieldBrush", "ReadOnlyBrush" })
                {
                    Expect(Contrast(PrimeTheme.Brush("InkBrush"), PrimeTheme.Brush(brush)) >= 4.5, $"{dark}: texto sobre {brush}");
                    Expect(Contrast(PrimeTheme.Brush("MutedBrush"), PrimeTheme.Brush(brush)) >= 4.5, $"{dark}: texto secundario sobre {brush}");
                }
                Expect(Contrast(PrimeTheme.Brush("DisabledInkBrush"), PrimeTheme.Brush("DisabledBrush")) >= 4.5, $"{dark}: texto desactivado legible");
                Expect(Contrast(PrimeTheme.Brush("SelectionInkBrush"), PrimeTheme.Brush("SelectionBrush")) >= 4.5, $"{dark}: selección legible");
                // White text on the accent brush is checked in each theme.
                Expect(Contrast(Brushes.White, PrimeTheme.Brush("AccentBrush")) >= 4.5, $"{dark}: acción principal legible");
                // Series adapts each fixed plot colour to the active theme. The adapted colour
                // must stay readable against the panel background.
                foreach (var color in new[] { Brushes.RoyalBlue, Brushes.DarkOrange, Brushes.Teal, Brushes.MediumVioletRed, Brushes.OliveDrab, Brushes.DarkViolet })
                    Expect(Contrast(PrimeTheme.Series(color), PrimeTheme.Brush("PanelBrush")) >= 4.5, $"{dark}: curva y leyenda {color}");
            }
            var selected = Signals.LocalMaximum(study, 7.15, 0.05);
            PrimeTheme.Apply(false);
            // The save callback throws, so any attempt by the peak window to store a result fails
            // the run instead of touching data.
            var peak = new PeakAnalysisWindow(this, study, selected, 0.08, new PrimeMapOptions(), DistributionAnalysis.Defaults(), (_, _) => throw new InvalidOperationException("La prueba visual no guarda resultados."), null, null, null);
            windows.Add(peak);
            SaveElement(peak, Path.Combine(folder, "prime-peak-light.png"));
            PrimeTheme.Apply(true);
            // Awaiting an empty operation at ApplicationIdle lets layout, render and binding work
            // queued by the theme switch finish before the capture.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveElement(peak, Path.Combine(folder, "prime-peak-dark.png"));
            SaveElement(this, Path.Combine(folder, "prime-main-theme-dark.png"));
            // First throws if no disabled, visible TextBox exists, and that throw also ends the
            // run as a failure.
            var textBox = Descendants<TextBox>(peak).First(t => !t.IsEnabled && t.Visibility == Visibility.Visible);
            Expect(Same(textBox.Foreground, PrimeTheme.Brush("DisabledInkBrush")), "campo desactivado usa texto de contraste, no opacidad global");
            // The TextBox template must expose a part named "Field" that is a Border with a solid
            // background matching DisabledBrush.
            Expect(textBox.Template.FindName("Field", textBox) is Border { Background: SolidColorBrush disabled } && Same(disabled, PrimeTheme.Brush("DisabledBrush")), "fondo desactivado no conserva gris del sistema");
            var plotImage = RenderElement(Descendants<CurvePlot>(peak).First());
            Expect(PixelAt(plotImage, 1, 1) == ((SolidColorBrush)PrimeTheme.Brush("PanelBrush")).Color, "atenuación dibujada sin fondo blanco fijo");
            // The combo box is found by its item count of exactly five.
            var combo = Descendants<ComboBox>(peak).First(c => c.Items.Count == 5);
            // If the element supplies no automation peer, a ComboBoxAutomationPeer is built
            // directly, so the pattern lookup below always has a peer.
            var peer = UIElementAutomationPeer.CreatePeerForElement(combo) ?? new ComboBoxAutomationPeer(combo);
            var expand = (System.Windows.Automation.Provider.IExpandCollapseProvider)peer.GetPattern(PatternInterface.ExpandCollapse);
            // The drop-down is opened through UI Automation, as an assistive tool would open it,
            // not by setting IsDropDownOpen.
            expand.Expand();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            combo.UpdateLayout();
            var popup = (System.Windows.Controls.Primitives.Popup)combo.Template.FindName("PART_Popup", combo);
            Expect(popup.IsOpen && popup.Child is Border { Background: SolidColorBrush popupDark } && Same(popupDark, PrimeTheme.Brush("PanelBrush")), "desplegable abierto usa el tema oscuro");
            // The theme is flipped while the popup stays open, in both directions. This checks
            // that its background follows the active brush rather than the one it opened with.
            PrimeTheme.Apply(false);
            combo.UpdateLayout();
            Expect(Same(((Border)popup.Child).Background, PrimeTheme.Brush("PanelBrush")), "desplegable abierto cambia al tema claro");
            PrimeTheme.Apply(true);
            combo.UpdateLayout();
            Expect(Same(((Border)popup.Child).Background, PrimeTheme.Brush("PanelBrush")), "desplegable abierto vuelve al tema oscuro");
            SaveElement((FrameworkElement)popup.Child, Path.Combine(folder, "prime-dropdown-dark.png"));
            // Only child peers exposing the SelectionItem pattern count. The check requires one
            // for every item in the combo.
            var items = peer.GetChildren().Select(p => p.GetPattern(PatternInterface.SelectionItem)).OfType<System.Windows.Automation.Provider.ISelectionItemProvider>().ToArray();
            Expect(items.Length == combo.Items.Count, "elementos del desplegable accesibles para selección");
            items[1].Select();
            Expect(combo.SelectedIndex == 1, "selección funcional con plantilla propia");
            expand.Collapse();
            Expect(!combo.IsDropDownOpen && combo.SelectedIndex == 1, "cerrar desplegable conserva la selección");
            // The first ScrollViewer with more than 50 units of scrollable height is used.
            var scroller = Descendants<ScrollViewer>(peak).First(s => s.ScrollableHeight > 50);
            scroller.UpdateLayout();
            var bar = Descendants<System.Windows.Controls.Primitives.ScrollBar>(scroller).First(s => s.Orientation == System.Windows.Controls.Orientation.Vertical && s.IsVisible);
            var track = (System.Windows.Controls.Primitives.Track)bar.Template.FindName("PART_Track", bar);
            // The thumb drag is simulated by raising DragStarted, DragDelta and DragCompleted
            // directly, with a vertical change of 30. The Track turns the delta into a new scroll
            // value, which the offset check below confirms.
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragStartedEventArgs(0, 0) { RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragStartedEvent });
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragDeltaEventArgs(0, 30) { RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragDeltaEvent });
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragCompletedEventArgs(0, 30, false) { RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragCompletedEvent });
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Expect(scroller.VerticalOffset > 0, "arrastre de barra temática desplaza el contenido");
            // Scrolling back to the top keeps the light round-trip capture comparable with the
            // earlier light capture.
            scroller.ScrollToTop();
            PrimeTheme.Apply(false);
            SaveElement(peak, Path.Combine(folder, "prime-peak-light-roundtrip.png"));
            Expect(combo.SelectedIndex == 1, "alternar tema conserva campos y selección");
            PrimeTheme.Apply(true);
            var preparation = new PreparationWindow(this, study, new(), new(), 1);
            windows.Add(preparation);
            // The preparation window is captured only after its discovery task completes.
            await preparation.DiscoveryTask;
            SaveElement(preparation, Path.Combine(folder, "prime-preparation-dark.png"));
            // The calibration input holds one reference that is marked reviewed and passed through
            // ReferenceEditing.Review, so the editor and table windows have a reviewed entry to
            // show.
            var input = new CalibrationSettings { ViscosityReviewed = true, ViscosityEvidence = "Synthetic UI medium; not experimental validation" };
            var draft = ReferenceEditing.FromCatalogue(study, "ttms-lab", 0.08, 0.06);
            draft.Reviewed = true;
            input.References = [ReferenceEditing.Review(study, draft, input)];
            var reference = new ReferenceEditorWindow(this, study, input, input.References[0]);
            windows.Add(reference);
            SaveElement(reference, Path.Combine(folder, "prime-reference-editor-dark.png"));
            var refsWindow = WorkflowWindows.References(this, study, input, 0.08);
            windows.Add(refsWindow);
            var table = Descendants<DataGrid>(refsWindow).First();
            // Selecting the first row puts selected cells in the visual tree. At least one must
            // exist, and every one must use SelectionInkBrush.
            table.SelectedIndex = 0;
            SaveElement(refsWindow, Path.Combine(folder, "prime-reference-table-dark.png"));
            var cells = Descendants<DataGridCell>(table).Where(c => c.IsSelected).ToArray();
            Expect(cells.Length > 0 && cells.All(c => Same(c.Foreground, PrimeTheme.Brush("SelectionInkBrush"))), "celdas seleccionadas con texto contrastado");
            var instrument = new InstrumentWindow(this, study, new(), 7.15);
            windows.Add(instrument);
            SaveElement(instrument, Path.Combine(folder, "prime-instrument-dark.png"));
            // First throws if Detect finds no signal, which fails the run.
            var ralvinoContext = Ralvino.Context(study, null, Signals.Detect(study, 8, 0.08).First(), null, "", 7.15);
            var ralvino = StudioWindows.Ralvino(this, new[] { ralvinoContext }, ralvinoContext.Fingerprint);
            windows.Add(ralvino);
            SaveElement(ralvino, Path.Combine(folder, "prime-ralvino-dark.png"));
            // The heavy analyses run on the thread pool. After each await, execution resumes on
            // the dispatcher, so the window is created on the UI thread.
            var alignment = await Task.Run(() => Alignment.Audit(study));
            var alignmentWindow = new AlignmentWindow(this, study, alignment);
            windows.Add(alignmentWindow);
            SaveElement(alignmentWindow, Path.Combine(folder, "prime-alignment-dark.png"));
            var distribution = await Task.Run(() => DistributionAnalysis.Analyze(study, study.TallestPeak()!.Ppm, 0.08));
            var distributionWindow = AnalysisWindows.Distribution(this, distribution, new { distribution }, null, null);
            windows.Add(distributionWindow);
            SaveElement(distributionWindow, Path.Combine(folder, "prime-distribution-dark.png"));
            var mapOptions = new PrimeMapOptions { Solver = { MaxIterations = 20, Starts = 1, MfAutoRank = false, MfAutoPenalty = false }, Field = { MaximumComponents = 6 }, Projection = { MaximumComponents = 3 } };
            var map = await Task.Run(() => PrimeMap.Compute(study, mapOptions));
            // The local window opens on the ppm column nearest 7.15. For example, with ppm values
            // [7.10, 7.14, 7.20], the distances are 0.05, 0.01 and 0.05, so index 1 is chosen.
            // MinBy keeps the first index on a tie.
            var localWindow = new PelbeTor.SharedUI.LocalSignalWindow(this, map.Raw, Enumerable.Range(0, map.Raw.Ppm.Length).MinBy(i => Math.Abs(map.Raw.Ppm[i] - 7.15)), new PelbeTor.Core.LocalSignalAnalysis());
            windows.Add(localWindow);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // The window is first given an idle pass, then its Initialization is awaited, so
            // Result is set before the null check and the hash.
            await localWindow.Initialization;
            Expect(localWindow.Result is not null, "señal local calculada desde mapa Prime");
            SaveElement(localWindow, Path.Combine(folder, "prime-local-signal-dark.png"));
            // The result is hashed before the light and dark round trip. The hash after it must
            // match, showing that a theme change does not recompute or alter the quantitative
            // result.
            var localBeforeTheme = PrimeJson.Hash(localWindow.Result);
            PrimeTheme.Apply(false);
            SaveElement(localWindow, Path.Combine(folder, "prime-local-signal-light.png"));
            PrimeTheme.Apply(true);
            SaveElement(localWindow, Path.Combine(folder, "prime-local-signal-dark-roundtrip.png"));
            Expect(localBeforeTheme == PrimeJson.Hash(localWindow.Result), "cambio de tema conserva revisión local cuantitativa");
            var dosy = new ScientificPlot();
            dosy.Set(study, map, true);
            dosy.SelectedBand = 0;
            dosy.ActivatePeak(7.15, 0.05);
            var dosyMapBefore = PrimeJson.Hash(map);
            // The map hash and the plot's ThemeViewFingerprint are captured after the band and
            // peak are set. After the theme round trip, both must be unchanged.
            var dosyFingerprintBefore = dosy.ThemeViewFingerprint;
            var dosyWindow = new PrimeWindow { Owner = this, Title = "QA · mapa / tema", Width = 1120, Height = 760, Content = dosy };
            windows.Add(dosyWindow);
            SaveElement(dosyWindow, Path.Combine(folder, "prime-dosy-dark.png"));
            int? pickedColumn = null;
            // The handler records the column index that the plot requests from a simulated
            // double-click.
            dosy.LocalSignalRequested += i => pickedColumn = i;
            dosy.SmokeMapDoubleClick(7.15);
            // The expected column uses the same nearest-ppm search as the local window, so the
            // double-click must resolve to that bin.
            var expectedColumn = Enumerable.Range(0, map.Raw.Ppm.Length).MinBy(i => Math.Abs(map.Raw.Ppm[i] - 7.15));
            Expect(pickedColumn == expectedColumn, "doble clic 2D solicita el bin local, no una banda global");
            PrimeTheme.Apply(false);
            SaveElement(dosyWindow, Path.Combine(folder, "prime-dosy-light.png"));
            PrimeTheme.Apply(true);
            SaveElement(dosyWindow, Path.Combine(folder, "prime-dosy-dark-roundtrip.png"));
            Expect(PrimeJson.Hash(map) == dosyMapBefore && dosy.ThemeViewFingerprint == dosyFingerprintBefore,
                "alternar tema no cambia inversión, proyección, banda, marcador ni encuadre");
            // The session hash must equal the value taken on entry, so no step above may change
            // the active project.
            Expect(PrimeJson.Hash(session) == originalSession, "pruebas visuales no modifican el proyecto activo");
            // The summary is only reached when every Expect has passed. Its boolean fields are
            // written as constants.
            await PrimeJson.SaveAsync(Path.Combine(folder, "theme-ui-smoke.json"), new
            {
                passed = true,
                checks = checks.Count,
                items = checks,
                systemDarkRoundTrip = true,
                dropdownThemeSwitch = true,
                selectionAutomationAndRelease = true,
                themedScrollbarDrag = true,
                dosyReferenceThemeRoundTrip = true,
                localSignalThemeRoundTrip = true,
                boundaries = "Own offscreen WPF windows and synthetic data; native OS dialogs and all DPI combinations are not certified"
            });
        }
        finally
        {
            // Windows close in reverse order of creation.
            foreach (var window in windows.AsEnumerable().Reverse())
                window.Close();
            // The starting theme is restored even when a check has thrown.
            PrimeTheme.Apply(originalTheme);
        }
    }
    /// <summary>
    /// Walks the visual tree depth-first and lazily. A match is yielded before its own descendants,
    /// and nested matches inside a match are also returned, but the parent itself never is. Because
    /// it is lazy, a First call stops the walk at the first match.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }
    /// <summary>
    /// Brushes count as the same when both are SolidColorBrush with equal colours, even if they are
    /// different instances. A null brush or any other brush type gives false.
    /// </summary>
    static bool Same(Brush? a, Brush? b) => a is SolidColorBrush sa && b is SolidColorBrush sb && sa.Color == sb.Color;
    /// <summary>
    /// Returns the WCAG contrast ratio of the lighter relative luminance plus 0.05 over the darker
    /// plus 0.05. Black against white gives (1 + 0.05) / (0 + 0.05) = 21, and equal colours give 1.
    /// The brushes must be solid, or the cast throws.
    /// </summary>
    static double Contrast(Brush foreground, Brush background)
    {
        static double Luminance(Brush brush)
        {
            var c = ((SolidColorBrush)brush).Color;
            static double Channel(byte n)
            {
                var value = n / 255.0;
                // Each sRGB channel is linearized first. For example, byte 0 gives 0, byte 255
                // gives 1, and values at or below 0.04045 use the linear segment.
                return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
            }
            return .2126 * Channel(c.R) + .7152 * Channel(c.G) + .0722 * Channel(c.B);
        }
        var a = Luminance(foreground); var b = Luminance(background);
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }
    static System.Windows.Media.Imaging.RenderTargetBitmap RenderElement(FrameworkElement element)
    {
        element.UpdateLayout();
        // Width and height are rounded up and kept at least 1, because RenderTargetBitmap cannot
        // be created with a zero size. At 96 DPI, one pixel matches one device-independent unit.
        var image = new System.Windows.Media.Imaging.RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)), Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(element);
        return image;
    }
    static System.Windows.Media.Color PixelAt(System.Windows.Media.Imaging.BitmapSource image, int x, int y)
    {
        var bytes = new byte[4];
        // One Pbgra32 pixel is copied, with bytes in B, G, R, A order, and rebuilt as an ARGB
        // colour. The channels are premultiplied, so the result equals the drawn colour only for
        // opaque pixels.
        image.CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), bytes, 4, 0);
        return System.Windows.Media.Color.FromArgb(bytes[3], bytes[2], bytes[1], bytes[0]);
    }
    /// <summary>
    /// The element is rendered at its current layout size and written as a single-frame PNG. Any
    /// existing file at the path is overwritten.
    /// </summary>
    static void SaveElement(FrameworkElement element, string path)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(RenderElement(element)));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    /// <summary>
    /// The update dialog opens modally, and only when the window is not busy.
    /// SaveForAccessRecoveryAsync is passed to it as a callback.
    /// </summary>
    void Updates_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        if (!busy)
            new PelbeTor.DesktopUi.DesktopUpdateWindow(this, "prime", SaveForAccessRecoveryAsync).ShowDialog();
    });
    void InitializeVisualThreshold()
    {
        // The host content is cleared first, so the old editor is detached before a new one, built
        // from the current Threshold, is attached.
        ThresholdEditorHost.Content = null;
        visualThreshold = new(Threshold);
        ThresholdEditorHost.Content = visualThreshold;
    }
}
