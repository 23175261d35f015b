/*
 * Gathers the local knowledge the assistant draws on: a text folder for matching, a research
 * corpus read once from an embedded JSON resource and checked, fixed bilingual help articles, the
 * builder of one assistant request, and a lexical retrieval index. Normalize feeds both the
 * index's term extraction and its scope filter. The corpus is loaded on first access to Corpus,
 * and its cards become documents and citation strings. Build serializes a small context and
 * gathers evidence documents in a fixed order before truncation, while RalvinoRagIndex splits
 * documents into paragraph fragments, weights their terms by rarity and ranks fragments against a
 * question.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>A declared resin family: key plus Spanish and English labels.</summary>
public sealed record KnowledgeFamily(string Id, string TitleEs, string TitleEn)
{
    /// <summary>
    /// Only the exact key "es" selects Spanish; any other value, including "ES" or null, gets the
    /// English title.
    /// </summary>
    public string Title(string language) => language == "es" ? TitleEs : TitleEn;
}

/// <summary>Question text folded to the form the guidance patterns are written in.</summary>
public static class ReferenceGuidance
{
    /// <summary>Lower case, accents removed and runs of white space collapsed ("Señales  D" → "senales d").</summary>
    public static string Normalize(string? text)
    {
        // FormD splits an accented letter into its base letter plus combining marks, so the loop
        // can drop the marks: "ñ" becomes "n" followed by a combining tilde, and only "n" is kept.
        var decomposed = (text ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var plain = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
        // Any white space run, tabs and newlines included, becomes one space, and the ends are
        // trimmed; a null input yields "".
        return Regex.Replace(plain.ToString().Normalize(NormalizationForm.FormC), @"\s+", " ").Trim();
    }
}

/// <summary>
/// The research corpus: bilingual cards and the sources they cite, read from the embedded
/// resource ResearchKnowledge.corpus.json. A missing or unreadable corpus is reported through
/// <see cref="ResearchCorpus.Error"/>, never replaced by invented cards.
/// </summary>
public static class ResearchKnowledge
{
    /// <summary>
    /// Must equal the manifest name of the embedded file; if it differs, Load reports a missing
    /// corpus instead of throwing.
    /// </summary>
    const string ResourceName = "ResearchKnowledge.corpus.json";
    /// <summary>
    /// The default Lazy mode runs Load once even under concurrent access, and its result is kept
    /// for the life of the process, a failed corpus included, so there is no retry.
    /// </summary>
    static readonly Lazy<ResearchCorpus> Loaded = new(Load);
    public static ResearchCorpus Corpus => Loaded.Value;

    /// <summary>
    /// Ordinal match on the id; Load rejects duplicate ids, so a loaded corpus has at most one hit.
    /// Returns null when absent or when the corpus failed to load.
    /// </summary>
    public static ResearchCard? Get(string id) => Corpus.Cards.FirstOrDefault(c => c.Id == id);

    /// <summary>One line per cited source: title, year, DOI or URL, and the locator when asked for.</summary>
    public static string SourceCitation(ResearchCard card, bool includeLocator)
    {
        // Sources follow the order of the card's SourceIds, and unresolved ids are skipped. A DOI
        // is preferred over a URL, and only one of them is shown: title "X", year 2010 and DOI "D"
        // give "X (2010) · doi:D".
        var lines = card.SourceIds.Select(id => Corpus.Sources.FirstOrDefault(s => s.Id == id))
            .Where(s => s is not null).Select(s =>
                s!.Title + (s.Year is int y ? " (" + y.ToString(CultureInfo.InvariantCulture) + ")" : "")
                + (s.Doi.Length > 0 ? " · doi:" + s.Doi : s.Url.Length > 0 ? " · " + s.Url : "")
                + (includeLocator && s.Locator.Length > 0 ? " · " + s.Locator : ""));
        var text = string.Join("; ", lines);
        // Falls back to a label carrying the card id, so the citation is never empty.
        return text.Length > 0 ? text : "Research corpus " + card.Id;
    }

    static ResearchCorpus Load()
    {
        // GetManifestResourceStream returns null when no resource has that name, which becomes the
        // error corpus below.
        using var stream = typeof(ResearchKnowledge).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return new([], [], 0, "", "", "Missing research corpus: " + ResourceName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The raw bytes are kept so the hash covers exactly the embedded content, and it is
        // computed even when parsing fails.
        var bytes = memory.ToArray();
        try
        {
            // Deserialize yields null for a literal JSON null, which is turned into an error here.
            var file = JsonSerializer.Deserialize<CorpusFile>(bytes, JsonDefaults.Options)
                ?? throw new InvalidDataException("Empty research corpus.");
            var cards = file.Cards ?? [];
            var sources = file.Sources ?? [];
            // One duplicate id or one citation of an unknown source rejects the whole corpus; no
            // card is dropped selectively.
            if (cards.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != cards.Length
                || cards.Any(c => c.SourceIds.Any(id => sources.All(s => s.Id != id))))
                throw new InvalidDataException("Research cards repeat an id or cite an unknown source.");
            // Convert.ToHexString gives upper-case hex, and the null error marks success.
            return new(sources, cards, file.SpectralExampleCount, file.ResearchDate ?? "", Convert.ToHexString(SHA256.HashData(bytes)), null);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            // Only JSON and data errors become an error corpus; any other exception escapes from
            // the first access to Corpus.
            return new([], [], 0, "", Convert.ToHexString(SHA256.HashData(bytes)), e.Message);
        }
    }

    /// <summary>
    /// Nullable arrays let absent JSON properties fall back to empty arrays above.
    /// </summary>
    sealed record CorpusFile(ResearchSource[]? Sources, ResearchCard[]? Cards, int SpectralExampleCount, string? ResearchDate);
}

/// <summary>
/// The built-in help articles that findings and assistant documents point to, with the method
/// notes appended to the DOSY article.
/// </summary>
public static class ScientificHelpKnowledge
{
    const string Source = "PelbeTor help · local protocol";

    /// <summary>
    /// Array.AsReadOnly stops callers from replacing entries through the list.
    /// </summary>
    public static IReadOnlyList<HelpArticle> Articles { get; } = Array.AsReadOnly(new[]
    {
        new HelpArticle("identity", "Identidad de los datos", "Data identity", "experiment acquisition identity source",
            "Cada resultado pertenece a una adquisición, procesado y configuración concretos. Si cambia cualquiera de ellos, el resultado anterior deja de describir los datos visibles.",
            "Every result belongs to one acquisition, processing and configuration. When any of them changes, the previous result no longer describes the data shown.", Source),
        new HelpArticle("preparation", "Preparación de la muestra", "Sample preparation", "mass solvent concentration preparation",
            "Las masas de soluto y disolvente fijan la concentración; la corrección por concentración sólo es válida con ambas documentadas.",
            "Solute and solvent masses fix the concentration; concentration correction is valid only when both are documented.", Source),
        new HelpArticle("dosy-attenuation", "Atenuación DOSY", "DOSY attenuation", "attenuation stejskal tanner b gradient",
            "La señal decae como exp(−bD) con b = (γ g δ)² (Δ − δ/3) corregido por forma y secuencia. Revise que los puntos incluidos cubran la caída y que el ruido no domine la cola.",
            "The signal decays as exp(−bD) with b = (γ g δ)² (Δ − δ/3), corrected for shape and sequence. Check that the included points cover the decay and that noise does not dominate the tail.", Source),
        new HelpArticle("dosy-gaussian-field", "Campo gaussiano DOSY", "DOSY Gaussian field", "gaussian field dictionary components map",
            "El campo gaussiano describe el mapa como suma de componentes en log D; cada componente es un modelo revisable, no una identificación.",
            "The Gaussian field describes the map as a sum of components in log D; each component is a reviewable model, not an identification.", Source),
        new HelpArticle("dosy-zentetix", "Mapa DOSY", "DOSY map", "dosy map inversion train regularization",
            "El mapa DOSY resulta de invertir la atenuación de cada desplazamiento químico. La forma depende del método, la malla y la regularización elegidos.",
            "The DOSY map comes from inverting the attenuation at each chemical shift. Its shape depends on the chosen method, grid and regularization.", Source),
        new HelpArticle("molecular-systems", "Sistemas moleculares", "Molecular systems", "molecule size radius mass calibration",
            "El radio hidrodinámico sigue de D por Stokes-Einstein con la viscosidad y temperatura declaradas; la masa exige una calibración de la misma familia.",
            "The hydrodynamic radius follows from D by Stokes-Einstein with the declared viscosity and temperature; mass needs a calibration of the same family.", Source),
        new HelpArticle("mass", "Masa molecular", "Molecular mass", "mass calibration mw mn dispersity",
            "La masa se obtiene de D con una curva log M – log D calibrada; fuera del intervalo calibrado no se extrapola.",
            "Mass is obtained from D through a calibrated log M – log D curve; it is not extrapolated outside the calibrated range.", Source),
        new HelpArticle("components", "Componentes y dispersidad", "Components and dispersity", "component dispersity pdi moments",
            "La dispersidad procede de los momentos de la distribución guardada; una distribución ancha, una mezcla o una cola pueden elevarla.",
            "Dispersity comes from the moments of the saved distribution; a broad distribution, a mixture or a tail can raise it.", Source),
        new HelpArticle("references", "Referencias internas", "Internal references", "reference standard ttms solvent temperature",
            "Una referencia interna corrige temperatura y viscosidad sólo si su identidad y su D bibliográfico están confirmados.",
            "An internal reference corrects temperature and viscosity only when its identity and literature D are confirmed.", Source),
    });

    /// <summary>
    /// An unknown id falls back to the "identity" article, which is in the list, so this never
    /// returns null.
    /// </summary>
    public static HelpArticle Get(string id) =>
        Articles.FirstOrDefault(a => a.Id == id) ?? Articles.First(a => a.Id == "identity");

    /// <summary>
    /// The leading newline lets the note be appended to existing article text as a new line.
    /// </summary>
    public static string DosyMethodUpdate(string language) => language == "es"
        ? "\nLos métodos nativos (TRAIn, MF, SILT) se ejecutan en el propio programa; sus diagnósticos de convergencia acompañan a cada mapa."
        : "\nThe native methods (TRAIn, MF, SILT) run inside the program; their convergence diagnostics travel with every map.";

    public static string SiltOriginalUpdate(string language) => language == "es"
        ? "\nSILT conserva la atenuación original firmada; no recorta valores negativos antes de invertir."
        : "\nSILT keeps the original signed attenuation; negative values are not clipped before inversion.";
}

/// <summary>The JSON form and document set that the local assistant is given.</summary>
public static class LocalAssistantContract
{
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>Every local document the assistant may cite, in one language.</summary>
    public static AssistantDocument[] Documents(string language) =>
    [
        .. WindowGuidance.Documents(language), .. DosyGuidance.Documents(language), .. ProjectionGuidance.Documents(language),
        .. ImpurityGuidance.Documents(language), .. ConvectionGuidance.Documents(language),
        .. ScientificHelpKnowledge.Articles.Select(a => new AssistantDocument("HELP_" + a.Id, a.Title(language), a.Text(language), a.Source, "local_protocol")),
        .. ResearchKnowledge.Corpus.Cards.Select(c => { var t = c.Text(language); return new AssistantDocument("DOC_" + c.Id, c.Title(language),
            t.Answer + "\n" + t.Conditions + "\n" + t.Limitations + "\n" + t.NextStep, ResearchKnowledge.SourceCitation(c, false), c.ClaimType); })
    ];

    /// <summary>
    /// The assistant input for one question: a compact context, the documents that the question
    /// retrieves, and the region candidates near the cursor when a scan is given.
    /// </summary>
    public static AssistantInput Build(string question, string language, ScientificHelpContext context,
        RegionScan? scan, double? cursorPpm, ReferenceScan? references)
    {
        // Only the first acquisition feeds the context; with none, the nucleus, solvent and
        // temperature serialize as null.
        var acquisition = context.Acquisitions.FirstOrDefault();
        var contextJson = JsonSerializer.Serialize(new
        {
            stage = context.CurrentPageIndex,
            hasSpectrum = context.HasSpectrum,
            busy = context.Busy,
            cursorPpm,
            selectedResult = context.ResultMatchesConfiguration,
            engine = context.Settings.InversionEngine,
            method = context.Settings.InversionMethod,
            observedNucleus = acquisition?.ObservedNucleus,
            solvent = acquisition?.Solvent,
            temperatureK = acquisition?.TemperatureK
        }, JsonOptions);
        // Order matters because only the first 12 documents are kept: convection summary,
        // reference scan, retrieved guidance, then the region scan.
        var evidence = new List<AssistantDocument>();
        // The pattern matches only a non-null, non-empty summary.
        if (context.ConvectionSummary is { Length: > 0 } convection)
            evidence.Add(new AssistantDocument("CONVECTION_SUMMARY", language == "es" ? "Diagnóstico de convección" : "Convection diagnosis",
                convection, "current analysis", "reviewed_experimental_evidence"));
        if (references is not null)
            evidence.Add(new AssistantDocument("REFERENCE_SCAN", language == "es" ? "Referencias observadas" : "Observed references",
                JsonSerializer.Serialize(references, JsonOptions), "current spectrum", "original_reference_guidance"));
        // Deduplication by id keeps the first occurrence, so a document retrieved by two guidance
        // sources appears once.
        foreach (var document in WindowGuidance.Retrieve(question, language).Concat(DosyGuidance.Retrieve(question, language))
                     .Concat(ProjectionGuidance.Retrieve(question, language)).Concat(ImpurityGuidance.Retrieve(question, language))
                     .Concat(ConvectionGuidance.Retrieve(question, language)).Concat(InversionGuidance.Retrieve(question, language, context.Settings)))
            if (evidence.All(d => d.Id != document.Id)) evidence.Add(document);
        var candidates = new List<AssistantCandidate>();
        // Added last and without the id check; with 12 earlier documents, for example convection,
        // references and 10 retrieved, Take(12) drops it.
        if (scan is not null)
            evidence.Add(new AssistantDocument("REGION_SCAN", language == "es" ? "Regiones cercanas al cursor" : "Regions near the cursor",
                JsonSerializer.Serialize(scan, JsonOptions), "current spectrum", "reviewed_experimental_evidence"));
        // Any language other than "es" is passed on as "en".
        return new AssistantInput(language == "es" ? "es" : "en", question, contextJson, evidence.Take(12).ToArray(), candidates);
    }
}

/// <summary>
/// A lexical index over the local documents, split into paragraph fragments. Scores are term
/// overlaps weighted by rarity; they rank passages and claim nothing about validity.
/// </summary>
public sealed class RalvinoRagIndex
{
    /// <summary>
    /// Terms drive scoring; Scope, the normalized title plus filter text, is used only to exclude
    /// fragments, never to rank them.
    /// </summary>
    readonly (AssistantDocument Document, string Fragment, string FragmentId, HashSet<string> Terms, string Scope)[] fragments;
    readonly Dictionary<string, double> weights;
    readonly string indexSha256;

    /// <summary>
    /// filterText maps a document id to extra tag text, which is added to the scope of every
    /// fragment of that document.
    /// </summary>
    public RalvinoRagIndex(IReadOnlyList<AssistantDocument> documents, IReadOnlyDictionary<string, string> filterText)
    {
        // Paragraphs split on blank lines, and empty ones are removed before numbering, so ids
        // count only non-empty paragraphs from 1, as in "HELP_mass#1". The title is added to each
        // fragment's terms, so a title word matches every paragraph of its document.
        fragments = documents.SelectMany(d => d.Text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((text, i) => (d, text, d.Id + "#" + (i + 1).ToString(CultureInfo.InvariantCulture), Terms(d.Title + " " + text),
                    ReferenceGuidance.Normalize(d.Title + " " + filterText.GetValueOrDefault(d.Id, "")))))
            .ToArray();
        // The floor of 1 avoids dividing by zero; an empty index has no terms, so the weights stay
        // empty.
        var documentCount = Math.Max(1, fragments.Length);
        // Weight = ln(1 + N/df), where df counts the fragments holding the term once each, since
        // Terms is a set. With N = 100, a term in 4 fragments weighs ln 26 ≈ 3.26 and one in all
        // 100 weighs ln 2 ≈ 0.69; weights are always positive.
        weights = fragments.SelectMany(f => f.Terms).GroupBy(t => t, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => Math.Log(1 + documentCount / (double)g.Count()), StringComparer.Ordinal);
        // Hashes fragment ids and fragment hashes in order, so any change to a text, the document
        // order or the split changes the index hash.
        indexSha256 = RalvinoRag.Hash(string.Join("\n", fragments.Select(f => f.FragmentId + "\t" + RalvinoRag.Hash(f.Fragment))));
    }

    public IReadOnlyList<RalvinoRagHit> Search(string question, RalvinoRagFilter? filter, int limit)
    {
        // The question's terms form a set, so a word repeated in the question counts once.
        var terms = Terms(question);
        if (terms.Count == 0 || limit <= 0) return [];
        // A score is the sum of the weights of shared terms, so it is positive exactly when one
        // term is shared. Ties are ordered by ordinal fragment id for a stable ranking, and the
        // limit is capped at 20.
        return fragments.Where(f => InScope(f.Scope, filter))
            .Select(f => (f, Score: terms.Where(f.Terms.Contains).Sum(t => weights.GetValueOrDefault(t))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.f.FragmentId, StringComparer.Ordinal).Take(Math.Min(limit, 20))
            .Select(x => new RalvinoRagHit(x.f.FragmentId, x.f.Document.Id, x.f.Document.Title, x.f.Fragment, x.f.Document.Source,
                x.f.Document.Kind, RalvinoRag.Hash(x.f.Fragment), RalvinoRag.Hash(x.f.Document.Text), x.Score,
                filter is null ? [] : ["Scope filter applied to documentary titles and tags only."]) { IndexSha256 = indexSha256 })
            .ToArray();
    }

    /// <summary>A fragment that names another nucleus or solvent than the filter asks for is left out; generic ones stay.</summary>
    static bool InScope(string scope, RalvinoRagFilter? filter)
    {
        // Without a filter every fragment stays in scope.
        if (filter is null) return true;
        static bool Excludes(string scope, string? wanted, string[] known)
        {
            // An unset nucleus or solvent excludes nothing.
            if (string.IsNullOrWhiteSpace(wanted)) return false;
            var key = ReferenceGuidance.Normalize(wanted);
            // A fragment is excluded only when it names a known key and not the wanted one. Scope
            // "13c cdcl3" with nucleus "1H" names only "13c", so it is left out; a scope naming no
            // nucleus stays. \b matches before a hyphen, so "dmso-d6" names both "dmso" and
            // "dmso-d6", and either wanted form keeps it.
            var named = known.Where(k => Regex.IsMatch(scope, @"\b" + Regex.Escape(k) + @"\b")).ToArray();
            return named.Length > 0 && !named.Contains(key);
        }
        // A fragment must pass both the nucleus and the solvent checks.
        return !Excludes(scope, filter.Nucleus, ["1h", "13c", "19f", "31p", "29si", "15n"])
            && !Excludes(scope, filter.Solvent, ["cdcl3", "d2o", "dmso-d6", "dmso", "cd3od", "acetone-d6", "c6d6", "thf-d8"]);
    }

    /// <summary>
    /// Terms are runs of at least three letters or digits in normalized text, so "1h" is dropped
    /// and "dmso-d6" yields only "dmso".
    /// </summary>
    static HashSet<string> Terms(string text) =>
        Regex.Matches(ReferenceGuidance.Normalize(text), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToHashSet(StringComparer.Ordinal);
}
