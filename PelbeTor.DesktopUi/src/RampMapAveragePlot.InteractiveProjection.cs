/*
 * Draws the interactive side projection and the top spectrum strip, and supplies layout, tick and
 * legend helpers for the projection panels. DrawInteractiveProjection plots the observed or active
 * marginal on the map's log Q mapping, overlays the saved model's sum, bands and unassigned
 * remainder, and places band labels in the gutter. DrawTopSpectrum scales either the selected
 * acquired traces or the map's ppm projection, joins touching cells, and marks peaks pushed past
 * the strip edges. All text goes through DrawPresentationText, which records each drawn box in
 * displayTextMetrics.
 */
using System.Globalization;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;

using PelbeTor.Prime.App;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    /// <summary>
    /// Splits the bounds after a 61 px label column, and signed views put the zero origin in the
    /// middle of the usable width. Example: a width of 261 gives usable 200, so a signed curve
    /// starts at Left + 104 with 100 px each way, and an unsigned one starts at Left + 4 and spans
    /// 200.
    /// </summary>
    internal static SideProjectionVisual ReportProjectionVisual(Rect bounds, bool signed) {
        const double labelWidth = 61, padding = 4, axisWidth = 47;
        var usable = bounds.Width - labelWidth;
        return new SideProjectionVisual(bounds, bounds.Left + padding + (signed ? usable / 2 : 0.0),
            signed ? usable / 2 : usable, bounds.Right - axisWidth, signed);
    }

    /// <summary>
    /// Ticks are fractions of the common maximum; signed views need a negative tick.
    /// </summary>
    internal static double[] ReportProjectionTicks(bool signed) =>
        signed ? [-1, 0, 1] : [0, .5, 1];

    /// <summary>
    /// Unknown representations throw instead of falling back, so any new representation needs its
    /// own wording here.
    /// </summary>
    internal static string ProjectionLegend(string representation, string language, bool compact = false) {
        var es = language == "es";
        return representation switch {
            "model" => compact
                ? (es ? "Azul: activa G + max(O-G,0); guiones: suma; colores: modos; puntos: sin asignar. No son observaciones independientes."
                    : "Blue: active G + max(O-G,0); dashed: sum; colours: modes; dotted: unassigned. Not independent observations.")
                : (es ? "Azul: proyección activa (modelo + residuo positivo conservado) · discontinua: suma · colores: modos · puntos: sin asignar · no son observaciones independientes" : "Blue: active projection (model + retained positive residual) · dashed: sum · colours: modes · dotted: unassigned · not independent observations"),
            "residual" => es ? "Azul: residuo firmado O-G · escala común por máximo absoluto · no es una distribución de componentes" : "Blue: signed residual O-G · common absolute-maximum scale · not a component distribution",
            "original" => es ? "Azul: proyección original completa · umbral sólo visual · sin interpolar huecos ppm" : "Blue: complete original projection · display-only threshold · no interpolation across ppm gaps",
            _ => throw new ArgumentException("Invalid representation.", nameof(representation))
        };
    }

    private void DrawInteractiveProjection(DrawingContext dc, Prepared p, Rect area, SideProjectionVisual side,
        Func<double, double> y, string language, Brush ink, Brush muted, Brush line, Brush background) {
        // Residual values are signed differences, so they get the centred scale and the −1/0/1
        // ticks.
        var signed = p.Representation == "residual";
        var model = p.ProjectionModel;
        // A background counts as dark when its channel sum is below 384, that is, an average under
        // 128. Series brushes are then passed through ReadableSeries.
        var dark = background is SolidColorBrush bg && bg.Color.R + bg.Color.G + bg.Color.B < 384;
        // With a saved model the observed curve comes from the model; otherwise it is the active
        // marginal computed in Prepare.
        var values = model?.Observed ?? p.ActiveMarginal;
        var curveAxis = model is null ? p.Axis : SupportedCurveAxis(p, model);
        // A single maximum scales every curve, so the observed curve, model sum and bands stay
        // comparable.
        var maximum = SideProjectionVisual.Maximum(values, model, curveAxis);
        System.Windows.Media.Brush SideBrush(System.Windows.Media.Brush color) => SideProjectionVisual.ReadableSeries(color, dark);
        // Points with non-finite or non-positive Q are dropped because the y mapping takes log10
        // of Q.
        void Curve(IEnumerable<(double Q, double Value)> points, System.Windows.Media.Brush color, bool fill = false, DashStyle? dash = null)
            => side.DrawCurve(dc, points.Where(v => double.IsFinite(v.Q) && v.Q > 0)
                    .Select(v => side.Point(v.Value, maximum, y(v.Q))), new Pen(SideBrush(color), fill ? 1.5 : 1.2) {
                        DashStyle = dash ?? DashStyles.Solid
                    }, fill ? new SolidColorBrush(Color.FromArgb(25, 80, 130, 220)) : null);
        (side with { Bounds = ProfileDataBounds }).DrawGrid(dc, line, muted);
        var culture = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        DrawPresentationText(dc, "projection-heading", "Lateral · Σ I / Δlog₁₀ Q", side.Bounds.Left,
            area.Top - 21, 12, ink, culture, side.Bounds.Width, bold: true, maxLines: 1);
        // Signed ticks read −100, 0 and 100; the tick at 1 is shifted 10 px left instead of 4.
        var ticks = signed ? new[] { -1.0, 0, 1 } : new[] { 0.0, .5, 1 };
        foreach (var tick in ticks)
            DrawPresentationText(dc, "projection-tick", (100 * tick).ToString("0", culture),
                side.Origin + tick * side.CurveWidth - (tick == 1 ? 10 : 4), area.Bottom + 3, 12, ink, culture, 36, maxLines: 1);
        // The scale caption sits higher on viewports under 590 px tall, matching the compact
        // layout chosen in DrawInteractiveCanvas.
        DrawPresentationText(dc, "projection-scale", language == "es" ? "% del máximo común" : "% of common maximum",
            side.Bounds.Left, area.Bottom + (base.ActualHeight < 590 ? 20 : 29), 11, muted, culture, side.Bounds.Width, maxLines: 1);
        // Curves are clipped to the data column, so tall peaks do not extend into the label
        // gutter.
        dc.PushClip(new RectangleGeometry(ProfileDataBounds));
        // The filled blue observed curve is indexed by axis position, so values needs one entry
        // per Axis cell.
        Curve(p.Axis.Select((q, i) => (q, values[i])), Brushes.RoyalBlue, fill: true);
        var modelColors = new[] { Brushes.DarkOrange, Brushes.MediumPurple, Brushes.DeepPink,
            Brushes.ForestGreen, Brushes.Sienna, Brushes.SteelBlue };
        if (model is not null) {
            // The dashed model sum is evaluated on the supported curve axis, which stays inside
            // the finite positive range of the declared axis.
            Curve(curveAxis.Select(q => (q, Enumerable.Range(0, model.Bands.Length).Sum(k => SideProjectionVisual.BandDensity(model, k, q)))), Brushes.SlateGray, dash: DashStyles.Dash);
            // Band colours repeat every six bands, and each band's dash style comes from its
            // evidence marking.
            for (var b = 0; b < model.Bands.Length; b++)
                Curve(curveAxis.Select(q => (q, SideProjectionVisual.BandDensity(model, b, q))), modelColors[b % modelColors.Length], dash: EvidenceDash(p, model.Bands[b].Id));
            // The unassigned remainder is drawn only when it has exactly one value per axis cell.
            if (model.Unassigned.Length == p.Axis.Length) Curve(p.Axis.Select((q, i) => (q, model.Unassigned[i])), muted, dash: DashStyles.Dot);
        }
        DrawOriginalMaxima(dc, p, side, maximum, y,
            SideBrush(ink), 2.8);
        // The clip is popped before the boundary points are drawn; DrawBoundaryPoints checks
        // ProfileDataBounds on its own.
        dc.Pop();
        DrawBoundaryPoints(dc, p, side, values, maximum, y, editorial: false);
        // Without a model there are no bands to label.
        if (model is null) return;
        // Label height is measured from a sample id at 12 px for the current DPI, plus 2 px of
        // spacing.
        var labelHeight = Math.Ceiling(new FormattedText("G10", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, ink,
            VisualTreeHelper.GetDpi(this).PixelsPerDip).Height) + 2;
        // Only bands whose peak point lies inside the data column get a label, and PlaceLabels
        // returns their gutter positions.
        var labels = side.PlaceLabels(model.Bands.Select((band, k) => (k, band.Id,
            side.Point(SideProjectionVisual.BandDensity(model, k, band.Center), maximum,
                y(band.Center)))).Where(v => ProfileDataBounds.Contains(v.Item3)), selectedBand: -1, labelHeight: labelHeight);
        foreach (var label in labels) {
            var color = SideBrush(modelColors[label.Band % modelColors.Length]);
            DrawGutterLeader(dc, color, label, 0.85);
            DrawPresentationText(dc, "band-label", MarkedBandId(p, label.Id), label.Bounds.Left, label.Bounds.Top,
                12, color, CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB"),
                label.Bounds.Width, maxLines: 1);
        }
    }

    /// <summary>
    /// Projection mode shows a fixed support caption; acquired mode joins a short identity for each
    /// selected trace.
    /// </summary>
    private string TopSpectrumIdentity(string language) {
        var es = language == "es";
        if (TopPanelMode == "projection") return es ? "Soporte ppm admitido por la inversión; los huecos no se rellenan" : "Inversion-admitted ppm support; gaps are not filled";
        var spectra = SelectedSpectrumTraces;
        return string.Join("   ·   ", spectra.Select(t => ShortSpectrumIdentity(t, language)));
    }

    private static string ShortSpectrumIdentity(AverageSpectrumTrace t, string language, bool compact = false) {
        var es = language == "es";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        // Source and row numbers are shown 1-based. Example: SourceIndex 0, no experiment number
        // and RowIndex 4 give "R1 row 5".
        var number = $"R{t.SourceIndex + 1} " + (t.ExperimentNumber is { } value ? $"exp. {value}" : (es ? $"fila {t.RowIndex + 1}" : $"row {t.RowIndex + 1}"));
        // b is shown in units of 10⁹ s/m² with three significant digits, so 2.5e9 becomes 2.5×10⁹.
        // Compact mode leaves out the cell count.
        return number + $" · b={(t.BValueSi / 1e9).ToString("G3", culture)}×10⁹ s/m²" + (compact ? "" : $" · {t.Ppm.Length} " + (es ? "celdas" : "cells"));
    }

    private void DrawTopSpectrum(DrawingContext dc, Prepared p, Rect bounds, Func<double, double> x, Brush line, bool dark) {
        // Segment metrics and the clipped flag describe only the latest draw, so they are reset
        // first.
        spectrumSegments.Clear();
        SpectrumConnectedSegments = 0;
        SpectrumVisuallyClipped = false;
        var spectra = TopPanelMode == "acquired" ? SelectedSpectrumTraces : Array.Empty<AverageSpectrumTrace>();
        // Starting low and high at zero keeps the baseline inside the scale, even for data that is
        // all positive.
        double low = 0, high = 0;
        foreach (var values in TopPanelMode == "acquired" ? spectra.Select(t => t.Intensity) : new[] { p.SpectralProjection })
            foreach (var value in values)
                if (double.IsFinite(value)) { low = Math.Min(low, value); high = Math.Max(high, value); }
        // Values are normalised by the larger magnitude. Example: data from −0.5 to 2 gives
        // absolute 2, lower −0.25 and upper 1.
        var absolute = Math.Max(-low, high);
        var lower = absolute > 0 ? low / absolute : 0;
        var upper = absolute > 0 ? high / absolute : 1;
        // Any side that has signal gets at least 12 percent of room. A dip of −0.01 becomes −0.12,
        // while data that is only positive keeps lower at 0.
        if (lower < 0) lower = Math.Min(-.12, lower);
        if (upper > 0) upper = Math.Max(.12, upper);
        // All-zero data falls back to a 0..1 scale.
        if (upper <= lower) { lower = 0; upper = 1; }
        // The axis view is null in report mode, in projection mode and with no prepared view, so
        // those cases use the proportional path below.
        var axisView = InteractiveAcquiredAxis();
        var manualAxis = axisView is not null && SpectrumAxisMode == AcquiredYMode.Manual;
        var visibleAxisAdjusted = axisView is not null && (manualAxis || axisView.AutomaticDetail || p.RasterDomain is not null && SpectrumAxisMode == AcquiredYMode.Auto);
        // General pixel proportions remain independent of map selection. Visible
        // raster domains use exact declared limits. Detail auto mode is a narrower
        // assigned envelope; manual mode is user-selected.
        double Y(double value) {
            // The adjusted path maps the axis view's High to the top and Low to the bottom, and
            // gain stretches values except under manual limits. The proportional path maps upper
            // to the top and lower to the bottom. Example: upper 1, lower −0.25, gain 1 and value
            // 0 give 0.8 of the height.
            var y = visibleAxisAdjusted
                ? (axisView!.Bounds.High - value * (manualAxis ? 1 : SpectrumGain))
                  / (axisView.Bounds.High - axisView.Bounds.Low)
                : (upper - value / Math.Max(absolute, double.Epsilon) * SpectrumGain) / (upper - lower);
            // Clamping to ±1e5 strip heights bounds the coordinates produced at high gain, and a 2
            // px inset is kept at each edge.
            return bounds.Top + 2 + Math.Clamp(y, -1e5, 1e5) * (bounds.Height - 4);
        }
        // Cut marks are keyed by rounded x and by edge, so overlapping traces share a single
        // marker.
        var cutMarks = new HashSet<(int x, bool top)>();
        void Trace(string key, double[] ppm, double[] widths, double[] intensity, Brush color) {
            // Two cells touch when the distance between their centres is at most their mean width,
            // plus a tiny relative tolerance. Example: centres 1.00 and 1.01 with widths 0.01
            // touch.
            bool Adjacent(int a, int b) =>
                Math.Abs(ppm[b] - ppm[a])
                    <= (widths[a] + widths[b]) / 2 + 1e-9 * Math.Max(1, Math.Max(Math.Abs(ppm[a]), Math.Abs(ppm[b])));
            var pen = new Pen(SideProjectionVisual.ReadableSeries(color, dark), 1.35);
            // Cut detection runs only when an axis view exists, once for the top edge and once for
            // the bottom.
            if (axisView is not null)
                foreach (var top in new[] { true, false }) {
                    // extreme holds the most extreme clipped point of the current run; EndCut
                    // records its x position and starts a new run.
                    var extreme = -1;
                    void EndCut() {
                        if (extreme < 0) return;
                        cutMarks.Add(((int)Math.Round(x(ppm[extreme])), top));
                        extreme = -1;
                    }
                    for (var i = 0; i < ppm.Length; i++) {
                        // A gap in ppm support ends the run, so separate peaks get separate marks.
                        if (i > 0 && !Adjacent(i - 1, i)) EndCut();
                        // Points outside the visible ppm range, or with non-finite intensity, also
                        // end the run.
                        if (ppm[i] < p.LeftPpm || ppm[i] > p.RightPpm || !double.IsFinite(intensity[i])) {
                            EndCut();
                            continue;
                        }
                        var yy = Y(intensity[i]);
                        // A point counts as clipped past the 2 px inset. The run keeps the highest
                        // intensity for the top edge and the lowest for the bottom edge.
                        if (top ? yy < bounds.Top + 2 : yy > bounds.Bottom - 2) {
                            SpectrumVisuallyClipped = true;
                            if (extreme < 0 || (top ? intensity[i] > intensity[extreme] : intensity[i] < intensity[extreme])) extreme = i;
                        } else EndCut();
                    }
                    EndCut();
                }
            // previous holds the first index of the connected run being drawn.
            var previous = -1;
            for (var i = 0; i < ppm.Length; i++) {
                if (!double.IsFinite(intensity[i])) continue;
                var yy = Y(intensity[i]);
                // Any in-range point outside the strip sets the clipped flag, even when no cut
                // marks are computed.
                if (ppm[i] >= p.LeftPpm && ppm[i] <= p.RightPpm && (yy < bounds.Top || yy > bounds.Bottom)) SpectrumVisuallyClipped = true;
                // brokenBefore and brokenAfter are true when the point joins a finite, touching
                // neighbour on that side.
                var brokenBefore = i > 0 && Adjacent(i - 1, i) && double.IsFinite(intensity[i - 1]);
                var brokenAfter = i + 1 < ppm.Length && Adjacent(i, i + 1) && double.IsFinite(intensity[i + 1]);
                if (!brokenBefore) previous = i;
                if (brokenBefore) dc.DrawLine(pen, new System.Windows.Point(x(ppm[i - 1]), Y(intensity[i - 1])), new System.Windows.Point(x(ppm[i]), yy));
                // A cell with no connected neighbour is drawn as a horizontal bar across its own
                // ppm width.
                if (!brokenBefore && !brokenAfter)
                    dc.DrawLine(pen, new System.Windows.Point(x(ppm[i] - widths[i] / 2), yy), new System.Windows.Point(x(ppm[i] + widths[i] / 2), yy));
                // The run ends at this point, so its first and last indices go into
                // spectrumSegments and the connected count.
                if (!brokenAfter) {
                    spectrumSegments.Add(new SpectrumSegmentMetric(key, previous, i));
                    SpectrumConnectedSegments++;
                }
            }
        }
        // The baseline position is kept in SpectrumZeroY.
        SpectrumZeroY = Y(0);
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawLine(new Pen(line, 1), new System.Windows.Point(bounds.Left, SpectrumZeroY), new System.Windows.Point(bounds.Right, SpectrumZeroY));
        var colors = new[] { Brushes.RoyalBlue, Brushes.Teal, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.DeepPink, Brushes.ForestGreen };
        // If no finite value is non-zero, only the baseline is drawn.
        if (absolute > 0) {
            // Colours follow SourceIndex with the same six-colour palette used for the identity
            // captions, so each ramp keeps one colour.
            if (TopPanelMode == "acquired")
                foreach (var spectrum in spectra)
                    Trace(spectrum.Key, spectrum.Ppm, spectrum.WidthPpm, spectrum.Intensity, colors[spectrum.SourceIndex % colors.Length]);
            else Trace("projection", p.Ppm, p.PpmWidths, p.SpectralProjection, Brushes.RoyalBlue);
        }
        // A bounded marker is enough to tell an overplotted peak from a separate signal.
        foreach (var (ppmX, top) in cutMarks) {
            // Each mark is a filled triangle 6 px wide and 5 px deep, with its apex 1 px inside
            // the clipped edge.
            var yy = top ? bounds.Top + 1 : bounds.Bottom - 1;
            var dir = top ? 5 : -5;
            var geom = new StreamGeometry();
            using (var c = geom.Open()) {
                c.BeginFigure(new System.Windows.Point(ppmX, yy), true, true);
                c.LineTo(new System.Windows.Point(ppmX - 3, yy + dir), true, false);
                c.LineTo(new System.Windows.Point(ppmX + 3, yy + dir), true, false);
            }
            dc.DrawGeometry(Brushes.DarkOrange, null, geom);
        }
        dc.Pop();
    }

    private void DrawPresentationText(DrawingContext dc, string role, string text, double x, double y, double size, Brush brush,
        CultureInfo culture, double width, bool bold = false, bool right = false, int maxLines = 1) {
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);
        // Text is set in Segoe UI at the current DPI, at least 20 px wide, limited to maxLines and
        // trimmed with an ellipsis.
        var laidOut = new FormattedText(text, culture, FlowDirection.LeftToRight, typeface, size, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(20, width), MaxLineCount = maxLines, Trimming = TextTrimming.CharacterEllipsis };
        // Right alignment subtracts the laid-out width, so x is then the right edge.
        var actualX = right ? x - laidOut.Width : x;
        dc.DrawText(laidOut, new System.Windows.Point(actualX, y));
        // The drawn box and font size are added to displayTextMetrics, which OnRender clears on
        // every pass.
        displayTextMetrics.Add(new AveragePlotTextMetric(role, new Rect(actualX, y, laidOut.Width,
            laidOut.Height), size));
    }
}
