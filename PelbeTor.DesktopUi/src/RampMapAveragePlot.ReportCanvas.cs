/*
 * Draws the fixed-layout report figure: heading block, acquired spectra or attenuation series,
 * annotations, the 2D map with five grid divisions on each axis, the lateral projection, and
 * stacked captions at the bottom. Positions are absolute pixel offsets sized for large text; only
 * the map width and height follow the canvas. As on the interactive canvas, SetMeasuredFrame runs
 * before MakeSide. In report mode InteractiveAcquiredAxis returns null, so DrawTopSpectrum uses
 * its proportional scale without cut marks.
 */
using System.Globalization;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    private void DrawReportCanvas(DrawingContext dc, Prepared p, string language, CultureInfo culture, Brush ink,
        Brush muted, Brush line, Brush background) {
        var es = language == "es";
        var notice = EvidenceLegend(p, language);
        // An evidence notice pushes the bottom captions up by 44 px.
        var notices = notice.Length > 0 ? 44 : 0;
        var bottomMargin = 224 + notices;
        var mapLeft = 144d;
        // Example: a 1600 px canvas reserves clamp(392, 258, 405) = 392 px for the projection,
        // leaving a 1064 px map.
        var mapWidth = base.ActualWidth - 144 - Math.Clamp(base.ActualWidth * .245, 258, 405);
        var mapTop = 424d;
        // The map starts at a fixed 424 px and is at least 160 px tall.
        var frame = new Rect(mapLeft, mapTop, mapWidth,
            Math.Max(160, base.ActualHeight - mapTop - bottomMargin));
        var area = SetMeasuredFrame(p, frame, true);
        void Text(string role, string text, double x, double y, double size = 20, Brush? color = null, double? width = null,
            bool bold = false, bool rightAlign = false, int maxLines = 1) =>
            DrawPresentationText(dc, role, text, x, y, size, color ?? ink, culture,
                width ?? Math.Max(20, ActualWidth - x - 32), bold, rightAlign, maxLines);
        double X(double ppm) => area.Left + (p.RightPpm - ppm) / (p.RightPpm - p.LeftPpm) * area.Width;
        double Y(double q) => area.Top + (p.Mass ? Math.Log10(q) - p.MinimumLog : p.MaximumLog - Math.Log10(q)) / (p.MaximumLog - p.MinimumLog) * area.Height;
        // Title and spectrum panel positions are fixed; only their widths follow the map.
        TitleBounds = new Rect(144, 18, base.ActualWidth - 144 - 32, 76);
        SpectrumPanelBounds = new Rect(132, 104, mapWidth + 24, 215);
        SpectrumBounds = new Rect(144, 167, mapWidth, 109);
        SpectrumClipBounds = SpectrumBounds;
        // MakeSide reads the MapBounds set above and also sets ProjectionBounds, which the
        // projection heading uses.
        var side = MakeSide(frame, base.ActualWidth, p.Representation == "residual", editorial: true);
        var plate = new SolidColorBrush(Color.FromRgb(245, 248, 251));
        Text("report-title", p.Mass ? (es ? "ZenteTix · masa molecular aparente" : "ZenteTix · apparent molecular mass") : (es ? "DOSY · difusión molecular" : "DOSY · molecular diffusion"),
            144, 18, 28, bold: true, maxLines: 1);
        Text("report-source", p.Label, 144, 51, 20, muted,
            width: base.ActualWidth - 144 - 32, maxLines: 1);
        var revision = p.DisplayedAverage;
        if (revision is not null)
            Text("report-scientific-revision", RevisionText(revision, language),
                144, 78, 15, muted, width: base.ActualWidth - 144 - 32, maxLines: 1);
        dc.DrawRoundedRectangle(plate, new Pen(line, 1), SpectrumPanelBounds, 7, 7);
        Text("report-spectrum-label", es ? "ESPECTROS ADQUIRIDOS · SERIE DE ATENUACIÓN" : "ACQUIRED SPECTRA · ATTENUATION SERIES",
            144, 112, 18, bold: true, width: mapWidth, maxLines: 1);
        // A supplied attenuation series replaces the selected lowest-b traces in the spectrum
        // panel.
        if (ReportSpectra is { } series) {
            DrawReportAttenuationSeries(dc, series, SpectrumBounds, X, culture, line);
            Text("report-spectrum-identity", ReportSeriesIdentity(series, language),
                144, 140, 16, muted, width: mapWidth, maxLines: 1);
            Text("report-spectrum-scale", ReportSeriesScale(series, language),
                144, 283, 15, muted, width: mapWidth, maxLines: 2);
        } else {
            var spectra = SelectedSpectrumTraces;
            var identityColors = new[] { Brushes.RoyalBlue, Brushes.Teal, Brushes.DarkOrange,
                Brushes.MediumPurple, Brushes.DeepPink, Brushes.ForestGreen };
            if (spectra.Count > 0) {
                // Each trace's identity gets an equal share of the map width, coloured like its
                // trace.
                var cell = mapWidth / spectra.Count;
                for (var i = 0; i < spectra.Count; i++) {
                    var t = spectra[i];
                    var number = $"R{t.SourceIndex + 1} " + (t.ExperimentNumber is { } v ? $"exp. {v}" : (es ? $"fila {t.RowIndex + 1}" : $"row {t.RowIndex + 1}"));
                    Text("report-spectrum-identity", number, mapLeft + i * cell, 140, 17,
                        identityColors[t.SourceIndex % identityColors.Length], width: Math.Max(24, cell - 6), maxLines: 1);
                }
            }
            // Report spectra are always drawn on the light palette.
            DrawTopSpectrum(dc, p, SpectrumBounds, X, line, dark: false);
            if (spectra.Count == 0)
                Text("report-spectrum-unavailable", es ? "Espectros no disponibles en la fuente conservada" : "Spectra unavailable in the saved source",
                    152, 195, 18, muted, width: mapWidth - 16, maxLines: 2);
            Text("report-spectrum-scale", es ? "Menor b de cada rampa · escala firmada común · sin promediar" : "Lowest b in each ramp · common signed scale · not averaged",
                144, 283, 16, muted, width: mapWidth, maxLines: 1);
        }
        // Annotations fill a 54 px band between the spectrum panel and the map heading.
        DrawReportAnnotations(dc, p, X, new Rect(144, 330, mapWidth, 54), language, culture, ink, muted, line);
        Text("report-map-heading", es ? "MAPA 2D" : "2D MAP", mapLeft, 391,
            20, bold: true, width: mapWidth, maxLines: 1);
        Text("report-projection-heading", es ? "PROYECCIÓN LATERAL" : "LATERAL PROJECTION",
            ProjectionBounds.Left, 368, 17, bold: true, width: ProjectionBounds.Width, maxLines: 1);
        // Gutters are drawn before the map clip because they sit outside MapBounds.
        DrawSupportGutters(dc, es, dark: false, culture, muted, editorial: true);
        dc.PushClip(new RectangleGeometry(area));
        DrawZoomRaster(dc, p, area);
        // The ppm and log Q grids share the same five divisions, so one loop draws both.
        const int gridDivisions = 5;
        for (var i = 0; i <= gridDivisions; i++) {
            var ppm = p.RightPpm - (p.RightPpm - p.LeftPpm) * i / gridDivisions;
            var q = Math.Pow(10, p.MinimumLog + (p.MaximumLog - p.MinimumLog) * i / gridDivisions);
            dc.DrawLine(new Pen(line, .7), new System.Windows.Point(X(ppm), area.Top), new System.Windows.Point(X(ppm), area.Bottom));
            dc.DrawLine(new Pen(line, .7), new System.Windows.Point(area.Left, Y(q)), new System.Windows.Point(area.Right, Y(q)));
        }
        dc.Pop();
        DrawMapReferences(dc, p, area, X, Y, language, culture, dark:false);
        dc.DrawRectangle(null, new Pen(line, 1), area);
        for (var i = 0; i <= gridDivisions; i++) {
            var ppm = p.RightPpm - (p.RightPpm - p.LeftPpm) * i / gridDivisions;
            // ppm values within 5e-5 of zero print as 0 rather than as a tiny exponent from G3.
            Text("report-ppm-tick", (Math.Abs(ppm) < .00005 ? 0 : ppm).ToString("G3", culture),
                i == gridDivisions ? X(ppm) : i == 0 ? X(ppm) : X(ppm) - 25, frame.Bottom + 10, 20, rightAlign: i == gridDivisions,
                width: 96, maxLines: 1);
            var q = Math.Pow(10, p.MinimumLog + (p.MaximumLog - p.MinimumLog) * i / gridDivisions);
            // Tick text is right-aligned 13 px left of the map.
            Text("report-axis-tick", AxisTick(p, q, culture), area.Left - 13, Y(q) - 12, 20,
                rightAlign: true, width: 110, maxLines: 1);
        }
        var layout = new FormattedText(AxisName(p, es), culture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 21, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.PushTransform(new RotateTransform(-90));
        // The label is rotated −90° and centred on the map's height, 10 px from the left edge.
        dc.DrawText(layout, new System.Windows.Point(-(area.Top + area.Height / 2 + layout.Width / 2), 10));
        dc.Pop();
        displayTextMetrics.Add(new AveragePlotTextMetric("report-vertical-axis",
            new Rect(10, area.Top + area.Height / 2 - layout.Width / 2, layout.Height, layout.Width), 21));
        Text("report-ppm-axis", "δ / ppm", area.Left + area.Width / 2 - 36, frame.Bottom + 41,
            22, width: 110, maxLines: 1);
        // The projection gets the full frame and the map's Y, matching its rows.
        DrawReportProjection(dc, p, frame, side, Y, language, culture, ink, muted, line);
        // The reference explanation is shown only when references exist.
        if (p.References is { Length: > 0 })
            Text("report-reference-coordinate", ReferenceCoordinateNotice(p, language),
                144, base.ActualHeight - 151 - notices, 12, muted,
                width: base.ActualWidth - 144 - 32, maxLines: 2);
        // The framing caption quotes the visual threshold as a percentage when the range was
        // auto-fitted.
        var view = p.CapturedViewport ? (es ? "Encuadre de la vista seleccionada; soporte numérico completo conservado." : "Selected view framing; full numerical support retained.")
            : p.AutoFitted ? (es ? "Encuadre visual " + p.VisualThreshold.ToString("P2", culture) + " + 2 bins; soporte numérico completo conservado." : "Visual framing " + p.VisualThreshold.ToString("P2", culture) + " + 2 bins; full numerical support retained.")
            : (es ? "Rango completo declarado; el umbral sólo afecta a la visualización." : "Full declared range; the threshold affects presentation only.");
        if (p.UnmappedBins > 0) view += es ? $" {p.UnmappedBins} bins fuera del dominio molecular." : $" {p.UnmappedBins} bins outside the molecular domain.";
        // The signal notice comes first; Trim removes a leading space when the notice is empty.
        view = (SignalNotice(p, es) + " " + view).Trim();
        // The compact projection legend is appended to the same two-line caption.
        view += " " + VisibleProjectionLegend(p, language, compact: true);
        Text("report-support", view, 144, base.ActualHeight - 116 - notices, 17, muted,
            width: base.ActualWidth - 144 - 32, maxLines: 2);
        // The evidence notice sits just above the review diagnostic.
        if (notice.Length > 0)
            Text("report-band-evidence", notice,
                144, base.ActualHeight - 112, 15, ink,
                width: base.ActualWidth - 144 - 32, maxLines: 2);
        // The review diagnostic is given up to three lines at the bottom.
        Text("report-review", ReportDiagnostic,
            144, base.ActualHeight - 69, 17, ink,
            width: base.ActualWidth - 144 - 32,
            maxLines: 3);
    }
}
