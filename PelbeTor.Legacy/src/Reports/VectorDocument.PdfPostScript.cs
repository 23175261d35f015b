/*
 * Builds report pages as lists of drawing commands and writes them out as PDF 1.4, multi-page
 * PostScript or single-page EPS. Both writers call Validate first and turn each page into
 * operators through the shared Render. Render flips the top-down Y coordinates into the bottom-up
 * space of both formats. Text passes through Normalize and Runs, so Greek letters land in the
 * Symbol font and every other character fits in one byte. Measure uses the same runs, so
 * validation, wrapping and drawing agree on widths. Output is assembled in memory and handed to
 * WriteAtomic.
 */
namespace PelbeTor.Desktop.Reports;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>Vector page model shared by PDF, Encapsulated PostScript, and PostScript export.</summary>
internal sealed class VectorDocument {
    /// <summary>
    /// Pages in output order; AddPage appends a new page and returns it for the caller to fill with
    /// commands.
    /// </summary>
    public List<VectorPage> Pages { get; } = [];
    public string Title { get; set; } = "PelbeTor Legacy - Informe de difusión";
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// A4 size in points (1/72 inch), the unit used by both output formats.
    /// </summary>
    public const double A4Width = 595.276;
    public const double A4Height = 841.89;

    public VectorPage AddPage(double width = A4Width, double height = A4Height) { var page = new VectorPage(width, height); Pages.Add(page); return page; }

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always '.' as PDF and PostScript
    /// require, with at most three decimals: 595.276 stays 595.276, 12.0 becomes "12" and 0.12345
    /// becomes "0.123".
    /// </summary>
    public static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// The Symbol font draws Greek glyphs at Latin letter codes, so each Greek character is swapped
    /// for the code that shows it once its run switches to the Symbol font.
    /// </summary>
    static readonly Dictionary<char, char> Greek = new() {
        ['α'] = 'a', ['β'] = 'b', ['γ'] = 'g', ['δ'] = 'd', ['Δ'] = 'D', ['Γ'] = 'G', ['η'] = 'h', ['π'] = 'p', ['Π'] = 'P',
        ['μ'] = 'm', ['ν'] = 'n', ['κ'] = 'k', ['σ'] = 's', ['Σ'] = 'S', ['τ'] = 't', ['ε'] = 'e', ['ρ'] = 'r', ['φ'] = 'f',
        ['λ'] = 'l', ['∞'] = '¥',
    };
    /// <summary>
    /// Replaces typographic and sub/superscript characters with plain equivalents. The
    /// two-character "⁻⁹" and "⁻¹" are replaced before the lone '⁻', so "10⁻⁹" becomes "10^-9"
    /// rather than "10-9".
    /// </summary>
    public static string Normalize(string s) => s.Replace('−', '-').Replace('–', '-').Replace('—', '-').Replace('…', ' ')
        .Replace("≤", "<=").Replace("≥", ">=").Replace("≈", "~").Replace("→", " -> ").Replace("√", "sqrt")
        .Replace("⁻⁹", "^-9").Replace("⁻¹", "^-1")
        .Replace('₀', '0').Replace('₁', '1').Replace('₂', '2').Replace('₃', '3').Replace('₄', '4').Replace('₅', '5').Replace('₆', '6').Replace('₇', '7').Replace('₈', '8').Replace('₉', '9')
        .Replace('ₕ', 'h').Replace('ₑ', 'e').Replace('ₙ', 'n').Replace('ₘ', 'm').Replace('ₐ', 'a').Replace('ₓ', 'x')
        .Replace('⁻', '-').Replace('³', '3').Replace('⁴', '4').Replace('⁵', '5').Replace('⁶', '6').Replace('⁷', '7').Replace('⁸', '8').Replace('⁹', '9').Replace('¹', '1');
    /// <summary>
    /// Splits text into maximal runs that share one font; for example, "Δx" in Regular yields ("D",
    /// Symbol) then ("x", Regular). Any non-Greek character above 255 becomes '?', so each run fits
    /// one-byte encodings. Empty text yields no runs.
    /// </summary>
    public static IEnumerable<(string Text, ReportFont Font)> Runs(string text, ReportFont font) {
        var current = new StringBuilder(); ReportFont currentFont = font;
        foreach (var ch in text) {
            bool greek = Greek.TryGetValue(ch, out char mapped);
            var glyphFont = greek ? ReportFont.Symbol : font;
            if (glyphFont != currentFont && current.Length > 0) { yield return (current.ToString(), currentFont); current.Clear(); }
            currentFont = glyphFont;
            current.Append(greek ? mapped : (ch <= 255 ? ch : '?'));
        }
        if (current.Length > 0) yield return (current.ToString(), currentFont);
    }
    /// <summary>
    /// Sums glyph widths in thousandths of an em and scales them by the font size; for example,
    /// "Hi" at size 10 in Regular is (722 + 222) × 10 / 1000 = 9.44 points.
    /// </summary>
    public static double Measure(string text, double size, ReportFont font = ReportFont.Regular) => Runs(Normalize(text), font)
        .Sum(run => run.Text.Sum(c => GlyphWidth(c, run.Font)) * size / 1000d);
    static double GlyphWidth(char c, ReportFont font) {
        if (font == ReportFont.Mono) return 600;
        if (font == ReportFont.Symbol) {
            var symbolFont = ReportSymbolFont.Available;
            // Uses the symbol font's own width table when one is available and the code is below
            // 256; otherwise it falls back to fixed widths per mapped letter, with 550 for
            // anything else.
            return symbolFont is not null && c < 256 ? symbolFont.Widths[c] : (c is 'a' ? 631.0 : c is 'b' ? 549.0 : c is 'g' ? 411.0 : c is 'd' ? 494.0 : c is 'D' ? 612.0 : c is 'G' ? 603.0 : c is 'h' ? 603.0 : c is 'p' ? 549.0 : c is 'P' ? 768.0 : c is 'm' ? 576.0 : c is 'n' ? 521.0 : c is 'k' ? 549.0 : c is 's' ? 603.0 : c is 'S' ? 592.0 : c is 't' ? 439.0 : c is 'e' ? 439.0 : c is 'r' ? 549.0 : c is 'f' ? 521.0 : c is 'l' ? 549.0 : c is '¥' ? 713.0 : c == ' ' ? 250.0 : 550.0);
        }
        // Latin base-letter approximations for Spanish accents; avoids Adobe Standard missing-glyph widths.
        c = c is 'à' or 'á' or 'â' or 'ã' or 'ä' ? 'a' : c is 'è' or 'é' or 'ê' or 'ë' ? 'e' : c is 'ì' or 'í' or 'î' or 'ï' ? 'i' : c is 'ò' or 'ó' or 'ô' or 'õ' or 'ö' ? 'o' : c is 'ù' or 'ú' or 'û' or 'ü' ? 'u' : c is 'ñ' ? 'n' : c is 'È' or 'É' or 'Ê' or 'Ë' ? 'E' : c is 'Ñ' ? 'N' : c is 'Ù' or 'Ú' or 'Û' or 'Ü' ? 'U' : c;
        // Approximate Helvetica advance widths (Adobe AFM) used for clipping, centring, and EPS bounding boxes.
        double w = c switch {
            ' ' => 278, '!' => 278, '"' => 355, '#' or '$' => 556, '%' => 889, '&' => 667, '\'' => 191, '(' or ')' => 333, '*' => 389, '+' or '<' or '=' or '>' => 584,
            ',' or '.' => 278, '-' => 333, '/' => 278, ':' or ';' => 278, '?' => 556, '@' => 1015,
            'A' or 'B' or 'E' or 'P' or 'S' => 667, 'C' or 'D' or 'H' or 'K' or 'N' or 'R' or 'U' => 722, 'F' or 'T' or 'Z' => 611, 'G' or 'O' or 'Q' => 778, 'I' => 278, 'J' => 500, 'L' => 556,
            'M' => 833, 'V' or 'X' or 'Y' => 667, 'W' => 944, 'c' or 's' or 'v' or 'x' or 'y' or 'z' => 500, 'f' or 't' => 278, 'i' or 'j' or 'l' => 222,
            'k' => 500, 'm' => 833, 'r' => 333, 'w' => 722, '[' or ']' => 278, '{' or '}' => 334, '|' => 260, 'Å' => 667, '²' => 333, '·' => 278,
            _ => 556
        };
        // Bold is approximated as 4% wider than regular rather than having its own table.
        return font == ReportFont.Bold ? w * 1.04 : w;
    }
    /// <summary>
    /// Splits text on newlines (carriage returns dropped), then breaks each line so its measured
    /// width fits. An empty line stays as an empty entry.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, double width, double size, ReportFont font = ReportFont.Regular) {
        var lines = new List<string>();
        foreach (var original in Normalize(text).Replace("\r", "").Split('\n')) {
            var line = original;
            // Takes the longest fitting prefix, or one character if none fits so the loop always
            // advances, then backs up to the last space at or before that point. With "alpha
            // beta", where "alpha bet" fits, i = 9 and the space at 5 gives "alpha" then "beta". A
            // space only at index 0 forces a hard break instead.
            while (Measure(line, size, font) > width) { int i = 0; for (; i < line.Length && Measure(line[..(i + 1)], size, font) <= width; i++) { } if (i == 0) i = 1; int br = line.LastIndexOf(' ', Math.Min(i, line.Length - 1)); if (br > 0) i = br; lines.Add(line[..i]); line = line[i..].TrimStart(); }
            lines.Add(line);
        }

