/*
 * Rewrites a WordprocessingML report in place into a landscape resin summary and adds a logo
 * header to its zip package. Prepare reorders the scientific summary body by moving the paragraphs
 * above the first table, adding localized headings, notes and page breaks, and then calls
 * NumberTablesAndPage; PrepareFull runs only that last step on a complete report. Finish
 * afterwards normalizes table widths, shading and text sizes. Styles builds the style part that
 * defines the TechnicalNote and TableCaption styles these passes assign. AddHeader writes the
 * header, its relationship file and the logo into the archive and registers them in the given
 * content-type and relationship documents.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelbeTor.Core;

/// <summary>
/// Shapes the reusable OOXML source document for the one-page resin report.
/// </summary>
public static class ResinSummaryDocument
{
    public const string PresentationRevision = "resinatonce-report-presentation-v3";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Relationships namespace: it qualifies the r:embed attribute on the logo picture and is the
    /// prefix of the header and image relationship types written by AddHeader.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Table width in twips; it equals the 16838 page width set in NumberTablesAndPage minus its
    /// two 920 side margins (16838 - 1840 = 14998), so Finish stretches tables exactly across the
    /// printable area.
    /// </summary>
    private const int ContentWidth = 14998;

    public static void Prepare(XDocument document, string language)
    {
        // Public entry point; passing false means no sample caption is used as an anchor and
        // drawings in the first summary block are not exempt from page breaks.
        Prepare(document, language, false);
    }

    /// <summary>
    /// Throws on an unsupported language, a missing body or a body with no table; when capturedMean
    /// is true, the last Caption paragraph after the first table becomes the anchor for the
    /// interpretation block and keeps that block's figures off new pages.
    /// </summary>
    internal static void Prepare(XDocument document, string language, bool capturedMean)
    {
        ValidateLanguage(language);
        var spanish = language == "es";
        var body = document.Root?.Element(W + "body")
            ?? throw new InvalidDataException("Missing summary document body.");
        var firstTable = body.Elements(W + "tbl").FirstOrDefault()
            ?? throw new InvalidDataException("Missing scientific summary table.");
        // Siblings after the first table up to the next table or Heading1 paragraph; for example,
        // table, Caption, drawing, Heading1 gives a two-element array.
        var initialSummary = firstTable.ElementsAfterSelf()
            .TakeWhile(e => e.Name != W + "tbl" && StyleId(e) != "Heading1")
            .ToArray();
        var sampleHeading = capturedMean
            ? initialSummary.LastOrDefault(e =>
                e.Name == W + "p" && StyleId(e) == "Caption")
            : null;
        // Keep title metadata out of the reusable scientific block.
        var copiedMetadata = firstTable.ElementsBeforeSelf().Where(p =>
        {
            var style = StyleId(p);
            // Paragraphs with no style also pass, because a null StyleId matches neither Title nor
            // Subtitle.
            return p.Name == W + "p" && style is not ("Title" or "Subtitle");
        }).ToArray();
        // These paragraphs leave the document here and come back only inside the interpretation
        // block built below.
        foreach (var paragraph in copiedMetadata) paragraph.Remove();

        // Each AddBeforeSelf inserts directly above the table, so the heading lands above the
        // intro paragraph that follows it.
        firstTable.AddBeforeSelf(Paragraph(
            spanish ? "Resultados globales" : "Global results", "Heading1"));
        firstTable.AddBeforeSelf(Paragraph(spanish
            ? "Resumen de las señales incluidas en las rampas calculadas. Las masas son aparentes; revise la cobertura, los papeles de las señales y los controles antes de interpretar estos valores."
            : "Summary of the included signals from calculated ramps. Masses are apparent; review coverage, signal roles and checks before interpreting these values.",
            "Normal"));

        // The method note is found by exact plain-text equality with the localized string UiText.T
        // returns, so any wording change in either place stops the match.
        var methodNote = UiText.T(
            "Las rampas se calculan con el algoritmo temporal detallado del manual." +
            " Las masas son aparentes y las señales no se cuentan automáticamente como preparaciones independientes.",
            language);
        var method = body.Elements(W + "p").FirstOrDefault(p => PlainText(p) == methodNote);
        if (method != null)
        {
            // Collects the paragraphs that follow up the method note, matched by their opening
            // words in the report language with ordinal comparison.
            var methodTail = body.Elements(W + "p").Where(p =>
                PlainText(p).StartsWith(spanish
                    ? "Las condiciones de temperatura de salida, disolvente"
                    : "Output temperature, solvent, nucleus and concentration",
                    StringComparison.Ordinal) ||
                PlainText(p).StartsWith(spanish
                    ? "Las masas son aparentes. Las curvas heredadas"
                    : "Molecular masses are apparent. The legacy",
                    StringComparison.Ordinal)).ToArray();
            // Removing the paragraphs first makes the AddAfterSelf below move them rather than
            // leave the originals in place.
            foreach (var paragraph in methodTail) paragraph.Remove();
            method.Remove();
            // Put the explanatory result block immediately after the final
            // sample average. This keeps the page's hierarchy: table, samples
            // and their mean/reproducibility, then signal and uncertainty
            // interpretation.
            (sampleHeading ?? firstTable).AddAfterSelf([
                Paragraph(spanish
                    ? "Interpretación del resumen"
                    : "Interpreting the summary", "Heading2"),
                method,
                .. copiedMetadata,
                .. methodTail]);
        }
        else if (copiedMetadata.Length > 0)
        {
            // The metadata paragraphs were already removed above, and only the method-note branch
            // puts them back, so continuing here would silently drop them.
            throw new InvalidDataException("The scientific summary method note is missing.");
        }

        // Optional paragraph; when its localized text is absent no heading is added.
        var rampRaw = body.Elements(W + "p")
            .FirstOrDefault(p => PlainText(p) == UiText.T(
                "El umbral del alcance es la dispersión empírica de los resultados habituales, no un valor estatístico fijado a priori.",
                language));
        rampRaw?.AddBeforeSelf(Paragraph(
            spanish ? "Dispersión empírica y umbral" : "Empirical dispersion and threshold", "Heading2"));

        var coverage = body.Elements(W + "p")
            .FirstOrDefault(p => PlainText(p) == UiText.T(
                "Identificación, cobertura y revisión",
                language));
        if (coverage != null)
        {
            // Replaces the heading text while keeping its paragraph properties, and therefore its
            // heading style.
            ReplaceText(coverage, spanish
                ? "Cobertura y estado de revisión"
                : "Coverage and review status");
            var status = Paragraph(spanish
                ? "El estado de ejecución no equivale a validación científica. Un papel sin revisar indica que todavía debe comprobarse si la señal pertenece a la fracción resínica. Las rampas y las señales no se cuentan automáticamente como preparaciones independientes."
                : "Execution status is not scientific validation. An unreviewed role means that the signal's membership of the resin fraction still needs checking. Ramps and signals are not automatically counted as independent preparations.",
                "Normal");
            // keepNext keeps the status note on the same page as the content that follows it.
            Set(Properties(status), "keepNext");
            coverage.AddAfterSelf(status);
        }

        // Walks back from each drawing paragraph to the nearest earlier Heading1 or Heading2,
        // stopping at any table, and starts that heading on a new page so each figure section
        // opens a page.
        foreach (var drawing in body.Elements(W + "p").Where(p =>
            p.Descendants(W + "drawing").Any()))
        {
            var start = drawing.ElementsBeforeSelf().Reverse()
                .TakeWhile(n => !ReferenceEquals(n, firstTable) &&
                    n.Name != W + "tbl")
                .FirstOrDefault(n =>
                    n.Name == W + "p" &&
                    StyleId(n) is "Heading1" or "Heading2");
            // With a captured mean, drawings in the first summary block keep their heading on the
            // current page; without one, every drawing heading found gets a page break.
            if (start != null &&
                (sampleHeading == null ||
                 !initialSummary.Contains(drawing, ReferenceEqualityComparer.Instance)))
                PageStart(start);
        }
        NumberTablesAndPage(body, spanish);
    }

    public static void PrepareFull(XDocument document, string language)
    {
        ValidateLanguage(language);
        var body = document.Root?.Element(W + "body")
            ?? throw new InvalidDataException("Missing complete report body.");
        NumberTablesAndPage(body, language == "es");
    }

    /// <summary>
    /// Shared by both prepare paths: rebuilds table captions and forces the last section to
    /// landscape with compact margins, throwing if the body has no sectPr.
    /// </summary>
    private static void NumberTablesAndPage(XElement body, bool es)
    {
        // Captions are regenerated deterministically after refreshing the tables.
        foreach (var old in body.Descendants(W + "p").Where(p =>
            StyleId(p) == "TableCaption" &&
            Regex.IsMatch(PlainText(p), @"^(Tabla|Table) \d+\. ")).ToArray())
            old.Remove();
        var numbering = 0;
        // Descendants also numbers nested tables, in document order; the counter starts at 1.
        foreach (var table in body.Descendants(W + "tbl").ToArray())
        {
            // The caption reuses the nearest preceding sibling heading (levels 1 to 3); a third
            // table under a Coverage heading becomes Table 3. Coverage, and a table with no
            // heading before it gets Results.
            var heading = table.ElementsBeforeSelf().Reverse()
                .FirstOrDefault(p => p.Name == W + "p" && StyleId(p) is "Heading1" or "Heading2" or "Heading3");
            var caption = Paragraph((es ? "Tabla " : "Table ") +
                ++numbering + ". " + (heading == null
                    ? (es ? "Resultados" : "Results") : PlainText(heading)), "TableCaption");
            // Caption paragraphs are given keepNext so they stay on the same page as their table.
            Set(Properties(caption), "keepNext");
            table.AddBeforeSelf(caption);
        }

        var section = body.Elements(W + "sectPr").LastOrDefault()
            ?? throw new InvalidDataException("Missing report section.");
        // Width greater than height together with the landscape orient value.
        Set(section, "pgSz", new XAttribute(W + "w", "16838"),
            new XAttribute(W + "h", "11906"), new XAttribute(W + "orient", "landscape"));
        // Compact 16 mm margins so the figures and their legends span the
        // printable width instead of inheriting Word's default margins.
        Set(section, "pgMar", new XAttribute(W + "top", "920"),
            new XAttribute(W + "right", "920"), new XAttribute(W + "bottom", "920"),
            new XAttribute(W + "left", "920"), new XAttribute(W + "header", "280"),
            new XAttribute(W + "footer", "340"));
    }

    /// <summary>
    /// Assumes every top-level table has tblPr and tblGrid and every cell a tcPr; the
    /// null-forgiving accesses throw otherwise. Nested tables are not touched here.
    /// </summary>
    public static void Finish(XDocument document)
    {
        var body = document.Root!.Element(W + "body")!;
        foreach (var table in body.Elements(W + "tbl"))
        {
            var properties = table.Element(W + "tblPr")!;
            Set(properties, "tblW", new XAttribute(W + "w", ContentWidth), new XAttribute(W + "type", "dxa"));
            // Cell margins of 80 twips above and below and 145 on the left and right.
            Set(properties, "tblCellMar", new[] { "top", "left", "bottom", "right" }.Select(name =>
                new XElement(W + name, new XAttribute(W + "w", name is "top" or "bottom" ? 80 : 145), new XAttribute(W + "type", "dxa"))).ToArray());
            Set(properties, "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(name =>
                new XElement(W + name, new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 4),
                    new XAttribute(W + "color", "D9D9D9"))).ToArray());

            // Existing grid column widths, with a column lacking a width counted as 1 so the
            // proportions stay defined.
            var oldWidths = table.Element(W + "tblGrid")!.Elements(W + "gridCol")
                .Select(c => (int?)c.Attribute(W + "w") ?? 1).ToArray();
            var total = oldWidths.Sum();
            var allocated = 0;
            // Scales the columns proportionally to ContentWidth, giving the last column the
            // remainder so rounding never changes the total; widths 1000, 2000, 1000 become 3750,
            // 7499 and 14998 - 11249 = 3749. The running allocated sum depends on ToArray
            // evaluating the lambda in index order.
            var widths = oldWidths.Select((width, index) =>
            {
                var value = index == oldWidths.Length - 1
                    ? ContentWidth - allocated
                    : (int)Math.Round((double)ContentWidth * width / total);
                allocated += value;
                return value;
            }).ToArray();
            foreach (var item in table.Element(W + "tblGrid")!.Elements(W + "gridCol")
                .Select((column, index) => (column, index)))
                item.column.SetAttributeValue(W + "w", widths[item.index]);

            // Each cell takes the width of the grid column at its position in the row.
            foreach (var row in table.Elements(W + "tr").Select((row, index) => (row, index)))
            foreach (var cell in row.row.Elements(W + "tc").Select((cell, index) => (cell, index)))
            {
                var cellProperties = cell.cell.Element(W + "tcPr")!;
                Set(cellProperties, "tcW", new XAttribute(W + "w", widths[cell.index]), new XAttribute(W + "type", "dxa"));
                // The header row (index 0) gets the blue-grey fill; after it, even rows are light
                // grey and odd rows white, so row 2 is F5F7FA and row 3 FFFFFF.
                Set(cellProperties, "shd", new XAttribute(W + "val", "clear"),
                    new XAttribute(W + "fill", row.index == 0 ? "E7EDF3" : row.index % 2 == 0 ? "F5F7FA" : "FFFFFF"));
                foreach (var paragraph in cell.cell.Elements(W + "p"))
                {
                    var paragraphProperties = Properties(paragraph);
                    Set(paragraphProperties, "pStyle", Value("TableBody"));
                    Set(paragraphProperties, "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0),
                        new XAttribute(W + "line", "250"), new XAttribute(W + "lineRule", "auto"));
                    // Run properties are created when missing so every table run is set to 21
                    // half-points in black, which overrides the direct formatting it had before.
                    foreach (var run in paragraph.Elements(W + "r"))
                    {
                        var runProperties = run.Element(W + "rPr");
                        if (runProperties == null) { runProperties = new XElement(W + "rPr"); run.AddFirst(runProperties); }
                        Set(runProperties, "sz", Value(21));
                        Set(runProperties, "szCs", Value(21));
                        Set(runProperties, "color", Value("000000"));
                    }
                }
            }
        }

        // Only direct body paragraphs are visited, so table cells keep the spacing set above.
        foreach (var paragraph in body.Elements(W + "p"))
        {
            var text = PlainText(paragraph);
            if (StyleId(paragraph) == "Normal")
                Set(Properties(paragraph), "spacing", new XAttribute(W + "before", 0),
                    new XAttribute(W + "after", 80), new XAttribute(W + "line", 240),
                    new XAttribute(W + "lineRule", "auto"));
            // Provenance lines are recognized by their English or Spanish opening words and given
            // the TechnicalNote style defined in Styles; a Normal paragraph keeps the spacing just
            // set.
            if (text.StartsWith("SHA-256", StringComparison.Ordinal) ||
                text.StartsWith("Map SHA-256", StringComparison.Ordinal) ||
                text.StartsWith("Figure revision:", StringComparison.Ordinal) ||
                text.StartsWith("Revisión de figura:", StringComparison.Ordinal))
                Set(Properties(paragraph), "pStyle", Value("TechnicalNote"));
        }
    }

    /// <summary>
    /// Starts from the shared scientific report styles, forces Segoe UI in every font declaration,
    /// resizes paragraph styles and appends the TechnicalNote and TableCaption styles used by
    /// Finish and NumberTablesAndPage.
    /// </summary>
    public static XElement Styles(string language)
    {
        var styles = ScientificReportDocument.StylesRoot(language);
        foreach (var fonts in styles.Descendants(W + "rFonts"))
        {
            fonts.SetAttributeValue(W + "ascii", "Segoe UI");
            fonts.SetAttributeValue(W + "hAnsi", "Segoe UI");
            fonts.SetAttributeValue(W + "cs", "Segoe UI");
        }
        foreach (var style in styles.Elements(W + "style").Where(s => (string?)s.Attribute(W + "type") == "paragraph"))
        {
            var id = (string?)style.Attribute(W + "styleId");
            // Sizes are in half-points, so Heading1 at 30 is 15 pt and the default 22 is 11 pt.
            var size = id switch
            {
                "Title" => 44,
                "Heading1" => 30,
                "Heading2" => 25,
                "Heading3" => 23,
                "Caption" or "Footer" => 19,
                "TableBody" => 21,
                _ => 22
            };
            var runProperties = style.Element(W + "rPr");
            Set(runProperties, "sz", Value(size)); Set(runProperties, "szCs", Value(size));
            // Heading1 gets 160 twips before and 80 after, Heading2 120 before and 70 after,
            // Normal 0 before and 80 after, all at single line spacing.
            if (id is "Normal" or "Heading1" or "Heading2")
                Set(style.Element(W + "pPr"), "spacing", new XAttribute(W + "before", id == "Heading1" ? 160 : id == "Heading2" ? 120 : 0),
                    new XAttribute(W + "after", id == "Heading2" ? 70 : 80),
                    new XAttribute(W + "line", 240), new XAttribute(W + "lineRule", "auto"));
        }

        styles.Add(new XElement(W + "style",
            new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", "TechnicalNote"),
            new XElement(W + "name", Value("Technical provenance")), new XElement(W + "basedOn", Value("Normal")),
            new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", 80))),
            new XElement(W + "rPr", new XElement(W + "color", Value("495563")),
                new XElement(W + "sz", Value(19)), new XElement(W + "szCs", Value(19)))));
        // The built-in keepNext keeps every caption on the same page as the table it labels.
        styles.Add(new XElement(W + "style",
            new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", "TableCaption"),
            new XElement(W + "name", Value("Table caption")), new XElement(W + "basedOn", Value("Normal")),
            new XElement(W + "pPr",
                new XElement(W + "keepNext"),
                new XElement(W + "spacing", new XAttribute(W + "before", 80), new XAttribute(W + "after", 60)),
                new XElement(W + "jc", Value("left"))),
            new XElement(W + "rPr", new XElement(W + "b"), new XElement(W + "color", Value("000000")),
                new XElement(W + "sz", Value(20)), new XElement(W + "szCs", Value(20)))));
        return styles;
    }

    /// <summary>
    /// Adds the header part and the logo image to the archive; the caller provides the content-type
    /// and package relationship documents, and these are only changed, not written, here.
    /// </summary>
    public static void AddHeader(ZipArchive archive, XDocument contentTypes,
        XDocument relationships, string language)
    {
        ValidateLanguage(language);
        using Stream source = typeof(ResinSummaryDocument).Assembly.GetManifestResourceStream(
                "ReportBranding.ResinAtOnce.png")
            ?? throw new InvalidDataException("The packaged ResinAtOnce report logo is missing.");
        using var png = new MemoryStream();
        source.CopyTo(png);
        var logo = png.ToArray();
        // The pixel size only sets the aspect ratio; a zero or negative dimension is rejected
        // before it could divide by zero.
        var dimensions = ZentetixReportFigures.PngDimensions(logo);
        if (dimensions.Item1 <= 0 || dimensions.Item2 <= 0)
            throw new InvalidDataException("The packaged ResinAtOnce report logo has invalid dimensions.");
        const long logoHeight = 292608;
        // The height is fixed and the width follows the pixel ratio with integer division; a 400
        // by 100 pixel logo gives 292608 * 400 / 100 = 1170432.
        long logoWidth = logoHeight * dimensions.Item1 / dimensions.Item2;
        XNamespace drawingMl = "http://schemas.openxmlformats.org/drawingml/2006/main";
        XNamespace drawing = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        XNamespace picture = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        var image = new XElement(picture + "pic",
            new XElement(picture + "nvPicPr",
                new XElement(picture + "cNvPr", new XAttribute("id", 9001), new XAttribute("name", "ResinAtOnce logo")),
                new XElement(picture + "cNvPicPr")),
            new XElement(picture + "blipFill", new XElement(drawingMl + "blip", new XAttribute(R + "embed", "resinLogo")),
                new XElement(drawingMl + "stretch", new XElement(drawingMl + "fillRect"))),
            new XElement(picture + "spPr", new XElement(drawingMl + "xfrm", new XElement(drawingMl + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                    new XElement(drawingMl + "ext", new XAttribute("cx", logoWidth), new XAttribute("cy", logoHeight))),
                new XElement(drawingMl + "prstGeom", new XAttribute("prst", "rect"), new XElement(drawingMl + "avLst"))));
        var header = new XElement(W + "r", new XElement(W + "drawing", new XElement(drawing + "inline",
            new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
            new XElement(drawing + "extent", new XAttribute("cx", logoWidth), new XAttribute("cy", logoHeight)),
            new XElement(drawing + "docPr", new XAttribute("id", 9001), new XAttribute("name", "ResinAtOnce branding"),
                new XAttribute("descr", "ResinAtOnce application logo")),
            new XElement(drawingMl + "graphic", new XElement(drawingMl + "graphicData",
                new XAttribute("uri", picture.NamespaceName), image)))));
        var headerDocument = new XDocument(new XElement(W + "hdr",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing",
                new XAttribute(W + "after", 0)), new XElement(W + "jc", Value("left"))), header,
                new XElement(W + "r", new XElement(W + "rPr",
                    new XElement(W + "rFonts", new XAttribute(W + "ascii", "Segoe UI"), new XAttribute(W + "hAnsi", "Segoe UI")),
                    new XElement(W + "b"),
                    new XElement(W + "color", Value("000000")), new XElement(W + "sz", Value(21))),
                    new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), "   ResinAtOnce")))));
        XNamespace package = "http://schemas.openxmlformats.org/package/2006/relationships";
        // Registers the header part in the document relationships under the id reportHeader,
        // targeting header1.xml.
        relationships.Root!.Add(new XElement(package + "Relationship",
            new XAttribute("Id", "reportHeader"), new XAttribute("Type", R.NamespaceName + "/header"),
            new XAttribute("Target", "header1.xml")));
        XNamespace content = "http://schemas.openxmlformats.org/package/2006/content-types";
        contentTypes.Root!.Add(new XElement(content + "Override", new XAttribute("PartName", "/word/header1.xml"),
            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml")));
        // A png Default is added only when none exists, so the content-types list gets no
        // duplicate extension entry.
        if (!contentTypes.Root.Elements().Any(e => (string?)e.Attribute("Extension") == "png"))
            contentTypes.Root.Add(new XElement(content + "Default", new XAttribute("Extension", "png"),
                new XAttribute("ContentType", "image/png")));
        Write(archive, "word/header1.xml", headerDocument);
        // The header relationship file resolves resinLogo to the media entry written last.
        Write(archive, "word/_rels/header1.xml.rels", new XDocument(new XElement(package + "Relationships",
            new XElement(package + "Relationship", new XAttribute("Id", "resinLogo"), new XAttribute("Type", R.NamespaceName + "/image"),
                new XAttribute("Target", "media/resinatonce-logo.png")))));
        using Stream stream = archive.CreateEntry("word/media/resinatonce-logo.png",
            CompressionLevel.Optimal).Open(); stream.Write(logo);
    }

    /// <summary>
    /// Saves the document as UTF-8 without a byte-order mark into a new compressed entry; the
    /// usings close the writer and the entry stream.
    /// </summary>
    private static void Write(ZipArchive archive, string name, XDocument document)
    {
        using Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        document.Save(writer);
    }

    /// <summary>
    /// One-run paragraph with a pStyle; xml:space preserve keeps leading and trailing spaces in the
    /// text.
    /// </summary>
    private static XElement Paragraph(string text, string style = "Normal") => new(W + "p",
        new XElement(W + "pPr", new XElement(W + "pStyle", Value(style))),
        new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
    /// <summary>
    /// Keeps only pPr, so the style survives while all runs, and anything else in the paragraph,
    /// are replaced by one plain run.
    /// </summary>
    private static void ReplaceText(XElement paragraph, string text)
    {
        foreach (var child in paragraph.Elements().Where(e => e.Name != W + "pPr").ToArray()) child.Remove();
        paragraph.Add(new XElement(W + "r", new XElement(W + "t", text)));
    }
    private static XElement PageStart(XElement paragraph)
    { Set(Properties(paragraph), "pageBreakBefore"); return paragraph; }
    /// <summary>
    /// Joins every w:t in order, so text split across several runs still equals the exact strings
    /// Prepare looks for.
    /// </summary>
    private static string PlainText(XElement paragraph) => string.Concat(paragraph.Descendants(W + "t")
        .Select(t => t.Value));
    /// <summary>
    /// Null when the paragraph has no pPr or pStyle.
    /// </summary>
    private static string? StyleId(XElement paragraph) => (string?)paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val");
    private static XElement Properties(XElement paragraph)
    {
        var properties = paragraph.Element(W + "pPr");
        if (properties == null) { properties = new XElement(W + "pPr"); paragraph.AddFirst(properties); }
        return properties;
    }
    private static XAttribute Value(object value) => new(W + "val", value);
    /// <summary>
    /// Replaces any existing child of that name and inserts the new one before the first sibling
    /// that comes later in the parent's order list; setting spacing in a pPr holding pStyle and jc
    /// puts it between them.
    /// </summary>
    private static void Set(XElement parent, string name, params object[] content)
    {
        parent.Element(W + name)?.Remove();
        var element = new XElement(W + name, content);
        var order = parent.Name.LocalName switch
        {
            "pPr" => new[] { "pStyle", "keepNext", "keepLines", "pageBreakBefore", "widowControl", "spacing", "jc" },
            "rPr" => new[] { "rStyle", "rFonts", "b", "i", "color", "sz", "szCs", "lang" },
            "tblPr" => new[] { "tblStyle", "tblpPr", "tblOverlap", "bidiVisual", "tblStyleRowBandSize",
                "tblStyleColBandSize", "tblW", "jc", "tblCellSpacing", "tblInd", "tblBorders", "shd", "tblLayout",
                "tblCellMar", "tblLook", "tblCaption", "tblDescription", "tblPrChange" },
            "tcPr" => new[] { "cnfStyle", "tcW", "gridSpan", "hMerge", "vMerge", "tcBorders", "shd", "noWrap",
                "tcMar", "textDirection", "tcFitText", "vAlign" },
            "sectPr" => new[] {
                "headerReference", "footerReference", "type", "pgSz", "pgMar", "cols"
            },
            _ => Array.Empty<string>()
        };
        var target = Array.IndexOf(order, name);
        // Names missing from the list, and unknown parent types, go to the end; siblings not in
        // the list never count as later.
        var next = target < 0 ? null : parent.Elements().FirstOrDefault(e => Array.IndexOf(order, e.Name.LocalName) > target);
        if (next == null) parent.Add(element); else next.AddBeforeSelf(element);
    }
    /// <summary>
    /// Only es and en are accepted; any other value, including null, throws ArgumentException.
    /// </summary>
    private static void ValidateLanguage(string language)
    {
        if (language != "es" && language != "en") throw new ArgumentException("Unsupported report language.", nameof(language));
    }
}
