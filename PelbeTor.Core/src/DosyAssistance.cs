using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

// General contextual assistant data model and adapter. It deliberately carries no
// network client.
public sealed record SecondaryAdviceSnapshot(
    string Surface,
    string Identity,
    string Summary,
    string Detail,
    AssistantDocument[] Documents,
    bool Busy = false,
    bool Flow = false)
{
    public string NextStep { get; init; } = "";

    /// <summary>
    /// Excluded from serialization so that hashing the record never includes Key itself, which
    /// would recurse. The hash covers every serialized field, so any change to the snapshot changes
    /// the key.
    /// </summary>
    [JsonIgnore]
    public string Key => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
        this, LocalAssistantContract.JsonOptions))));

    public static AssistantDocument[] Articles(string language, params string[] ids) => ids
        .Select(ScientificHelpKnowledge.Get)
        .Select(a => CurrentDosyGuidance.Apply(new AssistantDocument(
            "HELP_" + a.Id, a.Title(language), a.Text(language), a.Source, "local_protocol"),
            language))
        .ToArray();
}

public sealed record SecondaryQuestionAnswer(string Text, AssistantDocument[] Documents);

// General retrieval-grounded interpreter for every secondary advisor. It is
// not an open-ended chatbot: unknown questions fail closed while the window
// snapshot remains the authoritative explanation.
public static class SecondaryQuestions
{
    // General secondary-advisor answer path. It is intentionally conservative:
    // unless a question is about this window or a matching documentary topic is
    // found, it returns the window explanation and does not invent evidence.
    public static SecondaryQuestionAnswer Answer(SecondaryAdviceSnapshot scope, string question, string language)
    {
        // Any language other than "es" gets English text.
        bool es = language == "es";
        string q = ReferenceGuidance.Normalize(question);
        // An empty question counts as asking about the window.
        bool asksWindow = string.IsNullOrWhiteSpace(q) || Regex.IsMatch(
            q, "que estoy viendo|esta ventana|este resultado|siguiente paso|this window|this result|what i.m seeing|next step");
        AssistantDocument[] docs = scope.Documents.Concat(ImpurityGuidance.Documents(language)).ToArray();
        // The general matcher searches the complete local corpus; window
        // documents must not form an artificial first page that hides the answer
        // to the exact question the researcher asked.
        // Evidence order is part of the contract: a mathematically central band
        // hypothesis outranks general identity/reference prose, while the full
        // band explanation remains a lower-priority matching document.
        var available = docs.Concat(scope.Surface is "dosy-band" or "dosy-zentetix"
            ? ProjectionGuidance.Documents(language) : []).Concat(WindowGuidance.Documents(language)).DistinctBy(d => d.Id).Select(d =>
            CurrentDosyGuidance.Apply(d, language)).ToArray();
        // Flow snapshots put convection documents ahead of everything else. DistinctBy keeps the
        // first copy of an id, so these versions replace any later duplicates.
        if (scope.Flow) available = ConvectionGuidance.Documents(language).Concat(available).DistinctBy(d => d.Id).ToArray();
        var wanted = new List<string>(WindowGuidance.Retrieve(question, language).Select(d => d.Id));
        if (scope.Surface == "dosy-band" &&
            (asksWindow || Regex.IsMatch(q, "banda|band|pico|peak|cruce|cross|proyecc|projection|gauss|molec|identidad|identity")))
        {
            // A vague "what am I seeing?" on a band tab means the visible
            // documentary hypothesis, not a generic math/identity article.
            AssistantDocument[] band = asksWindow ? DosyBandAdvice.Documents(language)
                : ProjectionGuidance.Retrieve(question, language, true);
            wanted.InsertRange(0, band.Select(d => d.Id));
            // Index 1 puts the window's own documentary hypothesis right after the first band
            // document. When the snapshot has none, the generic interpretation article takes that
            // slot.
            wanted.Insert(1, scope.Documents.FirstOrDefault(d => d.Kind == "documentary_band_hypothesis")?.Id ?? "PROJECTION_interpretation");
        }
        if (scope.Surface == "dosy-zentetix")
        {
            // The material picture and chemical model are deliberately carried
            // by the technique-specific block, not the generic band document.
            var focused = ProjectionGuidance.Retrieve(question, language, false)
                .Concat(DosyGuidance.Retrieve(question, language));
            wanted.InsertRange(0, focused.Select(d => d.Id));
        }
        // Visible-window statistical questions must retrieve the exact window
        // documents even when they are not peer advisors; projection questions
        // still get the projection relationship and its confidence limits.
        void add(string pattern, params string[] ids) { if (Regex.IsMatch(q, pattern)) wanted.AddRange(ids); }
        add("ruido|noise|sigma|covarian|gls", "FLOW_noise", "FLOW_complex_research");
        add("perfil|profile|identifi|incertid|uncertain|confidence|confianza", "FLOW_identifiability", "FLOW_complex_research");
        add("ancla|anchor|malla|grid|piloto|pilot|compensad|compensated|s\\(b", "FLOW_grid_design");
        add("fase|phase|imagin|real|complex|complej", "FLOW_phase", "FLOW_complex_research");
        add("export|boton|button|informe|report", "FLOW_export");
        add("masa|mass|correg|correct|bloque|block|distribu", "FLOW_inversion", "FLOW_safety");
        add("ttms|tsp|referen|disolven|solvent", "FLOW_reference", "HELP_identity");
        // Only alphanumeric runs of four or more characters count as terms. Shorter words and the
        // listed filler words add nothing to a document's score.
        var terms = Regex.Matches(q, "[a-z0-9]{4,}").Select(m => m.Value)
            .Where(w => !new[] { "esta","este","para","como","what","this","that","with","puedo","can","explica",
                "explicame","explain","please","about","sobre","quiero","dime" }.Contains(w)).Distinct().ToArray();
        // Runs after the band and ZENTETIX insertions, so impurity matches outrank them and are
        // outranked only by the assignment branch below.
        wanted.InsertRange(0, ImpurityGuidance.Retrieve(question, language).Select(d => d.Id));
        if (scope.Surface == "dosy-band" && Regex.IsMatch(q, "asigna|assign|polim|polymer|resina|resin|ftalat|phthal|que es este pico|what is this peak"))
        {
            var hypothesis = scope.Documents.Where(d => d.Kind == "documentary_band_hypothesis")
                .OrderByDescending(d => ScoreDoc(d)).FirstOrDefault();
            // Inserted before the hypothesis so that the hypothesis ends up at index 0 and the
            // polymer context at index 1.
            wanted.Insert(0, "DOSY_POLYMER_context");
            if (hypothesis is not null) wanted.Insert(0, hypothesis.Id);
        }
        // Priority is set by position in wanted, so the order of the insertions above matters.
        // Later Insert(0, ...) calls win: the band hypothesis comes first, then the polymer
        // context, then impurity hits, then the band or technique blocks, then the pattern-added
        // ids. Only the first two ids that exist in available are kept; unknown ids are silently
        // dropped.
        var hits = wanted.Distinct().Select(id => available.FirstOrDefault(d => d.Id == id))
            .OfType<AssistantDocument>().Take(2).ToArray();
        // Keyword scoring is the fallback only when none of the explicitly wanted ids resolved.
        // Documents matching zero terms are never returned.
        if (hits.Length == 0)
            hits = available.Where(d => ScoreDoc(d) > 0).OrderByDescending(ScoreDoc).Take(2).ToArray();
        string answer;
        // A specific question with no evidence fails closed with a refusal instead of falling back
        // to the summary.
        if (hits.Length == 0 && !asksWindow)
            answer = es
                ? "No encuentro una respuesta documentada para esa pregunta en esta ventana. Concrete el término o consulte la ayuda científica; no voy a inventar una explicación."
                : "No documented answer to that question was found for this window. Specify the term or consult scientific help; no explanation will be invented.";
        else if (wanted.Count > 0 || !asksWindow)
            answer = hits.Length > 0 ? hits[0].Title + "\n" + hits[0].Text : scope.Summary;
        else
            answer = scope.Summary;
        if (!string.IsNullOrWhiteSpace(scope.NextStep)) answer += "\n\n" + (es ? "Siguiente paso para esta selección: " : "Next step for this selection: ") + scope.NextStep;
        // A window question with no hits still returns the snapshot's own documents as its
        // sources.
        if (hits.Length == 0 && asksWindow) hits = scope.Documents.Take(2).ToArray();
        // The safety document is attached to every answer whenever it is available, even beyond
        // the two hits.
        return new(answer, hits.Concat(available.Where(d => d.Id == "FLOW_safety")).DistinctBy(d => d.Id).ToArray());

        int ScoreDoc(AssistantDocument d)
        {
            string tags = d.Id.StartsWith("HELP_", StringComparison.Ordinal)
                ? ScientificHelpKnowledge.Articles.FirstOrDefault(a => "HELP_" + a.Id == d.Id)?.Tags : "";
            // The score is the number of distinct terms found anywhere in the normalized title,
            // text and article tags. For example, two of three terms present gives a score of 2.
            return terms.Count(t => ReferenceGuidance.Normalize(d.Title + " " + d.Text + " " + tags).Contains(t));
        }
    }
}