        return lines;
    }
    /// <summary>
    /// Backslashes are doubled first so the backslashes added for parentheses are not doubled
    /// again; line breaks become spaces because string literals here must stay on one line.
    /// </summary>
    public static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Throws on an empty document, non-positive or NaN page sizes, text outside the page, or
    /// unbalanced clips. Both writers depend on these rules holding.
    /// </summary>
    public void Validate() {
        if (Pages.Count == 0) throw new InvalidDataException("El informe no contiene páginas.");
        foreach (var p in Pages) {
            if (!(p.Width > 0) || !(p.Height > 0)) throw new InvalidDataException("Dimensiones de página inválidas.");
            // Each VectorClip opens a saved graphics state that a later VectorRestore must close.
            // A restore with no open clip throws immediately, and clips left open at page end
            // throw after the loop.
            int depth = 0; foreach (var cmd in p.Commands) switch (cmd) {
                // Summing the four values catches NaN or infinity in any of them. Y is the top of
                // the text and Y + Size must fit the page height, with 0.1 point of slack. The
                // right edge adds word spacing once per space to the measured width, with 0.5
                // point of slack.
                case VectorText t when double.IsFinite(t.X + t.Y + t.Size + t.WordSpacing) && t.Size > 0 && t.WordSpacing >= 0 && t.Y >= 0 && t.Y + t.Size <= p.Height + .1 && t.X >= 0 && t.X + Measure(t.Text, t.Size, t.Font) + t.WordSpacing * t.Text.Count(ch => ch == ' ') <= p.Width + .5: break;
                case VectorText t: throw new InvalidDataException("Texto fuera de la página: " + t.Text);
                case VectorClip: depth++; break;
                case VectorRestore: if (--depth < 0) throw new InvalidDataException("Clip sin pareja."); break;
            }
            if (depth != 0) throw new InvalidDataException("Clip sin cerrar.");
        }
    }

    public void SavePdf(string path) {
        Validate();
        // Page objects start after the fixed objects: 7 without an embedded symbol font, or 10
        // with its descriptor, font file and Unicode map. Each page then takes two numbers, the
        // page and its content stream.
        var objects = new List<byte[]>(); void add(string s) => objects.Add(Encoding.Latin1.GetBytes(s)); int firstPage = ReportSymbolFont.Available is null ? 8 : 11;
        add("<< /Type /Catalog /Pages 2 0 R >>");
        add("<< /Type /Pages /Count " + Pages.Count + " /Kids [" + string.Join(" ", Enumerable.Range(0, Pages.Count).Select(i => $"{firstPage + 2 * i} 0 R")) + "] >>");
        foreach (var b in new[] { "Helvetica", "Helvetica-Bold", "Courier" }) add($"<< /Type /Font /Subtype /Type1 /BaseFont /{b} /Encoding /WinAnsiEncoding >>");
        var symbolFont = ReportSymbolFont.Available;
        // These numbers follow the order of the add calls: 1 catalog, 2 page tree, 3–6 the four
        // fonts, 7 info, and 8–10 the symbol font extras.
        int symbolDescriptorObject = 8, fontFileObject = 9, unicodeObject = 10, metadataObject = 7;
        add(symbolFont is null ? "<< /Type /Font /Subtype /Type1 /BaseFont /Symbol >>" : "<< /Type /Font /Subtype /TrueType /BaseFont /Symbol /FirstChar 0 /LastChar 255 /Widths [" + string.Join(" ", symbolFont.Widths.Select(F)) + "] /FontDescriptor " + symbolDescriptorObject + " 0 R /ToUnicode " + unicodeObject + " 0 R >>");
        add($"<< /Title ({Escape(Normalize(Title))}) /Creator (PelbeTor Legacy) /Producer (PelbeTor Legacy shared vector report) /CreationDate (D:{GeneratedAt.UtcDateTime:yyyyMMddHHmmss}Z) >>");
        if (symbolFont is not null) {
            // The font file is written as raw bytes, so both Length and Length1 equal the
            // unfiltered data length.
            add(symbolFont.Descriptor(fontFileObject)); using var stream = new MemoryStream(); stream.Write(Encoding.ASCII.GetBytes($"<< /Length {symbolFont.Data.Length} /Length1 {symbolFont.Data.Length} >>\nstream\n")); stream.Write(symbolFont.Data); stream.Write(Encoding.ASCII.GetBytes("\nendstream")); objects.Add(stream.ToArray());
            add("<< /Length " + Encoding.ASCII.GetByteCount(ReportSymbolFont.UnicodeMap) + " >>\nstream\n" + ReportSymbolFont.UnicodeMap + "endstream");
        }
        for (int i = 0; i < Pages.Count; i++) {
            var p = Pages[i]; string content = Render(p, ps: false);
            // F1–F4 map to objects 3–6, the font order added above; Render picks the resource by
            // font number, so the two must stay in step. Content for page i is object firstPage +
            // 1 + 2i; for example, without a symbol font, two pages use objects 8 and 10 with
            // content at 9 and 11.
            add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(p.Width)} {F(p.Height)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R /F4 6 0 R >> >> /Contents {firstPage + 1 + 2 * i} 0 R >>");
            // Length counts Latin-1 bytes, the same encoding add uses, so it matches the stream
            // body exactly.
            add("<< /Length " + Encoding.Latin1.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
        }
        using var ms = new MemoryStream(); void Ascii(string s) => ms.Write(Encoding.Latin1.GetBytes(s));
        // Slot 0 is a placeholder for the free entry, so offsets[n] is the byte position of object
        // n. The header's second line carries high-byte characters so tools treat the file as
        // binary.
        var offsets = new List<long> { 0 }; Ascii("%PDF-1.4\n%" + "âãÏÓ\n");
        for (int i = 0; i < objects.Count; i++) { offsets.Add(ms.Position); Ascii($"{i + 1} 0 obj\n"); ms.Write(objects[i]); Ascii("\nendobj\n"); }
        long xref = ms.Position; Ascii($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, generation 00000 and "n", which is 20 bytes with the
        // newline, as the cross-reference format requires.
        foreach (var o in offsets.Skip(1)) Ascii(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Ascii($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info {metadataObject} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        WriteAtomic(path, ms.ToArray());
    }

    public void SavePostScript(string path, bool eps = false) {
        // The EPS header carries a single bounding box, so anything other than exactly one page is
        // rejected.
        Validate(); if (eps && Pages.Count != 1) throw new InvalidDataException("Un EPS debe tener exactamente una página.");
        var first = Pages[0]; var sb = new StringBuilder(eps ? "%!PS-Adobe-3.0 EPSF-3.0\n" : "%!PS-Adobe-3.0\n");
        // The document bounding box is taken from the first page only, with the size rounded up to
        // whole points.
        sb.Append($"%%Title: {Normalize(Title).Replace('\r', ' ').Replace('\n', ' ')}\n%%Creator: PelbeTor Legacy shared vector report\n%%CreationDate: {GeneratedAt:O}\n%%LanguageLevel: 2\n%%Pages: {Pages.Count}\n%%BoundingBox: 0 0 {(int)Math.Ceiling(first.Width)} {(int)Math.Ceiling(first.Height)}\n%%HiResBoundingBox: 0 0 {F(first.Width)} {F(first.Height)}\n%%DocumentNeededResources: font Helvetica Helvetica-Bold Courier Symbol\n%%EndComments\n%%BeginProlog\n");
        // Reencode copies a font dictionary without its FID, sets ISOLatin1Encoding and defines
        // the copy under a new name, so F1–F3 draw Latin-1 bytes. F4 is bound to the Symbol font
        // itself, keeping its own encoding.
        sb.Append("/Reencode { findfont dup length dict begin {1 index /FID ne {def} {pop pop} ifelse} forall /Encoding ISOLatin1Encoding def currentdict end definefont pop } bind def\n"
            + "/F1 /Helvetica Reencode\n"
            + "/F2 /Helvetica-Bold Reencode\n"
            + "/F3 /Courier Reencode\n"
            + "/F4 /Symbol findfont def\n"
            + "%%EndProlog\n");
        for (int i = 0; i < Pages.Count; i++) {
            var p = Pages[i]; sb.Append($"%%Page: {i + 1} {i + 1}\n%%PageBoundingBox: 0 0 {(int)Math.Ceiling(p.Width)} {(int)Math.Ceiling(p.Height)}\n%%BeginPageSetup\n");
            // EPS must not change the page device or call showpage, so both are emitted only for
            // plain PostScript.
            if (!eps) sb.Append($"<< /PageSize [{F(p.Width)} {F(p.Height)}] >> setpagedevice\n");
            sb.Append("%%EndPageSetup\ngsave\n"); sb.Append(Render(p, ps: true)); sb.Append("grestore\n"); if (!eps) sb.Append("showpage\n"); sb.Append("%%PageTrailer\n");
        }
        sb.Append($"%%Trailer\n%%Pages: {Pages.Count}\n%%EOF\n"); WriteAtomic(path, Encoding.Latin1.GetBytes(sb.ToString()));
    }
    /// <summary>
    /// Emits PDF operators when ps is false and PostScript operators when it is true, with the same
    /// geometry for both.
    /// </summary>
    static string Render(VectorPage p, bool ps) {
        string Color(ReportColor c, bool stroke) => c.Operands + (ps ? " setrgbcolor\n" : stroke ? " RG\n" : " rg\n");
        // Commands measure Y downward from the top edge; both formats measure it upward from the
        // bottom, so every Y is subtracted from the page height.
        double Y(double y) => p.Height - y; var sb = new StringBuilder();
        foreach (var cmd in p.Commands) switch (cmd) {
                case VectorText t:
                    double x = t.X;
                    foreach (var run in Runs(Normalize(t.Text), t.Font)) {
                        // The font number is the enum value plus one and must line up with F1–F4.
                        // In PostScript, F4 holds a font dictionary and is fetched with load,
                        // while F1–F3 are font names looked up with findfont.
                        int font = (int)run.Font + 1;
                        sb.Append(Color(t.Color, false));
                        // PostScript widthshow adds the spacing to each character code 32,
                        // matching PDF's Tw word spacing, so both formats stretch spaces the same
                        // way.
                        sb.Append(ps ? $"/F{font} {(run.Font == ReportFont.Symbol ? "load" : "findfont")} {F(t.Size)} scalefont setfont {F(x)} {F(Y(t.Y + t.Size))} moveto " + (t.WordSpacing > 0 ? F(t.WordSpacing) + $" 0 32 ({Escape(run.Text)}) widthshow\n" : $"({Escape(run.Text)}) show\n")
                            : $"BT /F{font} {F(t.Size)} Tf {F(t.WordSpacing)} Tw {F(x)} {F(Y(t.Y + t.Size))} Td ({Escape(run.Text)}) Tj ET\n");
                        // Advances x by the run's measured width plus the extra space width, so
                        // the next run starts where this one ended.
                        x += Measure(run.Text, t.Size, run.Font) + t.WordSpacing * run.Text.Count(ch => ch == ' ');
                    }
                    break;
                case VectorLine l: sb.Append(Color(l.Color, true)); sb.Append(ps ? $"{F(l.Width)} setlinewidth newpath {F(l.X1)} {F(Y(l.Y1))} moveto {F(l.X2)} {F(Y(l.Y2))} lineto stroke\n" : $"{F(l.Width)} w {F(l.X1)} {F(Y(l.Y1))} m {F(l.X2)} {F(Y(l.Y2))} l S\n"); break;
                // The lower-left corner is height minus (Y + Height); for example, on A4 a
                // rectangle with Y = 100 and Height = 50 starts at 841.89 − 150 = 691.89. Fill is
                // painted before stroke so the outline stays on top.
                case VectorRect r: if (r.Fill is { } fill) { sb.Append(Color(fill, false)); sb.Append(ps ? $"{F(r.X)} {F(Y(r.Y + r.Height))} {F(r.Width)} {F(r.Height)} rectfill\n" : $"{F(r.X)} {F(Y(r.Y + r.Height))} {F(r.Width)} {F(r.Height)} re f\n"); } if (r.Stroke is { } stroke) { sb.Append(Color(stroke, true)); sb.Append(ps ? $"{F(r.LineWidth)} setlinewidth {F(r.X)} {F(Y(r.Y + r.Height))} {F(r.Width)} {F(r.Height)} rectstroke\n" : $"{F(r.LineWidth)} w {F(r.X)} {F(Y(r.Y + r.Height))} {F(r.Width)} {F(r.Height)} re S\n"); } break;
                case VectorCircle c:
                    // PDF has no arc operator, so the circle is built from four cubic Bézier
                    // quarter arcs. Each quarter uses control points offset by radius ×
                    // 0.5522847498, the standard factor for approximating a quarter circle.
                    double cy = Y(c.Y), k = c.Radius * 0.5522847498;
                    string circlePath = ps ? $"newpath {F(c.X)} {F(cy)} {F(c.Radius)} 0 360 arc closepath\n" : $"{F(c.X + c.Radius)} {F(cy)} m {F(c.X + c.Radius)} {F(cy + k)} {F(c.X + k)} {F(cy + c.Radius)} {F(c.X)} {F(cy + c.Radius)} c {F(c.X - k)} {F(cy + c.Radius)} {F(c.X - c.Radius)} {F(cy + k)} {F(c.X - c.Radius)} {F(cy)} c {F(c.X - c.Radius)} {F(cy - k)} {F(c.X - k)} {F(cy - c.Radius)} {F(c.X)} {F(cy - c.Radius)} c {F(c.X + k)} {F(cy - c.Radius)} {F(c.X + c.Radius)} {F(cy - k)} {F(c.X + c.Radius)} {F(cy)} c h\n";
                    if (c.Fill is { } circleFill) sb.Append(Color(circleFill, false)).Append(circlePath).Append(ps ? "fill\n" : "f\n");
                    // The path is appended again for the stroke because each paint operator
                    // consumes the current path; the fill, when present, is painted first.
                    sb.Append(Color(c.Stroke, true)).Append(ps ? F(c.Width) + " setlinewidth\n" : F(c.Width) + " w\n").Append(circlePath).Append(ps ? "stroke\n" : "S\n"); break;
                // A path with fewer than two points has no segment to draw and is skipped.
                case VectorPath path: if (path.Points.Length < 2) break; sb.Append(Color(path.Color, true)).Append(ps ? F(path.Width) + " setlinewidth newpath\n" : F(path.Width) + " w\n"); for (int i = 0; i < path.Points.Length; i++) sb.Append(F(path.Points[i].X) + " " + F(Y(path.Points[i].Y)) + " " + (ps ? (i == 0 ? "moveto\n" : "lineto\n") : (i == 0 ? "m\n" : "l\n"))); sb.Append(ps ? "stroke\n" : "S\n"); break;
                // Saves the graphics state and then clips to the rectangle; in PDF, "W n" sets the
                // clip without painting. The matching VectorRestore pops this state.
                case VectorClip clip: sb.Append(ps ? $"gsave {F(clip.X)} {F(Y(clip.Y + clip.Height))} {F(clip.Width)} {F(clip.Height)} rectclip\n" : $"q {F(clip.X)} {F(Y(clip.Y + clip.Height))} {F(clip.Width)} {F(clip.Height)} re W n\n"); break;
                case VectorRestore: sb.Append(ps ? "grestore\n" : "Q\n"); break;
            }
        return sb.ToString();
    }
    /// <summary>
    /// Writes the data to a temporary file in the target directory, then swaps it into place.
    /// Readers never see a partly written file, and the rename stays on one volume.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] data) {
        string full = Path.GetFullPath(path), dir = Path.GetDirectoryName(full)!;
        // A new GUID in the name keeps concurrent writes to the same target from colliding.
        string temp = Path.Combine(dir, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        Directory.CreateDirectory(dir);
        try {
            // CreateNew fails rather than overwrite an existing file. Flush(true) forces the bytes
            // to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
            // Replace is used when the target exists and Move when it does not. The finally block
            // removes the temporary file if any step failed before the swap.
            if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
