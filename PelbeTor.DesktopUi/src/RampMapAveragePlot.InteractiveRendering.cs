/*
 * Lays out and draws the whole interactive canvas: title card, top spectrum panel, zoomable 2D map
 * with grid, ticks and references, side projection and bottom legends. Sizes follow the element's
 * actual width and height, with a compact variant below 590 px tall. Order matters:
 * SetMeasuredFrame publishes MapBounds before MakeSide and DrawSupportGutters read it, and the
 * spectrum uses the map's X mapping so peaks line up with map columns. The resulting rectangles
 * are stored in properties such as TitleBounds and SpectrumBounds.
 */
using System.Globalization;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;

using PelbeTor.Prime.App;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    private void DrawInteractiveCanvas(DrawingContext dc, Prepared p, string language, CultureInfo culture, Brush ink, Brush muted, Brush line,
        Brush background) {
        var es = language == "es";
        // Dark means the background channel sum is below 384, the same rule the projection uses.
        var dark = background is SolidColorBrush bg && bg.Color.R + bg.Color.G + bg.Color.B < 384;
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.Teal;
        var titleSurface = new SolidColorBrush(dark ? Color.FromRgb(30, 47, 67) : Color.FromRgb(242, 247, 251));
        SideProjectionVisual.ReadableSeries(Brushes.RoyalBlue, dark);

        // The left axis column is 76 px on canvases at least 720 px wide and 65 px otherwise.
        var sideWidth = base.ActualWidth >= 720 ? 76 : 65;
        var shortViewport = base.ActualHeight < 590;
        var notice = EvidenceLegend(p, language);
        // Space is kept below the map for legend lines: 67 or 88 px, plus 32 px when an evidence
        // notice is shown.
        var notices = (shortViewport ? 67 : 88) + (notice.Length == 0 ? 0 : 32);
        var reservedWidth = AverageSideWidth(base.ActualWidth);
        // Example: a 1200 px canvas reserves 76 px for the axis and clamp(294, 150, 336) = 294 px
        // for the projection, leaving an 830 px map. The map is at least 120 px wide.
        var mapWidth = Math.Max(120, base.ActualWidth - sideWidth - reservedWidth);
        // Short viewports at least 910 px wide put the subtitle on the title's first row. Short
        // acquired views with a map of 565 px or more put the spectrum scale beside its heading.
        var sideBySideLayout = shortViewport && base.ActualWidth >= 910;
        var sideBySideSpectrum = shortViewport && mapWidth >= 565 && TopPanelMode == "acquired";
        TitleBounds = new Rect(12, shortViewport ? 3 : 10, base.ActualWidth - 24, shortViewport ? (sideBySideLayout ? 46 : 64) : 74);
        SpectrumPanelBounds = new Rect(sideWidth - 9, TitleBounds.Bottom + (shortViewport ? 5 : 14),
            mapWidth + 18, shortViewport ? (sideBySideSpectrum ? 86 : 105) : 144);
        SpectrumBounds = new Rect(sideWidth, SpectrumPanelBounds.Top + (shortViewport ? 35 : 43), mapWidth,
            shortViewport ? 47 : 74);
        SpectrumClipBounds = SpectrumBounds;
        var mapTop = SpectrumPanelBounds.Bottom + (shortViewport ? 24 : 32);
        // The map takes the height left after the bottom notices, but at least 62 px.
        var mapFrame = new Rect(sideWidth, mapTop, mapWidth, Math.Max(62, base.ActualHeight - mapTop - notices));
        // SetMeasuredFrame must run before MakeSide, which reads MapBounds to size the
        // projection's data column.
        var mapArea = SetMeasuredFrame(p, mapFrame, editorial: false);
        var side = MakeSide(mapFrame, base.ActualWidth, p.Representation == "residual", editorial: false);
        // Text defaults to the ink brush and to the width remaining up to a 12 px right margin.
        void Text(string role, string text, double x, double y, double size = 12, Brush? color = null, double? width = null,
            bool bold = false, bool right = false) =>
            DrawPresentationText(dc, role, text, x, y, size, color ?? ink, culture,
                width ?? Math.Max(20, ActualWidth - x - 12), bold, right);

        // The tooltip lists the label, signal notice, revision, evidence, and either the trace
        // labels or the projection caveat. DrawMapReferences replaces it when references exist.
        ToolTip = p.Label + "\n" + SignalNotice(p, es) + (p.DisplayedAverage is { } averageRevision ? "\n" + RevisionText(averageRevision, language) : "") +
            (notice.Length > 0 ? "\n" + notice : "") + "\n" +
            (TopPanelMode == "acquired" ? string.Join("\n", SelectedSpectrumTraces.Select(t => t.DisplayLabel(language))) + "\n" + (es ? "Celdas espectrales conservadas, no resolución cruda recuperada. No se promedian adquisiciones. Escala vertical común y firmada." : "Saved spectral cells, not recovered raw resolution. Acquisitions are not averaged. Common signed vertical scale.") : (es ? "Amplitud invertida integrada en Q. Los huecos conservan soporte no medido; no se interpolan." : "Inverted amplitude integrated over Q. Gaps retain unmeasured support; they are not interpolated."));
        dc.DrawRoundedRectangle(titleSurface, null, TitleBounds, 8, 8);
        dc.DrawRoundedRectangle(accent, null, new Rect(TitleBounds.Left, TitleBounds.Top, 4, TitleBounds.Height), 2, 2);
        var contentLeft = TitleBounds.Left + 14;
        var sameRowProjection = sideBySideLayout;
        // In the side-by-side layout the subtitle starts 42 percent across the title card, and the
        // title is narrowed to end 8 px before that point.
        var projectionLeft = sameRowProjection ? TitleBounds.Left + TitleBounds.Width * .42
            : contentLeft;
        Text("title", p.Label, contentLeft, TitleBounds.Top + (shortViewport ? 1 : 5),
            shortViewport ? 18 : 20, width: (sameRowProjection ? projectionLeft - 8 : TitleBounds.Right - 14) - contentLeft, bold: true);
        // The subtitle names the mode and axis. With a displayed average the revision is appended,
        // or it replaces the axis name in the side-by-side layout.
        var model = string.Concat(p.Mass ? "ZenteTix" : "DOSY", " · ", AxisName(p, es));
        if (p.DisplayedAverage is { } displayed) {
            model = sameRowProjection
                ? string.Concat(p.Mass ? "ZenteTix" : "DOSY", "   ·   ", es ? "Revisión: " : "Revision: ", displayed.RevisionId)
                : string.Concat(model, "    ·    ", RevisionText(displayed, language));
        }
        Text("subtitle", model, projectionLeft,
            TitleBounds.Top + (sameRowProjection ? 6 : shortViewport ? 24 : 32), shortViewport ? 12 : 13,
            width: TitleBounds.Right - projectionLeft - 10, bold: true);
        // The framing caption is chosen in this order: captured viewport, then auto-fitted range,
        // then full declared range.
        var view = p.CapturedViewport ? (es ? "Encuadre de la vista seleccionada; soporte numérico conservado" : "Selected view framing; numerical support retained") : p.AutoFitted ? (es ? "Encuadre visual ajustado; soporte numérico conservado" : "Visually fitted axis; numerical support retained") : (es ? "Rango completo declarado" : "Full declared range");
        if (p.UnmappedBins > 0) view += es ? $" · {p.UnmappedBins} bins fuera de la transformación molecular" : $" · {p.UnmappedBins} bins outside the molecular transform";
        var supportNotice = SignalNotice(p, es);
        // The raster is an affine zoom over the fully assembled saved grid.
        // Keep its coordinates and caveats upstream rather than describing a
        // local slice or a new interpolation as if these were new measurements.
        if (p.RasterDomain is not null) {
            view = (es ? "Zoom de vista; misma rejilla guardada · " : "Display zoom; same saved grid · ") + view;
            // When zoomed, the support notice is prefixed to show it describes the full map.
            if (supportNotice.Length > 0) supportNotice = (es ? "Mapa completo: " : "Full map: ") + supportNotice;
        }
        Text("support", (supportNotice.Length > 0 ? supportNotice + "   ·   " : "") + view,
            contentLeft, TitleBounds.Top + (sameRowProjection ? 24 : shortViewport ? 44 : 53), 12, muted,
            width: TitleBounds.Width - 28);
        dc.DrawRoundedRectangle(titleSurface, new Pen(line, 1), SpectrumPanelBounds, 8, 8);
        Text("spectrum-label", TopPanelMode == "acquired" ? (es ? "01   ESPECTROS ADQUIRIDOS CONSERVADOS" : "01   SAVED ACQUIRED SPECTRA") : (es ? "01   PROYECCIÓN DEL MAPA · NO ES UN ESPECTRO ADQUIRIDO" : "01   MAP PROJECTION · NOT AN ACQUIRED SPECTRUM"),
            SpectrumBounds.Left, SpectrumPanelBounds.Top + (shortViewport ? 2 : 5), 12, bold: true,
            width: SpectrumBounds.Width * (sideBySideSpectrum ? .47 : 1));
        // X runs from RightPpm at the left edge to LeftPpm at the right.
        double X(double ppm) => mapArea.Left + (p.RightPpm - ppm) / (p.RightPpm - p.LeftPpm) * mapArea.Width;
        // Y uses log10 Q, with the maximum at the top for DOSY and at the bottom for mass views.
        // Example: DOSY with logs 0 to 2 puts Q = 10 at mid-height.
        double Y(double q) => mapArea.Top + (p.Mass ? Math.Log10(q) - p.MinimumLog : p.MaximumLog - Math.Log10(q)) / (p.MaximumLog - p.MinimumLog) * mapArea.Height;
        if (TopPanelMode == "acquired" && SelectedSpectrumTraces.Count > 0) {
            var traceColors = new[] { Brushes.RoyalBlue, Brushes.Teal, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.DeepPink, Brushes.ForestGreen };
            var spectra = SelectedSpectrumTraces;
            // Each selected trace gets an equal column for its identity caption; columns under 240
            // px use the compact form.
            var cell = SpectrumBounds.Width / spectra.Count;
            for (var column = 0; column < spectra.Count; column++) {
                var t = spectra[column];
                var point = SideProjectionVisual.ReadableSeries(traceColors[t.SourceIndex % traceColors.Length], dark);
                Text("spectrum-identity", ShortSpectrumIdentity(t, language, compact: cell < 240),
                    SpectrumBounds.Left + column * cell, SpectrumPanelBounds.Top + (shortViewport ? 19 : 25), 11, point,
                    width: Math.Max(20, cell - 5));
            }
        } else {
            Text("spectrum-identity", TopSpectrumIdentity(language),
                SpectrumBounds.Left, SpectrumPanelBounds.Top + (shortViewport ? 19 : 25), 11, muted,
                width: SpectrumBounds.Width);
        }
        // The spectrum is drawn with the map's X, so a ppm value sits at the same horizontal
        // position in both panels.
        DrawTopSpectrum(dc, p, SpectrumBounds, X, line, dark);
        // With no saved traces in acquired mode, a hint to switch to the projection is shown in
        // the empty strip.
        if (TopPanelMode == "acquired" && SelectedSpectrumTraces.Count == 0)
            Text("spectrum-unavailable", es ? "No hay espectros conservados. Seleccione la proyección del mapa." : "No saved spectra. Select the map projection.",
                SpectrumBounds.Left + 8, SpectrumBounds.Top + 28, 12, muted, width: SpectrumBounds.Width - 16);
        var scaleText = TopPanelMode == "acquired" ? (es ? "Escala firmada común · no se promedian · " : "Common signed scale · not averaged · ") : (es ? "ΣQ amplitud invertida · " : "ΣQ inverted amplitude · ");
        var axisView = InteractiveAcquiredAxis();
        // The scale caption names the Y mode: manual, full, auto with 0 ppm detail, or auto.
        if (axisView is not null) scaleText += SpectrumAxisMode == AcquiredYMode.Manual ? "Y manual" : SpectrumAxisMode == AcquiredYMode.Full ? (es ? "Y completa · " : "full Y · ") : axisView.AutomaticDetail ? (es ? "Y auto · detalle 0 ppm · " : "auto Y · 0 ppm detail · ") : "Y auto · ";
        // Gain is omitted under manual limits because DrawTopSpectrum ignores SpectrumGain there.
        if (axisView is null || SpectrumAxisMode != AcquiredYMode.Manual) scaleText += (es ? "ganancia visual " : "visual gain ") + SpectrumGain.ToString("0", culture) + "×";
        // The clipped flag is set by DrawTopSpectrum, so it must be read after that call.
        if (SpectrumVisuallyClipped) scaleText += es ? " · picos recortados sólo en esta vista" : " · peaks clipped in this view only";
        Text("spectrum-scale", scaleText,
            sideBySideSpectrum ? SpectrumBounds.Left + SpectrumBounds.Width * .47 : SpectrumBounds.Left,
            sideBySideSpectrum ? SpectrumPanelBounds.Top + 3 : SpectrumPanelBounds.Bottom - 20, 11, muted,
            width: SpectrumBounds.Width * (sideBySideSpectrum ? .53 : 1));
        Text("map-heading", p.Mass ? (es ? "02   MAPA ZenteTix" : "02   ZenteTix MAP") : (es ? "02   MAPA DOSY" : "02   DOSY MAP"),
            mapArea.Left, mapTop - 21, 12, bold: true, width: 145);
        // The reference heading is shown only when references exist and the map is wider than 350
        // px, starting 147 px right of the map heading.
        if (p.References is { Length: > 0 } && mapArea.Width > 350)
            Text("reference-heading", ReferenceHeading(p, language), mapArea.Left + 147, mapTop - 20, 10,
                muted, width: mapArea.Width - 147);
        // Gutters are drawn before the map clip because they lie in the frame strips outside
        // MapBounds.
        DrawSupportGutters(dc, es, dark, culture, muted, editorial: false);
        dc.PushClip(new RectangleGeometry(mapArea));
        DrawZoomRaster(dc, p, mapArea);
        // Maps narrower than 500 px get four ppm divisions; wider ones get five.
        var columns = mapArea.Width < 500 ? 4 : 5;
        for (var i = 0; i <= columns; i++) {
            var ppm = p.RightPpm - (p.RightPpm - p.LeftPpm) * i / columns;
            dc.DrawLine(new Pen(line, .6), new System.Windows.Point(X(ppm), mapArea.Top), new System.Windows.Point(X(ppm), mapArea.Bottom));
        }
        // Short viewports use one grid row per 32 px, between 2 and 5. Example: 130 px gives 4.
        var rows = shortViewport ? Math.Clamp((int)(mapArea.Height / 32), 2, 5) : 5;
        for (var i = 0; i <= rows; i++) {
            // Rows are spaced evenly in log Q between MinimumLog and MaximumLog.
            var q = Math.Pow(10, p.MinimumLog + (p.MaximumLog - p.MinimumLog) * i / rows);
            dc.DrawLine(new Pen(line, .6), new System.Windows.Point(mapArea.Left, Y(q)), new System.Windows.Point(mapArea.Right, Y(q)));
        }
        dc.Pop();
        // References are drawn after the grid clip is popped; DrawMapReferences sets its own clip.
        DrawMapReferences(dc, p, mapArea, X, Y, language, culture, dark);
        dc.DrawRectangle(null, new Pen(line, 1), mapArea);
        for (var i = 0; i <= columns; i++) {
            var ppm = p.RightPpm - (p.RightPpm - p.LeftPpm) * i / columns;
            // Edge ticks sit on their line, and the last one is right-aligned. Inner ticks shift
            // 22 px left.
            Text("ppm-tick", ppm.ToString("G3", culture),
                i == 0 ? X(ppm) : i == columns ? X(ppm) : X(ppm) - 22, mapFrame.Bottom + 3,
                12, width: 60, right: i == columns);
        }
        for (var i = 0; i <= rows; i++) {
            var q = Math.Pow(10, p.MinimumLog + (p.MaximumLog - p.MinimumLog) * i / rows);
            Text("axis-tick", AxisTick(p, q, culture), mapArea.Left - 10, Y(q) - 8,
                12, width: 62, right: true);
        }
        var label = new FormattedText(AxisName(p, es), culture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 12, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Under the −90° rotation, x = −(centre + width/2) centres the label vertically on the
        // map, 4 px from the left edge.
        dc.PushTransform(new RotateTransform(-90));
        dc.DrawText(label, new System.Windows.Point(-(mapArea.Top + mapArea.Height / 2 + label.Width / 2), 4));
        dc.Pop();
        // The metric stores the label's unrotated on-screen box, with width and height swapped.
        displayTextMetrics.Add(new AveragePlotTextMetric("vertical-axis",
            new Rect(4, mapArea.Top + mapArea.Height / 2 - label.Width / 2, label.Height, label.Width), 12));
        Text("ppm-axis", "δ / ppm", mapArea.Left + mapArea.Width / 2 - 22, mapFrame.Bottom + (shortViewport ? 20 : 29),
            13, width: 80);
        // The projection gets the full frame and the map's Y, so its curves line up with map rows.
        DrawInteractiveProjection(dc, p, mapFrame, side, Y, language, ink, muted, line, background);
        var visibleLegend = VisibleProjectionLegend(p, language, compact: shortViewport);
        // The legend sits near the bottom and moves up 32 px when an evidence notice follows it.
        DrawPresentationText(dc, "legend", visibleLegend,
            mapArea.Left, base.ActualHeight - (shortViewport ? 26 : 35) - (notice.Length == 0 ? 0 : 32), 11, muted, culture,
            base.ActualWidth - mapArea.Left - 12, maxLines: 2);
        if (notice.Length > 0)
            DrawPresentationText(dc, "band-evidence", notice,
                mapArea.Left, base.ActualHeight - (shortViewport ? 33 : 41), 12, ink, culture,
                base.ActualWidth - mapArea.Left - 12, maxLines: 2);
    }
}
