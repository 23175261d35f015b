namespace PelbeTor.Prime.LocalAI;

using PelbeTor.Core;

/// <summary>How an answer's documents were chosen: "document-index" (the lexical index of titles
/// and ids) with the ids it selected.</summary>
public sealed record EvidenceInference(string EvidenceMode, string[] SelectedIds, string IndexVersion);

/// <summary>The documentary answer, the input it was built from, what was available and, when no
/// selection could be made, why.</summary>
public sealed record EvidenceAssistantResult(AssistantAnswer Answer, AssistantInput Input, string Availability, EvidenceInference? Inference, string? FallbackReason);

/// <summary>
/// "ralvino-local": the bundled documentary selector. It never generates facts: it selects local
/// documents (help, guidance and research cards of Core's corpus) through Core's lexical index and
/// shows their text and sources with the context facts.
/// </summary>
public static class EvidenceAssistant
{
    public static Task<EvidenceAssistantResult> AskAsync(AssistantContext context, string question, string language, bool deepSearch, CancellationToken ct)
    {
        question = Ralvino.ValidateQuestion(question);
        ct.ThrowIfCancellationRequested();
        language = language == "es" ? "es" : "en";
        var hits = RalvinoRag.Search(question + "\n" + context.Selection + "\n" + context.BandFacts, language, deepSearch ? 8 : 4);
        var documents = hits.Select(h => new AssistantDocument(h.DocumentId, h.Title, h.Text, h.Source, h.Kind)).ToArray();
        var input = new AssistantInput(language, question, context.Fingerprint, documents, []);
        var facts = $"{context.Selection}\n{context.NumericalFacts}\n{context.Recommendation}".Trim();
        if (hits.Count == 0)
            return Task.FromResult(new EvidenceAssistantResult(new AssistantAnswer("ralvino-local", RalvinoRag.Version, facts, false), input, "document-index", null,
                language == "es" ? "Ningún documento local responde a esta pregunta; sólo se muestran los hechos medidos." : "No local document answers this question; only the measured facts are shown."));
        var text = facts + "\n\n" + string.Join("\n\n", hits.Select(h => $"[{h.DocumentId}] {h.Title}\n{h.Text.Trim()}\n— {h.Source}"));
        return Task.FromResult(new EvidenceAssistantResult(new AssistantAnswer("ralvino-local", RalvinoRag.Version, text, false), input, "document-index",
            new EvidenceInference("document-index", hits.Select(h => h.DocumentId).Distinct(StringComparer.Ordinal).ToArray(), RalvinoRag.Version), null));
    }
}
