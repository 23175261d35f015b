/*
 * Runs a scripted pass through the main window's UI without showing it on screen, saving PNG
 * captures and JSON summaries into a folder. SmokeAsync opens the window offscreen and loads demo
 * data. It then moves through analysis steps, secondary windows, theme and focus toggles, and
 * report export, throwing when a check fails. Command-line flags end the run after a chosen stage,
 * so every earlier stage still runs. CaptureWindow renders any window to a PNG and rejects
 * captures with fewer than 16 distinct colors; under --logic-only it checks layout sizes and
 * writes a layout JSON instead.
 */
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.Prime.LocalAI;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Success ends with Shutdown(0); an exception thrown inside the try block is written to
    /// ui-error.txt and ends with Shutdown(1). State built by one stage, such as
    /// session.AlignmentAudit, the fitted peak and the map, is read by later stages, so the steps
    /// cannot be reordered freely.
    /// </summary>
    public async Task SmokeAsync(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Placing the window at -10000 with no taskbar entry or activation lets WPF lay it out
            // and render it while nothing appears on the user's screen.
            ShowInTaskbar = false; ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual; Left = -10000; Top = -10000;
            Width = 1440; Height = 920;
            Show();
            LoadDemo();
            // Awaiting an empty callback at ApplicationIdle priority lets the queued layout and
            // render work from Show and LoadDemo finish before anything is measured.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            UpdateLayout();
            // The flags are tested in this order, and the first one present returns, so passing
            // several flags runs only the earliest matching branch.
            if (Environment.GetCommandLineArgs().Contains("--automatic-support-only"))
            {
                var jsonText = new Dictionary<string, string[]>();
                // The editor check runs once per language after switching the UI language, and its
                // strings are stored under that language code in the saved JSON.
                foreach (var smokeLanguage in new[] { "es", "en" })
                {
                    DesktopUiLocalization.SetLanguage(smokeLanguage, false);
                    jsonText[smokeLanguage] = CheckAutomaticSupportEditor();
                }
                await PrimeJson.SaveAsync(Path.Combine(folder, "automatic-support-ui.json"), new { passed = true, languages = jsonText, scope = "Empty/synthetic native editor only; no map inversion, stored result or experimental validation" });
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--english-advanced-only"))
            {
                await SmokeAdvancedEnglishAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--website-real"))
            {
                await CaptureWebsiteRealAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--projection-real"))
            {
                await CaptureProjectionRealAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--distribution-markers-only"))
            {
                await SmokeDistributionMarkersAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--help-weighings-only"))
            {
                await SmokeHelpWeighingsAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--log-fit-only"))
            {
                await SmokeLogFitAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            // The spectrum capture comes before the --render-only and --theme-only exits, so those
            // runs still produce prime-spectrum.png.
            Capture(Path.Combine(folder, "prime-spectrum.png"));
            if (Environment.GetCommandLineArgs().Contains("--render-only"))
            {
                Application.Current.Shutdown(0);
                return;
            }
            if (Environment.GetCommandLineArgs().Contains("--theme-only"))
            {
                await SmokeThemeAsync(folder);
                Application.Current.Shutdown(0);
                return;
            }
            // Peak review runs on every path that reaches this point, including the
            // --peak-review-only exit just below.
            await SmokePeakReviewAsync(folder);
            if (Environment.GetCommandLineArgs().Contains("--peak-review-only"))
            {
                Application.Current.Shutdown(0);
                return;
            }
            await EnsureAlignmentAuditAsync(CancellationToken.None, Progress, false);
            await EnsureReferenceDiscoveryAsync(CancellationToken.None, Progress);
            // Both discovery steps must leave a "Sonda:" entry in the context facts and at least
            // one reference candidate, or the run fails here.
            if (!CurrentContext().NumericalFacts.Contains("Sonda:") || referenceCandidates.Length == 0)
                throw new InvalidOperationException("Falta descubrimiento automático de medio/patrones en Ralvino.");
            // The preparation window is opened offscreen like the main window, and its review
            // callback saves each capture under the name the window supplies.
            var replayPreparation = new PreparationWindow(this, Study, session.Options, session.Instrument, 0)
            { ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000 };
            replayPreparation.Show();
            await replayPreparation.SmokeReviewAsync((window, name) =>
                CaptureWindow(window, Path.Combine(folder, name)));
            replayPreparation.Close();
            // This summary is saved before the --viscosity-review-only exit, so that run still
            // produces it.
            await PrimeJson.SaveAsync(Path.Combine(folder, "reference-temperature-ui.json"), new { passed = true, preparation = true, reference = true, temperature = true, viscosity = true, rendered = true, scope = "Synthetic WPF interaction and rendering, not experimental validation" });
            if (Environment.GetCommandLineArgs().Contains("--viscosity-review-only"))
            {
                Application.Current.Shutdown(0);
                return;
            }
            if (session.AlignmentAudit is null)
                throw new InvalidOperationException("Falta revisión automática de desalineamiento.");
            var alignmentReview = new AlignmentWindow(this, Study, session.AlignmentAudit);
            await alignmentReview.VerifyInteractionAsync();
            CaptureWindow(alignmentReview, Path.Combine(folder, "prime-alignment.png"));
            // This compact 940x780 copy is never shown here; CaptureWindow sees it is not visible,
            // shows it offscreen and closes it after capturing.
            CaptureWindow(new AlignmentWindow(this, Study, session.AlignmentAudit)
            { Width = 940, Height = 780 }, Path.Combine(folder, "prime-alignment-compact.png"));
            if (Environment.GetCommandLineArgs().Contains("--alignment-review-only"))
            {
                await PrimeJson.SaveAsync(Path.Combine(folder, "alignment-ui-smoke.json"), new { passed = true, alignment = true, compact = true, preparation = true, rendered = true,
                    scope = "Alignment and preparation windows only; full UI regression recorded separately" });
                Application.Current.Shutdown(0);
                return;
            }
            if (!CurrentContext().NumericalFacts.Contains("Desalineamiento"))
                throw new InvalidOperationException("Ralvino perdió el diagnóstico de alineamiento.");
            // Switching to technique index 1 must drop the alignment audit, so a diagnosis from
            // one modality never carries over to another.
            Technique.SelectedIndex = 1;
            if (session.AlignmentAudit is not null)
                throw new InvalidOperationException("Se conservó un diagnóstico de alineamiento de otra modalidad.");
            session.Validate();
            Technique.SelectedIndex = 0;
            // Returning to index 0 leaves the audit empty, so it is computed again before the map
            // steps that follow.
            await EnsureAlignmentAuditAsync(CancellationToken.None, Progress, false);
            var track = Signals.Track(Study, 7.15, 0.15, 0.08);
            // The study is realigned only when every tracked point has a shift; a single missing
            // shift leaves it as it is.
            if (track.All(t => t.ShiftPpm.HasValue)) SetStudy(Signals.Align(Study, track));
            var options = new PrimeMapOptions();
            // These settings cap the solver at 30 iterations with one start and a fixed rank of 2,
            // with automatic rank and penalty turned off.
            options.Solver.MaxIterations = 30; options.Solver.Starts = 1; options.Solver.Rank = 2;
            options.Solver.MfAutoRank = false; options.Solver.MfAutoPenalty = false;
            options.Solver.SupportMaxEvaluations = 100;
            options.Field.MaximumComponents = 8; options.Projection.MaximumComponents = 3;
            // The map is calculated on a thread-pool thread, so the dispatcher keeps pumping
            // meanwhile; ShowMap then runs back on the UI thread after the await.
            var map = await Task.Run(() => MapPipeline.Calculate(Study, options, new Progress<string>(), CancellationToken.None));
            ShowMap(map, options);
            UpdateLayout();
            Capture(Path.Combine(folder, "prime-dosy.png"));
            if (!Environment.GetCommandLineArgs().Contains("--logic-only")) Plot.ExportPng(Path.Combine(folder, "map.png"));
            // Full range and fit-to-signals change only the view, so the active representation
            // must be the same afterwards.
            var activeBeforeZoom = Plot.ActiveRepresentation; Plot.FullRange(); Plot.FitSignals();
            if (Plot.ActiveRepresentation != activeBeforeZoom) throw new InvalidOperationException("Vista cambió representación");
            Width = 1180; Height = 780;
            Capture(Path.Combine(folder, "prime-compact.png"));
            // Each toggle is clicked twice, once to capture the changed state and once to restore
            // it, so later captures use the normal theme and layout.
            Theme_Click(this, new RoutedEventArgs());
            Capture(Path.Combine(folder, "prime-dark.png"));
            Theme_Click(this, new RoutedEventArgs());
            Width = 1440; Height = 920;
            Focus_Click(this, new RoutedEventArgs());
            Capture(Path.Combine(folder, "prime-focus.png"));
            Focus_Click(this, new RoutedEventArgs());
            var distribution = await Task.Run(() => DistributionAnalysis.Calculate(Study, 7.15, 0.08,
                DistributionAnalysis.Defaults(), new CalibrationSettings(), new MassSettings()));
            session.Distributions.Add(distribution);
            session.Peak = Signals.Fit(Study, 7.15, 0.08, new CalibrationSettings());
            session.Peaks.Add(session.Peak);
            CaptureWindow(AnalysisWindows.Distribution(this, distribution, session.Distributions), Path.Combine(folder, "prime-distribution.png"));
            var components = await Task.Run(() => RegionComponents.Calculate(distribution, 6, CancellationToken.None, "valley-basin-native-v2-censored"));
            distribution.Components = components;
            CaptureWindow(WorkflowWindows.Components(this, distribution), Path.Combine(folder, "prime-components.png"));
            CaptureWindow(WorkflowWindows.Spectra(this, Study, 7.15, 0.08), Path.Combine(folder, "prime-spectra-review.png"));
            CaptureWindow(WorkflowWindows.References(this, Study, options.Calibration, 0.08), Path.Combine(folder, "prime-reference-manager.png"));
            CaptureWindow(WorkflowWindows.Exclusions(this, Study, Array.Empty<DosyExclusion>(), 7.15, 0.08), Path.Combine(folder, "prime-exclusions.png"));
            var instrumentWindow = new InstrumentWindow(this, Study, session.Instrument, 7.15);
            instrumentWindow.CheckModes();
            CaptureWindow(instrumentWindow, Path.Combine(folder, "prime-instrument.png"));
            CaptureWindow(StudioWindows.Examples(this), Path.Combine(folder, "prime-examples.png"));
            StudioWindows.Corrections(this, Study, session.Options.Calibration, selected,
                window => CaptureWindow(window, Path.Combine(folder, "prime-corrections.png")));
            // Turning internal references on and then choosing no-reference mode must switch them
            // off again without touching the stored map, which the hash comparison confirms.
            var beforeNoReference = PrimeJson.Hash(session.Map);
            session.Options.Calibration.UseInternalReferences = true;
            NoReference_Click(this, new RoutedEventArgs());
            if (session.Options.Calibration.UseInternalReferences || beforeNoReference != PrimeJson.Hash(session.Map)) throw new InvalidOperationException("Modo sin referencia cambió el resultado previo.");
            // Raising MaxIterations makes the session options differ from the map's options, so
            // the restore can be checked: afterwards both hashes must match and the map must be
            // unchanged.
            session.Options.Solver.MaxIterations++;
            RestoreMapOptions_Click(this, new RoutedEventArgs());
            if (PrimeJson.Hash(session.Options) != PrimeJson.Hash(map.Options) || beforeNoReference != PrimeJson.Hash(session.Map)) throw new InvalidOperationException("Recuperación de parámetros no conserva el mapa.");
            CaptureWindow(AnalysisWindows.Table(this, "Calidad", PrimeQuality.Inspect(session), "Controles de la adquisición y de los resultados"), Path.Combine(folder, "prime-quality.png"));
            SelectPpm(7.15); Inspector.SelectedIndex = 1;
            Capture(Path.Combine(folder, "prime-ralvino.png"));
            Inspector.SelectedIndex = 0;
            CaptureWindow(StudioWindows.Ralvino(this, new[] { CurrentContext() }, CurrentContext().Fingerprint),
                Path.Combine(folder, "prime-ralvino-cards.png"));
            // Hovering the peak at 7.15 ppm must fill the contextual card; it is closed again so
            // it does not cover later captures.
            HoverPeakCard(new PlotPeakTarget(7.15, -1, null));
            if (peakTip?.Content is null) throw new InvalidOperationException("Falta tarjeta contextual del pico.");
            ClosePeakCard();
            foreach (var example in ResearchLibrary.Examples)
            {
                var release = Path.Combine(AppContext.BaseDirectory, "Examples");
                // Examples marked local-only are checked only when their archive exists under
                // Examples; all others must verify. Each one needs at least 10 files and a readme
                // of at least 30 characters.
                if (!example.LocalOnly || File.Exists(Path.Combine(release, example.RelativeArchive)))
                { var ex = ResearchLibrary.VerifyArchive(release, example); if (ResearchLibrary.Files(ex).Length < 10 || ResearchLibrary.ReadText(ex, example.ReadmeEntry).Length < 30) throw new InvalidOperationException("Paquete de ejemplo incompleto."); }
            }
            // The synthetic reference expects a D 10% above the one measured at 0.08 ppm; for
            // example, a measured 5.0e-10 gives an expected 5.5e-10. Equal viscosities at
            // acquisition and target keep viscosity from scaling the result.
            var glucoseFit = Signals.Fit(Study, 0.08, 0.06, new CalibrationSettings());
            var referenceOptions = PrimeJson.Clone(options);
            referenceOptions.Calibration = new CalibrationSettings
            {
                UseInternalReferences = true,
                References = { new ReferenceRegion { Name = "Patrón sintético", Ppm = 0.08,
                    HalfWidthPpm = 0.06, ExpectedDAtAcquisition = glucoseFit.MeasuredD * 1.10,
                    Reviewed = true, Evidence = "Referencia sintética de prueba, no experimental" } },
                ViscosityReviewed = true, ViscosityEvidence = "Viscosidad sintética para prueba de interfaz",
                ViscosityAtAcquisitionPas = 0.001, ViscosityAtTargetPas = 0.001
            };
            var reference = await Task.Run(() => MapPipeline.Calculate(Study, referenceOptions));
            reference.RebuildView(Study, new MassSettings { Model = "ps", ApplicabilityReviewed = true, Evidence = "Conversión sintética para QA de interfaz" }, true);
            ShowMap(reference, reference.Options);
            Capture(Path.Combine(folder, "prime-zentetix-reference.png"));
            // The original map is shown again, so the final capture and map.png show the map and
            // not the reference view.
            ShowMap(map, options);
            Capture(Path.Combine(folder, "prime-final.png"));
            if (!Environment.GetCommandLineArgs().Contains("--logic-only")) Plot.ExportPng(Path.Combine(folder, "map.png"));
            await SmokeThemeAsync(folder);
            await PrimeReports.ExportAsync(session, folder, CancellationToken.None);
            // The summary records the solver status and residual of the first map and the window
            // size restored to 1440x920.
            await PrimeJson.SaveAsync(Path.Combine(folder, "ui-smoke.json"),
                new { passed = true, bitmap = !Environment.GetCommandLineArgs().Contains("--logic-only"), interactive = true,
                 solverStatus = map.Raw.SolverStatus, relativeResidual = map.Raw.RelativeResidual, size = new[] { Width, Height } });
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "ui-error.txt"), ex.ToString());
            Application.Current.Shutdown(1);
        }
    }
    /// <summary>
    /// Captures the main window; it is already visible, so CaptureWindow leaves it open.
    /// </summary>
    private void Capture(string path) => CaptureWindow(this, path);
    private static void CaptureWindow(Window window, string path)
    {
        // Walks the whole visual tree, so any CurvePlot narrower than 100 or shorter than 80 fails
        // the capture, however deeply it is nested.
        void CheckPlots(DependencyObject node)
        {
            if (node is CurvePlot p && (p.ActualWidth < 100 || p.ActualHeight < 80))
                throw new InvalidOperationException("Gráfica de revisión sin espacio suficiente.");
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                CheckPlots(VisualTreeHelper.GetChild(node, i));
        }
        // Logic-only mode measures and arranges the content at the window's size without
        // rendering. It requires at least 500x300 and three visual nodes and writes the sizes to
        // path plus ".layout.json".
        if (Environment.GetCommandLineArgs().Contains("--logic-only"))
        {
            var content = (FrameworkElement)((ContentControl)window).Content;
            content.Measure(new(window.Width, window.Height)); content.Arrange(new(0, 0, window.Width, window.Height)); content.UpdateLayout();
            if (content.ActualWidth < 500 || content.ActualHeight < 300 || VisualNodes(content) < 3) throw new InvalidOperationException($"Árbol visual incompleto: {content.ActualWidth}x{content.ActualHeight}; {VisualNodes(content)} nodos.");
            CheckPlots(content);
            File.WriteAllText(path + ".layout.json", JsonSerializer.Serialize(new { prepared = true, bitmap = false, width = content.ActualWidth, height = content.ActualHeight, nodes = VisualNodes(content) }, PrimeJson.Options));
            return;
        }
        // Only windows that were hidden when passed in are shown offscreen here and closed in
        // finally; a window already open stays open.
        var close = !window.IsVisible;
        if (close)
        {
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -10000;
            window.Top = -10000;
            window.Show();
        }
        try
        {
            // Pushing a nested dispatcher frame keeps the UI thread processing messages for about
            // 220 ms; the timer tick ends the frame, and the method then continues synchronously.
            var frame = new DispatcherFrame();
            var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            settle.Tick += (_, _) => { settle.Stop(); frame.Continue = false; };
            settle.Start();
            Dispatcher.PushFrame(frame);
            var content = (FrameworkElement)((ContentControl)window).Content;
            content.Measure(new(window.Width, window.Height));
            content.Arrange(new(0, 0, window.Width, window.Height));
            content.UpdateLayout();
            // At 96 DPI one device-independent unit maps to one pixel. The int cast drops
            // fractions of the width and height, and the pixel buffer below is sized with the same
            // values.
            var target = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var cx = visual.RenderOpen())
            {
                // The window background, or white when there is none, is drawn first so
                // transparent areas of the content do not stay empty. The content is then drawn
                // over it through a VisualBrush placed at its margin offset.
                cx.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(0, 0, window.Width, window.Height));
                cx.DrawRectangle(new VisualBrush(content) { Stretch = Stretch.Fill }, null,
                    new Rect(content.Margin.Left, content.Margin.Top, content.ActualWidth, content.ActualHeight));
            }
            target.Render(visual);
            target.Freeze();
            var pixels = new byte[(int)window.Width * (int)window.Height * 4];
            target.CopyPixels(pixels, (int)window.Width * 4, 0);
            // In Pbgra32 each pixel is stored as B, G, R, A bytes. Pixels with zero alpha are
            // skipped, and the rest are packed into a 24-bit color. Take(16) stops the scan once
            // 16 distinct colors are found.
            var colors = Enumerable.Range(0, pixels.Length / 4)
                .Where(i => pixels[i * 4 + 3] > 0)
                .Select(i => pixels[i * 4] | (pixels[i * 4 + 1] << 8) | (pixels[i * 4 + 2] << 16))
                .Distinct().Take(16).Count();
            // A capture of a plain background with a few grey lines reaches only a handful of
            // colors and fails; the PNG below is written only after this check passes.
            if (colors < 16) throw new InvalidOperationException($"Captura vacía o plana: {colors} colores; visible={content.IsVisible}; tamaño={content.ActualWidth}x{content.ActualHeight}. El fondo por sí solo no acredita la interfaz.");
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target));
            using var output = File.Create(path); encoder.Save(output);
        }
        catch (Exception exception)
        {
            // On any failure, including the color check, a 32x32 opaque red square is rendered as
            // a control. In Pbgra32 each pixel has nonzero R and A bytes, so a working renderer
            // reports 2048 nonzero bytes, while 0 means rendering itself produced nothing.
            var probeVisual = new DrawingVisual();
            using (var cx = probeVisual.RenderOpen()) cx.DrawRectangle(Brushes.Red, null, new(0, 0, 32, 32));
            var probe = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            probe.Render(probeVisual);
            var probePixels = new byte[32 * 32 * 4];
            probe.CopyPixels(probePixels, 128, 0);
            throw new InvalidOperationException(exception.Message + $" Probe de renderizado nativo (rectángulo rojo), bytes no nulos=" + probePixels.Count(b => b != 0), exception);
        }
        finally { if (close) window.Close(); }
    }
}
