/*
 * Rewrites a WordprocessingML body held as LINQ to XML into one report layout and builds the
 * matching style and footer parts. Apply first deletes the figure-reference paragraphs and
 * ReportFigure bookmarks it made before, then restyles body paragraphs and puts a thin spacer
 * between adjacent tables. It then numbers each drawing paragraph outside tables and wraps it with
 * a reference paragraph before and a caption paragraph after, which FigureReference and
 * FigureCaption build. Each caption bookmarks its number and each reference points to that
 * bookmark with a REF field. StylesRoot defines the style ids Apply assigns, and every public
 * builder accepts only "es" or "en".
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace PelbeTor.Core;

/// <summary>Normalizes the layout, figure captions and figure references of a scientific report.</summary>
public static class ScientificReportDocument
{
    public const string PresentationRevision = "scientific-report-presentation-v1";
    /// <summary>
    /// WordprocessingML main, drawing placement, DrawingML main and picture namespaces; every
    /// element name below is one of these plus a local name.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>
    /// Any bookmark whose name starts with this counts as generated and is deleted on each Apply;
    /// Bookmark appends a four-digit number, giving ReportFigure0003 for figure 3.
    /// </summary>
    private const string BookmarkPrefix = "ReportFigure";

    /// <summary>
    /// Writes the trimmed text to descr on every docPr under the paragraph, and Description reads
    /// it back first, so this sets the text used for that figure's reference. A paragraph with no
    /// docPr is left unchanged.
    /// </summary>
    public static void SetFigureDescription(XElement drawingParagraph, string description)
    {
        ArgumentNullException.ThrowIfNull(drawingParagraph);
        if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("A descriptive figure label is required.", nameof(description));
        foreach (XElement docPr in drawingParagraph.Descendants(Wp + "docPr"))
            docPr.SetAttributeValue("descr", description.Trim());
    }

    public static void Apply(XDocument document, string language)
    {
        ValidateLanguage(language);
        XElement body = document.Root?.Element(W + "body") ?? throw new InvalidDataException("The scientific report has no document body.");
        // Regenerate only this module's fields, captions and bookmarks; third-party bookmarks remain untouched.
        foreach (var oldReference in body.Descendants(W + "p").Where(p => StyleId(p) == "FigureReference" && p.Descendants(W + "fldSimple").Any(IsOwnedReference)).ToArray()) oldReference.Remove();
        // Starts are collected first because bookmarkEnd carries only an id; the ids gathered at
        // the next line let the matching ends be found after the starts are gone. ToArray
        // snapshots each query before elements are removed.
        XElement[] oldBookmarks = body.Descendants(W + "bookmarkStart").Where(b => ((string?)b.Attribute(W + "name"))?.StartsWith(BookmarkPrefix, StringComparison.Ordinal) == true).ToArray();
        var ownIds = oldBookmarks.Select(b => (string?)b.Attribute(W + "id")).ToHashSet();
        foreach (var bookmark in oldBookmarks) bookmark.Remove();
        foreach (var end in body.Descendants(W + "bookmarkEnd").Where(b => ownIds.Contains((string?)b.Attribute(W + "id"))).ToArray()) end.Remove();
        // Snapshot, because Properties and Set add and remove elements under these paragraphs
        // while the loop runs.
        foreach (XElement paragraph in body.Descendants(W + "p").ToArray())
        {
            // Called before any check, so every paragraph ends up with a pPr, including those that
            // then skip all other changes.
            XElement props = Properties(paragraph);
            // Cell paragraphs keep any style they already have; only unstyled ones become
            // TableBody.
            if (paragraph.Ancestors(W + "tc").Any())
            {
                if (StyleId(paragraph) is null) SetStyle(paragraph, "TableBody");
                continue;
            }
            string? style = StyleId(paragraph);
            // Tested before the Normal branch, so an image paragraph is centered rather than given
            // full justification, whatever its style.
            if (paragraph.Descendants(W + "drawing").Any())
            {
                SetJustification(props, "center");
                continue;
            }
            if (style is null or "Normal")
            {
                SetStyle(paragraph, "Normal");
                SetJustification(props, "both");
                Set(props, "widowControl");
                continue;
            }
            // Any other style (Caption, Bullet, FigureReference and so on) is left as is; only
            // title and heading paragraphs go on to be left-aligned, kept with the next paragraph,
            // stripped of borders and colored black.
            if (style is not ("Title" or "Subtitle" or "Heading1" or "Heading2" or "Heading3")) continue;
            SetJustification(props, "left");
            Set(props, "keepNext");
            props.Element(W + "pBdr")?.Remove();
            // Only runs that are direct children and already have rPr get the black color; runs
            // with no rPr are not changed.
            foreach (XElement runProperties in paragraph.Elements(W + "r").Elements(W + "rPr").ToArray())
                Set(runProperties, "color", new XAttribute(W + "val", "000000"));
        }
        // An empty paragraph keeps directly adjacent tables apart.
        foreach (XElement table in body.Descendants(W + "tbl").Where(table => table.ElementsBeforeSelf().LastOrDefault()?.Name == W + "tbl").ToArray())
            table.AddBeforeSelf(new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0), new XAttribute(W + "line", 120), new XAttribute(W + "lineRule", "exact")))));
        // Collected after the spacers are added; position in this array sets the figure number, so
        // figures are numbered 1, 2, 3 in document order.
        var figures = body.Descendants(W + "p").Where(p => p.Descendants(W + "drawing").Any() && !p.Ancestors(W + "tc").Any()).ToArray();
        // New caption bookmark ids continue above the highest numeric id left after cleanup;
        // non-numeric ids count as 0 and an empty set gives 0. With remaining ids 3 and 7,
        // captions get 8, 9 and so on.
        int bookmarkId = body.Descendants(W + "bookmarkStart").Select(b => int.TryParse((string?)b.Attribute(W + "id"), out int id) ? id : 0).DefaultIfEmpty(0).Max();
        // Page geometry comes from the body's last direct sectPr; a missing sectPr, element or
        // attribute falls back to the fixed twip values.
        XElement? section = body.Elements(W + "sectPr").LastOrDefault();
        long pageWidth = Twips(section?.Element(W + "pgSz"), "w", 11906), pageHeight = Twips(section?.Element(W + "pgSz"), "h", 16838);
        // With all fallbacks this is 11906 - 1080 - 1080 = 9746 twips wide, and the next line
        // gives 16838 - 2160 = 14678 twips high.
        long maximumWidth = pageWidth - Twips(section?.Element(W + "pgMar"), "left", 1080) - Twips(section?.Element(W + "pgMar"), "right", 1080);
        long maximumHeight = pageHeight - Twips(section?.Element(W + "pgMar"), "top", 1080) - Twips(section?.Element(W + "pgMar"), "bottom", 1080);
        for (int index = 0; index < figures.Length; index++)
        {
            // The array holds paragraphs, so adding siblings before and after one does not shift
            // the later entries.
            XElement drawing = figures[index]; int number = index + 1;
            string operatorDescription = Description(drawing, language);
            // Only the next sibling element can be the old caption, and only if it is a paragraph
            // styled Caption; its text is reused so caption edits survive a rerun.
            XElement? existingCaption = drawing.ElementsAfterSelf().FirstOrDefault();
            XElement? oldCaption = existingCaption?.Name == W + "p" && StyleId(existingCaption) == "Caption" ? existingCaption : null;
            string reusable = oldCaption is null ? operatorDescription : PlainText(oldCaption);
            // Strips a leading label such as "Figure 2. " or "Figura 12:" so a rerun does not
            // double it; "Figure 2. Flow map" becomes "Flow map".
            reusable = System.Text.RegularExpressions.Regex.Replace(reusable, @"^(?:Figura|Figure)\s+\d+\s*[.:]?\s*", "", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (string.IsNullOrWhiteSpace(reusable)) reusable = operatorDescription;
            // Pre-increment, so the first caption takes max + 1.
            XElement caption = FigureCaption(number, reusable, language, ++bookmarkId);
            if (oldCaption is null) drawing.AddAfterSelf(caption); else oldCaption.ReplaceWith(caption);
            // The reference always uses the description from Description, not the reused caption
            // text.
            drawing.AddBeforeSelf(FigureReference(number, operatorDescription, language));
            Set(Properties(drawing), "keepNext"); Set(Properties(drawing), "keepLines");
            Set(Properties(drawing), "spacing", new XAttribute(W + "before", 80), new XAttribute(W + "after", 60));
            // docPr and cNvPr ids become the figure number; drawings inside tables are not
            // renumbered.
            foreach (XElement docPr in drawing.Descendants(Wp + "docPr")) docPr.SetAttributeValue("id", number);
            foreach (XElement cNvPr in drawing.Descendants(Pic + "cNvPr")) cNvPr.SetAttributeValue("id", number);
            // Twips are turned into EMU by multiplying by 635, with each bound at least 1440 twips
            // and 2200 twips taken off the height. The fallback page gives 9746 × 635 = 6,188,710
            // by 12478 × 635 = 7,923,530 EMU.
            ScaleFigure(drawing, Math.Max(1440L, maximumWidth) * 635, Math.Max(1440L, maximumHeight - 2200L) * 635);
        }
    }

    /// <summary>
    /// The bookmark encloses only the SEQ field, so a REF field to it shows just the number.
    /// Without an explicit id the bookmark id is 10000 + number, and numbers below 1 throw.
    /// </summary>
    public static XElement FigureCaption(int number, string description, string language, int? bookmarkId = null)
    {
        ValidateLanguage(language);
        if (number < 1) throw new ArgumentOutOfRangeException(nameof(number));
        int id = bookmarkId ?? 10000 + number;
        return new XElement(W + "p",
            new XElement(W + "pPr", new XElement(W + "pStyle", Value("Caption")), new XElement(W + "keepLines"), new XElement(W + "widowControl")),
            Text(language == "es" ? "Figura " : "Figure "),
            new XElement(W + "bookmarkStart", new XAttribute(W + "id", id), new XAttribute(W + "name", Bookmark(number))),
            new XElement(W + "fldSimple", new XAttribute(W + "instr", " SEQ Figure \\* ARABIC "), Text(number.ToString(CultureInfo.InvariantCulture))),
            new XElement(W + "bookmarkEnd", new XAttribute(W + "id", id)),
            Text(". " + description.Trim()));
    }

    /// <summary>
    /// The description loses its trailing periods and, through LowerInitial, its initial capital.
    /// In English, "Flow map" for figure 3 becomes "the flow map" and the paragraph reads "Figure 3
    /// shows the flow map."; in Spanish a clause starting "mapa " gets "el " in front.
    /// </summary>
    public static XElement FigureReference(int number, string description, string language)
    {
        ValidateLanguage(language);
        string clause = LowerInitial(description.Trim().TrimEnd('.'));
        if (language == "es" && clause.StartsWith("mapa ", StringComparison.OrdinalIgnoreCase)) clause = "el " + clause;
        else if (language == "en" && clause.Contains(" map", StringComparison.OrdinalIgnoreCase) && !clause.StartsWith("the ", StringComparison.OrdinalIgnoreCase)) clause = "the " + clause;
        return new XElement(W + "p",
            new XElement(W + "pPr", new XElement(W + "pStyle", Value("FigureReference")), new XElement(W + "keepNext"), new XElement(W + "widowControl")),
            Text(language == "es" ? "La figura " : "Figure "),
            new XElement(W + "fldSimple", new XAttribute(W + "instr", " REF " + Bookmark(number) + " \\h "), Text(number.ToString(CultureInfo.InvariantCulture))),
            Text((language == "es" ? " presenta " : " shows ") + clause + "."));
    }

    /// <summary>
    /// The local style builder makes Normal the default style with no basedOn and bases every other
    /// style on Normal. Line spacing is 240 for TableBody and Caption and 276 for the rest, and the
    /// heading flag switches the font family.
    /// </summary>
    public static XElement StylesRoot(string language)
    {
        ValidateLanguage(language);
        string culture = language == "es" ? "es-ES" : "en-GB";
        XElement style(string id, int size, bool heading = false, bool bold = false, int before = 0, int after = 120, string alignment = "both", bool keepNext = false, bool italic = false) => new(W + "style",
            new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", id), id == "Normal" ? new XAttribute(W + "default", "1") : null, new XElement(W + "name", Value(id)),
            id == "Normal" ? null : new XElement(W + "basedOn", Value("Normal")), new XElement(W + "next", Value("Normal")),
            new XElement(W + "pPr", keepNext ? new XElement(W + "keepNext") : null, new XElement(W + "widowControl"), new XElement(W + "spacing", new XAttribute(W + "before", before), new XAttribute(W + "after", after), new XAttribute(W + "line", id == "TableBody" || id == "Caption" ? 240 : 276), new XAttribute(W + "lineRule", "auto")), new XElement(W + "jc", Value(alignment))),
            new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", heading ? "Calibri" : "Cambria"), new XAttribute(W + "hAnsi", heading ? "Calibri" : "Cambria"), new XAttribute(W + "cs", heading ? "Calibri" : "Cambria")), bold ? new XElement(W + "b") : null, italic ? new XElement(W + "i") : null, new XElement(W + "color", Value("000000")), new XElement(W + "sz", Value(size)), new XElement(W + "szCs", Value(size)), new XElement(W + "lang", Value(culture))));
        // Positional arguments are size in half-points, heading, bold, spacing before and after,
        // alignment and keepNext; Heading1 is 28 half-points, bold, 240 before, 120 after, left
        // and kept with the next paragraph.
        XElement[] contents = [
            style("Normal", 22),
            style("Title", 38, true, true, 0, 180, "left", true),
            style("Subtitle", 22, true, false, 0, 160, "left", true),
            style("Heading1", 28, true, true, 240, 120, "left", true),
            style("Heading2", 24, true, true, 180, 100, "left", true),
            style("Heading3", 22, true, true, 140, 80, "left", true),
            style("Caption", 20, false, false, 0, 180),
            style("FigureReference", 22, false, false, 100, 100, "both", true),
            style("TableBody", 20, false, false, 0, 0, "left"),
            style("Bullet", 22, false, false, 0, 90, "left"), style("Footer", 18, true, false, 0, 0, "right"),
            new XElement(W + "style", new XAttribute(W + "type", "table"), new XAttribute(W + "styleId", "TableGrid"), new XElement(W + "name", Value("Table Grid")),
                new XElement(W + "tblPr", new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(side => new XElement(W + side, Value("single"), new XAttribute(W + "sz", 4), new XAttribute(W + "color", "D9D9D9")))))) ];
        // docDefaults repeats the Normal font, black color, size 22 and the language culture for
        // text that has no style.
        return new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "docDefaults", new XElement(W + "rPrDefault", new XElement(W + "rPr",
                new XElement(W + "rFonts", new XAttribute(W + "ascii", "Cambria"), new XAttribute(W + "hAnsi", "Cambria")), new XElement(W + "color", Value("000000")), new XElement(W + "sz", Value(22)), new XElement(W + "lang", Value(culture))))), contents);
    }

    /// <summary>
    /// Builds a right-aligned footer reading product, page number and page count, in the chosen
    /// language. The PAGE and NUMPAGES fields carry "1" as their stored result.
    /// </summary>
    public static XElement FooterRoot(string language, string product)
    {
        ValidateLanguage(language);
        if (string.IsNullOrWhiteSpace(product)) throw new ArgumentException("A report product label is required.", nameof(product));
        return new XElement(W + "ftr", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", Value("Footer")), new XElement(W + "jc", Value("right"))),
            Text(product + (language == "es" ? " · Página " : " · Page ")),
            new XElement(W + "fldSimple", new XAttribute(W + "instr", " PAGE "), Text("1")),
            Text(language == "es" ? " de " : " of "),
            new XElement(W + "fldSimple", new XAttribute(W + "instr", " NUMPAGES "), Text("1"))));
    }

    /// <summary>
    /// Order of preference: the first docPr's descr, then the nearest earlier sibling paragraph
    /// styled Heading1 to Heading3, then a fixed phrase in the report language. Only siblings at
    /// the drawing's own level are searched.
    /// </summary>
    private static string Description(XElement drawing, string language)
    {
        string? explicit_ = (string?)drawing.Descendants(Wp + "docPr").FirstOrDefault()?.Attribute("descr");
        if (!string.IsNullOrWhiteSpace(explicit_)) return explicit_.Trim().TrimEnd('.');
        XElement? heading = drawing.ElementsBeforeSelf().Reverse().FirstOrDefault(p => p.Name == W + "p" && StyleId(p) is "Heading1" or "Heading2" or "Heading3");
        string text = heading is null ? "" : PlainText(heading);
        return string.IsNullOrWhiteSpace(text) ? (language == "es" ? "Resultados gráficos de esta revisión" : "Graphical results from this revision") : text.Trim().TrimEnd('.');
    }

    /// <summary>
    /// One factor keeps the aspect ratio and both enlarges and shrinks to fit. A 3,000,000 ×
    /// 2,000,000 EMU image with bounds 6,188,710 × 7,923,530 gets the factor min(2.063, 3.962), so
    /// the result is 6,188,710 × 4,125,807.
    /// </summary>
    private static void ScaleFigure(XElement paragraph, long maximumWidth, long maximumHeight)
    {
        foreach (XElement extent in paragraph.Descendants(Wp + "extent"))
        {
            if (!long.TryParse((string?)extent.Attribute("cx"), out long originalWidth) || !long.TryParse((string?)extent.Attribute("cy"), out long originalHeight) || originalWidth <= 0 || originalHeight <= 0)
                throw new InvalidDataException("Scientific report image has invalid dimensions.");
            double scale = Math.Min((double)maximumWidth / originalWidth, (double)maximumHeight / originalHeight);
            long width = Math.Max(1, (long)Math.Round(originalWidth * scale)), height = Math.Max(1, (long)Math.Round(originalHeight * scale));
            extent.SetAttributeValue("cx", width); extent.SetAttributeValue("cy", height);
            // The picture transform under the same inline or anchor is set to the new size so it
            // agrees with the extent.
            foreach (XElement ext in extent.Parent!.Descendants(A + "xfrm").Elements(A + "ext"))
                { ext.SetAttributeValue("cx", width); ext.SetAttributeValue("cy", height); }
        }
    }

    /// <summary>
    /// Reads a w:-namespaced attribute; a value that is missing, unparsable or negative gives the
    /// fallback.
    /// </summary>
    private static long Twips(XElement? element, string name, long fallback)
        => long.TryParse((string?)element?.Attribute(W + name), out long value) && value >= 0 ? value : fallback;
    private static string Bookmark(int number) => BookmarkPrefix + number.ToString("D4", CultureInfo.InvariantCulture);
    /// <summary>
    /// Matches the REF instruction FigureReference writes, ignoring leading spaces.
    /// </summary>
    private static bool IsOwnedReference(XElement field) => ((string?)field.Attribute(W + "instr"))?.TrimStart().StartsWith("REF ReportFigure", StringComparison.Ordinal) == true;
    private static string? StyleId(XElement paragraph) => (string?)paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val");
    /// <summary>
    /// Joins every w:t text under the element with no separators.
    /// </summary>
    private static string PlainText(XElement element) => string.Concat(element.Descendants(W + "t").Select(t => t.Value));
    /// <summary>
    /// A new pPr goes in as the first child, ahead of the paragraph's runs.
    /// </summary>
    private static XElement Properties(XElement paragraph)
    {
        XElement? value = paragraph.Element(W + "pPr"); if (value is not null) return value;
        value = new XElement(W + "pPr"); paragraph.AddFirst(value); return value;
    }
    private static void SetStyle(XElement paragraph, string style) => Set(Properties(paragraph), "pStyle", Value(style));
    private static void SetJustification(XElement properties, string alignment) => Set(properties, "jc", Value(alignment));
    /// <summary>
    /// Replaces any existing child of that name, then inserts the new one before the first child
    /// whose name comes later in the schema order. Setting spacing in a pPr holding pStyle and jc
    /// puts it before jc, since index 21 is below 26. Unknown names and other parents are appended.
    /// </summary>
    private static void Set(XElement parent, string name, params object[] contents)
    {
        parent.Element(W + name)?.Remove();
        var newElement = new XElement(W + name, contents);
        // WordprocessingML paragraph and run properties follow ordered schema
        // sequences rather than ordinary element collections.
        string[]? order = parent.Name == W + "pPr" ? ["pStyle", "keepNext", "keepLines", "pageBreakBefore", "framePr", "widowControl", "numPr", "suppressLineNumbers", "pBdr", "shd", "tabs", "suppressAutoHyphens", "kinsoku", "wordWrap", "overflowPunct", "topLinePunct", "autoSpaceDE", "autoSpaceDN", "bidi", "adjustRightInd", "snapToGrid", "spacing", "ind", "contextualSpacing", "mirrorIndents", "suppressOverlap", "jc", "textDirection", "textAlignment", "textboxTightWrap", "outlineLvl", "divId", "cnfStyle", "rPr", "sectPr", "pPrChange"] :
            parent.Name == W + "rPr" ? ["rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike", "outline", "shadow", "emboss", "imprint", "noProof", "snapToGrid", "vanish", "webHidden", "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect", "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout", "specVanish", "oMath", "rPrChange"] : null;
        int target = order is null ? -1 : Array.IndexOf(order, name);
        XElement? insertBefore = target < 0 ? null : parent.Elements().FirstOrDefault(child => Array.IndexOf(order!, child.Name.LocalName) > target);
        if (insertBefore is null) parent.Add(newElement); else insertBefore.AddBeforeSelf(newElement);
    }
    private static XAttribute Value(object value) => new(W + "val", value);
    private static XElement Text(string value) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value));
    /// <summary>
    /// The first letter is lowercased only when it is upper case, the second is lower case and the
    /// leading alphanumeric word has no other capitals. "Flow map" becomes "flow map", while "NDVI
    /// map" and "GeoTIFF layer" stay as they are.
    /// </summary>
    private static string LowerInitial(string value)
    {
        var acronym = new string(value.TakeWhile(char.IsLetterOrDigit).ToArray());
        if (value.Length <= 1 || !char.IsUpper(value[0]) || !char.IsLower(value[1]) || acronym.Skip(1).Any(char.IsUpper)) return value;
        return char.ToLowerInvariant(value[0]) + value[1..];
    }
    /// <summary>
    /// The check is case-sensitive, and null is rejected as well.
    /// </summary>
    private static void ValidateLanguage(string language)
    {
        bool valid = language is "es" or "en";
        if (!valid) throw new ArgumentException("Unsupported report language.", nameof(language));
    }
}
