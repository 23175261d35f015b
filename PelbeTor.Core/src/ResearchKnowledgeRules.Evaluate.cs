/*
 * Evaluate checks every curated rule against the app state, the current findings and the declared
 * family, and turns each match into a localized HelpFinding. The finding takes its title, answer
 * and next step from the research card the rule points to, and its evidence from the rule itself.
 * The findings passed in only feed the rule-findings-attention test and are not copied into the
 * result.
 */
namespace PelbeTor.Core;

public static partial class ResearchKnowledgeRules
{
    /// <summary>
    /// Curated rules: each one states when a research card applies (from the app state, the
    /// current findings and the declared resin family) and at which severity. A rule whose card is
    /// not in the loaded corpus is skipped, so no recommendation is invented. Results are ordered
    /// by severity, then by rule order.
    /// </summary>
    static readonly (string Id, string ArticleId, HelpSeverity Severity, int? Page, Func<ScientificHelpContext, IReadOnlyList<HelpFinding>, string, bool> Applies, string EvidenceEs, string EvidenceEn)[] Rules =
    [
        ("rule-stale-result", "K038", HelpSeverity.Warning, 4, (c, f, _) => c.Results is not null && !c.ResultMatchesConfiguration,
            "El resultado mostrado no corresponde a la configuración actual.", "The displayed result does not match the current configuration."),
        ("rule-convection", "K040", HelpSeverity.Warning, 6, (c, f, _) => c.ConvectionDetectionStates.Length > 0 || c.ConvectionSummary is not null,
            "Hay indicios o un resumen de convección en esta adquisición.", "This acquisition has convection evidence or a convection summary."),
        ("rule-findings-attention", "K029", HelpSeverity.Warning, 2, (c, f, _) => f.Any(x => x.Severity <= HelpSeverity.Warning),
            "Hay hallazgos de error o aviso que requieren revisión de las atenuaciones.", "Error or warning findings require an attenuation review."),
        ("rule-manual-alpha", "K030", HelpSeverity.Observation, 3, (c, f, _) => c.Settings.AlphaMode == "manual",
            "La regularización usa un alfa manual.", "Regularization uses a manual alpha."),
        ("rule-automatic-alpha", "K031", HelpSeverity.Guide, 3, (c, f, _) => c.Settings.AlphaMode != "manual",
            "La regularización usa la selección automática de alfa.", "Regularization uses automatic alpha selection."),
        ("rule-no-spectrum", "K036", HelpSeverity.Guide, 1, (c, f, _) => !c.HasSpectrum,
            "Todavía no hay un espectro cargado.", "No spectrum is loaded yet."),
        ("rule-declared-family", "K036", HelpSeverity.Observation, 1, (c, f, family) => family != "unknown" && Families.Any(k => k.Id == family),
            "Se ha declarado una familia de resina: compruebe que las regiones y calibraciones corresponden a ella.", "A resin family is declared: check that regions and calibrations belong to it.")
    ];

    public static IReadOnlyList<HelpFinding> Evaluate(ScientificHelpContext context, IReadOnlyList<HelpFinding> findings, string language, string family)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(findings);
        // Only the exact code "es" selects the Spanish evidence; any other value, null included,
        // gets English. The card's Title and Text still receive the raw language string.
        bool es = language == "es";
        var result = new List<HelpFinding>();
        foreach (var rule in Rules)
        {
            // A null family becomes "unknown", which rule-declared-family treats as no
            // declaration. A family that is not one of the known Families ids is treated the same
            // way.
            if (!rule.Applies(context, findings, family ?? "unknown")) continue;
            // Cards are looked up by ArticleId, and two rules share K036. A context with no
            // spectrum and a declared family therefore yields two findings built from the same
            // card.
            var card = ResearchKnowledge.Get(rule.ArticleId);
            if (card is null) continue;
            var text = card.Text(language);
            // The card id and the rule's page go into the finding, so the reader can trace which
            // card and page backed each recommendation.
            result.Add(new HelpFinding(rule.Id, rule.Severity, card.Title(language), es ? rule.EvidenceEs : rule.EvidenceEn,
                text.Answer, text.NextStep, card.Id, rule.Page));
        }
        // The rule-findings-attention test treats severities at or below Warning as error or
        // warning, so lower enum values are the more severe ones and ascending order puts them
        // first. OrderBy is a stable sort, which is what keeps the rule order among findings of
        // equal severity.
        return result.OrderBy(r => r.Severity).ToArray();
    }
}
