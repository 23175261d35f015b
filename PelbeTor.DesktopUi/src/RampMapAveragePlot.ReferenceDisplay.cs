/*
 * Collects per-ramp reference peaks and shows them on the map. PrepareReferences reads each
 * source's reviewed regions, or falls back to references in a saved calibration JSON, and stores
 * each reference's coordinate in the map's axis units, or null when it cannot be computed. At draw
 * time, references from different ramps that agree in name, reliability, coordinate and ppm bin
 * are grouped, drawn as crosshair markers, and given callouts placed to avoid earlier ones.
 * Off-frame and missing coordinates are summarised in headings and the tooltip.
 */
using System.Globalization;

using System.Text.Json;

using System.Windows;

using System.Windows.Media;

using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {
    /// <summary>
    /// Markers from the latest DrawMapReferences pass, including those left without a callout.
    /// </summary>
    internal IReadOnlyList<AverageReferenceMarkerMetric> RenderedReferenceMarkers => referenceMarkers;
    /// <summary>
    /// The callout list is reported as empty whenever no markers were recorded.
    /// </summary>
    internal IReadOnlyList<string> RenderedReferenceCallouts => referenceMarkers.Count == 0 ? [] : referenceCallouts;

    /// <summary>
    /// Returns the width of the ppm cell whose centre is nearest. Example: centres 1.0 and 1.1 with
    /// widths 0.1 and a query of 1.04 return 0.1.
    /// </summary>
    private static double SourceBinWidth(RampMapSource source, double ppm) {
        var map = source.Map;
        // Returns 0 for empty maps, widths that do not match the ppm count, or a non-finite width;
        // SameCallout then requires an exact ppm match.
        if (map.Ppm.Length == 0 || map.WidthPpm.Length != map.Ppm.Length) return 0;
        var index = Enumerable.Range(0, map.Ppm.Length).MinBy(i => Math.Abs(map.Ppm[i] - ppm));
        return double.IsFinite(map.WidthPpm[index]) ? Math.Abs(map.WidthPpm[index]) : 0;
    }

    /// <summary>
    /// Runs once per source, and ct is checked between sources.
    /// </summary>
    private static AverageReferenceCoordinate[] PrepareReferences(IEnumerable<RampMapSource> sources, CancellationToken ct) {
        var output = new List<AverageReferenceCoordinate>();
        // sourceIndex counts every source, including those without references, so it follows
        // source order and matches the R numbers shown.
        var sourceIndex = 0;
        double coordinate = 0;
        foreach (var source in sources) {
            ct.ThrowIfCancellationRequested();
            // Each reviewed region yields one entry; its coordinate is null when
            // DosyReferenceCoordinate.TryGet fails.
            var values = DosyReferenceReview.Regions(source.Map);
            foreach (var value in values)
                output.Add(new AverageReferenceCoordinate(sourceIndex, source.Id, source.Label, value.Label,
                    value.Ppm,
                    DosyReferenceCoordinate.TryGet(source.Map, value, source.Axis, out coordinate)
                        ? coordinate : null, value.MeasuredD, value.Reliable, SourceBinWidth(source, value.Ppm)));
            // Existing field-calibrated maps predate the schema's direct region
            // display coordinates. Their saved equation remains the only
            // evaluable source of truth; we never sample D in the renderer.
            if (values.Length == 0 && source.AxisRecipe.TryGetValue("calibrationJson", out var calibration))
                output.AddRange(PrimeReferenceCoordinates(source, sourceIndex, calibration));
            sourceIndex++;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Parsed lazily, with the document disposed when enumeration ends or stops. Blank or malformed
    /// JSON, or a missing or non-array References property, yields nothing.
    /// </summary>
    private static IEnumerable<AverageReferenceCoordinate> PrimeReferenceCoordinates(
        RampMapSource source, int sourceIndex, string json) {
        if (string.IsNullOrWhiteSpace(json)) yield break;
        JsonDocument document;
        try { document = JsonDocument.Parse(json); } catch (JsonException) { yield break; }
        using (document) {
            if (!TryGetPropertyIgnoringCase(document.RootElement, "References", out var references)
                || references.ValueKind != JsonValueKind.Array) yield break;
            // Entries need a non-blank string Name and a finite Ppm; other entries are skipped.
            foreach (var r in references.EnumerateArray()) {
                if (!TryGetPropertyIgnoringCase(r, "Name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String) continue;
                var name = nameElement.GetString();
                if (string.IsNullOrWhiteSpace(name) || FiniteNumber(r, "Ppm") is not double ppm) continue;
                // MeasuredD is optional and is passed to the coordinate conversion together with
                // the map's own measured D.
                var measured = FiniteNumber(r, "MeasuredD");
                double coordinate = 0;
                // Reliable requires a finite R2 of at least 0.95, so a missing R2 counts as
                // unreliable.
                yield return new AverageReferenceCoordinate(sourceIndex, source.Id, source.Label,
                    name,
                    ppm,
                    DosyReferenceCoordinate.TryGet(source.Map.MeasuredD, measured, source.Axis, out coordinate) ? coordinate : null,
                    measured,
                    FiniteNumber(r, "R2") is >= .95,
                    SourceBinWidth(source, ppm));
            }
        }
    }

    /// <summary>
    /// Property names are compared without regard to case, and the first match wins. Non-object
    /// elements return false.
    /// </summary>
    internal static bool TryGetPropertyIgnoringCase(JsonElement row, string name, out JsonElement value) {
        value = default;
        if (row.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in row.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                value = property.Value;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Gives null for a missing property, a non-number, or any value that is not finite.
    /// </summary>
    internal static double? FiniteNumber(JsonElement row, string name) =>
        TryGetPropertyIgnoringCase(row, name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;

    /// <summary>
    /// Two entries share a callout only when they come from different ramps, have equal reliability
    /// and the same trimmed name ignoring case, have positive coordinates equal to a 1e-9 log
    /// ratio, and differ in ppm by at most half the smaller bin width. Example: widths 0.01 and
    /// 0.02 allow a difference of 0.005.
    /// </summary>
    private static bool SameCallout(AverageReferenceCoordinate a, AverageReferenceCoordinate b) =>
        a.SourceIndex != b.SourceIndex && a.Reliable == b.Reliable &&
        StringComparer.OrdinalIgnoreCase.Equals(a.Name.Trim(), b.Name.Trim()) &&
        a.Coordinate is > 0 && b.Coordinate is > 0 &&
        Math.Abs(Math.Log(a.Coordinate.Value / b.Coordinate.Value)) <= 1e-9 &&
        Math.Abs(a.Ppm - b.Ppm) <= Math.Min(a.PpmBinWidth, b.PpmBinWidth) * .5;

    /// <summary>
    /// Groups greedily in source order; an entry joins the first group where every member matches
    /// it. Because SameCallout requires different sources, a group holds at most one entry per
    /// ramp.
    /// </summary>
    private static List<List<AverageReferenceCoordinate>> ReferenceGroups(
        IEnumerable<AverageReferenceCoordinate> entries,
        Func<AverageReferenceCoordinate, AverageReferenceCoordinate, bool>? overlap = null) {
        var groups = new List<List<AverageReferenceCoordinate>>();
        foreach (var r in entries.OrderBy(a => a.SourceIndex)) {
            var group = groups.FirstOrDefault(g => g.All(s => SameCallout(s, r) && (overlap?.Invoke(s, r) ?? true)));
            if (group is null) groups.Add([r]);
            else group.Add(r);
        }
        return groups;
    }

    /// <summary>
    /// Names whose part before " · " is TTMS, ignoring case, are shortened to that; other names
    /// stay whole.
    /// </summary>
    private static string ShortName(string name) => name.IndexOf(" · ", StringComparison.Ordinal) is var cut and >= 0 && name[..cut].Trim().Equals("TTMS", StringComparison.OrdinalIgnoreCase) ? "TTMS" : name;

    /// <summary>
    /// A reference is inside the frame when its coordinate is positive and its ppm and log10
    /// coordinate fall within the view's ranges.
    /// </summary>
    private static bool InsideFrame(Prepared p, AverageReferenceCoordinate r) =>
        r.Coordinate is > 0 && (r.Ppm >= Math.Min(p.LeftPpm, p.RightPpm) && r.Ppm <= Math.Max(p.LeftPpm, p.RightPpm) &&
        Math.Log10(r.Coordinate.Value) >= p.MinimumLog && Math.Log10(r.Coordinate.Value) <= p.MaximumLog);

    private static string OffFrameNotice(Prepared p, string language) {
        var es = language == "es";
        // Only positive coordinates that fall outside the view are grouped here; references with
        // no coordinate are counted separately.
        var groups = ReferenceGroups((p.References ?? []).Where(r => r.Coordinate is > 0 && !InsideFrame(p, r)), null);
        if (groups.Count == 0) return "";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        // The first two groups are listed with four significant digits, plus a ramp count when
        // several ramps share a group.
        var summary = string.Join("; ", groups.Take(2).Select(g => ShortName(g[0].Name) + " · " + (p.Mass ? "M eq. " : "D ") + g[0].Coordinate!.Value.ToString("G4", culture) + (p.Mass ? " Da" : " ×10⁻⁹ m²/s") + (g.Count > 1 ? (es ? $" ({g.Count} rampas)" : $" ({g.Count} ramps)") : "")));
        // Example: four groups give two summaries followed by "; +2".
        if (groups.Count > 2) summary += "; +" + (groups.Count - 2);
        return (es ? "Fuera del encuadre: " : "Outside the view: ") + summary + (es ? ". Revisar rango completo." : ". Review full range.");
    }

    private static string ReferenceCoordinateNotice(Prepared p, string language) {
        var es = language == "es";
        // References with a null coordinate are reported as a count, with no position drawn for
        // them.
        var unavailable = (p.References ?? []).Count(r => r.Coordinate is null);
        var text = p.Mass ? (es ? "◇ Referencias por rampa en su coordenada M(D) equivalente; no es su masa molar real ni una componente del promedio." : "◇ Per-ramp references at their equivalent M(D) coordinate; not their true molar mass or an average component.")
            : (es ? "◇ Referencias por rampa en su D guardada; no se promedian ni se añaden a la distribución." : "◇ Per-ramp references at their saved D; not averaged or added to the distribution.");
        if (unavailable > 0) text += es ? $" {unavailable} sin coordenada válida: no se extrapolan." : $" {unavailable} without a valid coordinate: no extrapolation.";
        // The off-frame summary comes before the coordinate explanation.
        var off = OffFrameNotice(p, language);
        return off.Length == 0 ? text : off + " " + text;
    }

    private static string ReferenceHeading(Prepared p, string language) {
        var es = language == "es";
        var unavailable = (p.References ?? []).Count(r => r.Coordinate is null);
        var off = OffFrameNotice(p, language);
        // When references are off frame, that summary replaces the generic heading.
        if (off.Length > 0) return off + (unavailable > 0 ? (es ? $" · {unavailable} pendientes" : $" · {unavailable} unavailable") : "");
        var text = p.Mass ? (es ? "◇ Referencias: M(D) equivalente, no masa real" : "◇ References: equivalent M(D), not true mass") : (es ? "◇ Referencias: D individual guardada" : "◇ References: individually saved D");
        return unavailable == 0 ? text : text + (es ? $" · {unavailable} pendientes" : " · " + unavailable + " unavailable");
    }

    private void DrawMapReferences(DrawingContext dc, Prepared p, Rect area, Func<double, double> x, Func<double, double> y,
        string language, CultureInfo culture, bool dark) {
        // Both lists describe only this pass, so they are cleared even when nothing is drawn.
        referenceMarkers.Clear();
        referenceCallouts.Clear();
        var source = p.References;
        if (source is null || source.Length == 0) return;
        var es = language == "es";
        // Interactive mode uses 11 px callouts and report mode 13 px.
        var displayMode = ReportLanguage is null;
        var size = displayMode ? 11d : 13d;
        var placed = new List<Rect>();
        System.Windows.Point Point(AverageReferenceCoordinate r) => new(x(r.Ppm), y(r.Coordinate!.Value));
        dc.PushClip(new RectangleGeometry(area));
        // Only references with a positive coordinate that lands inside the map area are grouped.
        // Callouts are merged only when their markers are within 5 px of each other.
        var groups = ReferenceGroups(p.References!.Where(r => {
            if (r.Coordinate is not > 0) return false;
            return area.Contains(Point(r));
        }), (a, b) => (Point(a) - Point(b)).Length <= 5);
        // R numbers are appended to single-ramp labels only when references come from more than
        // one source.
        var multipleSources = p.References!.Select(r => r.SourceIndex).Distinct().Count() > 1;
        // Groups are placed from lowest coordinate upward, with ties broken by source, so earlier
        // groups take the preferred spots.
        foreach (var group in groups.OrderBy(g => g[0].Coordinate).ThenBy(g => g[0].SourceIndex)) {
            var first = group[0];
            var point = Point(first);
            // Reliable references are drawn in cyan and unreliable ones in orange.
            var color = SideProjectionVisual.ReadableSeries(
                first.Reliable ? Brushes.DarkCyan : Brushes.DarkOrange, dark);
            var marker = new Pen(color, 1.6);
            // Each distinct marker position gets a 5 px ring with 8 px crosshair arms.
            foreach (var p2 in group.Select(Point).Distinct()) {
                dc.DrawEllipse(dark ? new SolidColorBrush(Color.FromRgb(30, 47, 67)) : Brushes.White, marker, p2, 5, 5);
                dc.DrawLine(marker, p2 - new System.Windows.Vector(8, 0), p2 + new System.Windows.Vector(8, 0));
                dc.DrawLine(marker, p2 - new System.Windows.Vector(0, 8), p2 + new System.Windows.Vector(0, 8));
            }
            // Grouped callouts show the ramp count instead of an R number.
            var label = ShortName(first.Name) + (group.Count > 1
                ? (es ? $" · {group.Count} rampas" : $" · {group.Count} ramps")
                : (multipleSources ? $" · R{first.SourceIndex + 1}" : ""));
            // Width is estimated at 0.56 of the font size per character plus 10, kept between 95
            // and 225 and no wider than the area. Example: 20 characters at 11 px give 133 px.
            var width = Math.Min(area.Width - 8, Math.Max(95, Math.Min(225, label.Length * size * .56 + 10)));
            var height = size + 6;
            // The preferred spot is up and to the left of the marker, clamped inside the area with
            // a 4 px margin.
            var left = Math.Clamp(point.X - width - 10, area.Left + 4, area.Right - width - 4);
            var top = Math.Clamp(point.Y - height - 8, area.Top + 4, Math.Max(area.Top + 4, area.Bottom - height - 4));
            // Candidate columns are the preferred spot, the right of the marker, both area edges,
            // and positions just beside each callout already placed.
            var columns = new[] { left, Math.Clamp(point.X + 10, area.Left + 4, area.Right - width - 4), area.Left + 4, area.Right - width - 4 }
                .Concat(placed.SelectMany(r => new[] { r.Left - width - 2, r.Right + 2 })).Distinct();
            // Candidate rows likewise include positions just above and below each placed callout.
            var rows = new[] { top, area.Top + 4, area.Bottom - height - 4 }
                .Concat(placed.SelectMany(r => new[] { r.Top - height - 2, r.Bottom + 2 })).Distinct();
            // From the candidates that fit inside the area and overlap no placed callout, the one
            // nearest the preferred spot by horizontal plus vertical distance wins.
            var candidate = columns.SelectMany(cx => rows, (cx, cy) => new { cx, cy })
                .Where(a => a.cx >= area.Left + 4 && a.cx + width <= area.Right - 4 + .00001 && a.cy >= area.Top + 4 && a.cy + height <= area.Bottom - 4 + .00001)
                .Select(a => new { a, rect = new Rect(a.cx, a.cy, width, height) })
                .Where(a => !placed.Any(r => r.IntersectsWith(a.rect))).OrderBy(a => Math.Abs(a.a.cx - left) + Math.Abs(a.a.cy - top)).Select(a => a.rect).FirstOrDefault(Rect.Empty);
            // When no spot is free, the group's markers are recorded with an empty callout
            // rectangle and no label is drawn.
            if (candidate.IsEmpty) {
                foreach (var r in group) referenceMarkers.Add(new AverageReferenceMarkerMetric(
                    r.SourceIndex, r.Name, r.Ppm, r.Coordinate!.Value, Point(r), Rect.Empty, p.Mass));
                continue;
            }
            placed.Add(candidate);
            // The leader runs from the marker to the middle of the callout's right edge.
            dc.DrawLine(new Pen(color, .7), point, new System.Windows.Point(candidate.Right, candidate.Top + candidate.Height / 2));
            dc.DrawRoundedRectangle(new SolidColorBrush(dark ? Color.FromArgb(225, 30, 47, 67) : Color.FromArgb(225, 255, 255, 255)), null, candidate, 3, 3);
            DrawPresentationText(dc, ReportLanguage is null ? "reference-marker" : "report-reference-marker", label, candidate.Left + 3, candidate.Top + 1, size, color,
                culture, candidate.Width - 6, maxLines: 1);
            referenceCallouts.Add(label);
            foreach (var r in group) referenceMarkers.Add(new AverageReferenceMarkerMetric(
                r.SourceIndex, r.Name, r.Ppm, r.Coordinate!.Value, Point(r), candidate, p.Mass));
        }
        dc.Pop();
        // This replaces any tooltip set earlier in the pass, listing every reference, including
        // those off frame or without a coordinate.
        ToolTip = ReferenceCoordinateNotice(p, language) + "\n" +
            string.Join("\n", p.References.Select(r => "R" + (r.SourceIndex + 1) + " · " + r.SourceLabel + " · " + r.Name + " · δ " + r.Ppm.ToString("F4", culture) + " ppm · "
                + (r.Coordinate is double v ? (p.Mass ? "M equiv. " : "D ") + v.ToString("G5", culture) + (p.Mass ? " Da" : " ×10⁻⁹ m²/s") : (es ? "coordenada no disponible" : "coordinate unavailable"))
                + (r.MeasuredD is double md && md > 0 ? (es ? " · D medida " : " · measured D ") + md.ToString("G5", culture) + " ×10⁻⁹ m²/s" : "")));
        var legend = EvidenceLegend(p, language);
        ToolTip += legend.Length > 0 ? "\n" + legend : "";
    }

}
