/*
 * Draws the report's attenuation series and spectrum annotations, and supplies small formatters
 * shared by both canvases for axis names, tick text, legends and the signal notice.
 * DrawReportAttenuationSeries puts every trace on one signed scale and colours the traces along a
 * gradient from first to last. DrawReportAnnotations marks reference and monitored ppm values on
 * the spectrum strip and lists them below. The formatters read only the Prepared view.
 */
using System.Collections.Concurrent;


using System.Globalization;


using System.Linq;

using System.Windows;

using System.Windows.Input;

using System.Windows.Media;


using System.Text.Json;

using System.Text.Json.Serialization;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    /// <summary>
    /// Complete gradient means are described as means per level or as a single ramp; other series
    /// as individual saved spectra.
    /// </summary>
    private static string ReportSeriesIdentity(ReportAttenuatingSpectra series, string language) {
        var es = language == "es";
        var text = series.IsCompleteGradientMean
            ? series.SourceCount > 1 ? es ? $"{series.Traces.Count} promedios · {series.SourceCount} rampas por nivel" : $"{series.Traces.Count} means · {series.SourceCount} ramps per level" : es ? $"{series.Traces.Count} espectros · una rampa" : $"{series.Traces.Count} spectra · one ramp"
            : es ? $"{series.Traces.Count} espectros individuales conservados" : $"{series.Traces.Count} saved individual spectra";
        // The gradient range is appended only when some trace has a gradient percent, shown as
        // minimum → maximum.
        var gradients = series.Traces.Where(t => t.GradientPercent is not null).Select(t => t.GradientPercent!.Value).ToArray();
        if (gradients.Length > 0) {
            var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
            text += $" · G {gradients.Min().ToString("G3", culture)} → {gradients.Max().ToString("G3", culture)} %";
        }
        return text;
    }

    private static string ReportSeriesScale(ReportAttenuatingSpectra series, string language) => series.NoticeShort(language);

    /// <summary>
    /// Scales all traces to one signed scale and draws them from last to first.
    /// </summary>
    private void DrawReportAttenuationSeries(DrawingContext dc, ReportAttenuatingSpectra series, Rect bounds, Func<double, double> x, CultureInfo culture, Brush line) {
        spectrumSegments.Clear();
        SpectrumConnectedSegments = 0;
        SpectrumVisuallyClipped = false;
        // Metrics are reset, and the trace count is recorded for this pass.
        ReportSpectrumTraceCount = series.Traces.Count;
        double low = 0, high = 0;
        foreach (var spectrum in series.Traces) foreach (var value in spectrum.Intensity) { low = Math.Min(low, value); high = Math.Max(high, value); }
        // Example: intensities from −1 to 3 give absolute 3, normalised low −1/3 and high 1, so
        // span is 4/3.
        var absolute = Math.Max(Math.Abs(low), Math.Abs(high));
        // All-zero data keeps absolute at 1 to avoid dividing by zero.
        if (absolute == 0) absolute = 1;
        low /= absolute; high /= absolute;
        var span = high - low;
        // Y maps normalised low to 4 px above the bottom and high to 4 px below the top. In the
        // example, 3 lands at Top + 4.
        double Y(double value) => bounds.Bottom - 4 - (value / absolute - low) / span * (bounds.Height - 8);
        // span is fixed here before Y is first called, since the local function reads the variable
        // when it runs.
        if (span <= 0) span = 1;
        SpectrumZeroY = Y(0);
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawLine(new Pen(line, .8), new System.Windows.Point(bounds.Left, SpectrumZeroY),
            new System.Windows.Point(bounds.Right, SpectrumZeroY));
        // Drawing from last to first leaves the first trace on top.
        for (var s = series.Traces.Count - 1; s >= 0; s--) {
            var spectrum = series.Traces[s];
            var fraction = series.Traces.Count < 2 ? 0.0 : (double)s / (series.Traces.Count - 1);
            // Red goes from 48 to 238 and blue from 224 to 34 across the series, while green rises
            // from 96 to 144 at mid-series.
            var brush = new SolidColorBrush(Color.FromRgb((byte)(48 + 190 * fraction), (byte)(96 + 48 * Math.Sin(Math.PI * fraction)), (byte)(224 - 190 * fraction)));
            var geometry = new StreamGeometry();
            using (var c = geometry.Open()) {
                var segmentStart = 0;
                for (var i = 0; i < spectrum.Ppm.Length; i++) {
                    // boundary is true when this cell touches the previous one, using the same
                    // mean-width rule as DrawTopSpectrum.
                    var boundary = i > 0 && Math.Abs(spectrum.Ppm[i] - spectrum.Ppm[i - 1])
                        <= (spectrum.WidthPpm[i] + spectrum.WidthPpm[i - 1]) / 2 + 1e-9 * Math.Max(1, Math.Abs(spectrum.Ppm[i]));
                    var point = new System.Windows.Point(x(spectrum.Ppm[i]), Y(spectrum.Intensity[i]));
                    // A non-touching cell closes the previous run's metric and starts a new
                    // figure.
                    if (!boundary) {
                        if (i > 0) spectrumSegments.Add(new SpectrumSegmentMetric(spectrum.Key, segmentStart, i - 1));
                        segmentStart = i;
                        c.BeginFigure(point, false, false);
                        SpectrumConnectedSegments++;
                    }
                    else c.LineTo(point, true, false);
                    var followingBoundary = i + 1 < spectrum.Ppm.Length && Math.Abs(spectrum.Ppm[i + 1] - spectrum.Ppm[i])
                        <= (spectrum.WidthPpm[i + 1] + spectrum.WidthPpm[i]) / 2 + 1e-9 * Math.Max(1, Math.Abs(spectrum.Ppm[i]));
                    // A cell touching neither neighbour is drawn as a horizontal bar across its
                    // width.
                    if (!boundary && !followingBoundary) {
                        c.BeginFigure(new System.Windows.Point(x(spectrum.Ppm[i] + spectrum.WidthPpm[i] / 2), Y(spectrum.Intensity[i])), false, false);
                        c.LineTo(new System.Windows.Point(x(spectrum.Ppm[i] - spectrum.WidthPpm[i] / 2), Y(spectrum.Intensity[i])), true, false);
                    }
                    // The final run is recorded at the last cell.
                    if (i == spectrum.Ppm.Length - 1) spectrumSegments.Add(new SpectrumSegmentMetric(spectrum.Key, segmentStart, i));
                }
            }
            dc.DrawGeometry(null, new Pen(brush, 1.15), geometry);
        }
        dc.Pop();
    }

    private void DrawReportAnnotations(DrawingContext dc, Prepared p, Func<double, double> x, Rect bounds,
        string language, CultureInfo culture, Brush ink, Brush muted, Brush line) {
        var es = language == "es";
        // With no annotations object, this behaves as if there were no markers.
        var markers = ReportAnnotations?.Markers() ?? [];
        ReportAnnotationCount = markers.Length;
        if (markers.Length == 0) {
            DrawPresentationText(dc, "report-annotations-empty",
                es ? "Referencia y puntos monitorizados: no documentados en esta figura." : "Reference and monitored points: not documented in this figure.",
                bounds.Left, bounds.Top, 15, muted, culture, bounds.Width, maxLines: 2);
            return;
        }
        var callouts = new List<string>();
        foreach (var item in markers) {
            // References are drawn in orange; other kinds are drawn in teal.
            var reference = item.Kind == "reference";
            var label = item.Id;
            var u = x(item.Ppm);
            var color = reference ? Brushes.DarkOrange : Brushes.Teal;
            // Only markers whose ppm falls within the spectrum strip get a dashed line and a dot;
            // the others are listed as outside.
            var visible = u >= SpectrumBounds.Left && u <= SpectrumBounds.Right;
            if (visible) {
                dc.PushClip(new RectangleGeometry(SpectrumBounds));
                dc.DrawLine(new Pen(color, .9) { DashStyle = DashStyles.Dash },
                    new System.Windows.Point(u, SpectrumBounds.Top), new System.Windows.Point(u, SpectrumBounds.Bottom));
                dc.Pop();
                dc.DrawEllipse(Brushes.White, new Pen(color, 1.4), new System.Windows.Point(u, SpectrumBounds.Top + 3), 3, 3);
            }
            // Values are listed with four decimals.
            callouts.Add($"{label} {item.Ppm.ToString("0.0000", culture)}" + (visible ? "" : (es ? " (fuera)" : " (outside)")));
        }
        var legendKind = es ? "R: referencia · P: puntos monitorizados · δ / ppm" : "R: reference · P: monitored points · δ / ppm";
        // If no marker is monitored, the legend says that no monitored points were saved.
        if (markers.All(item => item.Kind != "monitored"))
            legendKind = es ? "R: referencia · sin puntos monitorizados guardados · δ / ppm" : "R: reference · no saved monitored points · δ / ppm";
        DrawPresentationText(dc, "report-annotation-heading", legendKind,
            bounds.Left, bounds.Top, 15, ink, culture, bounds.Width, true, maxLines: 1);
        DrawPresentationText(dc, "report-annotation-values", string.Join("   ·   ", callouts),
            bounds.Left, bounds.Top + 22, 15, muted, culture, bounds.Width, maxLines: 2);
    }

    /// <summary>
    /// Mass views switch to kDa once the upper limit reaches 1000 Da (log 3).
    /// </summary>
    private static bool UsesKDa(Prepared p) => p.Mass && p.MaximumLog >= 3;

    /// <summary>
    /// DOSY labels D in 10⁻⁹ m² s⁻¹; mass views label apparent M in Da or kDa.
    /// </summary>
    private static string AxisName(Prepared p, bool es) =>
        !p.Mass ? "D / 10⁻⁹ m² s⁻¹ (log)" : (es ? "M aparente / " : "Apparent M / ") + (UsesKDa(p) ? "kDa" : "Da") + " (log)";

    /// <summary>
    /// Prepare requires at least one finite positive axis cell, so Min and Max always have input.
    /// </summary>
    private static double[] SupportedCurveAxis(Prepared p, DosyProjectionModel model) {
        var valid = p.Axis.Where(value => double.IsFinite(value) && value > 0).ToArray();
        var lower = valid.Min(); var upper = valid.Max();
        // Model curve points outside the declared axis range are dropped.
        return SideProjectionVisual.CurveAxis(p.Axis, model, p.MinimumLog, p.MaximumLog).Where(value => value >= lower && value <= upper).ToArray();
    }

    /// <summary>
    /// Example: 2500 on a kDa axis prints as 2.5.
    /// </summary>
    private static string AxisTick(Prepared p, double value, CultureInfo culture) =>
        (UsesKDa(p) ? value / 1000 : value).ToString("G3", culture);

    /// <summary>
    /// Original views with fitted bands use a legend naming the saved 1D fit; all other views defer
    /// to ProjectionLegend.
    /// </summary>
    private static string VisibleProjectionLegend(Prepared p, string language, bool compact = false) =>
        p.Representation == "original" && p.ProjectionModel is { Bands.Length: > 0 }
            ? (language == "es" ? "Azul: proyección original · guiones: ajuste 1D guardado · colores: componentes descriptivas · puntos: sin asignar" : "Blue: original projection · dashed: saved 1D fit · colours: descriptive components · dotted: unassigned")
            : ProjectionLegend(p.Representation, language, compact);

    /// <summary>
    /// Checks run in this order: no original signal, then no visible cell, then signal at the
    /// limits. Each earlier case returns alone.
    /// </summary>
    private static string SignalNotice(Prepared p, bool es) {
        if (!p.HasOriginalSignal) return es ? "Sin amplitud original en el soporte guardado" : "No original amplitude on the saved support";
        if (!p.HasVisibleRaster) return es ? "Mapa calculado · ninguna celda visible en este encuadre y umbral" : "Calculated map · no visible cell at this framing and threshold";
        var low = p.LowEdgeFraction >= RampMapAveragePlot.VisibleBoundaryFraction;
        var high = p.HighEdgeFraction >= RampMapAveragePlot.VisibleBoundaryFraction;
        var bandNotice = (p.ProjectionModel is { Bands.Length: 0 } && p.Representation != "residual") ? (es ? "Sin bandas resueltas. " : "No resolved bands. ") : "";
        // With no signal at either limit, only the no-bands note, if any, is returned.
        if (!low && !high) return bandNotice.Trim();
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        var edge = low && high ? (es ? "ambos límites" : "both limits") : high ? (es ? "límite superior" : "upper limit") : (es ? "límite inferior" : "lower limit");
        // When both limits carry signal, both fractions are shown with P0 formatting, for example
        // about 3 percent for 0.034.
        var percent = low && high ? p.LowEdgeFraction.ToString("P0", culture) + "/" + p.HighEdgeFraction.ToString("P0", culture) : (high ? p.HighEdgeFraction : p.LowEdgeFraction).ToString("P0", culture);
        return bandNotice + (es ? $"Señal en {edge} ({percent} del máximo); cola no extrapolada." : $"Signal at {edge} ({percent} of peak); tail not extrapolated.");
    }

    /// <summary>
    /// Draws short dashed ticks at the left edge for the lowest and highest axis cells when their
    /// edge fraction reaches 1 percent and they fall within the bounds.
    /// </summary>
    private static void MarkObservedLimits(DrawingContext dc, Prepared p, Rect bounds, Func<double, double> y) {
        var ppms = p.Axis.Where(q => double.IsFinite(q) && q > 0).ToArray();
        if (ppms.Length == 0) return;
        var pen = new Pen(Brushes.DarkOrange, 1.25) { DashStyle = DashStyles.Dash };
        foreach (var (fraction, ppm) in new[] { (p.LowEdgeFraction, ppms.Min()), (p.HighEdgeFraction, ppms.Max()) }) {
            var yy = y(ppm);
            if (fraction >= VisibleBoundaryFraction && yy >= bounds.Top && yy <= bounds.Bottom)
                dc.DrawLine(pen, new System.Windows.Point(bounds.Left, yy), new System.Windows.Point(bounds.Left + Math.Min(20, bounds.Width * .12), yy));
        }
    }

}
