/*
 * Event handlers and helper objects for the ramp-map average window. UI events return early when
 * the busy or refreshing flags are set, await the matching async method, and show any exception
 * message in the status bar. Gaussian refinement runs on the thread pool under a cancellation
 * token and a generation number, and its result is committed only if that run is still the current
 * one. The nested classes keep a reference back to the window and handle plot-focus layout,
 * diffusion-support editing, the add-to-report menu, and rendering the report PNGs in two
 * languages.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    private async void NewRefine(object? _, RoutedEventArgs __)
    {
        // A click while another operation is running does nothing; the refinement is not queued.
        if (busy) return;
        try { await ShowSelectedAsync(); } catch (Exception ex) { status.Text = ex.Message; }
    }
    private async void RefreshMap(object? _, RoutedEventArgs __)
    {
        // Returns while either flag is set, so the handler cannot start a second load over a
        // running operation or during a refresh.
        if (refreshing || busy) return;
        try { await ShowSelectedAsync(); } catch (Exception ex) { status.Text = ex.Message; }
    }
    private async void RepresentationChanged(object? _, SelectionChangedEventArgs __)
    {
        if (refreshing || busy) return;
        try
        {
            // Index 1 maps to "model" and 2 to "residual"; every other index, including 0 and -1
            // for no selection, falls back to "original".
            string value = representationChoice.SelectedIndex switch { 1 => "model", 2 => "residual", _ => "original" };
            await SetRepresentationAsync(value);
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private async Task RunCalculationAsync()
    {
        await CalculateAsync();
    }
    private async Task RefineGaussianFieldAsync()
    {
        if (busy) return;
        Average2D? average = Average;
        if (average is null) return;

        // Setting busy and a new token source before SetBusy lets the busy display and the
        // progress filter see this run. Incrementing generation makes any earlier run stale when
        // it later compares its epoch.
        busy = true;
        cancellation = new CancellationTokenSource();
        long epoch = ++generation;
        bool acceptingProgress = true;
        SetBusy();
        try
        {
            // Refinement needs the complete average, which is source index 0. Other sources stop
            // here before any work starts.
            if (sourceChoice.SelectedIndex != 0)
            {
                throw new InvalidOperationException(L("Muestre el promedio completo antes de continuar su revisión gaussiana.",
                    "Display the complete average before continuing its Gaussian revision."));
            }
            // Both protocol strings must match exactly. A null Field or Projection makes the
            // comparison unequal, so it is rejected too.
            if (average.Field?.Options.Protocol != "dictionary-v4-refined" || average.Projection?.Options.DecompositionProtocol != "gaussian-mixture-lobes-v1")
            {
                throw new InvalidOperationException(L("Esta acción necesita una revisión V4 conservada con sus lóbulos gaussianos. Abra explícitamente esa revisión; la vista actual no se sustituye.",
                    "This action needs a retained V4 revision and its Gaussian lobes. Explicitly open that revision; the current view is not replaced."));
            }
            CancellationToken ct = cancellation.Token;
            // Progress is created on the UI thread, so reports from the worker are posted back to
            // it. A message is dropped once this run has ended, the window is closing, a newer run
            // has started or cancellation was requested.
            Progress<string> progress = new(message =>
            {
                if (acceptingProgress && busy && !closing && epoch == generation && !ct.IsCancellationRequested) status.Text = message;
            });
            // The protocol and the two view settings below are read into locals on the UI thread,
            // so the background tasks use the values from the moment the run began.
            string requestedProtocol = selectedPeakFieldProtocol;
            ScientificGaussianRefinementResult result = await Task.Run(() =>
            {
                ScientificGaussianRefinementRecipe recipe = ScientificGaussianRefinement.CreatePeakRecipe(average, requestedProtocol);
                return ScientificGaussianRefinement.RefinePeak(average, recipe, progress, ct);
            }, ct);
            bool frame = FitViewToSignal;
            double threshold = VisualThreshold;
            // The plot is prepared off the UI thread in the "model" representation, because the
            // committed state below switches the view to that representation.
            RampMapAveragePlot.Prepared prepared = await Task.Run(() => RampMapAveragePlot.Prepare(result.Average, "model", ct, frame, null, threshold), ct);
            ct.ThrowIfCancellationRequested();
            // After the awaits, a cancelled, closing or superseded run throws cancellation, so the
            // window state is left as it was and the cancelled message is shown.
            if (closing || epoch != generation) throw new OperationCanceledException(ct);

            Average = result.Average;
            representation = "model";
            RefreshChoices(-1);
            Plot.SetPrepared(prepared);
            RefreshSpectrumChoices();
            RefreshSummary();
            // Either audit can report adoption. A missing field or audit counts as not adopted.
            bool adopted = result.Average.Field?.PeakRefinementAudit?.CandidateAdopted == true
                || result.Average.Field?.ResidualRefinementAudit?.CandidateAdopted == true;
            status.Text = (adopted
                    ? L("Nuevo campo adoptado numéricamente; revise todavía morfología y límites. No es aceptación experimental. ",
                        "New field adopted numerically; still review morphology and limitations. Not experimental acceptance. ")
                    : L("Candidato no adoptado: esta nueva revisión de intento conserva los parámetros V4 anteriores. Consulte el motivo en los diagnósticos. ",
                        "Candidate not adopted: this new attempt revision retains the previous V4 parameters. Consult the diagnostic reason. "))
                + L("Mapas, promedio y factores conservados; guarde o añada explícitamente esta revisión al informe.",
                    "Maps, mean and factors retained; explicitly save or add this revision to the report.");
        }
        catch (OperationCanceledException)
        {
            status.Text = L("Control del residuo cancelado; revisión anterior completa conservada.", "Residual control cancelled; previous complete revision retained.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            // Clearing acceptingProgress first means progress posts still queued after the run
            // cannot overwrite the final status text.
            acceptingProgress = false;
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            SetBusy();
        }
    }

    /// <summary>
    /// Holds the controls that plot-focus mode hides or shows. Each handler reads and writes the
    /// window's plotFocused flag through the window reference.
    /// </summary>
    private sealed class PlotFocusLayout
    {
        public RampMapAverageWindow window = null!;
        public DosyOptions? initialSolver;
        public ColumnDefinition sidebarColumn = null!;
        public Grid body = null!;
        public WrapPanel spectrumControls = null!;
        public ScrollViewer leftScroll = null!;
        public StackPanel spectrumPanel = null!;
        public DockPanel algorithmPanel = null!;

        public void UpdateSidebarWidth()
        {
            // Focus mode collapses the sidebar to 0. Otherwise a window 1300 wide gets 300, one of
            // 1450 or more gets 342, and one below 1200 gets 280. Column 1 is a 14-wide gap that
            // is removed in focus mode as well.
            sidebarColumn.Width = new GridLength(window.plotFocused ? 0 : window.ActualWidth >= 1450 ? 342 : window.ActualWidth >= 1200 ? 300 : 280);
            body.ColumnDefinitions[1].Width = new GridLength(window.plotFocused ? 0 : 14);
        }
        public void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateSidebarWidth();
        public void AddSpectrumChoice(ComboBox choice, TextBlock label, string name, double width)
        {
            choice.Name = name;
            // The name is registered in the window's WPF namescope, so each name passed here must
            // be unique there, or RegisterName throws.
            window.RegisterName(name, choice);
            choice.Width = width;
            choice.VerticalAlignment = VerticalAlignment.Center;
            choice.Margin = new Thickness(0, 5, 0, 0);
            label.FontSize = 13;
            label.FontWeight = FontWeights.SemiBold;
            label.TextWrapping = TextWrapping.Wrap;
            StackPanel group = new() { Margin = new Thickness(0, 0, 12, 8) };
            group.Children.Add(label);
            group.Children.Add(choice);
            spectrumControls.Children.Add(group);
        }
        public void SetPlotFocused(bool active)
        {
            window.plotFocused = active;
            Visibility visibility = active ? Visibility.Collapsed : Visibility.Visible;
            window.Plot.MinHeight = active ? 475 : 600;
            leftScroll.Visibility = window.explanation.Visibility = window.modelTools.Visibility = spectrumPanel.Visibility = visibility;
            window.calculate.Visibility = window.fit.Visibility = window.save.Visibility = window.open.Visibility = visibility;
            // The algorithm panel appears only outside focus mode and only when an initial solver
            // exists.
            algorithmPanel.Visibility = !active && initialSolver is not null ? Visibility.Visible : Visibility.Collapsed;
            UpdateSidebarWidth();
            window.RefreshReadingLabels();
        }
        public void OnFocusToggle(object sender, RoutedEventArgs e) => SetPlotFocused(!window.plotFocused);
        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled only in focus mode. It leaves focus mode, returns keyboard focus
            // to the toggle and marks the key handled so nothing else reacts to it.
            if (window.plotFocused && e.Key == Key.Escape)
            {
                SetPlotFocused(false);
                window.focusPlot.Focus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Reacts to edits of the manual diffusion-support fields and applies automatic or manual
    /// support through the window.
    /// </summary>
    private sealed class DiffusionSupportEditor
    {
        public RampMapAverageWindow window = null!;
        public WrapPanel row = null!;

        public void AddField(string label, TextBox text)
        {
            row.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 3, 0, 7) });
            row.Children.Add(text);
        }
        public void OnSupportTextChanged(object sender, TextChangedEventArgs e)
        {
            if (window.refreshingD || window.busy || window.initialSolver is null) return;
            DosyOptions options = window.SelectedSolverOptions;
            // Each field is compared as text with the current options formatted the same way.
            // Typing "1e-9" where the options format as "1E-09" marks the draft dirty even though
            // the value is equal.
            window.supportDraftDirty = window.manualDMin.Text != options.MinimumD.ToString("G8", UiText.Culture)
                || window.manualDMax.Text != options.MaximumD.ToString("G8", UiText.Culture)
                || window.manualDBins.Text != options.Bins.ToString(CultureInfo.InvariantCulture);
            if (window.supportDraftDirty)
            {
                // A dirty draft clears the reviewed check and the initial status, so the support
                // must be reviewed again.
                window.reviewed.IsChecked = false;
                window.initialStatus = false;
            }
            window.SetBusy();
        }
        public void OnDiscard(object sender, RoutedEventArgs e) => window.DiscardPendingDiffusionSupportEdits();
        public void OnAutomaticToggled(object sender, RoutedEventArgs e) => ApplyAutomaticSupport();
        public void ApplyAutomaticSupport()
        {
            if (window.refreshingD) return;
            try
            {
                // The property setter can throw. The catch shows the message and refreshes the
                // controls so they match the support that is actually in use.
                window.UseAutomaticDiffusionSupport = window.automaticD.IsChecked == true;
            }
            catch (Exception ex)
            {
                window.status.Text = ex.Message;
                window.RefreshDiffusionSupportControls();
            }
        }
        public void OnApplyManual(object sender, RoutedEventArgs e)
        {
            try
            {
                // NumberStyles.None rejects signs, whitespace and group separators. For example,
                // "-5", " 5" and "1,000" all fail, while "005" and "0" parse.
                if (!int.TryParse(window.manualDBins.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int bins))
                {
                    throw new ArgumentException(L("Número de nodos no válido.", "Invalid node count."));
                }
                window.SetManualDiffusionSupport(DoubleText(window.manualDMin.Text), DoubleText(window.manualDMax.Text), bins);
            }
            catch (Exception ex) { window.status.Text = ex.Message; }
        }
    }

    /// <summary>
    /// Builds the add-to-report context menu for one specific average instance.
    /// </summary>
    private sealed class AddReportMenu
    {
        public RampMapAverageWindow window = null!;
        public Average2D selected = null!;
        public ContextMenu menu = null!;

        public void Add(string text, Func<Task> action)
        {
            MenuItem item = new() { Header = text };
            item.Click += async (_, _) =>
            {
                try
                {
                    // Conditions are checked at click time. If the window is busy, another source
                    // is shown, or the average was replaced since the menu was built, the click
                    // silently does nothing.
                    if (!window.busy && window.sourceChoice.SelectedIndex == 0 && ReferenceEquals(window.Average, selected))
                    {
                        await action();
                    }
                }
                catch (Exception ex) { window.status.Text = ex.Message; }
            };
            menu.Items.Add(item);
        }
        public void OnClosed(object sender, RoutedEventArgs e)
        {
            // The button's menu is cleared only if it is still this menu, so closing an old menu
            // cannot remove a newer one.
            if (ReferenceEquals(window.addReport.ContextMenu, menu)) window.addReport.ContextMenu = null;
        }
    }

    /// <summary>
    /// Renders the report plot as PNG bytes in Spanish and then English, and hands both arrays to
    /// the waiting side through the completion source.
    /// </summary>
    private sealed class BilingualReportRenderer
    {
        public CancellationToken ct;
        public ReportMapAverageView view = null!;
        public RampMapAveragePlot.Prepared prepared;
        public int count;
        public TaskCompletionSource<(byte[], byte[])> completion = null!;

        public void Run()
        {
            try
            {
                byte[] spanish = Render("es");
                byte[] english = Render("en");
                // The TrySet calls never throw if the completion source was already completed, so
                // the first outcome wins.
                completion.TrySetResult((spanish, english));
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled(ct);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                // Shuts down the current thread's dispatcher whatever the outcome, which ends a
                // Dispatcher.Run loop on that thread.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        }
        public byte[] Render(string language)
        {
            ct.ThrowIfCancellationRequested();
            // A new plot is created for each language and is never placed in a window. Measure,
            // Arrange and UpdateLayout must run before rendering, or the plot has no layout size
            // to draw into.
            RampMapAveragePlot plot = new()
            {
                Width = view.LogicalWidth,
                Height = view.LogicalHeight,
                CapturedLanguage = language,
                TopPanelMode = view.TopPanelMode,
                SpectrumSelectionKey = view.SpectrumSelectionKey,
                SpectrumGain = view.SpectrumGain
            };
            foreach (KeyValuePair<string, string> color in view.Colors)
            {
                // An unparsable color string throws here and reaches the completion source as an
                // exception.
                plot.Resources[color.Key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color.Value));
            }
            // The with expression copies the prepared data with only the label changed. A count of
            // 5 gives "Average of 5 ramps · equal weights" in English.
            plot.SetPrepared(prepared with { Label = language == "es" ? $"Promedio de {count} rampas · pesos iguales" : $"Average of {count} ramps · equal weights" });
            plot.Measure(new Size(view.LogicalWidth, view.LogicalHeight));
            plot.Arrange(new Rect(0, 0, view.LogicalWidth, view.LogicalHeight));
            plot.UpdateLayout();
            // The export width is fixed at 4800 pixels at 300 dpi, whatever the logical size of
            // the view.
            BitmapSource bitmap = PngPlotExporter.Render(plot, new PngExportOptions { PixelWidth = 4800, Dpi = 300 }, plot.DrawDetachedReport, ct);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using MemoryStream stream = new();
            encoder.Save(stream);
            // Cancellation is checked again after the slow encode, so a cancelled render never
            // returns bytes.
            ct.ThrowIfCancellationRequested();
            return stream.ToArray();
        }
    }
}
