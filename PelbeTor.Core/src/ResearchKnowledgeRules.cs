/*
 * Holds the research rule set's version tag and its list of resin families, and picks one research
 * card for the current help context: it evaluates recommendations, chooses one by a fixed order of
 * preference, then loads that recommendation's article.
 */
namespace PelbeTor.Core;

/// <summary>
/// Curated recommendations over the knowledge corpus.
/// </summary>
public static partial class ResearchKnowledgeRules
{
    public const string Version = "resinatonce.research-rules.v2";
    /// <summary>
    /// Each family has an id, a Spanish label and an English label; the "unknown" id is also what
    /// ContextualCard passes to Evaluate.
    /// </summary>
    public static IReadOnlyList<KnowledgeFamily> Families { get; } = System.Array.AsReadOnly(new[] {
        new KnowledgeFamily("unknown","Sin familia declarada","No family declared"),
        new KnowledgeFamily("pmma","PMMA / metacrílicas","PMMA / methacrylates"),
        new KnowledgeFamily("acrylic","Poliacrilatos","Polyacrylates"),new KnowledgeFamily("alkyd","Alquídicas","Alkyds"),
        new KnowledgeFamily("epoxy","Epoxi","Epoxy"),new KnowledgeFamily("phenolic","Fenólicas","Phenolics"),
        new KnowledgeFamily("amino","Aminoresinas UF / MF","Amino resins UF / MF"),new KnowledgeFamily("polyester","Poliésteres insaturados","Unsaturated polyesters"),
        new KnowledgeFamily("polyurethane","Poliuretanos","Polyurethanes"),new KnowledgeFamily("silicone","Siliconas","Silicones"),
        new KnowledgeFamily("rosin","Colofonia / resina natural","Rosin / natural resin"),new KnowledgeFamily("hyperbranched","Hiperramificadas AB2 (consulta)","AB2 hyperbranched (topic)")});
    public static ResearchCard? ContextualCard(ScientificHelpContext context, IReadOnlyList<HelpFinding> findings, string language)
    {
        var recommendations=Evaluate(context,findings,language,"unknown");
        // Maps the page to a preferred article: page 3 prefers K030 when AlphaMode is "manual" and
        // K031 otherwise; pages without an entry, such as 5, name none.
        var preferred=context.CurrentPageIndex switch{1=>"K036",2=>"K029",3=>context.Settings.AlphaMode=="manual"?"K030":"K031",4=>"K038",6=>"K040",_=>""};
        // A recommendation whose severity compares at or below Warning wins over the page's
        // preferred article, which wins over the first recommendation; an empty list yields null.
        var card=recommendations.FirstOrDefault(r=>r.Severity<=HelpSeverity.Warning)
            ??recommendations.FirstOrDefault(r=>r.ArticleId==preferred)
            ??recommendations.FirstOrDefault();
        return card is null?null:ResearchKnowledge.Get(card.ArticleId);
    }
}
