/*
 * Renders one report map, either an average of several sources or exactly one source, to PNG bytes
 * on its own STA background thread, and returns a task that the thread completes. The shorter
 * overloads fill in defaults and forward to the full method. The worker validates its inputs,
 * builds a RampMapAveragePlot with fixed brushes and a bilingual review summary, and lays it out
 * at 1200 by 900 logical units. It then renders it at four times that width at 300 dpi and encodes
 * it as PNG. Cancellation and errors end up on the returned task.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public static class ReportMapRenderer
{
    public const string PresentationRevision = "reference-coordinates-v4-20261015";
    public const int LogicalWidth = 1200, LogicalHeight = 900;
    /// <summary>
    /// Defaults are fullDeclaredRange false, visual threshold 0.002 and no annotations.
    /// </summary>
    public static Task<byte[]> RenderAsync(Average2D average, RampMapSource source,
        string language, CancellationToken ct)
        => RenderAsync(average, source, language, ct, false, 0.002, null);
    public static Task<byte[]> RenderAsync(Average2D average, RampMapSource source,
        string language, CancellationToken ct, ReportSpectrumAnnotations annotations)
        => RenderAsync(average, source, language, ct, false, 0.002, annotations);
    public static Task<byte[]> RenderAsync(Average2D average, RampMapSource source,
        string language, CancellationToken ct, bool fullDeclaredRange, double visualThreshold)
        => RenderAsync(average, source, language, ct, fullDeclaredRange, visualThreshold, null);
    public static Task<byte[]> RenderAsync(Average2D average, RampMapSource source,
        string language, CancellationToken ct, bool fullDeclaredRange,
        double visualThreshold, ReportSpectrumAnnotations annotations, ReportMapSingleView singleView = null)
    {
        // Exactly one of average and source must be non-null: the equality rejects both null and
        // both set, and language must be exactly "es" or "en".
        if (language is not ("es" or "en") || (average == null) == (source == null))
            throw new ArgumentException("One report map and an explicit language are required.");
        if (singleView != null)
        {
            // Because average and source are exclusive, a single view always goes with a null
            // average.
            if (source == null) throw new ArgumentException("A captured view requires exactly one source.");
            singleView.Validate(source);
        }
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the render
        // thread, whose dispatcher is shut down right after completion.
        var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // WPF elements must be created and rendered on an STA thread, which is set before the
        // thread starts.
        var thread = new Thread(() =>
        {
            // Cancellation turns into a canceled task and any other exception into a faulted one,
            // while the finally block shuts the thread's dispatcher down.
            try
            {
                ct.ThrowIfCancellationRequested();
                average?.Validate(ct);
                source?.Map.Validate();
                // Annotations are checked against the ids of the sources being drawn: the
                // average's snapshots, or a one-element array holding the single source.
                annotations?.Validate((average?.SourceSnapshots ?? new[] { source })
                    .Select(s => s.Id));
                var plot = new RampMapAveragePlot
                {
                    ReportLanguage = language, Width = LogicalWidth, Height = LogicalHeight,
                    TopPanelMode = "acquired", SpectrumSelectionKey = "all-lowest",
                    SpectrumGain = 1,
                    ReportSpectra = ReportAttenuatingSpectra.FromSources(
                        average?.SourceSnapshots ?? new[] { source }, ct),
                    ReportAnnotations = annotations,
                    ReportDiagnostic = ReviewSummary(average, source, language, singleView)
                };
                // The brushes go into the plot's own resource dictionary before it is prepared and
                // laid out.
                plot.Resources["PanelBrush"] = System.Windows.Media.Brushes.White;
                plot.Resources["InkBrush"] = System.Windows.Media.Brushes.DarkSlateGray;
                plot.Resources["MutedBrush"] = System.Windows.Media.Brushes.SlateGray;
                plot.Resources["GridBrush"] = System.Windows.Media.Brushes.LightGray;
                // An average uses "model" when it has a Field and "original" otherwise, and
                // fitViewToSignal is the inverse of fullDeclaredRange. A single view ignores both
                // fullDeclaredRange and visualThreshold.
                plot.SetPrepared(average != null ? RampMapAveragePlot.Prepare(average,
                    average.Field == null ? "original" : "model",
                    ct,
                    fitViewToSignal: !fullDeclaredRange, language: language,
                    visualThreshold: visualThreshold)
                    : singleView != null ? RampMapAveragePlot.Prepare(source, singleView, ct)
                    : RampMapAveragePlot.Prepare(source, ct, fitViewToSignal: !fullDeclaredRange,
                        visualThreshold: visualThreshold));
                // The plot is never placed in a window, so measure, arrange and layout must run by
                // hand before rendering.
                plot.Measure(new Size(LogicalWidth, LogicalHeight));
                plot.Arrange(new Rect(0, 0, LogicalWidth, LogicalHeight));
                plot.UpdateLayout();
                // Pixel width becomes 1200 × 4 = 4800.
                const int scale = 4;
                var bitmap = PngPlotExporter.Render(plot,
                    new PngExportOptions { PixelWidth = LogicalWidth * scale, Dpi = 300 },
                    plot.DrawDetachedReport, ct);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var ms = new MemoryStream();
                // Cancellation is checked again after encoding, so a late cancel still yields a
                // canceled task instead of a result.
                encoder.Save(ms); ct.ThrowIfCancellationRequested();
                done.TrySetResult(ms.ToArray());
            }
            catch (OperationCanceledException) { done.TrySetCanceled(ct); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "PelbeTor mean report renderer" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Lists the distinct solver statuses with ordinal comparison, adds field and projection
    /// statuses when present, and ends with a fixed disclaimer. For example, statuses "ok", "ok"
    /// and "warn" give "Inversion: ok, warn. ".
    /// </summary>
    private static string ReviewSummary(Average2D average, RampMapSource source,
        string language, ReportMapSingleView singleView)
    {
        var spanish = language == "es";
        var solved = average?.SourceSnapshots ?? new[] { source };
        var statuses = string.Join(", ", solved.Select(s => s.Map.SolverStatus).Distinct(StringComparer.Ordinal));
        var text = (spanish ? "Inversión: " : "Inversion: ") + statuses + ". ";
        // The average's field and projection are used when there is an average, and the single
        // view's only when there is not.
        var field = average?.Field ?? singleView?.Field;
        var projection = average?.Projection ?? singleView?.Projection;
        if (field != null) text += (spanish ? "Campo gaussiano: " : "Gaussian field: ") + field.Status + ". ";
        if (projection != null)
            text += (spanish ? "Proyección lateral: " : "Lateral projection: ") + projection.Status + ". ";
        return text + (spanish
            ? "Compatibilidad con ruido desconocida; representación descriptiva, no validación experimental."
            : "Noise compatibility unknown; descriptive presentation, not experimental validation.");
    }
}
