/*
 * Produces a full and a summary edition of an existing native report, in both DOCX and HTML form,
 * without recalculating anything. Each edition gets a revision notice and the source SHA-256 after
 * its title. Each summary drops the span from the shared-source-notices heading up to the
 * provenance heading and retitles itself. The summary HTML is cut from the already stamped full
 * HTML. The summary DOCX tables are then checked against the full DOCX tables.
 */
namespace PelbeTor.Prime.App;

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Net;
using System.Xml.Linq;

internal static class FrozenPrimeReportDocument
{
    /// <summary>
    /// Every DOCX element lookup and every new element is qualified with this WordprocessingML
    /// namespace, so unqualified names would match nothing.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    internal static void Create(string native, string output, string fullDocx, string summaryDocx, string fullHtml, string summaryHtml, string language, string revision, string sourceHash)
    {
        var notice = language == "es"
            ? "Revisión documental: " + revision + ". Resumen e informe completo comparten exactamente las mismas fuentes y tablas archivadas. No se han aplicado opciones del editor ni recalculado resultados."
            : "Documentary revision: " + revision + ". Summary and full report share exactly the same retained sources and archived tables. Editor options were not applied and no results were recalculated.";
        // The same copy-and-stamp pass runs twice; only the summary pass (true) trims and
        // retitles.
        foreach (var (name, sanitize) in new[] { (fullDocx, false), (summaryDocx, true) })
        {
            var path = Path.Combine(output, name);
            // With overwrite false, an existing output file makes this throw instead of being
            // replaced.
            File.Copy(Path.Combine(native, "informe.docx"), path, false);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
            var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("The native report body is missing.");
            XDocument doc; using (var s = entry.Open()) doc = XDocument.Load(s);
            var body = doc.Root!.Element(W + "body")!;
            // The notice and hash paragraphs go straight after the body's first paragraph, which
            // is treated as the title; a body without paragraphs throws here.
            var first = body.Elements(W + "p").First();
            first.AddAfterSelf(Paragraph(notice), Paragraph("Source SHA-256: " + sourceHash));
            if (sanitize)
            {
                first.Descendants(W + "t").First().Value = language == "es" ? "Resumen de resultados archivados" : "Archived results summary";
                // ToArray snapshots the remaining text nodes, because removing them while
                // enumerating Descendants would disturb the iteration.
                foreach (var text in first.Descendants(W + "t").Skip(1).ToArray()) text.Remove();
                var begin = language == "es" ? "Avisos compartidos de las fuentes" : "Shared source notices";
                var end = language == "es" ? "Trazabilidad y límites" : "Provenance and limitations";
                // SingleOrDefault throws if a heading text occurs twice; a missing start heading
                // just leaves nothing to remove.
                var start = body.Elements(W + "p").SingleOrDefault(p => Text(p) == begin);
                var stop = body.Elements(W + "p").SingleOrDefault(p => Text(p) == end);
                if (stop is null) throw new InvalidDataException("The native report structure cannot be summarized without guessing.");
                // Removes the start heading and its following siblings, stopping before the stop
                // heading, which stays in the document.
                for (var node = start; node is not null && node != stop;) { var next = node.NextNode; node.Remove(); node = next as XElement; }
            }
            // The part is deleted and recreated so the saved XML replaces the old content
            // entirely.
            entry.Delete(); using var w = zip.CreateEntry("word/document.xml").Open(); doc.Save(w);
        }
        var html = File.ReadAllText(Path.Combine(native, "informe.html"));
        // For example, src="report_maps/m1.png" becomes src="native/report_maps/m1.png".
        html = Regex.Replace(html, "(?<prefix>src=['\"])report_maps/", "${prefix}native/report_maps/", RegexOptions.CultureInvariant);
        var block = "<p data-frozen-report-revision='" + WebUtility.HtmlEncode(revision) + "'>" + WebUtility.HtmlEncode(notice) + "</p><p>Source SHA-256: " + sourceHash + "</p>";
        var title = html.IndexOf("</h1>", StringComparison.Ordinal); if (title < 0) throw new InvalidDataException("Native HTML report title is missing.");
        // Adding 5, the length of "</h1>", inserts the block right after the first closing title
        // tag.
        html = html.Insert(title + 5, block); File.WriteAllText(Path.Combine(output, fullHtml), html);
        var beginTag = language == "es" ? "<h2>Avisos compartidos de las fuentes</h2>" : "<h2>Shared source notices</h2>";
        var endTag = language == "es" ? "<h2>Trazabilidad y límites</h2>" : "<h2>Provenance and limitations</h2>";
        var startIndex = html.IndexOf(beginTag, StringComparison.Ordinal); var stopIndex = html.IndexOf(endTag, StringComparison.Ordinal);
        // The end heading must exist and, when the start heading is present, must come after it.
        if (stopIndex < 0 || (startIndex >= 0 && stopIndex <= startIndex)) throw new InvalidDataException("The native HTML structure cannot be summarized without guessing.");
        var summary = (startIndex < 0 ? html : html.Remove(startIndex, stopIndex - startIndex)) + "";
        // Every h1 is replaced, and Singleline lets a title span several lines.
        summary = Regex.Replace(summary, "<h1>.*?</h1>", "<h1>" + (language == "es" ? "Resumen de resultados archivados" : "Archived results summary") + "</h1>", RegexOptions.CultureInvariant | RegexOptions.Singleline);
        File.WriteAllText(Path.Combine(output, summaryHtml), summary + "");
        _ = VerifyTables(Path.Combine(output, summaryDocx), Path.Combine(output, fullDocx));
    }
	/// <summary>
	/// Returns the table count when every w:tbl in the summary serializes identically, in order, to
	/// the full report. A summary with no tables also throws, and so does any table inside the
	/// removed section, because it shifts the counts.
	/// </summary>
	internal static int VerifyTables(string summary, string full)
	{
		static string[] Tables(string file){using var archive=ZipFile.OpenRead(file);using var stream=archive.GetEntry("word/document.xml")!.Open();return XDocument.Load(stream).Descendants(W+"tbl").Select(t=>t.ToString(SaveOptions.DisableFormatting)).ToArray();}
		var left=Tables(summary);var right=Tables(full);if(left.Length==0||left.Length!=right.Length||!left.AsSpan().SequenceEqual(right,StringComparer.Ordinal))throw new InvalidDataException("The summary tables differ from the same-revision full report.");return left.Length;
	}
	private static string Text(XElement p) => string.Concat(p.Descendants(W+"t").Select(t=>t.Value));
	/// <summary>
	/// Builds a plain paragraph with the Normal style and a single run holding the text.
	/// </summary>
	private static XElement Paragraph(string text) => new(W+"p", new XElement(W+"pPr", new XElement(W+"pStyle", new XAttribute(W+"val", "Normal"))), new XElement(W+"r", new XElement(W+"t", text)));
}
