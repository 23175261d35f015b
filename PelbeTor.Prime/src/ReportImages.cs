/*
 * CaptureAsync first checks that a map exists if any of the three map-based views is chosen, then
 * writes each chosen view in a fixed order: map, 2D field, average, stack, attenuation, integral
 * and response summary. Each view is built as an off-screen control, laid out at 1200×800 and
 * written as a PNG. Before each capture, the local step checks for cancellation, reports progress
 * and yields so the UI can repaint. The row average is computed once and shared by the average and
 * integral views. The attenuation view fails only when it is reached, so any files already written
 * stay on disk.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>
/// The report's PNG captures of the open study, one file per chosen view, named after the chosen
/// file (name-view.png) in its folder: the DOSY map, the Hadamard (row) average spectrum, the
/// attenuation at the marked maxima, the spectral stack, the 2D field, the integral of the average
/// spectrum and the projection response summary. The views are drawn from the study and map as
/// they are; nothing is recalculated.
/// </summary>
internal static class ReportImages
{
    /// <summary>The views to capture (a null choice counts as not chosen) and the handler of a maximum activated on the captured map.</summary>
    internal sealed record ReportFigureSelection(bool? Map, bool? HadamardAverage, bool? FittedRegion, bool? Stack, bool? TwoDimensional,
        bool? Integrals, Action<SelectedMaximum>? Maximum, bool? ResponseSummary);

    /// <summary>
    /// Layout size in device-independent units; the exports render at 2400 px wide and 192 dpi,
    /// twice the 96-dpi scale, so 1200 units become 2400 pixels.
    /// </summary>
    const double Width = 1200, Height = 800;

    internal static async Task CaptureAsync(Window owner, PrimeMap? map, PrimeStudy study, IReadOnlyList<SelectedMaximum>? maxima, string language,
        string file, IProgress<string> progress, CancellationToken ct, ReportFigureSelection selection)
    {
        var es = language == "es";
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var stem = Path.GetFileNameWithoutExtension(file);
        // The path is made full first so a relative name resolves against the current directory;
        // "out/report.pdf" with view "map" gives "out/report-map.png".
        string target(string view) => Path.Combine(folder, $"{stem}-{view}.png");
        // Keeps only the maxima marked on this same study (matching fingerprint) whose index falls
        // inside the ppm axis.
        var marked = (maxima ?? []).Where(m => m.StudyFingerprint == study.Fingerprint && m.Index >= 0 && m.Index < study.Ppm.Length).ToArray();
        // Averages each ppm position over all rows: rows [2, 4] and [6, 8] give [4, 6].
        var average = Enumerable.Range(0, study.Ppm.Length).Select(i => study.Spectra.Average(row => row[i])).ToArray();
        async Task step(string message) { ct.ThrowIfCancellationRequested(); progress.Report(message); await Task.Yield(); }

        if ((selection.Map == true || selection.TwoDimensional == true || selection.ResponseSummary == true) && map is null)
            throw new InvalidOperationException(es ? "Calcule el mapa antes de capturarlo." : "Calculate the map before capturing it.");
        if (selection.Map == true)
        {
            await step(es ? "Capturando el mapa…" : "Capturing the map…");
            // Only this map capture receives the maximum-activation handler.
            var plot = MapPlot(study, map!, language, false); if (selection.Maximum is { } handler) plot.PeakActivated += handler;
            plot.ExportPng(target("map"));
        }
        if (selection.TwoDimensional == true)
        {
            await step(es ? "Capturando el campo 2D…" : "Capturing the 2D field…");
            // The same map plot with ShowContinuousField turned on.
            MapPlot(study, map!, language, true).ExportPng(target("2d"));
        }
        if (selection.HadamardAverage == true)
        {
            await step(es ? "Capturando el promedio…" : "Capturing the average…");
            Export(Curves(es ? "Promedio de todas las filas" : "Average of all rows", "δ (ppm)", true,
                new PlotCurve(es ? "Promedio" : "Average", study.Ppm, average, Brushes.RoyalBlue)), target("average"));
        }
        if (selection.Stack == true)
        {
            await step(es ? "Capturando la pila de espectros…" : "Capturing the spectral stack…");
            // Colours repeat every six rows: the seventh row (i = 6) uses RoyalBlue again.
            var colors = new[] { Brushes.RoyalBlue, Brushes.DarkOrange, Brushes.Teal, Brushes.MediumVioletRed, Brushes.OliveDrab, Brushes.DarkViolet };
            Export(Curves(es ? "Pila de espectros" : "Spectral stack", "δ (ppm)", true,
                study.Spectra.Select((row, i) => new PlotCurve($"exp. {study.Rows[i].Experiment}", study.Ppm, row, colors[i % colors.Length])).ToArray()), target("stack"));
        }
        if (selection.FittedRegion == true)
        {
            if (marked.Length == 0) throw new InvalidOperationException(es ? "Marque al menos un máximo para capturar su atenuación." : "Mark at least one maximum to capture its attenuation.");
            await step(es ? "Capturando la atenuación…" : "Capturing the attenuation…");
            Export(Curves(es ? "Atenuación en los máximos marcados" : "Attenuation at the marked maxima", "b (s/m²)", false,
                marked.Select(m => new PlotCurve($"δ {m.Ppm:F4} ppm", study.BSi, study.Spectra.Select(row => row[m.Index]).ToArray(), Brushes.RoyalBlue, true)).ToArray()), target("attenuation"));
        }
        if (selection.Integrals == true)
        {
            await step(es ? "Capturando la integral…" : "Capturing the integral…");
            var integral = new double[average.Length];
            // Cumulative trapezoid rule; the absolute step keeps the widths positive on a
            // descending ppm axis. For example, average [1, 3] with spacing 0.5 gives integral [0,
            // 1].
            for (int i = 1; i < average.Length; i++) integral[i] = integral[i - 1] + (average[i] + average[i - 1]) / 2 * Math.Abs(study.Ppm[i] - study.Ppm[i - 1]);
            Export(Curves(es ? "Integral del promedio" : "Integral of the average", "δ (ppm)", true,
                new PlotCurve(es ? "Promedio" : "Average", study.Ppm, average, Brushes.RoyalBlue), new PlotCurve(es ? "Integral" : "Integral", study.Ppm, integral, Brushes.DarkOrange)), target("integrals"));
        }
        if (selection.ResponseSummary == true)
        {
            await step(es ? "Capturando el resumen de respuesta…" : "Capturing the response summary…");
            // A separate map plot is laid out only to read its projection and field review texts.
            var plot = MapPlot(study, map!, language, false);
            Export(new TextBlock { Text = plot.ProjectionLegendText + "\n\n" + plot.ProjectionReviewText + "\n\n" + plot.GaussianFieldReviewText, TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(24), FontSize = 16, Background = Brushes.White, Foreground = Brushes.Black }, target("response"));
        }
        progress.Report(es ? "Capturas terminadas." : "Captures finished.");
    }

    static ScientificPlot MapPlot(PrimeStudy study, PrimeMap map, string language, bool field)
    {
        // Uses the report language and the light theme for the captures.
        var plot = new ScientificPlot { ReportLanguage = language, ReportLightTheme = true, ShowContinuousField = field };
        plot.Set(study, map);
        Layout(plot);
        return plot;
    }

    /// <summary>
    /// The reverse flag is passed as true for the δ axes and false for the b axis.
    /// </summary>
    static CurvePlot Curves(string title, string x, bool reverse, params PlotCurve[] curves) => new() { Title = title, XLabel = x, ReverseX = reverse, Curves = curves };

    static void Layout(FrameworkElement element)
    {
        // The controls are never shown in a window, so they are measured, arranged and updated
        // here to get a size before rendering.
        element.Measure(new Size(Width, Height));
        element.Arrange(new Rect(0, 0, Width, Height));
        element.UpdateLayout();
    }

    static void Export(FrameworkElement element, string path)
    {
        Layout(element);
        // CurvePlot uses its own PNG export; any other element is rendered by PngPlotExporter and
        // encoded below.
        if (element is CurvePlot plot) { plot.ExportPng(path, new PngExportOptions { PixelWidth = 2400, Dpi = 192 }, true); return; }
        var bitmap = PngPlotExporter.Render(element, new PngExportOptions { PixelWidth = 2400, Dpi = 192 });
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create replaces an existing file of the same name.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
