using System.Globalization;
using System.Text;
using PelbeTor.Desktop.Help;
using HelpDocument = PelbeTor.Desktop.Help.HelpDocument;

namespace PelbeTor.Core;

/// <summary>
/// The help window's guide and FAQ documents, built from the program's help knowledge
/// (ScientificHelpKnowledge) in Spanish or English. Each FAQ entry asks about one guide topic and
/// links back to it.
/// </summary>
public static class HelpCatalog
{
    private const string FaqPrefix = "faq-";

    public static IReadOnlyList<HelpLanguage> Languages { get; } =
        [new HelpLanguage("es", "Español"), new HelpLanguage("en", "English")];

    public static IEnumerable<string> ArticleIds => ScientificHelpKnowledge.Articles.Select(article => article.Id);

    public static IEnumerable<string> FaqArticleIds => ArticleIds.Select(id => FaqPrefix + id);

    /// <summary>Any language other than "en" gets Spanish.</summary>
    private static string Normalize(string language) => language == "en" ? "en" : "es";

    public static HelpDocument Load(string language)
    {
        var code = Normalize(language);
        return new HelpDocument(code, ScientificHelpKnowledge.Articles
            .Select(article => new Desktop.Help.HelpArticle(article.Id, article.Title(code), article.Text(code), article.Tags))
            .ToArray());
    }

    public static HelpDocument LoadFaq(string language)
    {
        var code = Normalize(language);
        return new HelpDocument(code, ScientificHelpKnowledge.Articles
            .Select(article => new Desktop.Help.HelpArticle(FaqPrefix + article.Id,
                code == "en" ? $"What should I check about {article.Title(code).ToLowerInvariant()}?"
                    : $"¿Qué debo revisar sobre {article.Title(code).ToLowerInvariant()}?",
                article.Text(code), article.Tags))
            .ToArray());
    }

    /// <summary>The guide topic an FAQ entry asks about; null for an id that is not an FAQ entry.</summary>
    public static string? RelatedGuideTopic(string faqId) =>
        faqId.StartsWith(FaqPrefix, StringComparison.Ordinal) && ArticleIds.Contains(faqId[FaqPrefix.Length..])
            ? faqId[FaqPrefix.Length..] : null;

    /// <summary>
    /// Articles whose title, tags or text contain every word of the query (case and accents
    /// ignored), in document order. An empty query returns them all.
    /// </summary>
    public static IReadOnlyList<Desktop.Help.HelpArticle> Search(HelpDocument document, string? query)
    {
        var words = Fold(query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return document.Articles
            .Where(article =>
            {
                var text = Fold(article.Title + " " + article.Tags + " " + article.Body);
                return words.All(text.Contains);
            })
            .ToArray();
    }

    private static string Fold(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(character));
        return builder.ToString();
    }
}
