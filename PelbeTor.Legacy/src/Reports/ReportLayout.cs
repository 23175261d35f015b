/*
 * Lays out a multi-page vector report, using a vertical cursor y that grows downward on the
 * current page. Each block method calls Keep with its height, so a continuation page starts when
 * the block would pass Bottom; it then draws and advances y. Page must be called before any block,
 * because the constructor creates no page. Finish must run last, because it stamps every page's
 * footer with the final page count.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace PelbeTor.Desktop.Reports;

internal sealed class ReportLayout
{
    private readonly string projectName;
    private readonly string resonanceName;
    /// <summary>
    /// Left margin. Left plus Width gives the right edge at 551, which some lines use as a literal.
    /// </summary>
    internal const double Left = 44d;
    internal const double Width = 507d;
    /// <summary>
    /// The lowest y content may reach; footers are drawn below it, from 799.
    /// </summary>
    internal const double Bottom = 778d;
    private VectorPage page;
    private double y;
    /// <summary>
    /// Holds the title without its continuation suffix, so repeated page breaks do not stack
    /// suffixes.
    /// </summary>
    private string heading;
    public ReportLayout(string project, string resonance)
    {
        projectName = project;
        resonanceName = resonance;
        Document = new VectorDocument();
        heading = "";
    }
    internal VectorDocument Document { get; }
    internal void Page(string title)
    {
        string suffix = ReportLanguage.Text(" · continuación");
        // For example, "Resultados · continuación" is stored as "Resultados".
        heading = title.EndsWith(suffix, StringComparison.Ordinal) ? title[..^suffix.Length] : title;
        // A4 size in points.
        page = Document.AddPage(595.276, 841.89);
        // Content starts at 77, below the header rule drawn at 53.
        y = 77;
        page.Text("PelbeTor Legacy", Left, 27, 12, ReportFont.Bold, ReportColor.Accent);
        // Only the first wrapped line is kept, so a long title is cut to 285 points.
        var header = VectorDocument.Wrap(title, 285, 8, ReportFont.Regular)[0];
        page.Text(header, 220, 31, 8, color: ReportColor.Muted);
        page.Line(Left, 53, 44 + Width, 53);
    }
    /// <summary>
    /// Starts a continuation page when the next height would pass Bottom.
    /// </summary>
    internal void Keep(double height) { if (y + height > Bottom) Page(heading + ReportLanguage.Text(" · continuación")); }
    internal void Paragraph(string text, double size = 9, bool bold = false, ReportColor? color = null)
    {
        var font = bold ? ReportFont.Bold : ReportFont.Regular;
        // Carriage returns are dropped, so CRLF text splits cleanly. Each line break starts a
        // separate block, followed by 5 extra points.
        foreach (string original in VectorDocument.Normalize(text).Replace("\r", "").Split('\n'))
        {
            var lines = VectorDocument.Wrap(original, Width, size, font);
            // The whole block is kept together only if it fits on a fresh page (under 701 points,
            // with 7 points of slack). Longer blocks break line by line.
            if (lines.Count * (size + 4) < Bottom - 77) Keep(lines.Count * (size + 4) + 7);
            for (int j = 0; j < lines.Count; j++)
            {
                Keep(size + 4);
                int spaces = lines[j].Count(ch => ch == ' ');
                // The leftover width is spread over the spaces. A line measuring 487 with 4 spaces
                // gets 5 extra points per space. Bold text, a block's last line and lines without
                // spaces stay ragged.
                double justified = !bold && j < lines.Count - 1 && spaces > 0
                    ? (Width - VectorDocument.Measure(lines[j], size, font)) / spaces
                    : 0;
                page.Text(lines[j], Left, y, size, font, color, justified);
                y += size + 4;
            }
            y += 5;
        }
    }
    internal void Section(string title)
    {
        // Reserving 55 points stops a heading from sitting alone at a page's foot.
        Keep(55); y += 8; page.Text(title, Left, y, 12, ReportFont.Bold); y += 22;
        page.Line(Left, y - 3, 551, y - 3); y += 5;
    }
    internal void Equation(string text)
    {
        IReadOnlyList<string> lines = VectorDocument.Wrap(text, Width - 24, 10, ReportFont.Regular);
        Keep(lines.Count * 15 + 20);
        // The box is lines × 15 + 16 high, and the text is inset 12 points from Left.
        page.Rect(Left, y, Width, lines.Count * 15 + 16, ReportColor.Light);
        foreach (string line in lines) { page.Text(line, 56, y + 8, 10); y += 15; }
        y += 23;
    }
    internal void Metrics(params (string Title, string Value, string Unit)[] values)
    {
        // Each card is (507 − 20) / 3 ≈ 162.3 wide, so three cards span Width on a single row.
        Keep(83); const double gap = 10, card = (Width - 2 * gap) / 3;
        for (int i = 0; i < values.Length; i++)
        {
            double x = Left + i * (card + gap);
            page.Rect(x, y, card, 72, ReportColor.Light);
            page.Text(values[i].Title, x + 10, y + 8, 8, color: ReportColor.Muted);
            page.Text(values[i].Value, x + 10, y + 25, 21, ReportFont.Bold, ReportColor.Accent);
            page.Text(values[i].Unit, x + 10, y + 53, 7.3, color: ReportColor.Muted);
        }
        y += 84;
    }

    internal void Flow(DiffusionResult d, HydrodynamicResult h, MolecularMassResult? mass)
    {
        Keep(92);
        // Measured D falls back to corrected D when it is null, and both are scaled by 1e9 to show
        // in units of 10^-9 m²/s. Mass shows a "not available" text unless an estimate exists.
        var values = new[]
        {
            (ReportLanguage.Text("D medido"), ProfessionalReport.N((d.MeasuredDiffusion ?? d.Diffusion) * 1e9, "G5"), "× 10^-9 m²/s"),
            (ReportLanguage.Text("Factores"), $"{ProfessionalReport.N(d.InternalStandardFactor, "G3")} · {ProfessionalReport.N(d.TemperatureFactor, "G3")} · {ProfessionalReport.N(d.ViscosityFactor, "G3")}", ReportLanguage.Text("patrón · T · η")),
            (ReportLanguage.Text("D corregido"), ProfessionalReport.N(d.Diffusion * 1e9, "G5"), "× 10^-9 m²/s"),
            (ReportLanguage.Text("Rh / esfera"), ProfessionalReport.N(h.SphereRadiusAngstrom, "F3"), "Å"),
            (ReportLanguage.Text("Masa aparente"), mass?.IsEstimateAvailable == true ? ProfessionalReport.N(mass.MassDa!.Value, "G5") : ReportLanguage.Text("No disponible"), ReportLanguage.Text("Da · modelo explícito"))
        };
        // Five cells of (507 − 40) / 5 = 93.4 points, with arrows in the 10-point gaps.
        const double gap = 10, cell = (Width - 4 * gap) / 5;
        for (int i = 0; i < values.Length; i++)
        {
            double x = Left + i * (cell + gap);
            page.Rect(x, y, cell, 70, ReportColor.Light);
            page.Text(values[i].Item1, x + 5, y + 8, 7, ReportFont.Bold);
            page.Text(values[i].Item2, x + 5, y + 29, 8.5, ReportFont.Bold, ReportColor.Accent);
            foreach (var (line, index) in VectorDocument.Wrap(values[i].Item3, cell - 10, 6.4).Select((line, index) => (line, index)))
                page.Text(line, x + 5, y + 48 + index * 9, 6.4, color: ReportColor.Muted);
            // The last cell gets no arrow; the three lines form a shaft and an arrowhead.
            if (i < 4)
            {
                page.Line(x + cell + 2, y + 35, x + cell + 8, y + 35, ReportColor.Accent);
                page.Line(x + cell + 5, y + 32, x + cell + 8, y + 35, ReportColor.Accent);
                page.Line(x + cell + 5, y + 38, x + cell + 8, y + 35, ReportColor.Accent);
            }
        }
        y += 82;
    }

    internal void Table(string[] headers, IEnumerable<string[]> source, double[] widths)
    {
        // Widths must match the header count and sum to Width within 1 point.
        if (widths.Length != headers.Length || Math.Abs(widths.Sum() - Width) > 1)
            throw new InvalidOperationException("Columnas inválidas.");
        bool empty = true; int row = 0;
        // The header is redrawn at the top of each continuation page.
        void Head()
        {
            Keep(31); page.Rect(Left, y, Width, 25, ReportColor.Ink);
            double x = Left; for (int c = 0; c < headers.Length; c++) { page.Text(headers[c], x + 6, y + 8, 7.5, ReportFont.Bold, ReportColor.White); x += widths[c]; }
            y += 25;
        }
        Head();
        foreach (string[] values in source)
        {
            if (values.Length != headers.Length) throw new InvalidOperationException("Fila inválida.");
            var lines = values.Select((cell, i) => VectorDocument.Wrap(cell, widths[i] - 12, 8)).ToArray();
            // Row height comes from the tallest wrapped cell: a cell with 3 lines gives 3 × 11 +
            // 12 = 45.
            double h = lines.Max(l => l.Count) * 11 + 12;
            // Rows are never split across pages, so a row too tall for one page is rejected.
            if (h > 668) throw new InvalidDataException("Una fila excede la página; reduzca el texto de anotación.");
            if (y + h > Bottom) { Page(heading + ReportLanguage.Text(" · continuación")); Head(); }
            // The row counter is not reset on page breaks, so shading keeps alternating across
            // pages.
            page.Rect(Left, y, Width, h, row++ % 2 == 0 ? ReportColor.Light : ReportColor.White);
            double x = Left;
            for (int c = 0; c < lines.Length; c++) { for (int j = 0; j < lines[c].Count; j++) page.Text(lines[c][j], x + 6, y + 6 + j * 11, 8); x += widths[c]; }
            y += h; page.Line(Left, y, Left + Width, y); empty = false;
        }
        if (empty) Paragraph(ReportLanguage.Text("Sin filas."), 8);
        y += 10;
    }
    internal void Attenuation(TraceState trace, FitResult fit, double height)
    {
        // Reserves the plot height plus 28 points; the last argument picks the attenuation view
        // here and the residual view in Residuals.
        Keep(height + 28); ReportPlots.Attenuation(page, Left, y, Width, height, trace, fit, false); y += height + 22;
    }
    internal void Residuals(TraceState trace, FitResult fit, double height)
    {
        Keep(height + 28); ReportPlots.Attenuation(page, Left, y, Width, height, trace, fit, true); y += height + 22;
    }
    internal void Spectrum(WorkspaceState p, TraceState trace, double height)
    {
        ReportPlots.Spectrum(page, Left, y, Width, height, p, trace); y += height + 18;
    }
    internal void MassCurve(MolecularMassResult mass, MolecularMassSettings settings)
    {
        // Reserves room for the 195-point plot and its gap; the caption paragraph then flows on
        // its own.
        Keep(235);
        ReportPlots.MassCurve(page, Left, y, Width, 195, mass, settings);
        y += 215;
        Paragraph(ReportLanguage.Text("Curva auxiliar del modelo seleccionado con las mismas condiciones efectivas y un punto para el resultado guardado. Los ejes usan log10; la curva no mide una distribución de masas ni modifica D, Rh o la masa estimada. El tramo visible es una ventana de representación dentro del soporte numérico."), 8, color: ReportColor.Muted);
    }
    internal void Finish()
    {
        // Page numbers read "i / total", so this must run after every page has been added.
        int total = Document.Pages.Count;
        for (int i = 0; i < total; i++)
        {
            var p = Document.Pages[i];
            p.Line(Left, 799, 551, 799);
            p.Text("PelbeTor Legacy · Ana Ruiz y Pedro Soto · 2013-2026", Left, 807, 7, color: ReportColor.Muted);
            p.Text($"{i + 1} / {total}", 515, 807, 8, ReportFont.Bold, ReportColor.Muted);
            // The project and resonance line keeps only its first wrapped line, cut to 462 points.
            p.Text(VectorDocument.Wrap(projectName + " / " + resonanceName, 462, 6.4)[0], Left, 820, 6.4, color: ReportColor.Muted);
        }
    }
}
