/*
 * Builds .docx reports as raw Open XML. Each public Generate method gathers body paragraphs,
 * tables and figure paragraphs together with a list of PNG images, and Write wraps them in a
 * document with its page section, lets ResinSummaryDocument and ScientificReportDocument reshape
 * it, then zips every package part. Figure derives each image's relationship id from the size of
 * the images list, so the body and that list must be built in the same pass and the same list must
 * reach Write. The language chosen at construction fixes Spanish or English labels and the date
 * culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace PelbeTor.Core;

/// <summary>
/// Writes the run, batch and resin-summary reports as .docx packages by hand: the document body is
/// built with XDocument, laid out by ResinSummaryDocument and ScientificReportDocument, and zipped
/// with its styles, header and figures.
/// </summary>
public sealed class DocxReportService
{
    /// <summary>
    /// W is the main WordprocessingML namespace, R the relationship-id namespace, Wp, A and Pic the
    /// drawing namespaces for inline figures, and Package and Content the package-level
    /// relationship and content-type parts.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Content = "http://schemas.openxmlformats.org/package/2006/content-types";
    private readonly string language;
    /// <summary>
    /// Cached test for Spanish, read by every label choice.
    /// </summary>
    private readonly bool es;

    public DocxReportService(string language)
    {
        // Only lower-case "es" or "en" is accepted; "EN" or "fr" throws.
        if (language is not ("es" or "en")) throw new ArgumentException("Report language must be es or en.", nameof(language));
        this.language = language;
        es = language == "es";
    }

    /// <summary>Adds the saved projection-component diagnostics of each run to its report.</summary>
    public bool IncludeSavedProjectionComponents { get; init; }
    /// <summary>An illustrative projection response, printed as such and never as a result.</summary>
    public string? IllustrativeProjectionResponse { get; init; }

    /// <summary>
    /// Single-run report; the subtitle dates it by completion time, or by start time while the run
    /// has not completed.
    /// </summary>
    public void Generate(AnalysisProject project, RunRecord run, ResultBundle bundle, string path,
        ZentetixReportFigure? figure = null, string? figureUnavailableReason = null,
        ReportMapFigure[]? maps = null, ReportMapPreparation[]? unavailableMaps = null, bool selectedFigures = false)
    {
        var body = new List<XElement>
        {
            Paragraph(es ? "Informe de análisis DOSY" : "DOSY analysis report", "Title"),
            Paragraph(project.Name + " · " + run.SampleName + " · " + Date(run.CompletedUtc ?? run.StartedUtc), "Subtitle")
        };
        var images = new List<(string Id, byte[] Png)>();
        // The run is added before the maps so its figure takes the first image id.
        AddRun(body, images, run, bundle, figure, figureUnavailableReason, selectedFigures);
        AddMaps(body, images, maps, unavailableMaps);
        // Run and batch reports get the full preparation, while the resin summary uses Prepare
        // instead.
        Write(path, body, images, document => ResinSummaryDocument.PrepareFull(document, language));
    }

    public void GenerateBatch(string projectName, IReadOnlyList<BatchReportEntry> entries, string path,
        Dictionary<Guid, ZentetixReportFigure>? figures = null, Dictionary<Guid, string>? unavailable = null,
        ReportMapFigure[]? maps = null, ReportMapPreparation[]? unavailableMaps = null, bool selectedFigures = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var body = new List<XElement>
        {
            Paragraph(es ? "Informe de lote DOSY" : "DOSY batch report", "Title"),
            Paragraph(projectName + " · " + entries.Count.ToString(CultureInfo.InvariantCulture) + (es ? " rampas" : " ramps"), "Subtitle")
        };
        var images = new List<(string Id, byte[] Png)>();
        foreach (var entry in entries)
        {
            body.Add(Paragraph(entry.Run.SampleName, "Heading1"));
            // A ramp without results still gets its heading, plus one line with its error or,
            // failing that, its status, and no figure.
            if (entry.Results is null)
            {
                body.Add(Paragraph((es ? "Sin resultados: " : "No results: ") + (entry.Run.Error ?? entry.Run.Status)));
                continue;
            }
            // Run sections sit one level below the sample heading here, so their inner sections
            // become Heading3.
            AddRun(body, images, entry.Run, entry.Results, figures?.GetValueOrDefault(entry.Run.RunId),
                unavailable?.GetValueOrDefault(entry.Run.RunId), selectedFigures, level: "Heading2");
        }
        AddMaps(body, images, maps, unavailableMaps);
        Write(path, body, images, document => ResinSummaryDocument.PrepareFull(document, language));
    }

    public void GenerateResinSummary(string projectName, IReadOnlyList<BatchReportEntry> entries, string path,
        ReportMapFigure[]? maps = null, ReportMapPreparation[]? unavailableMaps = null,
        Dictionary<Guid, ZentetixReportFigure>? figures = null, Dictionary<Guid, string>? unavailable = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var body = new List<XElement>
        {
            Paragraph(es ? "Resumen de resinas" : "Resin summary", "Title"),
            Paragraph(projectName + " · " + Date(DateTimeOffset.UtcNow), "Subtitle")
        };
        // One row per included summary signal of every calculated ramp, led by its sample.
        var sample = es ? "Muestra" : "Sample";
        // A row is kept unless IncludedInResinSummary is exactly "0", so rows without that key
        // count as included; each row is copied and given the sample column, which overwrites any
        // column of that name.
        var rows = entries.Where(e => e.Results is not null).SelectMany(e => e.Results!.Summary.Rows
            .Where(r => r.GetValueOrDefault("IncludedInResinSummary", "1") != "0")
            .Select(r => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(r) { [sample] = e.Run.SampleName })).ToArray();
        // Sample leads, then every result column in first-seen order; a row lacking a column
        // prints an empty cell.
        var columns = new[] { sample }.Concat(entries.Where(e => e.Results is not null).SelectMany(e => e.Results!.Summary.Columns))
            .Distinct(StringComparer.Ordinal).ToArray();
        body.Add(Table(new CsvTable(columns, rows)));
        var images = new List<(string Id, byte[] Png)>();
        foreach (var entry in entries)
        {
            // A figure wins over an unavailable reason; an empty reason prints nothing for that
            // entry.
            if (figures?.GetValueOrDefault(entry.Run.RunId) is { } figure)
            {
                body.Add(Paragraph(entry.Run.SampleName, "Heading2"));
                body.Add(Figure(images, figure.PngBytes, (es ? "Mapa DOSY de " : "DOSY map of ") + entry.Run.SampleName));
            }
            else if (unavailable?.GetValueOrDefault(entry.Run.RunId) is { Length: > 0 } reason)
                body.Add(Paragraph(entry.Run.SampleName + ": " + reason));
        }
        AddMaps(body, images, maps, unavailableMaps);
        Write(path, body, images, document => ResinSummaryDocument.Prepare(document, language));
    }

    private void AddRun(List<XElement> body, List<(string Id, byte[] Png)> images, RunRecord run, ResultBundle bundle,
        ZentetixReportFigure? figure, string? figureUnavailableReason, bool selectedFigures, string level = "Heading1")
    {
        body.Add(Paragraph(es ? "Ejecución" : "Run", level));
        body.Add(Paragraph((es ? "Estado: " : "Status: ") + run.Status + (run.Error is { Length: > 0 } error ? " · " + error : "")));
        body.Add(Paragraph((es ? "Identificador: " : "Identifier: ") + run.RunId.ToString("D")));
        if (run.ConfigurationSha256.Length > 0) body.Add(Paragraph("SHA-256 " + (es ? "configuración: " : "configuration: ") + run.ConfigurationSha256));
        if (run.InputManifestSha256.Length > 0) body.Add(Paragraph("SHA-256 " + (es ? "entradas: " : "inputs: ") + run.InputManifestSha256));
        // Empty tables add neither heading nor table; at top level sections are Heading1,
        // otherwise Heading3 under the Heading2 run heading.
        void Section(string es_, string en, CsvTable table)
        {
            if (!table.HasRows) return;
            body.Add(Paragraph(es ? es_ : en, level == "Heading1" ? "Heading1" : "Heading3"));
            body.Add(Table(table));
        }
        Section("Resultados", "Results", bundle.Summary);
        // A run with no summary rows gets an explicit sentence instead of a silent gap.
        if (!bundle.Summary.HasRows) body.Add(Paragraph(es ? "Esta ejecución no tiene filas de resultados." : "This run has no result rows."));
        Section("Componentes", "Components", bundle.Components);
        // Saved projection diagnostics and the illustrative response are both printed only when
        // IncludeSavedProjectionComponents is set, and the response is labelled as not a result.
        if (IncludeSavedProjectionComponents) Section("Componentes de proyección guardados", "Saved projection components", bundle.ComponentDiagnostics);
        Section("Referencias", "References", bundle.References);
        Section("Temperaturas", "Temperatures", bundle.Temperatures);
        Section("Calibración", "Calibration", bundle.Calibration);
        if (IncludeSavedProjectionComponents && IllustrativeProjectionResponse is { Length: > 0 } response)
            body.Add(Paragraph((es ? "Respuesta de proyección ilustrativa (no es un resultado): " : "Illustrative projection response (not a result): ") + response));
        if (figure is not null)
            body.Add(Figure(images, figure.PngBytes, (es ? "Mapa DOSY de " : "DOSY map of ") + run.SampleName + (selectedFigures ? (es ? " (seleccionado)" : " (selected)") : "")));
        else if (figureUnavailableReason is { Length: > 0 })
            body.Add(Paragraph((es ? "Figura no disponible: " : "Figure unavailable: ") + figureUnavailableReason));
    }

    private void AddMaps(List<XElement> body, List<(string Id, byte[] Png)> images, ReportMapFigure[]? maps, ReportMapPreparation[]? unavailableMaps)
    {
        // With no maps and no unavailable maps, not even the heading is written.
        if (maps is not { Length: > 0 } && unavailableMaps is not { Length: > 0 }) return;
        body.Add(Paragraph(es ? "Mapas de las rampas" : "Ramp maps", "Heading1"));
        foreach (var map in maps ?? [])
            body.Add(Figure(images, map.PngBytes, (es ? "Mapa medio de " : "Mean map of ") + Path.GetFileName(map.Folder.TrimEnd('/', '\\'))));
        foreach (var missing in unavailableMaps ?? [])
            body.Add(Paragraph((missing.SampleLabel ?? missing.SampleKey ?? "") + ": " + (missing.UnavailableReason ?? (es ? "mapa no disponible" : "map unavailable"))));
    }

    private void Write(string path, List<XElement> body, List<(string Id, byte[] Png)> images, Action<XDocument> prepare)
    {
        // The section uses an A4 page of 11906 × 16838 twentieths of a point with 1080 (0.75 inch)
        // margins; its header reference points at relationship id reportHeader, which is not among
        // the relationships built in this method.
        var document = new XDocument(new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "wp", Wp), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "pic", Pic),
            new XElement(W + "body", body, new XElement(W + "sectPr",
                new XElement(W + "headerReference", new XAttribute(W + "type", "default"), new XAttribute(R + "id", "reportHeader")),
                new XElement(W + "pgSz", new XAttribute(W + "w", 11906), new XAttribute(W + "h", 16838)),
                new XElement(W + "pgMar", new XAttribute(W + "top", 1080), new XAttribute(W + "right", 1080),
                    new XAttribute(W + "bottom", 1080), new XAttribute(W + "left", 1080))))));
        // All three reshaping passes run on the finished body before anything is serialized, in
        // this order.
        prepare(document);
        ScientificReportDocument.Apply(document, language);
        ResinSummaryDocument.Finish(document);
        // Defaults cover .rels and .xml parts, with overrides naming the main document and styles;
        // the PNG default is added below only when a figure exists.
        var contentTypes = new XDocument(new XElement(Content + "Types",
            new XElement(Content + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(Content + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(Content + "Override", new XAttribute("PartName", "/word/document.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            new XElement(Content + "Override", new XAttribute("PartName", "/word/styles.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml"))));
        // One relationship for styles and one per image, whose id equals the figure id and whose
        // target matches the media entry written into the zip.
        var relationships = new XDocument(new XElement(Package + "Relationships",
            new XElement(Package + "Relationship", new XAttribute("Id", "reportStyles"), new XAttribute("Type", R.NamespaceName + "/styles"),
                new XAttribute("Target", "styles.xml")),
            images.Select(image => new XElement(Package + "Relationship", new XAttribute("Id", image.Id),
                new XAttribute("Type", R.NamespaceName + "/image"), new XAttribute("Target", "media/" + image.Id + ".png")))));
        if (images.Count > 0)
            contentTypes.Root!.Add(new XElement(Content + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")));
        // The parent folder is created if needed, and FileMode.Create replaces an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // The archive is disposed before the file stream, so its central directory is written
        // before the file closes.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            Part(zip, "_rels/.rels", new XDocument(new XElement(Package + "Relationships",
                new XElement(Package + "Relationship", new XAttribute("Id", "officeDocument"),
                    new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml")))));
            // The body part goes in after the three reshaping passes have finished.
            Part(zip, "word/document.xml", document);
            Part(zip, "word/styles.xml", new XDocument(ResinSummaryDocument.Styles(language)));
            // Each image is stored under the same id its relationship and drawing refer to.
            foreach (var (id, png) in images)
            {
                using var stream = zip.CreateEntry("word/media/" + id + ".png", CompressionLevel.Optimal).Open();
                stream.Write(png);
            }
            // The header adds its own relationship and content type, so both are written after it.
            ResinSummaryDocument.AddHeader(zip, contentTypes, relationships, language);
            // These two parts are written last so they include the additions made while writing
            // the header.
            Part(zip, "word/_rels/document.xml.rels", relationships);
            Part(zip, "[Content_Types].xml", contentTypes);
        }
    }

    private static void Part(ZipArchive zip, string name, XDocument document)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Parts are saved without indentation, so no whitespace is added to text runs.
        document.Save(stream, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Day number and full month name in Spanish (es-ES) or British English (en-GB) form.
    /// </summary>
    private string Date(DateTimeOffset value) => value.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"));

    /// <summary>
    /// xml:space="preserve" keeps leading and trailing spaces of the text, which Word would
    /// otherwise drop.
    /// </summary>
    private static XElement Paragraph(string text, string style = "Normal") => new(W + "p",
        new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", style))),
        new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));

    private static XElement Table(CsvTable table)
    {
        XElement Cell(string text) => new(W + "tc", new XElement(W + "tcPr"),
            new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text))));
        return new XElement(W + "tbl",
            new XElement(W + "tblPr", new XElement(W + "tblW", new XAttribute(W + "w", 0), new XAttribute(W + "type", "auto"))),
            new XElement(W + "tblGrid", table.Columns.Select(c => new XElement(W + "gridCol", new XAttribute(W + "w", Math.Max(600, 120 * Math.Min(c.Length, 20)))))),
            new XElement(W + "tr", new XElement(W + "trPr", new XElement(W + "tblHeader")), table.Columns.Select(Cell)),
            table.Rows.Select(row => new XElement(W + "tr", table.Columns.Select(c => Cell(row.GetValueOrDefault(c, ""))))));
    }

    private static XElement Figure(List<(string Id, byte[] Png)> images, byte[] png, string description)
    {
        var (width, height) = ZentetixReportFigures.PngDimensions(png);
        // Non-positive dimensions mean the bytes could not be read as a PNG, and the whole report
        // fails.
        if (width <= 0 || height <= 0) throw new InvalidDataException("A report figure is not a valid PNG.");
        // Ids run "figure1", "figure2" and so on; the count after adding doubles as the numeric
        // drawing id, so ids stay unique only while the list grows and is never reused between
        // reports.
        var id = "figure" + (images.Count + 1).ToString(CultureInfo.InvariantCulture);
        images.Add((id, png));
        // 96 dpi pixels in EMU; ScientificReportDocument scales the figure to the page afterwards.
        long cx = width * 9525L, cy = height * 9525L;
        // An 800 × 600 PNG gives 7,620,000 × 5,715,000 EMU, about 21.2 × 15.9 cm, before the later
        // page scaling.
        var picture = new XElement(Pic + "pic",
            new XElement(Pic + "nvPicPr", new XElement(Pic + "cNvPr", new XAttribute("id", images.Count), new XAttribute("name", id)), new XElement(Pic + "cNvPicPr")),
            new XElement(Pic + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", id)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
            new XElement(Pic + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
        // The figure is an inline drawing in its own paragraph, and its description becomes the
        // image's alternative text.
        return new XElement(W + "p", new XElement(W + "pPr"), new XElement(W + "r", new XElement(W + "drawing", new XElement(Wp + "inline",
            new XElement(Wp + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
            new XElement(Wp + "docPr", new XAttribute("id", images.Count), new XAttribute("name", id), new XAttribute("descr", description)),
            new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", Pic.NamespaceName), picture))))));
    }
}
