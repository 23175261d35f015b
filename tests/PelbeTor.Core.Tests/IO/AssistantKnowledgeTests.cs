/*
 * Covers three parts of the assistant's knowledge layer: RalvinoRag retrieval and context building
 * over local documents, ProactiveAdvice findings for a session whose result belongs to another
 * configuration, and the text folding that ReferenceGuidance applies to questions. Each test
 * builds its own inputs in memory and depends on no other test.
 */
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.IO;

public sealed class AssistantKnowledgeTests
{
    [Fact]
    public void Local_documents_are_retrieved_with_verifiable_fragment_hashes()
    {
        var hits = RalvinoRag.Search("How should I choose the regularization alpha?", "en", new RalvinoRagFilter(Nucleus: "1H"), 4);

        Assert.NotEmpty(hits);
        Assert.Contains(hits, h => h.DocumentId is "DOC_K030" or "DOC_K031");
        // Sixty-four characters is the length of a SHA-256 digest written as hex.
        Assert.All(hits, h => Assert.Equal(64, h.IndexSha256.Length));
        // BuildContext refuses any fragment whose text no longer matches its hash, so this passes
        // only when every hit carries its own text hash.
        Assert.Contains("documentary_evidence_requires_review", RalvinoRag.BuildContext(hits, "en"));
        // A two-letter query must match nothing and return an empty list, not a best-effort hit.
        Assert.Empty(RalvinoRag.Search("zz", "en"));
    }

    [Fact]
    public void Help_rules_flag_a_result_from_another_configuration_first()
    {
        // The context has a spectrum, so no-spectrum must not fire. Its result bundle comes from
        // another configuration, so the stale-result finding has to come first, ahead of anything
        // about the page or the sample.
        var context = new ScientificHelpContext
        {
            HasSpectrum = true, Results = new ResultBundle(), ResultMatchesConfiguration = false, CurrentPageIndex = 4,
            Sample = new SampleConfiguration { DataRoot = "/data/sample" }
        };

        var findings = ProactiveAdvice.Findings(context, "en");

        Assert.Equal("result-stale", findings[0].Id);
        Assert.Equal(HelpSeverity.Warning, findings[0].Severity);
        Assert.Equal("Data identity", ScientificHelpKnowledge.Get(findings[0].ArticleId).Title("en"));
        Assert.DoesNotContain(findings, f => f.Id == "no-spectrum");
    }

    [Fact]
    public void Questions_are_folded_before_matching() =>
        Assert.Equal("senales a difusion", ReferenceGuidance.Normalize("  Señales   Á\tDIFUSIÓN "));
}
