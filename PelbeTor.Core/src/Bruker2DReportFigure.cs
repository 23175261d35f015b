/*
 * Builds a standalone SVG string from a saved Bruker 2D revision using only its stored columns,
 * measured D axis and metadata. The figure has three parts: a top strip of each column's first
 * signed observed value, a heat map of the stored distributions over a ppm axis and a logarithmic
 * D axis, and a summed projection at the right. Local helpers append text and line elements, pick
 * Spanish or English text, and convert source column indices to ppm.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace PelbeTor.Core;

/// <summary>
/// Portable static browser figure from a saved Bruker 2D revision. It draws only persisted
/// columns, axes and distributions; nothing is recalculated at report time.
/// </summary>
internal static class Bruker2DReportFigure
{
    /// <summary>
    /// Needs at least one column and one D value, because columns[0], axis[0] and axis[^1] are
    /// indexed directly, and it needs positive D values for the logarithms.
    /// </summary>
    internal static string Svg(Bruker2DAnalysisRevision revision, bool english)
    {
        var s = new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 1320 810' role='img'><title>" + Encode(Localize("DOSY: revisión guardada", "DOSY: saved revision")) + "</title><rect width='1320' height='810' fill='white'/><g font-family='Segoe UI,Arial,sans-serif' fill='#183247'>");
        var columns = revision.Columns;
        var axis = revision.MeasuredD; int rows = axis.Length; int count = columns.Length;
        // Gives the ppm width of one source column: Hz divided by MHz gives ppm, and that is
        // divided by the column count, so 6000 Hz / 600 MHz / 1000 = 0.01 ppm.
        double sourceStep = revision.Metadata.SpectralWidthHz / revision.Metadata.FrequencyMHz / revision.Metadata.Columns;
        double ppmHigh = ColumnPpm(columns[0].FirstSourceColumn);
        // ppmLow uses the index just past the last column's span, so the x axis covers that
        // column's full width.
        var last = columns[^1]; double ppmLow = ColumnPpm(last.FirstSourceColumn + last.SourceColumnCount);
        double ppmSpan = ppmHigh - ppmLow;
        // The D axis runs logarithmically from the first to the last measured value, which puts
        // axis[0] at the bottom.
        double logLow = Math.Log(axis[0]), logSpan = Math.Log(axis[^1]) - logLow;
        text(30, 36, Localize("DOSY · difusión medida", "DOSY · measured diffusion"), 26);
        text(30, 64, Localize("Revisión ", "Revision ") + revision.RevisionId, 13, "#52697c");
        text(30, 89, Localize("BETA portable v5 · QA sintética, no aceptación experimental", "Portable v5 BETA · synthetic QA, not experimental acceptance"), 14, "#9b5300");

        s.Append("<rect x='77' y='108' width='995' height='125' rx='10' fill='#f1f6fa' stroke='#d3e0e9'/>");
        text(95, 131, Localize("01 · ADQUISICIÓN 1 · media firmada por bin", "01 · ACQUISITION 1 · signed mean per bin"), 14);
        double observedScale = columns.Max(c => Math.Abs(c.SignedObserved[0]));
        // Each value is divided by the largest magnitude, so the strip spans at most −1 to 1, and
        // an all-zero first row gives all zeros.
        double[] observed = columns.Select(c => observedScale == 0 ? 0 : c.SignedObserved[0] / observedScale).ToArray();
        // oMin is never above 0, and the span is at least 1e-300, so Oy stays finite when every
        // value is 0. For values in [−0.2, 1], oMin is −0.2 and the span is 1.2.
        double oMin = Math.Min(0, observed.Min()), oSpan = Math.Max(Math.Max(0, observed.Max()) - oMin, 1e-300);
        double Oy(double v) => 215 - 65 * (v - oMin) / oSpan;
        // ppm decreases to the right: ppmHigh lands at x = 95 and ppmLow at x = 1055.
        double Ox(double ppm) => 95 + 960 * (ppmHigh - ppm) / ppmSpan;
        var points = columns.Select((c, j) => Format(Ox(c.Ppm)) + "," + Format(Oy(observed[j])));
        s.Append("<polyline fill='none' stroke='#276bcb' stroke-width='1.4' points='" + string.Join(' ', points) + "'/>");
        // A one-point polyline draws nothing visible, so a single column also gets a dot.
        if (count == 1) s.Append("<circle cx='" + Format(Ox(columns[0].Ppm)) + "' cy='" + Format(Oy(observed[0])) + "' r='3' fill='#276bcb'/>");

        text(95, 258, Localize("02 · MAPA GUARDADO · no se recalcula al informar", "02 · SAVED MAP · no report-time recalculation"), 15);
        text(1090, 258, Localize("PROYECCIÓN", "PROJECTION"), 14);
        double maximum = columns.SelectMany(c => c.Distribution).DefaultIfEmpty(0).Max();
        // The heat map is capped at 360 × 210 cells, and each cell shows the maximum of the block
        // of columns and rows it covers.
        int drawColumns = Math.Min(count, 360), drawRows = Math.Min(rows, 210);
        for (int ci = 0; ci < drawColumns; ci++) for (int ri = 0; ri < drawRows; ri++)
        {
            // Integer division splits the columns into contiguous blocks. For 1000 columns in 360
            // cells, cell 0 covers columns 0–1 and cell 1 covers columns 2–4. When there are 360
            // or fewer columns, each cell covers one column.
            int c0 = ci * count / drawColumns, c1 = (ci + 1) * count / drawColumns;
            int r0 = ri * rows / drawRows, r1 = (ri + 1) * rows / drawRows;
            double v = 0; for (int c = c0; c < c1; c++) for (int r = r0; r < r1; r++) v = Math.Max(v, columns[c].Distribution[r]);
            if (maximum == 0 || v == 0) continue;
            // The square root lifts weak cells; a value at a quarter of the maximum gives 0.10 +
            // 0.90·0.5 = 0.55.
            double opacity = .10 + .90 * Math.Sqrt(v / maximum);
            double ppm0 = ColumnPpm(columns[c0].FirstSourceColumn), ppm1 = ColumnPpm(columns[c1 - 1].FirstSourceColumn + columns[c1 - 1].SourceColumnCount);
            double x = Ox(ppm0), y = 665 - 390d * (ri + 1) / drawRows;
            // The extra 0.15 px in width and height makes neighbouring cells overlap slightly.
            s.Append("<rect x='" + Format(x) + "' y='" + Format(y) + "' width='" + Format(Ox(ppm1) - x + .15) + "' height='" + Format(390d / drawRows + .15) + "' fill='#176aa9' opacity='" + Format(opacity) + "'/>");
        }
        for (int i = 0; i <= 5; i++)
        {
            double y = 665 - 390d * i / 5; line(95, y, 1055, y);
            // Tick values are interpolated in log space between the first and last D, at six
            // evenly spaced positions.
            double d = Math.Exp(logLow + logSpan * i / 5);
            // Stored D values are multiplied by 1e-9 for the m² s⁻¹ label.
            text(12, y + 5, (d * 1e-9).ToString("0.###E+0", CultureInfo.InvariantCulture), 13);
            double xx = 95 + 960d * i / 5; line(xx, 275, xx, 665); text(xx - 18, 690, (ppmHigh - ppmSpan * i / 5).ToString("0.###", CultureInfo.InvariantCulture), 13);
        }
        s.Append("<rect x='95' y='275' width='960' height='390' stroke='#889dad' fill='none'/>"); text(480, 718, "δ / ppm", 16); text(12, 246, "D / m² s⁻¹", 13);

        // Each D row's projection sums that row across all columns, divided by the global maximum;
        // a zero maximum gives all zeros.
        var projection = Enumerable.Range(0, rows).Select(i => maximum == 0 ? 0 : columns.Sum(c => c.Distribution[i] / maximum)).ToArray();
        double pMax = projection.Max(); line(1090, 275, 1090, 665, "#889dad");
        // Unlike the heat map rows, the projection places each point at the real log position of
        // its D value, and its width is scaled so the largest sum reaches 150 px.
        var pp = Enumerable.Range(0, rows).Select(i => Format(1090 + (pMax > 0 ? 150 * projection[i] / pMax : 0)) + "," + Format(665 - 390 * (Math.Log(axis[i]) - logLow) / logSpan));
        s.Append("<polyline points='" + string.Join(' ', pp) + "' fill='none' stroke='#2372d0' stroke-width='1.8'/>");
        text(1090, 690, "0", 12); text(1205, 690, "100 %", 12); text(95, 752, Localize("Opacidad visual 0,10 + 0,90 √(I/Imax); max-pooling sólo en el dibujo. Pesos originales en JSON.", "Visual opacity 0.10 + 0.90 √(I/Imax); max-pooling for drawing only. Original weights in JSON."), 13, "#52697c");
        // A column is counted once if either of its edge flags is set.
        text(95, 778, Localize("Soporte numérico guardado; no se extrapolan colas. Bordes a revisar: ", "Saved numerical support; no tail extrapolation. Edge findings: ") + columns.Count(c => c.LowerEdgeRequiresReview || c.UpperEdgeRequiresReview), 13, "#9b5300");
        s.Append("</g></svg>"); return s.ToString();
        string Localize(string es, string en) => english ? en : es;
        void text(double textX, double textY, string content, int size = 15, string color = "#183247") =>
            s.Append("<text x='" + Format(textX) + "' y='" + Format(textY) + "' font-size='" + size + "' fill='" + color + "'>" + Encode(content) + "</text>");
        void line(double x0, double y0, double x1, double y1, string color = "#d7e1e9") =>
            s.Append("<path d='M" + Format(x0) + "," + Format(y0) + " L" + Format(x1) + "," + Format(y1) + "' stroke='" + color + "' fill='none'/>");
        // Shifts the index by half a step before scaling: with offset 10 ppm and 0.01 ppm steps,
        // column 0 maps to 10.005 and column 100 to 9.005.
        double ColumnPpm(int column) => revision.Metadata.OffsetPpm - (column - .5) * sourceStep;
    }

    /// <summary>
    /// Invariant culture keeps a decimal point in SVG coordinates whatever the locale, and at most
    /// three decimals are written.
    /// </summary>
    internal static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// HTML encoding keeps characters such as &lt; and &amp; in titles and labels from breaking the
    /// markup.
    /// </summary>
    internal static string Encode(string value) => WebUtility.HtmlEncode(value);
}
