/*
 * Plain mutable holders for an output uncertainty budget. Each contribution names an output
 * (default "D"), a source, a method, a standard uncertainty and its evidence, and the budget
 * groups contributions with independence flags, an input signature and notes.
 */
namespace PelbeTor.Core.Analysis;

public sealed class OutputUncertaintyContribution
{
    public string Output { get; set; } = "D";
    public string Source { get; set; } = "Other";
    public string Method { get; set; } = "";
    public double StandardUncertainty { get; set; }
    public string Evidence { get; set; } = "";
}

public sealed class OutputUncertaintyBudget
{
    public bool IncludeConditionalFit { get; set; }
    public bool IndependentContributionsDeclared { get; set; }
    public string ResultInputSignature { get; set; } = "";
    public List<OutputUncertaintyContribution> Contributions { get; set; } = [];
    public string IndependenceEvidence { get; set; } = "";
    public string Notes { get; set; } = "";
}
