namespace PelbeTor.Core;

/// <summary>A result or app-state observation with non-authorizing wording.</summary>
public sealed record HelpFinding(
    string Id, HelpSeverity Severity, string Title, string Evidence,
    string Interpretation, string NextStep, string ArticleId, int? Page = null);
