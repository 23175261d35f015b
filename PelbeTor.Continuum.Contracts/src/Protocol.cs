/*
 * Declares compile-time string constants for project, analysis, engine and phase labels; the phase
 * text contains non-ASCII characters.
 */
namespace PelbeTor.Continuum.Contracts;

public static class Protocol
{
    public const string Project = "pelbetor.continuum.project.v1";
    public const string Analysis = "pelbetor.continuum.analysis.v1";
    public const string Engine = "continuum-reference-0.1.0";
    public const string Phase = "Phase 0–1 · explicit b / synthetic data · development only";
}
