/*
 * Translates UI text between Spanish source strings and English using an embedded JSON catalogue
 * whose keys are Spanish and whose values are English. English maps source to translation, Spanish
 * is the reverse map, and Sources resolves short hashed keys back to source text. T and F
 * translate exact strings or format strings under the current Language. TranslateDisplay also
 * handles composed text: it tries the whole string first, then runs of newline- or " · "-separated
 * parts. Both steps fall back to templates built from catalogue entries with format slots, which
 * capture the values and re-render them in the target language. Setting Language raises
 * LanguageChanged only when the value actually changes.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public static class UiText
{
    public static event EventHandler? LanguageChanged;
    private static string _language = "es";

    public static string Language
    {
        get => _language;
        set
        {
            if (value is not ("en" or "es")) throw new ArgumentException("Unsupported language.");
            if (_language == value) return;
            _language = value;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "es-ES");

    /// <summary>
    /// Static initialisers run in textual order, so English must be loaded before Sources and
    /// Spanish, which read it.
    /// </summary>
    private static readonly Dictionary<string, string> English = Load();
    private static readonly Dictionary<string, string> Sources = English.Keys.ToDictionary(Key, k => k, StringComparer.Ordinal);
    /// <summary>
    /// When several Spanish sources share one English text, the first one enumerated becomes the
    /// reverse translation.
    /// </summary>
    private static readonly Dictionary<string, string> Spanish = English.GroupBy(p => p.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);

    /// <summary>
    /// The key is "K" plus the first 12 hex characters (48 bits) of the SHA-256 of the UTF-8
    /// source, 13 characters in all.
    /// </summary>
    public static string Key(string source) => "K" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 12);
    /// <summary>
    /// An unknown key is returned as it is, so a missing entry shows the key instead of throwing.
    /// </summary>
    public static string Get(string key) => Sources.TryGetValue(key, out var source) ? T(source) : key;
    public static bool HasTranslation(string source) => English.ContainsKey(source);
    public static string T(string source) => (Language == "en" ? English : Spanish).TryGetValue(source, out var translated) ? translated : source;
    /// <summary>
    /// Unlike the single-argument overload, "es" here returns the source unchanged without
    /// consulting the reverse map.
    /// </summary>
    public static string T(string source, string language) => language switch
    {
        "en" => English.GetValueOrDefault(source, source),
        "es" => source,
        _ => throw new ArgumentException("Unsupported language.")
    };
    /// <summary>
    /// The format string itself, with its placeholders, is what gets looked up, and the arguments
    /// are then formatted with the chosen language's culture.
    /// </summary>
    public static string F(FormattableString value, string language)
    {
        return string.Format(CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "es-ES"), T(value.Format, language), value.GetArguments());
    }
    public static string F(FormattableString value) => string.Format(Culture, T(value.Format), value.GetArguments());

    /// <summary>Translate a composed UI string without changing its meaning or spacing.
    /// Exact source text wins. Separator parts keep their exact text.
    /// A rendered scalar fills each numeric slot. No guessed translation is invented.</summary>
    public static string TranslateDisplay(string source) => TranslateDisplay(source, Language);
    public static string TranslateDisplay(string source, string language)
    {
        if (language is not ("en" or "es")) throw new ArgumentException("Unsupported language.");
        if (string.IsNullOrEmpty(source)) return source;
        var wholeTranslated = TranslateReviewedText(source, language);
        if (!string.Equals(source, wholeTranslated, StringComparison.Ordinal)) return wholeTranslated;
        // Text with no separators has no smaller parts to try, so it is returned after the
        // whole-string attempt.
        if (!source.Contains('\n') && !source.Contains(" · ", StringComparison.Ordinal)) return source;
        // The capturing group keeps separators in the array, so even indices hold text and odd
        // indices hold separators; "A · B\nC" splits into A, " · ", B, "\n", C.
        string[] parts = Regex.Split(source, "(\\r?\\n| · )");
        StringBuilder composed = new();
        int index = 0;
        while (index < parts.Length)
        {
            bool translated = false;
            // Tries the longest run first, up to 20 text parts, stepping by 2 so each run ends on
            // a text part; with five parts and index 0, end goes 4, 2, 0.
            for (int end = Math.Min(parts.Length - 1, index + 38); end >= index; end -= 2)
            {
                string segment = string.Concat(parts[index..(end + 1)]);
                string translatedSegment = TranslateReviewedText(segment, language);
                if (!string.Equals(segment, translatedSegment, StringComparison.Ordinal))
                {
                    composed.Append(translatedSegment);
                    index = end + 1;
                    // The separator after a translated run is copied verbatim.
                    if (index < parts.Length) composed.Append(parts[index++]);
                    translated = true;
                    break;
                }
            }
            if (!translated)
            {
                // An untranslatable text part and the separator after it are copied unchanged.
                composed.Append(parts[index++]);
                if (index < parts.Length) composed.Append(parts[index++]);
            }
        }
        return composed.ToString();
    }

    private static string TranslateReviewedText(string source, string language)
    {
        var whole = language == "en" ? English : Spanish;
        if (whole.TryGetValue(source, out string? exact)) return exact;
        // Templates are ordered by descending Spanish format length, so longer, more specific
        // templates are tried before shorter ones.
        foreach (var template in DisplayTemplates.Value)
        {
            // The anchor is the longest literal piece of the format, used as a cheap Contains
            // filter before running the regex.
            string sourceAnchor = language == "en" ? template.SpanishAnchor : template.EnglishAnchor;
            if (!source.Contains(sourceAnchor, StringComparison.Ordinal)) continue;
            Regex sourcePattern = language == "en" ? template.Spanish : template.English;
            Match? match;
            // Every template regex has a 50 ms timeout, and a timeout just skips that template.
            try { match = sourcePattern.Match(source); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            string format = language == "en" ? template.SpanishFormat : template.EnglishFormat;
            // Numeric slots require a scalar from the same rendered value; otherwise the text stays as source.
            bool scalarValid = !Regex.Matches(format, @"\{(\d+)(?:,[^}:]+)?:(?:[DEFGNPR]\d*|[0#][0#.,%+\-Ee; ]*)\}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
                .Any(slot => !RenderedScalar.IsMatch(match.Groups["p" + slot.Groups[1].Value].Value));
            if (!scalarValid) continue;
            // A slot at the very start of the format must capture a product name or a rendered
            // number, otherwise the template is skipped.
            Match unsafeScalar = Regex.Match(format, @"\A\{(\d+)(?:,[^}:]+)?(?::[^}]+)?\}");
            string slotValue = unsafeScalar.Success ? match.Groups["p" + unsafeScalar.Groups[1].Value].Value : "";
            bool productValue = slotValue is "Prime" or "ResinAtOnce" or "PelbeTor" or "PelbeTor Prime" or "PelbeTor Legacy";
            if (unsafeScalar.Success && !productValue && !RenderedScalar.IsMatch(slotValue)) continue;
            // Each slot in the target format is replaced by the raw captured text, so alignment
            // and format specifiers are dropped rather than re-applied.
            return Regex.Replace(language == "en" ? template.EnglishFormat : template.SpanishFormat, @"\{(\d+)(?:,[^}:]+)?(?::[^}]+)?\}",
                m => match.Groups["p" + m.Groups[1].Value].Value);
        }
        return source;
    }

    public static IReadOnlyDictionary<string, string> EnglishCatalogue => English;

    /// <summary>
    /// Accepts plain or grouped digits with "." or "," decimals, with grouping by dot, comma,
    /// space, no-break space or narrow no-break space, plus an optional exponent, a trailing
    /// percent sign, NaN or infinity; "1.234,5 %" matches, "abc" does not.
    /// </summary>
    private static readonly Regex RenderedScalar = new(@"\A(?:[-+]?(?:\d+(?:[.,]\d+)?|\d{1,3}(?:[., \u00A0\u202F]\d{3})+(?:[.,]\d+)?)(?:[eE][-+]?\d+)?\s*%?|NaN|[-+]?(?:Infinity|∞))\z", RegexOptions.CultureInvariant);
    private static readonly Lazy<DisplayTemplate[]> DisplayTemplates = new(BuildDisplayTemplates);
    private sealed record DisplayTemplate(Regex Spanish, Regex English, string SpanishFormat, string EnglishFormat, string SpanishAnchor, string EnglishAnchor);
    private static DisplayTemplate[] BuildDisplayTemplates()
    {
        var result = new List<DisplayTemplate>();
        // Only catalogue entries that contain at least one format slot become templates.
        foreach (var p in English.Where(p => Regex.IsMatch(p.Key, @"\{\d+(?:,[^}:]+)?(?::[^}]+)?\}")))
        {
            Regex? sourcePattern = FormatPattern(p.Key), targetPattern = FormatPattern(p.Value);
            if (sourcePattern is not null && targetPattern is not null) result.Add(new(sourcePattern, targetPattern, p.Key, p.Value,
                FormatAnchor(p.Key), FormatAnchor(p.Value)));
        }
        return [.. result.OrderByDescending(p => p.SpanishFormat.Length)];
    }

    private static string FormatAnchor(string format) => Regex.Split(format, @"\{\d+(?:,[^}:]+)?(?::[^}]+)?\}").OrderByDescending(p => p.Length).First();

    private static Regex? FormatPattern(string format)
    {
        MatchCollection slots = Regex.Matches(format, @"\{(\d+)(?:,[^}:]+)?(?::[^}]+)?\}");
        // Rejects formats whose literal text is under three characters; "{0} {1}" is 7 long with 6
        // slot characters, more than 4, so it yields no template that would match almost anything.
        if (slots.Count == 0 || slots.Sum(m => m.Length) > format.Length - 3) return null;
        StringBuilder builder = new("\\A");
        int offset = 0;
        HashSet<string> declared = [];
        foreach (Match slot in slots)
        {
            builder.Append(Regex.Escape(format[offset..slot.Index]));
            string index = slot.Groups[1].Value;
            // The first occurrence of a slot index captures lazily, and repeats become
            // backreferences, so a repeated slot must capture identical text.
            builder.Append(declared.Add(index) ? "(?<p" + index + ">.*?)" : "\\k<p" + index + ">");
            offset = slot.Index + slot.Length;
        }
        builder.Append(Regex.Escape(format[offset..])).Append(@"\z");
        // Anchoring with \A and \z forces a whole-string match, and Singleline lets captures span
        // newlines.
        return new(builder.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    }
    /// <summary>
    /// A missing resource throws here, inside the static initialiser, so it surfaces as a
    /// TypeInitializationException on the first use of UiText.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        using Stream stream = typeof(UiText).Assembly.GetManifestResourceStream("PelbeTor.DesktopUi.Localization.Strings.json") ?? throw new InvalidOperationException("Missing translations.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