public sealed record DesktopUpdateTrust(
    string Product,
    string Channel,
    string FeedUrl,
    string PinnedPublicKeyPem)
{
    public void Validate()
    {
        // Only the listed product and channel pairs are accepted. Anything else is rejected before
        // the feed address or key is examined.
        if (!((Product is "prime" or "resinatonce") && Channel is "stable" or "research"))
            throw new InvalidDataException("Unknown update product/channel.");
        SecureDesktopUpdate.OfficialUri(FeedUrl);
        // Length is capped before parsing, and PEM text that declares a private key is rejected
        // outright.
        if (PinnedPublicKeyPem is null || PinnedPublicKeyPem.Length > 8192 ||
            string.IsNullOrWhiteSpace(PinnedPublicKeyPem) ||
            PinnedPublicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            throw new InvalidDataException("An independently trusted public signing key is required; never import a private key.");
        using RSA rsa = RSA.Create();
        // Throws when the PEM holds no importable RSA key, so validation fails instead of
        // continuing.
        rsa.ImportFromPem(PinnedPublicKeyPem.AsSpan());
        // Keys below 2048 bits are refused even when they import successfully.
        if (rsa.KeySize < 2048) throw new CryptographicException("Update signing key must be RSA 2048 bits or stronger.");
    }
}
