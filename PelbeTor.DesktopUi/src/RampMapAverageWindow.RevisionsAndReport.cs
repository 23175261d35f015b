using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    public async Task RefineLateralAsync()
    {
        if (busy || Average is not { } average)
        {
            return;
        }

        busy = true;
        cancellation = new CancellationTokenSource();
        // Each operation takes a new epoch; the value is compared again after every await to
        // detect a superseded run.
        long epoch = ++generation;
        bool acceptingProgress = true;
        SetBusy();
        try
        {
            // The check runs inside try so the message reaches the status line and the finally
            // block resets busy.
            if (sourceChoice.SelectedIndex != 0)
            {
                throw new InvalidOperationException(L(
                    "Muestre el promedio completo antes de revisar su proyección.",
                    "Display the complete average before continuing its projection."));
            }

            var ct = cancellation.Token;
            var progress = new Progress<string>(message =>
            {
                // Progress callbacks post to the UI context and can arrive after the run ends or
                // after a newer run starts. The flag, the busy state, the epoch and the token
                // together drop those late messages.
                if (acceptingProgress && busy && !closing && epoch == generation && !ct.IsCancellationRequested)
                {
                    status.Text = message;
                }
            });
            ScientificLateralRefinementResult result = await Task.Run(() =>
            {
                ScientificLateralRefinementRecipe recipe = ScientificLateralRefinement.CreateRecipe(average);
                return ScientificLateralRefinement.Refine(average, recipe, progress, ct);
            }, ct);
            // FitViewToSignal and VisualThreshold are read on the UI thread and passed as copies,
            // because the background Prepare must not touch UI properties.
            bool frame = FitViewToSignal;
            double threshold = VisualThreshold;
            var prepared = await Task.Run(() => RampMapAveragePlot.Prepare(
                result.Average, "model", ct, frame, visualThreshold: threshold), ct);
            // This check comes after both awaits, so a cancel that lands after Prepare finishes
            // still discards the result before any state is changed.
            ct.ThrowIfCancellationRequested();
            // Another operation or the window closing can bump generation while this run awaits. A
            // stale result is then treated as a cancellation, so it never replaces the newer
            // Average or plot.
            if (closing || epoch != generation)
            {
                throw new OperationCanceledException(ct);
            }

            // Average, the representation and the plot are replaced together only after every step
            // succeeds. Any earlier throw leaves the previous revision shown in full.
            Average = result.Average;
            representation = "model";
            RefreshChoices(-1);
            Plot.SetPrepared(prepared);
            RefreshSpectrumChoices();
            RefreshSummary();
            status.Text = (result.Audit.CandidateAdopted
                ? L("Proyección adoptada por menor error numérico; revise los criterios y la censura que siguen pendientes. ",
                    "Projection adopted for lower numerical error; review criteria and censoring that remain pending. ")
                : L("El candidato no mejora el error: la revisión conserva la proyección anterior y registra el intento. ",
                    "The candidate does not improve the error: this revision retains the previous projection and records the attempt. "))
                + L("Campo 2D, mapas, promedio y factores intactos. Guarde o añada explícitamente esta revisión al informe.",
                    "2D field, maps, mean and factors unchanged. Explicitly save or add this revision to the report.");
        }
        catch (OperationCanceledException)
        {
            status.Text = L(
                "Continuación lateral cancelada; revisión completa anterior conservada.",
                "Side continuation cancelled; previous complete revision retained.");
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
        finally
        {
            // Late progress messages are turned off before busy is cleared, so nothing queued can
            // overwrite the final status text.
            acceptingProgress = false;
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            SetBusy();
        }
    }

    public async Task ReviewSupportAsync()
    {
        if (busy || Average is not { } average)
        {
            return;
        }

        busy = true;
        cancellation = new CancellationTokenSource();
        long epoch = ++generation;
        SetBusy();
        try
        {
            if (sourceChoice.SelectedIndex != 0)
            {
                throw new InvalidOperationException(L(
                    "Muestre el promedio completo antes de revisar su soporte.",
                    "Display the complete average before reviewing its support."));
            }

            var ct = cancellation.Token;
            GaussianFieldSupportReviewResult result = await Task.Run(
                () => GaussianFieldSupportDiagnostics.CreateReview(average, ct), ct);
            bool frame = FitViewToSignal;
            double threshold = VisualThreshold;
            // The current representation is kept here, unlike the lateral and observed paths,
            // which switch to "model"; the support review leaves the projection as it is.
            string currentRepresentation = representation;
            var prepared = await Task.Run(() => RampMapAveragePlot.Prepare(
                result.Average, currentRepresentation, ct, frame, visualThreshold: threshold), ct);
            ct.ThrowIfCancellationRequested();
            if (closing || epoch != generation)
            {
                throw new OperationCanceledException(ct);
            }

            Average = result.Average;
            RefreshChoices(-1);
            Plot.SetPrepared(prepared);
            RefreshSpectrumChoices();
            RefreshSummary();
            status.Text = L(
                "Revisión de soporte preparada. Datos, campo y proyección idénticos; consulte la señal observada sin cobertura en Diagnósticos y límites. No se ha ajustado ni aceptado el modelo. Guarde o añada esta revisión al informe.",
                "Support review ready. Data, field and projection are identical; inspect uncovered observed signal under Scientific diagnostics and limits. No model was fitted or accepted. Save or add this revision to the report.");
        }
        catch (OperationCanceledException)
        {
            status.Text = L(
                "Revisión de soporte cancelada; vista completa anterior conservada.",
                "Support review cancelled; previous complete view retained.");
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
        finally
        {
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            SetBusy();
        }
    }

    private void RefreshObservedSupportLanguage()
    {
        adaptObservedLateral.Content = L("Adaptar lateral observado · nueva revisión", "Adapt observed side projection · new revision");
        adaptObservedLateral.ToolTip = L(
            "Conserva los lóbulos cerrados. Sólo añade una contribución censurada donde ambos perfiles observados justifican un descenso de borde. Centro y anchura unilateral se fijan por los datos; no se completa una cola exterior ni se identifica una especie. Conserva el criterio lateral del 3 % y todos los controles.",
            "Retains the closed lobes. Adds a censored contribution only where both observed profiles support an edge decline. Its endpoint and one-sided width are fixed from the data; no exterior tail or species is inferred. Retains the 3% lateral target and all controls.");
        correctObservedSupport.Content = L("Corregir soporte observado · nueva revisión", "Correct observed support · new revision");
        correctObservedSupport.ToolTip = L(
            "Amplía explícitamente el modelo sólo donde las celdas observadas justifican soporte adicional. Conserva los datos, el padre y los criterios 6 % / 1,2 % / 3 %. Registra la censura, las bases nuevas y cualquier candidato no aceptado; no recalcula inversiones o calibraciones.",
            "Explicitly extends the model only where observed cells justify additional support. Retains the data, parent and 6% / 1.2% / 3% targets. Records censoring, new bases and any unaccepted candidate; does not repeat inversions or calibrations.");
    }

    public Task AdaptObservedLateralAsync() => RunObservedModelAsync((source, progress, ct) =>
        ScientificObservedLateral.Refine(source, ScientificObservedLateral.CreateRecipe(source),
            progress, ct).Average);

    public Task CorrectObservedSupportAsync() => RunObservedModelAsync((source, progress, ct) =>
        ScientificObservedSupport.Refine(source, ScientificObservedSupport.CreateRecipe(source),
            progress, ct).Average);

    /// <summary>
    /// This is shared by both observed-model revisions. The operation runs off the UI thread on the
    /// captured Average and must return a new Average2D. Adoption follows the same epoch and
    /// cancellation rules as RefineLateralAsync.
    /// </summary>
    private async Task RunObservedModelAsync(Func<Average2D, IProgress<string>, CancellationToken, Average2D> operation)
    {
        if (busy || Average is not { } average)
        {
            return;
        }

        busy = true;
        cancellation = new CancellationTokenSource();
        long epoch = ++generation;
        bool acceptingProgress = true;
        SetBusy();
        try
        {
            if (sourceChoice.SelectedIndex != 0)
            {
                throw new InvalidOperationException(L(
                    "Muestre el promedio completo antes de adaptar su modelo.",
                    "Display the complete average before adapting its model."));
            }

            var ct = cancellation.Token;
            var progress = new Progress<string>(message =>
            {
                if (acceptingProgress && busy && !closing && epoch == generation && !ct.IsCancellationRequested)
                {
                    status.Text = message;
                }
            });
            Average2D child = await Task.Run(() => operation(average, progress, ct), ct);
            bool frame = FitViewToSignal;
            double threshold = VisualThreshold;
            var prepared = await Task.Run(() => RampMapAveragePlot.Prepare(
                child, "model", ct, frame, visualThreshold: threshold), ct);
            ct.ThrowIfCancellationRequested();
            if (closing || epoch != generation)
            {
                throw new OperationCanceledException(ct);
            }

            Average = child;
            representation = "model";
            RefreshChoices(-1);
            Plot.SetPrepared(prepared);
            RefreshSpectrumChoices();
            RefreshSummary();
            status.Text = L(
                "Nueva revisión del modelo observado preparada. Revise los criterios, la censura y la decisión de adopción en Diagnósticos y límites. Las inversiones, el promedio medido y las calibraciones anteriores se conservan. Guarde o añada explícitamente esta revisión al informe.",
                "New observed-model revision ready. Review targets, censoring and the adoption decision under Scientific diagnostics and limits. Previous inversions, the measured average and calibrations are retained. Explicitly save or add this revision to the report.");
        }
        catch (OperationCanceledException)
        {
            status.Text = L(
                "Adaptación cancelada; revisión completa anterior conservada.",
                "Adaptation cancelled; previous complete revision retained.");
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
        finally
        {
            acceptingProgress = false;
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            SetBusy();
        }
    }

    /// <summary>
    /// This returns true only when the complete average itself is shown with its original signal,
    /// it has no projection bands, and the larger edge fraction is effectively 1. A tolerance of
    /// 1e-10 absorbs rounding, so 0.99999999999 still counts as being at the edge.
    /// </summary>
    internal bool ReportHasUnresolvedEdge()
    {
        if (Average is null || sourceChoice.SelectedIndex != 0 ||
            Plot.DisplayLabel.Length == 0)
        {
            return false;
        }

        RampMapAveragePlot.Prepared displayed = Plot.CapturePrepared();
        bool displaysComplete = ReferenceEquals(displayed.DisplayedAverage, Average) &&
            displayed.HasOriginalSignal;
        bool noModelCompletion = (Average.Projection?.Bands.Length ?? 0) == 0;
        return displaysComplete && noModelCompletion && Math.Max(
            displayed.LowEdgeFraction, displayed.HighEdgeFraction) >= 1.0 - 1e-10;
    }

    /// <summary>
    /// When the maximum is at the support limit, this opens a menu instead of adding at once. It
    /// returns right away; the chosen action runs later from the menu click.
    /// </summary>
    private Task ChooseReportAverageAsync()
    {
        if (!ReportHasUnresolvedEdge())
        {
            return AddAverageToReportAsync();
        }

        // ReportHasUnresolvedEdge returned true here, so Average is not null.
        Average2D selected = Average!;
        var menu = new ContextMenu
        {
            PlacementTarget = addReport,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        menu.Items.Add(new MenuItem
        {
            Header = L("Máximo en el límite · ninguna banda resuelta",
                "Maximum at support limit · no resolved band"),
            IsEnabled = false
        });
        AddChoice(L("Abrir otro promedio guardado…", "Open another saved average…"), ChooseOpenAsync);
        AddChoice(L("Añadir esta figura con el límite visible",
            "Add this figure with its visible limit"), AddAverageToReportAsync);
        menu.Items.Add(new MenuItem { Header = L("Cancelar", "Cancel") });
        addReport.ContextMenu = menu;
        menu.Closed += (_, _) =>
        {
        };
        menu.IsOpen = true;
        return Task.CompletedTask;

        void AddChoice(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            // Click handlers are async void, so failures are caught here and shown in the status
            // line instead of escaping to the dispatcher.
            item.Click += async (_, _) =>
            {
                menu.IsOpen = false;
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                }
            };
            menu.Items.Add(item);
        }
    }

    private Task InspectOriginalProjectionAsync()
    {
        if (Average is null || sourceChoice.SelectedIndex != 0 || Plot.DisplayLabel.Length == 0)
        {
            return Task.CompletedTask;
        }

        RampMapAveragePlot.Prepared prepared = Plot.CapturePrepared();
        // The dialog only shows a projection that belongs to the current Average; while a new plot
        // is still preparing it does nothing.
        if (!ReferenceEquals(prepared.DisplayedAverage, Average))
        {
            return Task.CompletedTask;
        }

        bool es = UiText.Language == "es";
        Rect work = SystemParameters.WorkArea;
        var profileWindow = new Window
        {
            Owner = this,
            Title = L("Proyección original del promedio", "Original average projection"),
            Width = Math.Min(1040, work.Width * 0.94),
            Height = Math.Min(610, work.Height * 0.88),
            MinWidth = Math.Min(460, work.Width * 0.92),
            MinHeight = Math.Min(285, work.Height * 0.86),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ScientificWorkflowTheme.Set(profileWindow, ScientificWorkflowTheme.IsDark(this));
        var root = new DockPanel { Margin = new Thickness(16) };
        var title = new TextBlock
        {
            Text = profileWindow.Title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var caption = new TextBlock
        {
            Text = L("Promedio ", "Average ") + Average.RevisionId +
                   L(" · sólo puntos del eje guardado; la línea los une, no es un ajuste.",
                       " · saved axis points only; the connecting line is not a fit."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 6)
        };
        DockPanel.SetDock(caption, Dock.Top);
        root.Children.Add(caption);
        var close = new Button
        {
            Content = L("Cerrar", "Close"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(16, 4, 16, 4),
            Margin = new Thickness(0, 6, 0, 0)
        };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new OriginalProfile(prepared.Axis, prepared.Projection, prepared.Mass, es));
        profileWindow.Content = root;
        profileWindow.ShowDialog();
        return Task.CompletedTask;
    }

    public string? PreparedAverageReportFolder { get; private set; }

    public async Task AddAverageToReportAsync()
    {
        if (busy)
        {
            return;
        }
        if (addToReport is null || Average is null || sourceChoice.SelectedIndex != 0)
        {
            throw new InvalidOperationException(L(
                "Muestre el promedio completo antes de añadirlo al informe.",
                "Display the complete average before adding it to the report."));
        }

        double logicalWidth = Plot.ActualWidth;
        double logicalHeight = Plot.ActualHeight;
        // Sizes below 420 by 240 mean the plot has not been laid out yet, and these are also the
        // clamp minimums used for the capture.
        if (logicalWidth < 420 || logicalHeight < 240)
        {
            throw new InvalidOperationException(L(
                "Abra la figura antes de añadirla.",
                "Display the figure before adding it."));
        }

        var average = Average;
        RampMapAveragePlot.Prepared prepared = Plot.CapturePrepared();
        // The figure must match the current average, representation, threshold and fit setting
        // exactly. Otherwise the report would get a plot that differs from the one the user chose.
        if (!ReferenceEquals(prepared.DisplayedAverage, average) ||
            prepared.Representation != representation ||
            prepared.VisualThreshold != VisualThreshold ||
            prepared.RequestedFit != FitViewToSignal)
        {
            throw new InvalidOperationException(L(
                "La vista aún se está actualizando. Espere a que se muestre el promedio con las opciones elegidas y vuelva a añadirlo. Se conserva la figura anterior.",
                "The view is still updating. Wait for the average with the chosen settings to appear, then add it again. The previous figure is unchanged."));
        }

        var colors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in new[] { "PanelBrush", "InkBrush", "MutedBrush", "LineBrush", "AccentBrush" })
        {
            // When the resource is missing or is not a solid brush, a fixed fallback color is
            // used; InkBrush, MutedBrush and any other key fall back to DarkSlateGray.
            colors[key] = (Plot.TryFindResource(key) as SolidColorBrush)?.Color.ToString() ?? (key switch
            {
                "PanelBrush" => Colors.White.ToString(),
                "LineBrush" => Colors.LightGray.ToString(),
                "AccentBrush" => Colors.Teal.ToString(),
                _ => Colors.DarkSlateGray.ToString()
            });
        }
        var view = new ReportMapAverageView
        {
            Representation = prepared.Representation,
            Threshold = prepared.VisualThreshold,
            Viewport = new DosyViewport(
                prepared.LeftPpm,
                prepared.RightPpm,
                prepared.MinimumLog,
                prepared.MaximumLog,
                prepared.Projection.Any(value => value > 0)),
            TopPanelMode = Plot.TopPanelMode,
            SpectrumSelectionKey = Plot.SpectrumSelectionKey,
            SpectrumGain = Plot.SpectrumGain,
            LogicalWidth = logicalWidth,
            LogicalHeight = logicalHeight,
            FitViewToSignal = prepared.RequestedFit,
            CaptureLanguage = UiText.Language,
            DarkTheme = ScientificWorkflowTheme.IsDark(this),
            Colors = colors
        };
        busy = true;
        initialStatus = false;
        cancellation = new CancellationTokenSource();
        long epoch = ++generation;
        SetBusy();
        status.Text = L(
            "Preparando la figura exacta en ES/EN; no se recalcula el promedio…",
            "Preparing the exact figure in ES/EN; the average is not recalculated…");
        try
        {
            CancellationToken ct = cancellation.Token;
            // The report receives a clone of the average, so later revisions in this window do not
            // change what was added.
            Average2D detached = await Task.Run(() => AnalysisRunner.Clone(average), ct);
            (byte[] es, byte[] en) = await RenderCapturedAverageAsync(prepared, view, average.Sources.Length, ct);
            ct.ThrowIfCancellationRequested();
            // This is checked before addToReport, so a superseded or closing capture never reaches
            // the report.
            if (closing || generation != epoch)
            {
                throw new OperationCanceledException(ct);
            }

            var progress = new Progress<string>(message =>
            {
                if (busy && !closing && generation == epoch && !ct.IsCancellationRequested)
                {
                    status.Text = message;
                }
            });
            string folder = await addToReport(
                new ReportMapAverageCapture(detached, view, es, en), progress, ct);
            PreparedAverageReportFolder = folder;
            status.Text = L(
                "Promedio añadido al informe · figura exacta preparada en ES/EN. Genere el informe en la ventana principal. Los cambios posteriores no sustituyen esta selección.",
                "Average added to report · exact figure ready in ES/EN. Generate the report in the main window. Later changes do not replace this selection.");
        }
        catch (OperationCanceledException)
        {
            status.Text = L(
                "Preparación cancelada; selección anterior del informe conservada.",
                "Preparation cancelled; previous report selection retained.");
        }
        catch (Exception ex)
        {
            status.Text = L(
                "No se añadió el promedio al informe. La selección anterior se conserva. ",
                "Average was not added to the report. The previous selection is retained. ") + ex.Message;
            // The error is shown and then rethrown, so callers such as the menu handler also see
            // the failure; busy is still reset in finally.
            throw;
        }
        finally
        {
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            SetBusy();
        }
    }

    private static Task<(byte[] Es, byte[] En)> RenderCapturedAverageAsync(
        RampMapAveragePlot.Prepared prepared, ReportMapAverageView view, int count, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting UI code from continuing inline on the
        // capture thread when TrySetResult or TrySetException runs there.
        var completion = new TaskCompletionSource<(byte[], byte[])>(
            TaskCreationOptions.RunContinuationsAsynchronously);
#if RAMP_MAP_CAPTURE_OTHER_PLOT // other version of the capture body: it calls plot members of another plot (ApplySelection, SetCapture*, RenderPngSnapshot) and never gives the plot the prepared average
        var thread = new Thread(() =>
        {
            try
            {
                bool originalLanguage = UiText.Language == "es";
                var resources = new ResourceDictionary
                {
                    Source = new Uri(view.DarkTheme
                        ? "Themes/ScientificDark.xaml"
                        : "Themes/ScientificLight.xaml", UriKind.Relative)
                };
                // The theme dictionary is merged so the capture plot resolves the same brushes as
                // the chosen theme; the finally block removes it again, even after a failure or
                // cancellation.
                Application.Current?.Resources.MergedDictionaries.Add(resources);
                try
                {
                    void Render(string language, out byte[] png)
                    {
                        // Cancellation is checked before each language, so a cancel between the
                        // Spanish and English renders stops before the second PNG is built.
                        ct.ThrowIfCancellationRequested();
                        UiText.Language = language;
                        var capturePlot = new RampMapAveragePlot();
                        capturePlot.SetCaptureAccentFromView(view.Colors);
                        capturePlot.TopPanelMode = view.TopPanelMode;
                        capturePlot.SpectrumSelectionKey = view.SpectrumSelectionKey;
                        capturePlot.SpectrumGain = view.SpectrumGain;
                        // The size is clamped to the same minimums that AddAverageToReportAsync
                        // requires (420 by 240) and to an upper bound. The snapshot itself is
                        // still taken at the unclamped logical size.
                        capturePlot.Width = Math.Clamp(view.LogicalWidth, 420, 1500);
                        capturePlot.Height = Math.Clamp(view.LogicalHeight, 240, 900);
                        capturePlot.ApplySelection(view.Representation, prepared.Projection, prepared.Axis,
                            prepared.Mass, view.Viewport, view.Threshold, view.FitViewToSignal);
                        capturePlot.Measure(new Size(capturePlot.Width, capturePlot.Height));
                        capturePlot.Arrange(new Rect(0, 0, capturePlot.Width, capturePlot.Height));
                        capturePlot.UpdateLayout();
                        // "model" is tested first and every other unlisted representation falls
                        // back to "D a(D)", so the label always has a value.
                        string text = capturePlot.Representation == "model" ? "D m(D)" :
                            capturePlot.Representation switch
                            {
                                "intact" => "D i(D)",
                                "removed" => "D r(D)",
                                "absolute" => "D |a(D)|",
                                _ => "D a(D)"
                            };
                        string tooltip = L(
                            $"Promedio con la primera barra radial y {prepared.Projection.Length} anillos cerrados por lóbulo, normalizado/ordenado por ",
                            $"Average with the first radial bar and {prepared.Projection.Length} closed rings per lobe, normalized/sorted by ")
                            + text + L(
                                $", promedio íntegro de {count} campos; el rango visual no cambia cálculo, datos ni resultados; amplitudes relativas.",
                                $", complete mean of {count} fields; visual range affects no calculation, data or result; relative amplitudes.");
                        capturePlot.SetCaptureFigure(L("Promedio 1D · PFG · D", "1D average · PFG · D"),
                            L("Promedio normalizado del primer lóbulo; FWHM, error y criterio en el informe.",
                                "Normalized primary-lobe average; FWHM, error and criterion in the report."),
                            tooltip);
                        string truth = L("Promedio tomado del campo 2D en memoria, no del PNG.",
                            "Average taken from the in-memory 2D field, not the PNG.");
                        capturePlot.SetCaptureFigureAccessibilityHints(
                            truth + L($" Proyección normalizada con la primera barra radial y {prepared.Projection.Length} anillos cerrados por lóbulo, ordenada por ",
                                $" Projection normalized with the first radial bar and {prepared.Projection.Length} closed rings per lobe, sorted by ")
                            + text.Replace("D ", " ") + L(
                                ". ", ". ") + L(
                                $"La calibración de gradiente y las posiciones permanecen en el informe. El trazo de promedio sólo conecta puntos guardados.",
                                $"Gradient calibration and positions remain in the report. The average path only connects saved points."),
                            L($"Ejes de difusión y amplitud normalizada/ordenada por {text}.",
                                $"Diffusion and normalized/sorted amplitude by {text} axes."));
                        // The figure texts set after the first layout can change the measured
                        // size, so the plot is arranged and laid out again before the snapshot.
                        capturePlot.Arrange(new Rect(0, 0, capturePlot.Width, capturePlot.Height));
                        capturePlot.UpdateLayout();
                        png = capturePlot.RenderPngSnapshot(view.LogicalWidth, view.LogicalHeight);
                    }

                    Render("es", out byte[] es);
                    Render("en", out byte[] en);
                    completion.TrySetResult((es, en));
                }
                finally
                {
                    if (Application.Current is { } app)
                    {
                        app.Resources.MergedDictionaries.Remove(resources);
                    }
                    // The shared language is restored to its value from before the capture,
                    // because Render switches it to "es" and then "en". Other code that reads
                    // UiText.Language at the same time can see the capture language.
                    UiText.Language = originalLanguage ? "es" : "en";
                }
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "Exact average report capture"
        };
#else
        // The capture thread runs BilingualReportRenderer (RampMapAverageWindow.HandlersAndHelpers.cs), the version of
        // this capture that draws the prepared average with the present plot; it shuts its
        // dispatcher down when both PNGs are done.
        var thread = new Thread(new BilingualReportRenderer { ct = ct, view = view, prepared = prepared, count = count, completion = completion }.Run)
        {
            IsBackground = true,
            Name = "Exact average report capture"
        };
#endif
        // WPF controls need a single-threaded apartment; the capture thread builds its own plot,
        // so the UI thread keeps running while both PNGs render. IsBackground keeps a stuck
        // capture from holding the process open at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
        /// <summary>
        /// The UI culture is tried first and then the invariant culture, so both "1,5" and "1.5"
        /// parse when the UI uses a decimal comma. NaN and infinity are rejected.
        /// </summary>
        internal static bool TryDouble(TextBox box, out double value) =>
            (double.TryParse(box.Text, NumberStyles.Float, UiText.Culture, out value) ||
             double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
            double.IsFinite(value);

        /// <summary>
        /// Unlike TryDouble, this accepts non-finite values such as "NaN" and throws only when the
        /// text does not parse in either culture.
        /// </summary>
        internal static double DoubleText(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, UiText.Culture, out double value) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentException(L("Límite D no válido.", "Invalid D bound."));
            }

            return value;
        }

    internal sealed partial class OriginalProfile : FrameworkElement
    {
        private double[] axis;
        private double[] signal;
        private bool mass;
        private bool es;
        public OriginalProfile(double[] axis, double[] signal, bool mass, bool es) =>
            (this.axis, this.signal, this.mass, this.es) = (axis, signal, mass, es);
    }
}
