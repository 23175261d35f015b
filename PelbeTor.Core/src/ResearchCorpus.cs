using System.Collections.Generic;

namespace PelbeTor.Core;

/// <summary>A single bilingual card (Spanish/English) that cites the sources in SourceIds.</summary>
public sealed record ResearchCard(
    string Id,
    string TitleEs,
    string TitleEn,
    string Tags,
    string ClaimType,
    ResearchText Spanish,
    ResearchText English,
    IReadOnlyList<string> SourceIds)
{
    /// <summary>
    /// Only the exact string "es" selects the Spanish title; any other value, including null, "ES"
    /// or "es-MX", falls back to English.
    /// </summary>
    public string Title(string language) => language == "es" ? TitleEs : TitleEn;
    /// <summary>
    /// Uses the same exact "es" check as Title, so a card's title and text always come from the
    /// same language.
    /// </summary>
    public ResearchText Text(string language) => language == "es" ? Spanish : English;
}

/// <summary>The knowledge layer: bilingual source records plus the cards that summarize them,
/// with the sample count, research date and checksum of the loaded data.</summary>
public sealed record ResearchCorpus(
    IReadOnlyList<ResearchSource> Sources,
    IReadOnlyList<ResearchCard> Cards,
    int SpectralExampleCount,
    string ResearchDate,
    string Sha256,
    string? Error)
{
    /// <summary>True only when the corpus parsed successfully (no load error).</summary>
    public bool Available => Error is null;
}
